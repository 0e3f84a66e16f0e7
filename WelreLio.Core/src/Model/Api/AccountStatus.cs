/*
 * Data contract with one flag: whether the account exceeds its license.
 */
using System.Runtime.Serialization;

namespace WelreLio.Core.Model.Api
{
    [DataContract]
    public class AccountStatus
    {
        [DataMember]
        public bool IsExceedingLicense { get; set; }
        
    }
}
