/*
 * Carries an AccountInfo as the response's "data" member; CreateSuccess assigns the given instance
 * as it is, including null.
 */
using System.Runtime.Serialization;
using Newtonsoft.Json;
using WelreLio.Core.Model;

namespace WelreLio.Core.Response
{
    public class AccountInfoResponse : Response<AccountInfoResponse>
    {
        [DataMember(Name = "data")]
        public AccountInfo Data { get; set; }

        public static AccountInfoResponse CreateSuccess(AccountInfo info)
        {
            return new AccountInfoResponse { Data = info };
        }
    }
}
