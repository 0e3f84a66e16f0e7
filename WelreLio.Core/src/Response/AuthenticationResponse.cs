/*
 * Holds an authentication outcome as serialized members named exactly after the properties:
 * account details, token id, two-factor and new-user flags, failure reason, and linking fields. It
 * has no factory methods, so callers set each member directly.
 */
using System.Runtime.Serialization;
using WelreLio.Core.Model.Transient;

namespace WelreLio.Core.Response
{
    public sealed class AuthenticationResponse : Response<AuthenticationResponse>
    {
        [DataMember(Name = "AccountInfo")]
        public FullAccountInfo AccountInfo { get; set; }

        [DataMember(Name = "AuthenticationTokenId")]
        public Guid AuthenticationTokenId { get; set; }

        [DataMember(Name = "IsTwoFactorAuthEnabled")]
        public bool IsTwoFactorAuthEnabled { get; set; }

        [DataMember(Name = "FailureReason")]
        public LoginFailureReason FailureReason { get; set; }

        [DataMember(Name = "IsNewUser")]
        public bool IsNewUser { get; set; }

        [DataMember(Name = "LinkingRequired")]
        public bool LinkingRequired { get; set; }

        [DataMember(Name = "Subject")]
        public string Subject { get; set; }

        [DataMember(Name = "Connection")]
        public string Connection { get; set; }

        /// <summary>
        /// This is nullable, so no pending link is represented as null, whereas an unset
        /// AuthenticationTokenId is Guid.Empty.
        /// </summary>
        [DataMember(Name = "PendingLinkStateId")]
        public Guid? PendingLinkStateId { get; set; }

        [DataMember(Name = "PendingLinkEmail")]
        public string PendingLinkEmail { get; set; }
    }
}
