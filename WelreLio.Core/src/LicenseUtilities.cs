using System.Globalization;
using System.Security.Cryptography;
using System.Text;
using WelreLio.Core.Model;

namespace WelreLio.Core;

/// <summary>
/// Checks the licence data the server hands out (valid-until date, licensed version, account
/// type) against its validation string, bound to one machine signature: the string is a hash of
/// the three values keyed with the signature, so the same data checked on another machine, or with
/// any value changed, is refused.
/// </summary>
public class LicenseUtilities
{
    private readonly string _signature;

    public LicenseUtilities(string signature)
    {
        _signature = signature;
    }

    /// <summary>
    /// True exactly when the validation string is the one this machine's signature gives for the
    /// data.
    /// </summary>
    public bool IsValid(DateTime validUntil, int licensedVersion, AccountType accountType, string validationString)
    {
        if (string.IsNullOrEmpty(validationString))
            return false;

        var expected = Encoding.ASCII.GetBytes(GetValidationString(validUntil, licensedVersion, accountType));
        return CryptographicOperations.FixedTimeEquals(expected, Encoding.ASCII.GetBytes(validationString));
    }

    /// <summary>
    /// Lower-case hex HMAC-SHA256 of the data keyed with the signature. The date is taken to the
    /// second and without its kind, so it checks the same after a round trip through JSON or the
    /// settings store.
    /// </summary>
    public string GetValidationString(DateTime validUntil, int licensedVersion, AccountType accountType)
    {
        var data = string.Join("|",
            validUntil.ToString("yyyyMMddHHmmss", CultureInfo.InvariantCulture),
            licensedVersion.ToString(CultureInfo.InvariantCulture),
            ((int)accountType).ToString(CultureInfo.InvariantCulture));
        using var hmac = new HMACSHA256(Encoding.UTF8.GetBytes(_signature ?? string.Empty));
        return Convert.ToHexString(hmac.ComputeHash(Encoding.UTF8.GetBytes(data))).ToLowerInvariant();
    }
}
