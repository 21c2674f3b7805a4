namespace Prisatro.Application
{
    /// <summary>
    /// Severity of a log record, from the most detailed to the most severe.
    /// </summary>
    public enum LogLevel
    {
        Trace,
        Debug,
        Info,
        Warning,
        Error,
        Fatal
    }
}
