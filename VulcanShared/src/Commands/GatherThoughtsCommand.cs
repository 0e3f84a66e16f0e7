/*
 * Toggles the brain's Gather Thoughts setting. The command is shown only when navigation is shown
 * with a left-right plex layout. It shows as checked when the setting is on, and executing it
 * stores the inverted value as text through the interaction manager.
 */
using WelreLio.Core.Model;
using VulcanShared.Pages;

namespace VulcanShared.Commands;

public class GatherThoughtsCommand : VulcanCommandBaseAsync
{
    static GatherThoughtsCommand()
    {
        Ids[typeof(GatherThoughtsCommand)] = "View.GatherThoughts";
    }

    public GatherThoughtsCommand(VulcanInteractionManager interactionManager)
        : base(interactionManager)
    {
    }

    public override bool IsVisible()
    {
        if (!IsBrainContextAvailable)
            return false;
        var brainSettings = BrainSettings;
        if (brainSettings == null)
            return false;
        return brainSettings.ShowNav && brainSettings.PlexLayout == PlexLayout.LeftRight;
    }

    public override bool IsChecked()
    {
        return IsBrainContextAvailable && BrainSettings.GatherThoughts;
    }

    protected override async Task ExecuteAsync()
    {
        // bool.ToString gives "True" or "False", so ToLower makes the stored value "true" or
        // "false".
        await InteractionManager.SetBrainSettingAsync(BrainSettingKey.Gather_Thoughts, (!BrainSettings.GatherThoughts).ToString().ToLower());
    }
}
