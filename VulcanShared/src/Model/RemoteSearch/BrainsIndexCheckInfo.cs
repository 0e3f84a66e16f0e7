using System;
using System.Collections.Generic;

namespace VulcanShared.Model.RemoteSearch
{
    /// <summary>
    /// Container for information used to request an index check on brains.
    /// </summary>
    public class BrainsIndexCheckInfo
    {
        /// <summary>
        /// A RequestId.
        /// </summary>
        public Guid RequestId { get; set; }
        /// <summary>
        /// Gets or sets the list of the ids of the brains to check for their index status.
        /// </summary>
        public List<Guid> BrainIds { get; set; }  = new List<Guid>();
    }
}
