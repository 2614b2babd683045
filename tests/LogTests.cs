/*
 * These tests drive LogDispatcher, which forwards each send call to every log in its logs list.
 * They check the line layout written to a file and a TextWriter, filtering by level, and rotation
 * of a full file into numbered history files. xUnit builds a new instance for each test, so each
 * test gets its own empty temporary directory, which the constructor creates and Dispose deletes
 * with everything in it.
 */
using System;
using System.IO;
using System.Text.RegularExpressions;
using Solbetec;
using Xunit;

public class LogTests : IDisposable
{
    readonly string dir = Path.Combine(Path.GetTempPath(), "logtests-" + Guid.NewGuid().ToString("N"));

    public LogTests() { Directory.CreateDirectory(dir); }
    public void Dispose() { Directory.Delete(dir, true); }

    [Fact]
    public void WritesToAllLogs()
    {
        string file = Path.Combine(dir, "app.log");
        StringWriter writer = new StringWriter();
        LogDispatcher log = new LogDispatcher();
        log.logs.Add(new LogToFile(file, Log.LogLevel.INFO));
        log.logs.Add(new LogToTextWriter(writer, Log.LogLevel.INFO));

        log.send(Log.LogLevel.INFO, "job {0} started", 7);

        // date, time, <pid:tid:Class.Method:level>, padded to 73 characters, then the message
        Regex line = new Regex(@"^\d{4}\.\d\d\.\d\d \d\d:\d\d:\d\d\.\d{3} <[0-9A-F]{4,}:[0-9A-F]{4,}:LogTests\.WritesToAllLogs:4> +job 7 started$");
        string[] fileLines = File.ReadAllLines(file);
        Assert.Single(fileLines);
        Assert.Matches(line, fileLines[0]);
        // The message must start at index 74, after the prefix and its padding.
        Assert.Equal(74, fileLines[0].IndexOf("job 7"));
        // Skipping the first 24 characters drops the timestamp (23 characters for yyyy.MM.dd
        // HH:mm:ss.fff, plus a space), because the two writes may land in different milliseconds;
        // the rest must match exactly.
        Assert.Equal(fileLines[0].Substring(24), writer.ToString().TrimEnd().Substring(24));
        // The process id must appear in upper-case hex with at least four digits, as the first
        // field inside the angle brackets.
        Assert.Contains(string.Format("<{0:X4}:", System.Diagnostics.Process.GetCurrentProcess().Id), fileLines[0]);
    }

    [Fact]
    public void LogAtInfoTakesErrorAndWarningButNotDebug()
    {
        StringWriter writer = new StringWriter();
        LogDispatcher log = new LogDispatcher();
        log.logs.Add(new LogToTextWriter(writer, Log.LogLevel.INFO, 0));

        log.send(Log.LogLevel.ERROR, "e");
        log.send(Log.LogLevel.WARNING, "w");
        log.send(Log.LogLevel.INFO, "i");
        log.send(Log.LogLevel.DEBUG, "d");
        // Without a level, the message must be filtered out just like the DEBUG one.
        log.send("default is debug");

        // Splitting on newlines, dropping empty entries and trimming padding leaves only the bare
        // messages, which must be the first three in send order.
        Assert.Equal(new[] { "e", "w", "i" }, Array.ConvertAll(writer.ToString().Split(new[] { Environment.NewLine }, StringSplitOptions.RemoveEmptyEntries), l => l.Trim()));
    }

    [Fact]
    public void FullFileRotatesThroughHistoryAndOldestIsDropped()
    {
        string file = Path.Combine(dir, "app.log");
        LogDispatcher log = new LogDispatcher();
        // These arguments make the file rotate on every send and keep two history files.
        log.logs.Add(new LogToFile(file, Log.LogLevel.INFO, 0, 1, 2));

        log.send(Log.LogLevel.INFO, "one");
        log.send(Log.LogLevel.INFO, "two");
        log.send(Log.LogLevel.INFO, "three");

        // Expected end state after each send: after "one", app01 holds one; after "two", one moves
        // to app02 and app01 holds two; after "three", one is dropped, two moves to app02 and
        // app01 holds three, with no live app.log left.
        Assert.False(File.Exists(file));
        Assert.Equal("three", File.ReadAllText(Path.Combine(dir, "app01.log")).Trim());
        Assert.Equal("two", File.ReadAllText(Path.Combine(dir, "app02.log")).Trim());
        Assert.False(File.Exists(Path.Combine(dir, "app03.log")));
        // The rotation name puts the index, padded to two digits, before the extension.
        Assert.Equal("app01.log", new LogToFile("app.log", Log.LogLevel.INFO, 0, 1, 2).GetRotateFilename(1));
    }
}
