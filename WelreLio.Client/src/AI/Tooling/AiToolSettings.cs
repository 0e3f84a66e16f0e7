using WelreLio.Core.Model;

namespace WelreLio.Client.AI.Tooling;

/// <summary>
/// The user's settings the brain tools read while they run, set once at startup.
/// </summary>
public static class AiToolSettings
{
    private static UserSettings? userSettings;

    public static void Initialize(UserSettings settings) => userSettings = settings;

    /// <summary>Private thoughts are hidden from the AI unless the user lets it access them.</summary>
    public static bool ShouldFilterPrivateThoughts => userSettings?.AiCanAccessPrivateThoughts != true;

    /// <summary>The host that absolute brain thought links are made with.</summary>
    public static string BrainThoughtLinkRemoteHost { get; set; } = string.Empty;
}
