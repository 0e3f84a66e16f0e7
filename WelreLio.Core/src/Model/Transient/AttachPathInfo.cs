/*
 * Holds the inputs for one attachment: a name and path, the source entity's type and id, the
 * attachment kind, the URL update mode and whether to create a child, all settable after
 * construction.
 */
using System;

namespace WelreLio.Core.Model.Transient
{
    public class AttachPathInfo
    {
        public AttachPathInfo (string name, string path, Attachment.EntityType sourceType, Guid sourceId, BasicAttachmentType basicAttachmentType, UrlUpdateType urlUpdateType, bool createChild)
        {
            // Id is generated here rather than passed in, so each instance gets a new GUID even
            // when built from identical arguments.
            Id = Guid.NewGuid();
            Name = name;
            Path = path;
            SourceType = sourceType;
            SourceId = sourceId;
            BasicAttachmentType = basicAttachmentType;
            UrlUpdateType = urlUpdateType;
            CreateChild = createChild;
        }

        public Guid Id { get; set; }

        public string Name { get; set; }

        public string Path { get; set; }

        public Attachment.EntityType SourceType { get; set; }

        public Guid SourceId { get; set; }

        public BasicAttachmentType BasicAttachmentType { get; set; }

        public UrlUpdateType UrlUpdateType { get; set; }

        public bool CreateChild { get; set; }
    }
}
