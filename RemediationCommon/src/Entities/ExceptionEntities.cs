/*
 * Nine exception types used to signal distinct remediation outcomes. Each derives directly from
 * Exception and takes only a message, which it passes to the base constructor. None adds fields,
 * an inner-exception overload or a serialization constructor. A caller can tell the outcomes apart
 * only by catching the specific type, and any extra detail has to travel in the message text.
 */
using System;

namespace RemediationCommon.Entities
{
    /// <summary>
    /// These types share no common base other than Exception, so one catch clause covering all nine
    /// must catch Exception itself.
    /// </summary>
    public class RebootRequiredException : Exception
    {
        public RebootRequiredException(string message)
            : base(message)
        {
        }
    }

    public class ServiceShutdownException : Exception
    {
        public ServiceShutdownException(string message)
            : base(message)
        {
        }
    }

    public class FalsePositiveDeletionException : Exception
    {
        public FalsePositiveDeletionException(string message)
            : base(message)
        {
        }
    }

    public class FalsePositiveTerminationException : Exception
    {
        public FalsePositiveTerminationException(string message)
            : base(message)
        {
        }
    }

    public class ProcessNotFoundException : Exception
    {
        public ProcessNotFoundException(string message)
            : base(message)
        {
        }
    }

    public class PartialFailureException : Exception
    {
        public PartialFailureException(string message)
            : base(message)
        {
        }
    }

    public class ProcessTerminationFailureException : Exception
    {
        public ProcessTerminationFailureException(string message)
            : base(message)
        {
        }
    }

    public class IgnoreUnfinishedRequestException : Exception
    {
        public IgnoreUnfinishedRequestException(string message)
            : base(message)
        {
        }
    }

    public class RequestIDNotFoundException : Exception
    {
        public RequestIDNotFoundException(string message)
            : base(message)
        {
        }
    }
}
