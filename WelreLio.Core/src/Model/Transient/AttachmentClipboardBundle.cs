using Newtonsoft.Json;

using System;
using System.Collections.Generic;
using System.Text;

namespace WelreLio.Core.Model.Transient
{
    /// <summary>
    /// A clipboard bundle containing serialized attachment data.
    /// This is used to transfer attachments between Brains via the clipboard.
    /// </summary>
    public class AttachmentClipboardBundle
    {
        /// <summary>
        /// Each bundle gets a fresh id. Deserialization then overwrites it with the saved id,
        /// because Newtonsoft runs this constructor before setting properties.
        /// </summary>
        public AttachmentClipboardBundle()
        {
            Id = Guid.NewGuid();
            Attachments = [];
        }

        [JsonProperty("Id")]
        public Guid Id { get; set; }

        [JsonProperty("SourceAccessContext")]
        public AccessContext SourceAccessContext { get; set; }

        /// <summary>
        /// A HashSet, so duplicates are dropped according to ResolvedAttachment's equality. Order
        /// is not kept across serialization.
        /// </summary>
        [JsonProperty("Attachments")]
        public HashSet<ResolvedAttachment> Attachments { get; set; }

        /// <summary>
        /// Serializes the bundle to bytes.
        /// </summary>
        public byte[] GetSerializedBytes()
        {
            // The whole bundle, including SourceAccessContext, is written out with default
            // serializer settings.
            string json = JsonConvert.SerializeObject(this);
            return Encoding.UTF8.GetBytes(json);
        }

        /// <summary>
        /// Deserializes a bundle from bytes.
        /// </summary>
        public static AttachmentClipboardBundle DeserializeFromBytes(byte[] bytes)
        {
            string json = Encoding.UTF8.GetString(bytes);
            // Returns null if the JSON is the literal null. Malformed input throws JsonException,
            // and a null byte array throws.
            return JsonConvert.DeserializeObject<AttachmentClipboardBundle>(json);               
        }

        /// <summary>
        /// Creates a bundle from attachment objects.
        /// </summary>
        public static AttachmentClipboardBundle FromAttachments(IEnumerable<ResolvedAttachment> attachments)
        {
            var bundle = new AttachmentClipboardBundle();

            // Enumerates the input once. A null sequence throws here, and attachments that are
            // equal to ones already added are dropped silently.
            foreach (var attachment in attachments)
            {                
                bundle.Attachments.Add(attachment);
            }

            return bundle;
        }
    }
}
