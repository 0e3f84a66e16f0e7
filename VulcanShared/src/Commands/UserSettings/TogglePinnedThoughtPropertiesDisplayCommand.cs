/*
 * Toggles the pinned thought properties display setting and redraws the brain page so the
 * properties panel follows. The command is hidden for phone users.
 */
using WelreLio.Core.Model;
using VulcanShared.Pages;

namespace VulcanShared.Commands.UserSettings;

public class TogglePinnedThoughtPropertiesDisplayCommand : UserSettingsCommandBase
{
    public TogglePinnedThoughtPropertiesDisplayCommand(VulcanInteractionManager interactionManager) : base(interactionManager)
    {
    }

    static TogglePinnedThoughtPropertiesDisplayCommand()
    {
        Ids[typeof(TogglePinnedThoughtPropertiesDisplayCommand)] = "ThoughtProperties.TogglePinnedThoughtPropertiesDisplay";
    }

    public override bool IsVisible()
    {
        // Phone users never see this command.
        return !InteractionManager.VenusSession.IsPhoneUser;
    }

    protected override UserSettingType UserSettingType => UserSettingType.PinnedThoughtPropertiesDisplay;

    /// <summary>
    /// The value is the negation of the current setting, read at execution time, so each run flips
    /// it.
    /// </summary>
    protected override object UserSettingValue => ! InteractionManager.ClientInfo.UserSettings.PinnedThoughtPropertiesDisplay;

    /// <summary>
    /// Welrelio page is rerendered so the properties panel reflects the new mode.
    /// </summary>
    protected override bool ShouldUpdateBrainPage=>true;

    protected override bool IsChecked(WelreLio.Core.Model.UserSettings userSettings)
    {
        // The checked mark follows the saved flag.
        return userSettings.PinnedThoughtPropertiesDisplay;
    }


}
