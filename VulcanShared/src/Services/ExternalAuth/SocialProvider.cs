namespace VulcanShared.Services.ExternalAuth;

/// <summary>
/// Platform-agnostic enum of social identity providers.
/// </summary>
public enum SocialProvider
{
    /// <summary>
    /// The values are explicit, so keep each one fixed when adding or reordering members.
    /// </summary>
    Google=0,
    Apple=1,
    Microsoft=2,
    Github = 3,
    LinkedIn=4,
    Facebook=5,
    X=6,
    Slack=7
}
