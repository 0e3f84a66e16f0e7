namespace WelreLio.Core.Model
{
    public enum SyncDataType
    {
        /// <summary>
        /// Zero is Undefined, the default.
        /// </summary>
        Undefined = 0,
        Processed = 1,
        Local = 2,
        Remote = 3,
        Merge = 4,
        Import = 5,
        Root = 6,
        /// <summary>Thoughts, links and attachments of a job to paste (for example a converted import).</summary>
        ThoughtsClipboard = 7,
    }
}
