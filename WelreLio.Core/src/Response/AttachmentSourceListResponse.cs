/*
 * Carries a list of attachment sources as "data". The list overload of CreateSuccess stores the
 * caller's own list, while the single-source overload goes through the constructor, which builds a
 * new one-item list.
 */
using System.Runtime.Serialization;
using WelreLio.Core.Model;

namespace WelreLio.Core.Response
{
    public class AttachmentSourceListResponse : Response<AttachmentSourceListResponse>
    {
        [DataMember(Name = "data")]
        public List<IAttachmentSource> AttachmentSources { get; set; }

        /// <summary>
        /// Leaves AttachmentSources null; the list overload of CreateSuccess relies on this
        /// constructor and sets the list by initializer.
        /// </summary>
        public AttachmentSourceListResponse()
        {
        }

        public AttachmentSourceListResponse(IAttachmentSource attachmentSource)
        {
            AttachmentSources = new List<IAttachmentSource>();
            AttachmentSources.Add(attachmentSource);
        }

        public static AttachmentSourceListResponse CreateSuccess(List<IAttachmentSource> attachmentSource)
        {
            // A null argument leaves data null rather than empty.
            return new AttachmentSourceListResponse { AttachmentSources = attachmentSource };
        }

        public static AttachmentSourceListResponse CreateSuccess(IAttachmentSource attachmentSource)
        {
            return new AttachmentSourceListResponse(attachmentSource);
        }
    }
}
