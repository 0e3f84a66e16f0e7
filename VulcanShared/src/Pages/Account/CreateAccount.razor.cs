/*
 * Holds the values for creating an account as settable properties with defaults: text fields start
 * empty, the newsletter is opted in, and the account starts as a normal, free, named and enabled
 * one.
 */
using WelreLio.Cloud.Core;
using WelreLio.Cloud.UserManagement.Vulcan;
using WelreLio.Core.Model;

namespace VulcanShared.Pages.Account
{
    public class CreateAccountModel
    {
        public string Username { get; set; } = "";
        public string FirstName { get; set; } = "";
        public string LastName { get; set; } = "";
        public string EmailAddress { get; set; } = "";
        public string Password { get; set; } = "";
        public string ConfirmPassword { get; set; } = "";
        public bool Newsletter { get; set; } = true;
        /// <summary>
        /// Starts false, unlike Newsletter, so this interest is opt-in.
        /// </summary>
        public bool InterestedInTeamBrain { get; set; } = false;
        public UserType UserType { get; set; } = UserType.Normal;
        public AccountType AccountType { get; set; } = AccountType.Free;
        public bool IsNamed { get; set; } = true;
        public bool IsEnabled { get; set; } = true;
    }
}
