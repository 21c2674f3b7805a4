using System;

namespace Prisatro.Application
{
    /// <summary>
    /// Log target. The level shortcuts in LogExtensions all end in Log.
    /// </summary>
    public interface ILog
    {
        void Log(LogLevel sourceLevel, Exception exception, string logText, params object[] args);
    }
}
