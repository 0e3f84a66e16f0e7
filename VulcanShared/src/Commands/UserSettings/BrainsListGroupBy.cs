/*
 * Declares the brains list "group by" menu section and three option commands that each store a
 * value for the BrainsListGroupOption user setting. Each option pairs a UserSettingType with a
 * BrainsListGroupOptions value and asks for the brains list page to be updated. IsChecked returns
 * true only for the option whose value equals the stored setting. Each class registers its string
 * id in the shared Venus.CommandBase.Ids table from a static constructor, which runs the first
 * time the type is used. The status option is also limited to backends whose BackendPlatformInfo
 * reports IsDeku.
 */
using WelreLio.Core.Model;
using VulcanShared.Pages;

namespace VulcanShared.Commands.UserSettings;

public class BrainsListGroupByCommand : MenuSectionCommandBase
{
    static BrainsListGroupByCommand()
    {
        // The id is written by type key, so running this again would overwrite the same entry
        // rather than adding a duplicate.
        Venus.CommandBase.Ids[typeof(BrainsListGroupByCommand)] = "BrainsList.GroupBy";
    }

    public BrainsListGroupByCommand(VulcanInteractionManager interactionManager) : base(interactionManager) { }
}

public class BrainsListGroupByFavoritesCommand : UserSettingsCommandBase
{
    static BrainsListGroupByFavoritesCommand()
    {
        Venus.CommandBase.Ids[typeof(BrainsListGroupByFavoritesCommand)] = "BrainsList.GroupByFavorites";
    }

    public BrainsListGroupByFavoritesCommand(VulcanInteractionManager interactionManager) : base(interactionManager) { }

    protected override UserSettingType UserSettingType => UserSettingType.BrainsListGroupOption;
    /// <summary>
    /// Boxed as object so the base class can treat any setting type alike; it must match the enum
    /// that IsChecked compares against.
    /// </summary>
    protected override object          UserSettingValue => BrainsListGroupOptions.Favorites;
    /// <summary>
    /// All three group options return true, since changing the grouping alters how the brains list
    /// page is laid out.
    /// </summary>
    protected override bool            ShouldUpdateBrainsListPage => true;
    /// <summary>
    /// Compares the stored group option with the same value this command writes, so after running
    /// it, this command reports itself as checked.
    /// </summary>
    protected override bool            IsChecked(WelreLio.Core.Model.UserSettings userSettings) => userSettings.BrainsListGroupOption == BrainsListGroupOptions.Favorites;
}

public class BrainsListGroupByAccessCommand : UserSettingsCommandBase
{
    static BrainsListGroupByAccessCommand()
    {
        Venus.CommandBase.Ids[typeof(BrainsListGroupByAccessCommand)] = "BrainsList.GroupByAccess";
    }

    public BrainsListGroupByAccessCommand(VulcanInteractionManager interactionManager) : base(interactionManager) { }

    protected override UserSettingType UserSettingType => UserSettingType.BrainsListGroupOption;
    protected override object          UserSettingValue => BrainsListGroupOptions.AccessType;
    protected override bool            ShouldUpdateBrainsListPage => true;
    protected override bool            IsChecked(WelreLio.Core.Model.UserSettings userSettings) => userSettings.BrainsListGroupOption == BrainsListGroupOptions.AccessType;
}

public class BrainsListGroupByStatusCommand : UserSettingsCommandBase
{
    static BrainsListGroupByStatusCommand()
    {
        Venus.CommandBase.Ids[typeof(BrainsListGroupByStatusCommand)] = "BrainsList.GroupByStatus";
    }

    public BrainsListGroupByStatusCommand(VulcanInteractionManager interactionManager) : base(interactionManager) { }

    protected override UserSettingType UserSettingType => UserSettingType.BrainsListGroupOption;
    protected override object          UserSettingValue => BrainsListGroupOptions.BrainStatus;
    protected override bool            ShouldUpdateBrainsListPage => true;
    /// <summary>
    /// Hidden unless the backend reports IsDeku; the other two group options keep the base
    /// visibility.
    /// </summary>
    public override    bool            IsVisible()       => InteractionManager.BackendPlatformInfo.IsDeku;
    protected override bool            IsChecked(WelreLio.Core.Model.UserSettings userSettings) => userSettings.BrainsListGroupOption == BrainsListGroupOptions.BrainStatus;
}
