/*
 * Appends each message as one line to a file, opening and closing the file for every message under
 * a lock and sharing it for reading. If both limits are positive and the file has grown past the
 * size limit after a write, the history files move up one number, the highest is deleted, and the
 * current file becomes number 01. The next write then starts a fresh file. Errors from writing and
 * from rotation are caught and dropped, so a log call does not throw to its caller.
 */
using System;
using System.IO;

namespace Solbetec
{
    public class LogToFile : Log
    {
        private string filename;
        /// <summary>
        /// Rotation runs only when both limits are positive; the size limit is compared with the
        /// file length in bytes.
        /// </summary>
        private int maxLogFileHistory;
        private int maxLogFileSize;
        /// <summary>
        /// The lock is per instance, so it orders only the writes and rotations made through this
        /// object.
        /// </summary>
        object lockObject = new object();

        public LogToFile(string filename)
        {
            maxLogFileHistory = 0;
            maxLogFileSize = 0;
            this.filename = filename;
        }

        public LogToFile(string filename, int maxLogFileSize, int maxLogFileHistory)
            : this(filename)
        {
            this.maxLogFileSize = maxLogFileSize;
            this.maxLogFileHistory = maxLogFileHistory;
        }

        public LogToFile(string filename, LogLevel logLevel)
            : this(filename)
        {
            this.logLevel = logLevel;
        }

        public LogToFile(string filename, LogLevel logLevel, int maxLogFileSize, int maxLogFileHistory)
            : this(filename, maxLogFileSize, maxLogFileHistory)
        {
            this.logLevel = logLevel;
        }

        public LogToFile(string filename, LogLevel logLevel, uint logDetails)
            : this(filename, logLevel)
        {
            this.logDetails = logDetails;
        }

        public LogToFile(string filename, LogLevel logLevel, uint logDetails, int maxLogFileSize, int maxLogFileHistory)
            : this(filename, maxLogFileSize, maxLogFileHistory)
        {
            this.logLevel = logLevel;
            this.logDetails = logDetails;
        }

        /// <summary>
        /// Builds the name for a history slot with two-digit padding: "dir\app.log" and 3 give
        /// "dir\app03.log", and a bare "app.log" gives "app03.log" in the same folder.
        /// </summary>
        public string GetRotateFilename(int historyEntry)
        {
            // Numbers above 99 get three digits.
            return Path.Combine(Path.GetDirectoryName(filename), String.Format("{0}{1:00}{2}", Path.GetFileNameWithoutExtension(filename), historyEntry, Path.GetExtension(filename)));
        }


        public override void __send(LogLevel logLevel, int relativeStackPosition, string s)
        {
            if (this.filename != null)
            {
                try
                {
                    lock (lockObject)
                    {
                        // Append mode creates the file when it is missing, and opening it per
                        // message lets rotation rename it between writes.
                        FileStream fileStream = File.Open(filename, FileMode.Append, FileAccess.Write, FileShare.Read);
                        StreamWriter writer = new StreamWriter(fileStream);

                        try
                        {
                            writer.WriteLine(String.Format("{0} {1}", buildLogHeader(relativeStackPosition, logLevel), s));
                        }
                        finally
                        {
                            // Closing the writer also closes the stream and flushes the line, so
                            // the size check below sees the new length.
                            writer.Close();
                        }
                        if (maxLogFileHistory > 0 && maxLogFileSize > 0)
                        {
                            if ((new FileInfo(filename).Length) > maxLogFileSize)
                            {
                                string targetFilename = "";
                                string newTargetFilename = "";
                                // Example with a history of 3: slot 03 is deleted, 02 moves to 03
                                // and 01 to 02, then the log becomes 01. Going from the top down
                                // frees each target before it is needed.
                                for (int i = maxLogFileHistory; i > 0; i--)
                                {
                                    targetFilename = GetRotateFilename(i);
                                    try
                                    {
                                        if (i == maxLogFileHistory)
                                        {
                                            if (File.Exists(targetFilename))
                                            {
                                                File.Delete(targetFilename);
                                            }
                                        }
                                        else
                                        {
                                            newTargetFilename = GetRotateFilename(i + 1);
                                            // A move is skipped while its target still exists, for
                                            // example after a failed delete, and that older file
                                            // stays where it is. Each slot has its own catch, so
                                            // one failure does not stop the others.
                                            if (!File.Exists(newTargetFilename))
                                            {
                                                if (File.Exists(targetFilename))
                                                {
                                                    File.Move(targetFilename, newTargetFilename);
                                                }
                                            }
                                        }
                                    }
                                    catch
                                    {
                                    }
                                }
                                try
                                {
                                    newTargetFilename = GetRotateFilename(1);
                                    // If slot 01 is still taken, the log is not renamed; it keeps
                                    // growing and is checked again after the next write.
                                    if (!File.Exists(newTargetFilename))
                                    {
                                        File.Move(filename, newTargetFilename);
                                    }
                                }
                                catch
                                {
                                }
                            }
                        }
                    }
                }
                catch
                {
                }
            }
        }
    }
}
