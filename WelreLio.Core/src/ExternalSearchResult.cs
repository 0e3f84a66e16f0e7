using System;
using WelreLio.Core.Model;

namespace WelreLio.Core
{
    /// <summary>
    /// Represents a result returned from search that is from either a brain the
    /// user doesn't have access to but that has permission to view OR from a brain that the user does
    /// have access to but enough permissions that will reqire a download to properly view OR that
    /// searchResult references a Native Source that references a Server Source and that source does
    /// not currently exist on our Server.
    /// </summary>
    public class ExternalSearchResult
    {
        public Guid BrainId { get; set; }
        public string BrainName { get; set; }
        public Guid AttachmentId { get; set; }

        /// <summary>
        /// The id of whatever this search result is attached to
        /// </summary>
        public Guid SourceId { get; set; }
        /// <summary>
        /// The name of whatever this search result is attached to
        /// </summary>
        public string SourceName { get; set; }
        /// <summary>
        /// The name of the attachment
        /// </summary>
        public string AttachmentName { get; set; }
        /// <summary>
        /// The attachments source entity type
        /// </summary>
        public EntityType EntityType { get; set; }
        /// <summary>
        /// The attachment's type
        /// </summary>
        public Attachment.EntityType SourceType { get; set; }
        /// <summary>
        /// What access permissions the current user has for the attachments brain
        /// </summary>
        public AccessType AccessType { get; set; }
        /// <summary>
        /// The SearchResultType of this search result
        /// </summary>
        public SearchResultType SearchResultType { get; set; }
    }
}
