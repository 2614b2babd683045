/*
 * Formats log messages and routes them. LogDispatcher keeps its sinks in an ArrayList and hands
 * each message to every Log whose level value is at least the message's level. Each sink then
 * writes the message through its own __send. A sink puts a buildLogHeader prefix in front of the
 * message, using the parts set in logDetails: first date and time, then a bracketed context of
 * process id, thread id, calling class, method and level. The header is padded to a fixed column.
 * The calling method is found by walking the stack past the dispatcher's frames.
 */
using System;
using System.Text;
using System.Diagnostics;

namespace Solbetec
{
    public abstract class Log
    {
        /// <summary>
        /// Levels compare by number, and each pair of names shares one value, so ERROR and
        /// LOG_ERROR are the same level.
        /// </summary>
        public enum LogLevel
        {
            ERROR = 1,
            LOG_ERROR = 1,
            WARNING = 3,
            LOG_WARNING = 3,
            INFO = 4,
            LOG_INFO = 4,
            DEBUG = 5,
            LOG_DEBUG = 5,
            VERBOSE = 7,
            LOG_VERBOSE = 7
        };
        /// <summary>
        /// This Log receives every message whose level value is at most this one, so the default
        /// DEBUG takes everything except VERBOSE.
        /// </summary>
        public LogLevel logLevel = LogLevel.DEBUG;

        /// <summary>
        /// 0xFF minus 0x40 is 0xBF, so every detail is on except the level name, and the numeric
        /// level is shown instead.
        /// </summary>
        protected uint logDetails = 0xFF - (uint)LogDetails.LOGLEVEL;

        public enum LogDetails
        {
            DATE = 0x01,
            TIME = 0x02,
            PID = 0x04,
            TID = 0x08,
            CLASS = 0x10,
            METHOD = 0x20,
            LOGLEVEL = 0x40,
            LOGLEVEL_INT = 0x80
        };

        private int defaultPadLen = 73;

        private bool useHRDateTime = true;
        public bool UseHRDateTime { get => useHRDateTime; set => useHRDateTime = value; }
        public int relativeIndent = 0;

        /// <summary>
        /// This is the index of the first frame outside the logging code. It is computed on the
        /// first header and then kept for this instance.
        /// </summary>
        int internalMethodsToSkip = -1;
        protected string buildLogHeader(int relativeStackPosition, LogLevel logLevel)
        {
            StackTrace stackTrace = new StackTrace(true);
            StringBuilder line = new StringBuilder(256);

            if (internalMethodsToSkip < 0)
            {
                StackFrame[] frames = stackTrace.GetFrames();
                int i = frames.Length;

                // Example stack: buildLogHeader(0), __send(1), _send(2), send(3), caller(4).
                // Scanning from the outermost frame inwards first meets the dispatcher at 3, and
                // the increment gives 4, the code that called send.
                while (i-- > 0)
                {
                    System.Reflection.MethodBase method = frames[i].GetMethod();

                    if (method.ReflectedType.FullName == "Solbetec.LogDispatcher")
                    {
                        // our search path does not include the current thread
                        // so we do not need to substract one
                        i++;
                        break;
                    }
                }

                // If no dispatcher frame is found, the loop ends at -1 and frame 1 is used, the
                // method that called this one.
                if (i <= 0)
                {
                    // i == -1 means logging from the soustructor of the first defined log-object
                    i = 1;
                }

                this.internalMethodsToSkip = i;
            }
            // A relativeStackPosition of 1 names the caller's caller, 2 the frame above that, and
            // so on.
            StackFrame stackFrame = stackTrace.GetFrame(internalMethodsToSkip + relativeStackPosition);

            if ((this.logDetails & ((uint)LogDetails.DATE | (uint)LogDetails.TIME)) > 0)
            {
                DateTime now;
                if (useHRDateTime)
                {
                    now = HighResClock.Now;
                }
                else
                {
                    now = System.DateTime.Now;
                }

                if ((this.logDetails & (uint)LogDetails.DATE) > 0)
                    line.AppendFormat("{0:#0000}.{1:#00}.{2:#00} ", now.Year, now.Month, now.Day);
                if ((this.logDetails & (uint)LogDetails.TIME) > 0)
                    line.AppendFormat("{0:#00}:{1:#00}:{2:#00}.{3:#000} ", now.Hour, now.Minute, now.Second, now.Millisecond);
            }

            bool contextStartSet = false;
            // The angle brackets are written only when one of these six flags is set, so date and
            // time alone never produce empty brackets.
            if ((this.logDetails & ((uint)LogDetails.PID | (uint)LogDetails.TID | (uint)LogDetails.CLASS | (uint)LogDetails.METHOD | (uint)LogDetails.LOGLEVEL | (uint)LogDetails.LOGLEVEL_INT)) > 0)
            {
                contextStartSet = true;
            }

            if (contextStartSet)
            {
                line.Append("<");
            }
            if ((this.logDetails & (uint)LogDetails.PID) > 0)
                line.AppendFormat("{0:X4}", Process.GetCurrentProcess().Id);
            if ((this.logDetails & (uint)LogDetails.TID) > 0)
                line.AppendFormat(":{0:X4}", GetCurrentThreadId());
            if ((this.logDetails & (uint)LogDetails.CLASS) > 0)
                line.Append(":" + stackFrame.GetMethod().ReflectedType.Name);
            // TrimStart turns a constructor name ".ctor" into "ctor".
            if ((this.logDetails & (uint)LogDetails.METHOD) > 0)
                line.Append("." + stackFrame.GetMethod().Name.TrimStart(".".ToCharArray()));
            if ((this.logDetails & (uint)LogDetails.LOGLEVEL) > 0)
                line.Append(":" + logLevel.ToString());
            if ((this.logDetails & (uint)LogDetails.LOGLEVEL_INT) > 0)
                line.Append(":" + ((uint)logLevel).ToString());
            if (contextStartSet)
            {
                line.Append(">");
            }

            // The header is padded with spaces to 73 plus relativeIndent characters so that
            // messages line up; a longer header is kept whole.
            int padLen = defaultPadLen + this.relativeIndent;
            if (line.Length < padLen)
                line.Append(new string(' ', padLen - line.Length));

            return line.ToString();
        }

