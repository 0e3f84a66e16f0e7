using WelreLio.Core.Model;
using VulcanShared.Pages;

namespace VulcanShared.Commands.UserSettings;

/// <summary>
/// Toggles whether edit controls stay visible; offered only where the user can write and is not on
/// a phone.
/// </summary>
public class ToggleAlwaysShowEditControlsCommand : UserSettingsCommandBase
{
    public ToggleAlwaysShowEditControlsCommand(VulcanInteractionManager interactionManager) : base(interactionManager)
    {
    }

    static ToggleAlwaysShowEditControlsCommand()
    {
        Ids[typeof(ToggleAlwaysShowEditControlsCommand)] = "ThoughtProperties.AlwaysShowEditControls";
    }
    protected override UserSettingType UserSettingType => UserSettingType.AlwaysShowEditControls;

    /// <summary>
    /// Flips the stored value at execution time, so the menu check and the saved value stay in
    /// step.
    /// </summary>
    protected override object UserSettingValue => ! InteractionManager.ClientInfo.UserSettings.AlwaysShowEditControls;

    /// <summary>
    /// Welrelio page is rerendered so the controls appear or disappear immediately.
    /// </summary>
    protected override bool ShouldUpdateBrainPage=>true;

    public override bool IsVisible()
    {
        // Welrelio context is checked first so that BrainContext.Brain is never read when it is
        // unavailable.
        return IsBrainContextAvailable && BrainContext.Brain.AccessContext.CanWrite && !InteractionManager.VenusSession.IsPhoneUser;
    }

    public override bool CanExecute()
    {
        // Execution follows visibility, so a hidden command cannot be run through a shortcut.
        return IsVisible();
    }

    protected override bool IsChecked(WelreLio.Core.Model.UserSettings userSettings)
    {
        return userSettings.AlwaysShowEditControls;
    }


}
