/*
 * Choices for the layout a plex uses by default.
 */
namespace WelreLio.Client
{
    public enum DefaultPlexLayoutPreferences
    {
        Normal,
        Outline,
        MindMap,
        NormalPlusOne
    }
}
