using WelreLio.Core.Model;

namespace WelreLio.Core
{
    public class ResolvedAttachment
    {
        Attachment attachment;
        string localFilePath;
        string decryptedFilePath;

        public Attachment Attachment {
            get {
                return attachment;
            }
            set {
                attachment = value;
            }
        }

        public AttachmentType Type {
            get {
                return attachment.Type;
            }
        }

        public System.Guid Id {
            get {
                return attachment.Id;
            }
        }

        public System.Guid SourceId {
            get {
                return attachment.SourceId;
            }
        }

        public string Name {
            get {
                return attachment.Name;
            }
        }

        public string Location {
            get {
                return attachment.Location;
            }
        }

        public string ResolvedLocation {
            get {
                if (Type != AttachmentType.ExternalUrl) {
                    return LocalFilePath;
                }
                return Location;
            }
        }

        public Model.Attachment.EntityType SourceType {
            get {
                return attachment.SourceType;
            }
        }

        public string LocalFilePath {
            get {
                return this.decryptedFilePath ?? this.localFilePath;
            }
            set {
                this.localFilePath = value;
            }
        }

        public string LocalFilePathIgnoringDecryption {
            get {
                return this.localFilePath;
            }
        }
        
        public void SetDecryptedFilePath(string path)
        {
            this.decryptedFilePath = path;
        }

        #region Misc overrides

        public override string ToString()
        {
            return string.Format(
                "[ResolvedAttachment: Attachment={0}, Type={1}, Id={2}, SourceId={3}, Name={4}, Location={5}, SourceType={6}, LocalFilePath={7}]",
                Attachment,
                Type, 
                Id, 
                SourceId, 
                Name, 
                Location, 
                SourceType, 
                LocalFilePath);
        }

        #endregion

        public ResolvedAttachment()
        {
        }

        public ResolvedAttachment(Attachment attachment, string localFilePath)
        {
            this.attachment = attachment;
            LocalFilePath = localFilePath;
        }
    }
}
