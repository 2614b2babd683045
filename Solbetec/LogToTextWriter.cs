/*
 * Writes each header and message as one line to a TextWriter wrapped by TextWriter.Synchronized,
 * so lines from several threads do not mix. Write errors are caught and dropped.
 */
using System;
using System.IO;

namespace Solbetec
{
    public class LogToTextWriter : Log
    {
        private TextWriter textWriter;

        public LogToTextWriter(TextWriter textWriter)
        {
            // All output goes through the wrapper; writing to the original writer directly
            // bypasses its lock.
            this.textWriter = TextWriter.Synchronized(textWriter);
        }

        public LogToTextWriter(TextWriter textWriter, LogLevel logLevel)
            : this(textWriter)
        {
            this.logLevel = logLevel;
        }

        public LogToTextWriter(TextWriter textWriter, LogLevel logLevel, uint logDetails)
            : this(textWriter, logLevel)
        {
            this.logDetails = logDetails;
        }

        public override void __send(LogLevel logLevel, int relativeStackPosition, string s)
        {
            if (textWriter != null)
            {
                try
                {
                    textWriter.WriteLine(String.Format("{0} {1}", buildLogHeader(relativeStackPosition, logLevel), s));
                }
                catch
                {
                }
            }
        }
    }
}
