/*
 * Sets the brains list view option to List, saves it, and redraws the brains list page.
 */
using WelreLio.Core.Model;
using VulcanShared.Pages;
using WelreLio.Sys;

namespace VulcanShared.Commands.UserSettings;

public class BrainsListViewAsListCommand : UserSettingsCommandBase
{
    public BrainsListViewAsListCommand(VulcanInteractionManager interactionManager) : base(interactionManager)
    {
    }

    static BrainsListViewAsListCommand()
    {
        Ids[typeof(BrainsListViewAsListCommand)] = "BrainsList.ViewAsList";
    }
    protected override UserSettingType UserSettingType => UserSettingType.BrainsListViewOption;

    protected override object UserSettingValue => BrainsListViewOptions.List;

    /// <summary>
    /// The page is redrawn after saving so the list layout appears at once.
    /// </summary>
    protected override bool ShouldUpdateBrainsListPage=>true;

    protected override bool IsChecked(WelreLio.Core.Model.UserSettings userSettings)
    {
        // Checked only while the saved option is List.
        return userSettings.BrainsListViewOption == BrainsListViewOptions.List;
    }
}
