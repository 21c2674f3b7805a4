/*
 * An ILog whose two Log methods ignore every call, so logging through it has no effect.
 */
using System;

namespace Prisatro.Application
{
    public class NullLog : ILog
    {
        public NullLog()
        {
        }

        public void Log(LogLevel sourceLevel, Exception exception, string logText, params object[] args)
        {
        }

        public void Log(LogEntry logEntry)
        {
        }

    }
}
