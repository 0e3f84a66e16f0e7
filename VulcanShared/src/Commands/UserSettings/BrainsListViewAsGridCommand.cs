/*
 * Sets the brains list view option to Grid, saves it, and redraws the brains list page.
 */
using WelreLio.Core.Model;
using VulcanShared.Pages;

namespace VulcanShared.Commands.UserSettings;

public class BrainsListViewAsGridCommand : UserSettingsCommandBase
{
    public BrainsListViewAsGridCommand(VulcanInteractionManager interactionManager) : base(interactionManager)
    {
    }

    static BrainsListViewAsGridCommand()
    {
        Ids[typeof(BrainsListViewAsGridCommand)] = "BrainsList.ViewAsGrid";
    }

    protected override UserSettingType UserSettingType => UserSettingType.BrainsListViewOption;

    protected override object UserSettingValue => BrainsListViewOptions.Grid;

    /// <summary>
    /// The page is redrawn after saving so the grid layout appears at once.
    /// </summary>
    protected override bool ShouldUpdateBrainsListPage=>true;

    protected override bool IsChecked(WelreLio.Core.Model.UserSettings userSettings)
    {
        // Checked only while the saved option is Grid.
        return userSettings.BrainsListViewOption == BrainsListViewOptions.Grid;
    }
}
