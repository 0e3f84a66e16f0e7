/*
 * Holds an export's size figures and internal path checks; setters are internal, so only this
 * assembly fills them.
 */
namespace WelreLio.Core.DataExchange
{
    public class ExportResult
    {
        public long CompressedLength { get; internal set; }
        public long UncompressedLength { get; internal set; }
        public bool ContainsLongInternalPath { get; internal set; }
        public bool ContainsInvalidInternalPaths { get; internal set; }
        public string InvalidInternalPathsLogDetails { get; internal set; }
    }
}
