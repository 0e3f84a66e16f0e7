/*
 * Toggles whether search previews appear on hover and saves the setting, without redrawing any
 * page.
 */
using WelreLio.Core.Model;
using VulcanShared.Pages;

namespace VulcanShared.Commands.UserSettings;

public class ToggleShowSearchPreviewsOnHoverCommand : UserSettingsCommandBase
{
    public ToggleShowSearchPreviewsOnHoverCommand(VulcanInteractionManager interactionManager) : base(interactionManager)
    {
    }

    static ToggleShowSearchPreviewsOnHoverCommand()
    {
        Ids[typeof(ToggleShowSearchPreviewsOnHoverCommand)] = "View.ToggleShowSearchPreviewsOnHover";
    }

    protected override UserSettingType UserSettingType => UserSettingType.ShowSearchPreviewsOnHover;

    /// <summary>
    /// The value is the negation of the current setting, read at execution time, so each run flips
    /// it.
    /// </summary>
    protected override object UserSettingValue => ! InteractionManager.ClientInfo.UserSettings.ShowSearchPreviewsOnHover;

    protected override bool IsChecked(WelreLio.Core.Model.UserSettings userSettings)
    {
        // The checked mark follows the saved flag.
        return userSettings.ShowSearchPreviewsOnHover;
    }
}
