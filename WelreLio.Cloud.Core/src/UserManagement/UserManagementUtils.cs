/*
 * Works out licensing facts for users: whether a user is internal, the highest version their
 * perpetual license covers, and the version number, validity date and signed hash sent at login.
 * Every perpetual-license answer comes from one static table that maps product versions to a
 * minimum services-expiry time; a license covers every version whose time falls before the user's
 * ServicesExpiry. GetLicenseHashAndValidity combines that result with trial and services expiry,
 * and CreateLoginResponse builds the login reply around it. On enterprise servers the perpetual
 * lookup always returns 0.0, and the license data comes instead from a TeamBrainLicense resolved
 * at construction.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Microsoft.Extensions.DependencyInjection;
using WelreLio.Core;
using WelreLio.Core.Model;
using WelreLio.Core.Response;

namespace WelreLio.Cloud.Core.UserManagement;

public class UserManagementUtils
{
    /// <summary>
    /// A user counts as internal only when their OrganizationId equals this fixed id.
    /// </summary>
    private static Guid WelreLioOrganizationId = Guid.Parse("a402795a-4337-473d-8b95-0160234590f7");

    private readonly CloudConfiguration _cloudConfiguration;
    private TeamBrainLicense? _teamBrainLicense;
    private readonly BackendPlatformInfo _backendPlatformInfo;

    public UserManagementUtils(CloudConfiguration cloudConfiguration, BackendPlatformInfo backendPlatformInfo, IServiceProvider serviceProvider)
    {
        _cloudConfiguration = cloudConfiguration;
        _backendPlatformInfo = backendPlatformInfo;
        // The license is resolved only when IsDeku is false, so the field stays null on the other
        // platform.
        if (!_backendPlatformInfo.IsDeku)
            _teamBrainLicense = serviceProvider.GetRequiredService<TeamBrainLicense>();
    }

    /// <summary>
    /// A null user is treated as external rather than throwing.
    /// </summary>
    public static bool IsUserInternal(CommonUser? user)
    {
        if (user == null)
            return false;

        return user.OrganizationId == WelreLioOrganizationId;
    }

    /// <summary>
    /// A perpetual license covers a version only when the user's ServicesExpiry is strictly later
    /// than that version's time.
    /// </summary>
    static Dictionary<Version, DateTime> versionsToMinServicesExpiry = new()
    {
        { new Version(8,  0), new DateTime(1997, 12, 1) },
        { new Version(9,  0), new DateTime(2016, 01, 30) },
        { new Version(9,  1), new DateTime(2018, 06, 30) },
        { new Version(10, 0), new DateTime(2018, 10, 15) },
        { new Version(11, 0), new DateTime(2019, 11, 01) },
        { new Version(12, 0), new DateTime(2020, 11, 1) },
        { new Version(13, 0), new DateTime(2022, 09, 1) },
        { new Version(14, 0), new DateTime(2023, 09, 15) },
        { new Version(14, 9), new DateTime(2024, 10, 13) },
        { new Version(15, 0), new DateTime(2025, 09, 03) }
    };

    /// <summary>
    /// A new list is built on every read; with the table above the maximum is 15.0.
    /// </summary>
    private static Version MaxVersion
    {
        get { return new List<Version>(versionsToMinServicesExpiry.Keys).Max(); }
    }

    public Version GetMaxPerpetualVersion(CommonUser user, bool limitToCurrentVersion)
    {
        // Get the highest product version as licensed by the user's license key
        // If the result is 0.0, then the user does not have a valid perpetual version license key

        Version result = new Version(0, 0);

        if (_cloudConfiguration.IsEnterpriseServer)
            return result;

        if (!user.HasPerpetualLicense)
            return result;

        // Dictionary order does not matter, because each key is compared with the best match so
        // far. Example: a ServicesExpiry after the 13.0 time but not after the 14.0 time yields
        // 13.0.
        foreach (var kvpair in versionsToMinServicesExpiry)
        {
            if (kvpair.Key > result && kvpair.Value < user.ServicesExpiry)
                result = kvpair.Key;
        }

        // If limited to current version, and beyond enterprise server version check, return the backend version if backend version is less.
        if (limitToCurrentVersion && _backendPlatformInfo.ApplicationVersion < result)
            result = _backendPlatformInfo.ApplicationVersion;

        return result;
    }

    /// <summary>
    /// Compares the uncapped perpetual maximum with the requested major and minor, so a user with
    /// no perpetual license (0.0) fails any check from 0.1 upward.
    /// </summary>
    public bool IsPerpetualLicenseValidFor(CommonUser user, int versionMajor, int versionMinor)
    {
        return GetMaxPerpetualVersion(user, false) >= new Version(versionMajor, versionMinor);
    }

    /// <summary>
    /// Versions are packed as Major * 10 + Minor: 14.9 becomes 149 and 15.0 becomes 150. The
    /// outputs and the machine signature are then fed to LicenseUtilities to build the validation
    /// string.
    /// </summary>
    public void GetLicenseHashAndValidity(CommonUser user, string signature, out string licenseHashCheck, out int proVersion, out DateTime proVersionUntil)
    {
        LicenseUtilities generator = new LicenseUtilities(signature);
        if (_cloudConfiguration.IsEnterpriseServer)
        {
            // Enterprise servers always grant the newest table version until the TeamBrainLicense
            // expiry, whatever the user's own dates are.
            proVersion = MaxVersion.Major * 10 + MaxVersion.Minor;
            proVersionUntil = _teamBrainLicense!.ExpiryDateTime;
            licenseHashCheck = generator.GetValidationString(proVersionUntil, proVersion, user.AccountType);
            return;
        }

        proVersion = 0;
        proVersionUntil = DateTime.MinValue;
        // A perpetual license keeps its version for good, shown by DateTime.MaxValue as the
        // validity date.
        Version maxPerpetualVersionLicensed = GetMaxPerpetualVersion(user, false);
        if (maxPerpetualVersionLicensed > new Version(0, 0))
        {
            proVersion = maxPerpetualVersionLicensed.Major * 10 + maxPerpetualVersionLicensed.Minor;
            proVersionUntil = DateTime.MaxValue;
        }
        // An active trial or subscription overrides a smaller perpetual grant. Example: a
        // perpetual 13.0 (130) with services still running becomes 150, valid until the later of
        // the two expiry times.
        if (maxPerpetualVersionLicensed != MaxVersion)
        {
            DateTime maxExpiryDateTime = (user.TrialExpiryDateTime > user.ServicesExpiry) ? user.TrialExpiryDateTime : user.ServicesExpiry;
            if (maxExpiryDateTime > DateTime.UtcNow)
            {
                proVersion = MaxVersion.Major * 10 + MaxVersion.Minor;
                proVersionUntil = maxExpiryDateTime;
            }
        }
        licenseHashCheck = generator.GetValidationString(proVersionUntil, proVersion, user.AccountType);
    }

    public LoginResponse CreateLoginResponse(CommonUser user, List<Guid> groupIds, string messageForAboutDialog, string machineSignature)
    {
        string licenseHashCheck;
        int proVersion;
        DateTime proVersionUntil;
        GetLicenseHashAndValidity(user, machineSignature, out licenseHashCheck, out proVersion, out proVersionUntil);
        // A perpetual license that does not reach 9.0 gets this message even when a subscription
        // is active.
        if (user.HasPerpetualLicense && !IsPerpetualLicenseValidFor(user, 9, 0))
        {
            messageForAboutDialog = "License does not qualify for Version 9.";
        }
        else
        {
            // Without 9.0 perpetual coverage and with expired services, the caller's message is
            // replaced; otherwise it is passed through as given.
            if (!IsPerpetualLicenseValidFor(user, 9, 0) && user.ServicesExpiry < DateTime.UtcNow)
                messageForAboutDialog = "No active subscription found.";
        }

        // The expiry reported to the client is the later of the services and trial expiry times.
        DateTime expiry = user.ServicesExpiry;

        if (user.TrialExpiryDateTime > user.ServicesExpiry)
            expiry = user.TrialExpiryDateTime;

        return LoginResponse.CreateSuccess(
            user.Id,
            user.EmailAddress,
            user.Username,
            user.FirstName,
            user.LastName,
            user.AccountType,
            user.IsVerified,
            user.IsTwoFactorAuthEnabled,
            proVersion,
            proVersionUntil,
            licenseHashCheck,
            expiry,
            messageForAboutDialog,
            groupIds);
    }
}
