/*
 * Adds level-named shortcuts to ILog that all end in its four-argument Log method. Trace, Debug
 * and Info take no exception and pass null through the private helper. Warning, Error and Fatal
 * each have one overload with an exception, which calls Log directly, and one without, which goes
 * through the same helper. Message and args are forwarded unchanged, so any formatting is left to
 * the ILog implementation.
 */
using System;

namespace Prisatro.Application
{
    public static class LogExtensions
    {
        #region Logs

        /// <summary>
        /// The calls below reach this helper because a string second argument does not fit the
        /// instance Log's Exception parameter, so overload resolution falls through to this
        /// extension.
        /// </summary>
        private static void Log(this ILog log, LogLevel logLevel, string message, params object[] args)
        {
            log.Log(logLevel, null, message, args);
        }

        public static void Trace(this ILog log, string message, params object[] args)
        {
            log.Log(LogLevel.Trace, message, args);
        }

        public static void Debug(this ILog log, string message, params object[] args)
        {
            log.Log(LogLevel.Debug, message, args);
        }

        public static void Info(this ILog log, string message, params object[] args)
        {
            log.Log(LogLevel.Info, message, args);
        }

        public static void Warning(this ILog log, Exception exception, string message, params object[] args)
        {
            log.Log(LogLevel.Warning, exception, message, args);
        }
        public static void Warning(this ILog log, string message, params object[] args)
        {
            log.Log(LogLevel.Warning, message, args);
        }

        public static void Error(this ILog log, Exception exception, string message, params object[] args)
        {
            log.Log(LogLevel.Error, exception, message, args);
        }
        public static void Error(this ILog log, string message, params object[] args)
        {
            log.Log(LogLevel.Error, message, args);
        }

        public static void Fatal(this ILog log, Exception exception, string message, params object[] args)
        {
            log.Log(LogLevel.Fatal, exception, message, args);
        }
        public static void Fatal(this ILog log, string message, params object[] args)
        {
            log.Log(LogLevel.Fatal, message, args);
        }

        #endregion
    }
}
