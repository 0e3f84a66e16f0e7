/*
 * Holds login credentials: username, password and TOTP code, each empty by default.
 */
namespace VulcanShared.Model;

public class LoginModel
{
    public string Username { get; set; } = "";
    public string Password { get; set; } = "";
    public string TotpCode { get; set; } = "";
}
