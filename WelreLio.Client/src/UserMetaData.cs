/*
 * Carries a user's profile for data-contract serialization, while the inferred user key is kept
 * out of the serialized data.
 */
using CSharpMath;
using SkiaSharp;
using System;
using System.Collections.Concurrent;
using System.Web;
using WelreLio.Sys;

namespace WelreLio.Client
{
    [System.Runtime.Serialization.DataContract]
    public sealed class UserMetaData
    {
        public static readonly string FILE_NAME = "User.meta";

        [System.Runtime.Serialization.DataMember(Name = nameof(UserId))]
        public Guid UserId { get; set; }
        [System.Runtime.Serialization.DataMember(Name = nameof(Username))]
        public string Username { get; set; }
        [System.Runtime.Serialization.DataMember(Name = nameof(FirstName))]
        public string FirstName { get; set; }
        [System.Runtime.Serialization.DataMember(Name = nameof(LastName))]
        public string LastName { get; set; }
        [System.Runtime.Serialization.DataMember(Name = nameof(EmailAddress))]
        public string EmailAddress { get; set; }

        /// <summary>
        /// Not serialized, so a deserialized instance holds 0 here until SetInferredUserKey is
        /// called.
        /// </summary>
        [System.Runtime.Serialization.IgnoreDataMember]
        public int InferredUserKey
        {
            get;
            private set;
        }

        /// <summary>
        /// The only way outside code can set the key, since its setter is private; any value is
        /// stored without checks.
        /// </summary>
        public void SetInferredUserKey(int userKey)
        {
            InferredUserKey = userKey;
        }
    }
}
