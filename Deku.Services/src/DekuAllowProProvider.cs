/*
 * Grants Pro access from the desktop settings alone: LVUntil must be later than the current UTC
 * time, and when LVer is positive the app version must not exceed it. Team-brain access also needs
 * the TeamBrain account type, and the per-user methods ignore their userId argument.
 */
using WelreLio.Core;

namespace Deku.Services;

public class DekuAllowProProvider : IAllowProProvider
{
    private readonly DesktopSettings _settings;
    private readonly BackendPlatformInfo _backendPlatformInfo;

    public bool AllowPro
    {
        get
        {
            bool allowsVersion;

            if (_settings.LVer > 0)
            {
                // Major and minor are joined as text, so version 3.12 gives 312; with LVer 310 the
                // version check fails.
                allowsVersion = int.Parse($"{_backendPlatformInfo.ApplicationVersion.Major}{_backendPlatformInfo.ApplicationVersion.Minor}") <= _settings.LVer;
            }
            else
            {
                allowsVersion = true;
            }

            // Both conditions must hold; the non-short-circuit & evaluates both before combining
            // them.
            return _settings.LVUntil > DateTime.UtcNow & allowsVersion;
        }
    }

    public bool AllowTeamBrain => AllowPro && _settings.AccountType == WelreLio.Core.Model.AccountType.TeamBrain;

    public DekuAllowProProvider(DesktopSettings settings, BackendPlatformInfo backendPlatformInfo)
    {
        _settings = settings;
        _backendPlatformInfo = backendPlatformInfo;
    }

    public bool GetAllowPro(Guid userId)
    {
        return AllowPro;
    }

    public bool GetAllowTeamBrain(Guid userId)
    {
        return AllowTeamBrain;
    }

    public bool GetAllowAdmin(Guid userId)
    {
        return false;
    }

    public DateTime GetServicesExpiry(Guid userId)
    {
        return _settings.ServicesUntil;
    }
}
