namespace WelreLio.Client.ShadowPlex;

/// <summary>
/// The layout behind PlexLayout.OutlineOnLeft: the same thoughts and links as the normal layout,
/// which the plex then draws as an outline on the left. MindmapLayout builds on it.
/// </summary>
public class OutlineLayout : NormalLayout
{
}
