/*
 * Data contract for a share link to one thought. It ties a slug and URL to the brain, user and
 * thought, and carries a view count, an active flag and a login flag.
 */
using System;
using System.Runtime.Serialization;
using WelreLio.Sys;

namespace WelreLio.Core.Model.Api
{
    [DataContract]
    public class SharedThoughtLinkInfo
    {
        [DataMember]
        public Guid Id { get; set; }
        [DataMember]
        public Guid BrainId { get; set; }
        [DataMember]
        public Guid ThoughtId { get; set; }
        [DataMember]
        public Guid UserId { get; set; }
        [DataMember]
        public string Slug { get; set; }
        /// <summary>
        /// The initializers give new instances an active link that has no views and needs no login.
        /// </summary>
        [DataMember]
        public bool IsActive { get; set; } = true;
        [DataMember]
        public string SanitizedUsername { get; set; }
        [DataMember]
        public string ThoughtName { get; set; }
        [DataMember]
        public int ViewCount { get; set; } = 0;
        [DataMember]
        public bool RequiresLogin { get; set; } = false;
        [DataMember]
        public DateTime CreatedAtUtc { get; set; }
        [DataMember]
        public DateTime UpdatedAtUtc { get; set; }
        [DataMember]
        public string Url { get; set; }



    }
}
