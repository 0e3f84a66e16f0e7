namespace WelreLio.Cloud.Core.Model;

/// <summary>
/// Where a sign-in came from; stored in AuthenticationLogEntry.
/// </summary>
public enum AuthenticationSourceType
{
    Undefined = 0,
    Vulcan = 1,
    AppBrowser = 2,
    MobileApp = 3,
}

/// <summary>
/// Outcome of one sign-in attempt; stored in AuthenticationLogEntry.
/// </summary>
public enum AuthenticationResultStatus
{
    Undefined = 0,
    Success = 1,
    Failed = 2,
    ServerError = 3,
}
