using System;
using System.Collections.Generic;

namespace VulcanShared.Model.RemoteSearch
{
    /// <summary>
    /// Class that provides the status of the search index service.
    /// </summary>
    public class IndexServiceStatus
    {
        /// <summary>
        /// Gets or sets the index version.
        /// </summary>
        public int IndexVersion { get; set; }

        /// <summary>
        /// Gets or sets a list of the unexpected errors that have occurred on this node.
        /// </summary>
        public List<string> UnexpectedIndexErrors { get; set; }

        /// <summary>
        /// The timestamp of this status.
        /// </summary>
        public DateTime Timestamp { get; set; }
    }
}
