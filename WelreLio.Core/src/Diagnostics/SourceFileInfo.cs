/*
 * Records the source file path, line and column of one stack frame.
 */
using System.Runtime.Serialization;

namespace WelreLio.Core.Diagnostics
{
    [DataContract]
    public sealed class SourceFileInfo
    {
        [DataMember(Name = nameof(ColumnNumber))]
        public int ColumnNumber { get; set; }

        [DataMember(Name = nameof(LineNumber))]
        public int LineNumber { get; set; }

        [DataMember(Name = nameof(FilePath))]
        public string FilePath { get; set; }

        internal static SourceFileInfo FromStackFrame(System.Diagnostics.StackFrame stackFrame)
        {
            // Frames without a file name (no symbol information) yield null.
            // StackFrameInfo.FileInfo is then null instead of holding zero line and column values.
            if (stackFrame.GetFileName() == null)
            {
                return null;
            }

            var sourceFileInfo = new SourceFileInfo();
            sourceFileInfo.ColumnNumber = stackFrame.GetFileColumnNumber();
            sourceFileInfo.LineNumber = stackFrame.GetFileLineNumber();
            sourceFileInfo.FilePath = stackFrame.GetFileName();
            return sourceFileInfo;
        }
    }
}
