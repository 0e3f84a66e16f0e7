/*
 * Carries a list of attachments and a navigation flag as "data". The single-attachment
 * CreateSuccess wraps its argument in a one-item list and calls the list overload, which stores
 * that list as given.
 */
using System.Runtime.Serialization;
using Newtonsoft.Json;
using WelreLio.Core.Model;

namespace WelreLio.Core.Response
{
    public class AttachmentsResponse : Response<AttachmentsResponse>
    {
        public const string ErrorAttachmentAlreadyExists = "Attachment already exists";
        public const string ErrorFailedToCreateAttachment = "Failed to create a new attachment";

        [DataMember(Name = "data")]
        public AttachmentsResponseData Data { get; set; }

        public static AttachmentsResponse CreateSuccess(Attachment attachment)
        {
            return CreateSuccess(new List<Attachment> { attachment });
        }

        public static AttachmentsResponse CreateSuccess(List<Attachment> attachments)
        {
            return new AttachmentsResponse { Data = new AttachmentsResponseData { Attachments = attachments } };
        }


    }

    [DataContract]
    public class AttachmentsResponseData
    {
        /// <summary>
        /// The defaults give an empty list rather than null, and a false flag, when a data object
        /// is created without setting them.
        /// </summary>
        public AttachmentsResponseData()
        {
            Attachments = new List<Attachment>();
            DidNavigate = false;
        }

        [DataMember(Name = "attachments")]
        public List<Attachment> Attachments { get; set; }
        /// <summary>
        /// Serialized as NavigationHappened rather than under the property name, so clients must
        /// read that key.
        /// </summary>
        [DataMember(Name = "NavigationHappened")]
        public bool DidNavigate { get; set; }
    }
}
