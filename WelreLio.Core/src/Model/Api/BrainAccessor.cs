/*
 * Data contract for one party with access to a brain, with the accessor id serialized under the
 * name "Id". ForInvitation builds the entry for an invitation sent by email that has not been
 * accepted yet.
 */
using System;
using System.Runtime.Serialization;
using WelreLio.Sys;

namespace WelreLio.Core.Model.Api
{
    [DataContract]
    public sealed class BrainAccessor
    {
        [DataMember(Name = "Id")]
        public Guid AccessorId { get; set; }

        [DataMember]
        public string Name { get; set; }

        [DataMember]
        public string EmailAddress { get; set; }

        [DataMember]
        public bool IsOrganizationUser { get; set; }

        [DataMember]
        public bool IsPending { get; set; }

        [DataMember]
        public AccessType AccessType { get; set; }

        [DataMember]
        public BrainAccessorUserType BrainAccessorUserType { get; set; }

        [DataMember]
        public bool IsGroup { get; set; }

        public static BrainAccessor ForInvitation(Guid brainId, string emailAddress)
        {
            // The email is lowercased before the id is derived, so the same address in any letter
            // case gives the same input. The invitee starts pending, read-only, not part of an
            // organization and not a group, and is named by the email. A null email throws.
            return new BrainAccessor
            {
                // the accessor will match the id of what we store in our database
                AccessorId = GuidUtility.Create(brainId, emailAddress.ToLower()),
                AccessType = AccessType.Reader,
                BrainAccessorUserType = BrainAccessorUserType.ReadOnly,
                EmailAddress = emailAddress,
                IsOrganizationUser = false,
                IsPending = true,
                IsGroup = false,
                Name = emailAddress
            };
        }
    }
}
