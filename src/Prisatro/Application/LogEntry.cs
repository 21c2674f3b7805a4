/*
 * Holds one log call's level, optional exception, message text and format arguments, stamped with
 * local time when it is constructed.
 */
using System;

namespace Prisatro.Application
{
    public class LogEntry
    {
        public DateTime Timestamp;
        public LogLevel SourceLevel;
        public Exception Exception;
        public string LogText;
        public object[] Args;

        public LogEntry(LogLevel sourceLevel, Exception exception, string logText, params object[] args)
        {
            Timestamp = DateTime.Now;
            SourceLevel = sourceLevel;
            Exception = exception;
            LogText = logText;
            Args = args;
        }
    }
}
