/*
 * Wraps an exception together with an origin string and a terminal flag. It keeps both the live
 * Exception object and a serializable ExceptionInfo chain built from it and its inner exceptions.
 */
using System;
using System.Runtime.Serialization;

namespace WelreLio.Core.Diagnostics
{
    public sealed class ErrorReport
    {
        public const string FILE_NAME = "ErrorReport.json";

        [DataMember(Name = nameof(ExceptionInfo))]
        public ExceptionInfo ExceptionInfo { get; set; }

        [DataMember(Name = nameof(Exception))]
        public Exception Exception { get; set; }

        [DataMember(Name = nameof(IsTerminal))]
        public bool IsTerminal { get; set; }

        [DataMember(Name = nameof(Origin))]
        public string Origin { get; set; }

        public static ErrorReport FromException(Exception exception, string origin, bool isTerminal)
        {
            // A null exception fails here with NullReferenceException, because ExceptionInfo reads
            // its type.
            var exceptionInfo = ExceptionInfo.FromException(exception);

            var innerException = exception.InnerException;

            var current = exceptionInfo;
            // Walks the InnerException chain and links each converted inner exception to the
            // previous node, so an exception with two nested inners becomes a three-node list. For
            // an AggregateException, only its InnerException (the first inner) is followed.
            while (innerException != null)
            {
                current.InnerException = ExceptionInfo.FromException(innerException);

                innerException = innerException.InnerException;
                current = current.InnerException;
            }

            return new ErrorReport
            {
                ExceptionInfo = exceptionInfo,
                Exception = exception,
                Origin = origin,
                IsTerminal = isTerminal
            };
        }
    }
}
