using System;
using System.Linq;
using WelreLio.Cloud.Core;

namespace VulcanShared.Model.Orion
{
    /// <summary>
    /// User details for the client. Email, account type and services expiry are filled only on
    /// request.
    /// </summary>
    public class UserDto
    {
        
        /// <summary>
        /// Gets or sets the user id.
        /// </summary>
        public Guid Id { get; set; }

        /// <summary>
        /// Gets or sets the user name.
        /// </summary>
        public string Username { get; set; }

        /// <summary>
        /// Gets or sets the user last name.
        /// </summary>
        public string LastName { get; set; }

        /// <summary>
        /// Gets or sets the user first name.
        /// </summary>
        public string FirstName { get; set; }

        /// <summary>
        /// Gets or sets the user email address.
        /// </summary>
        public string EmailAddress { get; set; }

        /// <summary>
        /// Gets or sets the services expiry time.
        /// </summary>
        public DateTime? ServicesExpiry { get; set; }

        /// <summary>
        /// Gets or sets the account type in the form of a string.
        /// </summary>
        public string AccountType { get; set; }

        /// <summary>
        /// Creates a UserDto from a CommonUser.
        /// </summary>
        /// <param name="user"> The CommonUser.</param>
        /// <param name="includePrivateDetails"> Whether or not to include the email, account type and services expiry values.</param>
        /// <returns> Teh UserDto.</returns>
        public static UserDto FromUser(CommonUser user, bool includePrivateDetails)
        {
            // When includePrivateDetails is false, these three fields are null. Id, Username and
            // the names are always copied. AccountType is sent as the enum's name string.
            return new UserDto()
            {
                Id = user.Id,
                Username = user.Username,
                FirstName = user.FirstName,
                LastName = user.LastName,
                EmailAddress = includePrivateDetails ? user.EmailAddress : null,
                
                AccountType = includePrivateDetails ? user.AccountType.ToString() : null,
                
                ServicesExpiry = includePrivateDetails ? user.ServicesExpiry : null
            };
        }
    }
}
