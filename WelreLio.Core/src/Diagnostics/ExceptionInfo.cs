/*
 * Captures one exception's type name, message, data, HRESULT, help link, source, throwing method
 * and stack frames as plain properties. ErrorReport.FromException calls FromException once per
 * exception in the chain and sets InnerException itself, since this method leaves it null.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Runtime.Serialization;

namespace WelreLio.Core.Diagnostics
{
    public sealed class ExceptionInfo
    {
        [DataMember(Name = nameof(ClassName))]
        public string ClassName { get; set; }

        [DataMember(Name = nameof(Data))]
        public IDictionary Data { get; set; }

        [DataMember(Name = nameof(HelpLink))]
        public string HelpLink { get; set; }

        [DataMember(Name = nameof(HResult))]
        public int HResult { get; set; }

        [DataMember(Name = nameof(Message))]
        public string Message { get; set; }

        [DataMember(Name = nameof(Source))]
        public string Source { get; set; }

        [DataMember(Name = nameof(TargetSite))]
        public string TargetSite { get; set; }

        [DataMember(Name = nameof(StackFrames))]
        public StackFrameInfo[] StackFrames { get; set; }

        [DataMember(Name = nameof(InnerException))]
        public ExceptionInfo InnerException { get; set; }

        internal static ExceptionInfo FromException(Exception exception)
        {
            var exceptionInfo = new ExceptionInfo();
            exceptionInfo.ClassName = exception.GetType().FullName;
            // Data refers to the exception's own dictionary object, not a snapshot of its entries.
            exceptionInfo.Data = exception.Data;
            exceptionInfo.HelpLink = exception.HelpLink;
            exceptionInfo.HResult = exception.HResult;
            exceptionInfo.Message = exception.Message;
            exceptionInfo.Source = exception.Source;
            // TargetSite is null for an exception that was never thrown, and GetMethodDescription
            // then returns null.
            exceptionInfo.TargetSite = StackFrameInfo.GetMethodDescription(exception.TargetSite);

            var stackFrames = new List<StackFrameInfo>();
            // Passing true requests file, line and column details, which exist only when symbol
            // information is available. Frames without it get a null FileInfo.
            var stackTrace = new StackTrace(exception, true);
            var frames = stackTrace.GetFrames();
            // When there are no frames, StackFrames becomes an empty array rather than null.
            if (frames != null && frames.Length > 0) //yes, frames may be null
            {
                foreach (var frame in stackTrace.GetFrames())
                {
                    var stackFrame = StackFrameInfo.FromStackFrame(frame);
                    stackFrames.Add(stackFrame);
                }
            }

            exceptionInfo.StackFrames = stackFrames.ToArray();
            return exceptionInfo;
        }
    }
}