        [System.Runtime.InteropServices.DllImport("kernel32.dll", EntryPoint = "GetCurrentThreadId")]
        private static extern UInt32 GetCurrentThreadId();

        public abstract void __send(LogLevel logLevel, int relativeStackPosition, string s);
    }

    public class LogDispatcher
    {
        public System.Collections.ArrayList logs = new System.Collections.ArrayList();

        // Schnittstellen fuer absolute Level

        // Variante: nur die Message hat einen Parameter
        public void send(Log.LogLevel logLevel, string s)
        {
            _send(logLevel, 0, s);
        }
        // Variante: null oder mehr Parameter zw loglevel und message
        public void send(Log.LogLevel logLevel, string s, params object[] args)
        {
            // Here s is a format string, so literal braces must be doubled; the overload without
            // args passes s unformatted.
            _send(logLevel, 0, String.Format(s, args));
        }
        // Variante: loglevel wird standardisiert auf DEBUG
        public void send(string s)
        {
            _send(Log.LogLevel.DEBUG, 0, s);
        }

        // Schnittstellen fuer das relative Level

        // Variante: nur die Message hat einen Parameter
        public void send(Log.LogLevel logLevel, int relativeStackPosition, string s)
        {
            _send(logLevel, relativeStackPosition, s);
        }
        // Variante: null oder mehr Parameter zw loglevel und message
        public void send(Log.LogLevel logLevel, int relativeStackPosition, string s, params object[] args)
        {
            _send(logLevel, relativeStackPosition, String.Format(s, args));
        }
        // Variante: loglevel wird standardisiert auf DEBUG
        public void send(string s, int relativeStackPosition)
        {
            _send(Log.LogLevel.DEBUG, relativeStackPosition, s);
        }
        /// <summary>
        /// Every element of logs must be a Log, because foreach casts each one.
        /// </summary>
        private void _send(Log.LogLevel logLevel, int relativeStackPosition, string s)
        {
            foreach (Log log in logs)
            {
                // Example: a Log set to INFO (4) receives ERROR (1), WARNING (3) and INFO, but not
                // DEBUG (5).
                if (log.logLevel >= logLevel)
                {
                    log.__send(logLevel, relativeStackPosition, s);
                }
            }
        }
    }
}
