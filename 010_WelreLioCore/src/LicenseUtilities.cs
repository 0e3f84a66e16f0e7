using WelreLio.Core.Model;

namespace WelreLio.Core;

/// <summary>
/// Checks the licence data the server hands out (valid-until date, licensed version, account
/// type) against its validation string, bound to one machine signature. The signing scheme is
/// not part of this source tree, so no validation string can be made here and every licence is
/// refused: a client without a checked licence runs as unlicensed.
/// </summary>
public class LicenseUtilities
{
    private readonly string _signature;

    public LicenseUtilities(string signature)
    {
        _signature = signature;
    }

    /// <summary>
    /// Always false: no licence can be checked in this build.
    /// </summary>
    public bool IsValid(DateTime validUntil, int licensedVersion, AccountType accountType, string validationString) => false;

    /// <summary>
    /// Gives no validation string (empty), which no check accepts.
    /// </summary>
    public string GetValidationString(DateTime validUntil, int licensedVersion, AccountType accountType) => string.Empty;
}
