/*
 * Declares the brains list "sort by" menu section and two option commands that write the
 * BrainsListSortOption user setting. Each option supplies the setting type, the value to store and
 * an IsChecked test against the stored sort option, and asks for the brains list page to be
 * updated. Ids are registered in Venus.CommandBase.Ids by static constructors when each type is
 * first used.
 */
using WelreLio.Core.Model;
using VulcanShared.Pages;

namespace VulcanShared.Commands.UserSettings;

public class BrainsListSortByCommand : MenuSectionCommandBase
{
    static BrainsListSortByCommand()
    {
        Venus.CommandBase.Ids[typeof(BrainsListSortByCommand)] = "BrainsList.SortBy";
    }

    public BrainsListSortByCommand(VulcanInteractionManager interactionManager) : base(interactionManager) { }
}

public class BrainsListSortByNameCommand : UserSettingsCommandBase
{
    static BrainsListSortByNameCommand()
    {
        Venus.CommandBase.Ids[typeof(BrainsListSortByNameCommand)] = "BrainsList.SortByName";
    }

    public BrainsListSortByNameCommand(VulcanInteractionManager interactionManager) : base(interactionManager) { }

    protected override UserSettingType UserSettingType => UserSettingType.BrainsListSortOption;
    /// <summary>
    /// Stored as the setting value when chosen; IsChecked below tests for the same value.
    /// </summary>
    protected override object          UserSettingValue => BrainsListSortOptions.Name;
    protected override bool            ShouldUpdateBrainsListPage => true;
    protected override bool            IsChecked(WelreLio.Core.Model.UserSettings userSettings) => userSettings.BrainsListSortOption == BrainsListSortOptions.Name;
}

public class BrainsListSortByRecentCommand : UserSettingsCommandBase
{
    static BrainsListSortByRecentCommand()
    {
        Venus.CommandBase.Ids[typeof(BrainsListSortByRecentCommand)] = "BrainsList.SortByRecent";
    }

    public BrainsListSortByRecentCommand(VulcanInteractionManager interactionManager) : base(interactionManager) { }

    protected override UserSettingType UserSettingType => UserSettingType.BrainsListSortOption;
    /// <summary>
    /// The "Recent" command stores LastAccessed, not a value named Recent, so keep this and
    /// IsChecked in step if either changes.
    /// </summary>
    protected override object          UserSettingValue => BrainsListSortOptions.LastAccessed;
    protected override bool            ShouldUpdateBrainsListPage => true;
    /// <summary>
    /// Uses the same LastAccessed value as UserSettingValue, so the command shows as checked only
    /// when that sort is stored.
    /// </summary>
    protected override bool            IsChecked(WelreLio.Core.Model.UserSettings userSettings) => userSettings.BrainsListSortOption == BrainsListSortOptions.LastAccessed;
}
