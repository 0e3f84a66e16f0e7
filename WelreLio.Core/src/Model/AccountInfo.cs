/*
 * Plain account data that Newtonsoft.Json maps to and from JSON keys matching the property names,
 * with a nested type for each linked external account carrying its OAuth2 provider type, name and
 * authorization id.
 */
using Newtonsoft.Json;

namespace WelreLio.Core.Model
{
    public class AccountInfo
    {
        [JsonProperty("Email")]
        public string Email { get; set; }
        [JsonProperty("FullName")]
        public string FullName { get; set; }
        [JsonProperty("AccountType")]
        public string AccountType { get; set; }
        [JsonProperty("ExpirationInfo")]
        public string ExpirationInfo { get; set; }
        /// <summary>
        /// Get-only and created up front, so it is never null; Newtonsoft.Json fills a pre-created
        /// collection by adding to it.
        /// </summary>
        [JsonProperty("ExternalAccounts")]
        public List<ExternalAccount> ExternalAccounts { get; } = new List<ExternalAccount>();

        public class ExternalAccount
        {
            [JsonProperty("ProviderType")]
            public OAuth2ProviderType ProviderType { get; set; }
            [JsonProperty("Name")]
            public string Name { get; set; }
            [JsonProperty("OAuth2AuthorizationId")]
            public Guid OAuth2AuthorizationId { get; set; }
        }
    }
}
