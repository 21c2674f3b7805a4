/*
 * Defines the exception raised when job steps or attribute values break the runner's rules.
 */
using System;

namespace Prisatro.Job
{
    public class JobException : Exception
    {
        public JobException() : base() { }

        public JobException(string message) : base(message) { }

        public JobException(string message, Exception innerException) : base(message, innerException) { }
    }
}
