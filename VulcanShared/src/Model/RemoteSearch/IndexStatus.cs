namespace VulcanShared.Model.RemoteSearch
{
    /// <summary>
    /// Class that provides the status of an index.
    /// </summary>
    public class IndexStatus
    {

        /// <summary>
        /// Gets or sets whether the index is available or not.
        /// </summary>
        public bool IsIndexed { get; set; }

        /// <summary>
        /// Gets or sets whether the index is currently being indexed.
        /// </summary>
        public bool IsBeingIndexed { get; set; }
    }
}
