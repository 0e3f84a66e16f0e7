/*
 * Base class for commands that write one user setting. A subclass supplies the setting type, the
 * value to store, how to read its checked state from the settings, and which pages to refresh.
 * ExecuteAsync saves the value and then updates the brains list page or the brain page as those
 * flags ask.
 */
using WelreLio.Core.Model;
using VulcanShared.Pages;
using WelreLio.Sys.Logging;
using WelreLio.Sys;

namespace VulcanShared.Commands.UserSettings;

public abstract class UserSettingsCommandBase : VulcanCommandBaseAsync
{
    private static readonly ILogger logger = LogManager.GetLogger("VulcanShared.Commands.UserSettings.UserSettingsCommandBase");

    protected UserSettingsCommandBase(VulcanInteractionManager interactionManager) : base(interactionManager)
    {
    }

    // user settings commands do not appear on the toolbar
    public override bool IsAllowedOnToolbar => false;

    /// <summary>
    /// Subclasses must override this; the Unknown default makes ExecuteAsync log an error and save
    /// nothing.
    /// </summary>
    protected virtual UserSettingType UserSettingType => UserSettingType.Unknown;

    protected virtual object UserSettingValue => new object();

    protected virtual bool IsChecked(WelreLio.Core.Model.UserSettings userSettings)
    {
        return false;
    }

    protected virtual bool ShouldUpdateBrainsListPage => false;

    protected virtual bool ShouldUpdateBrainPage => false;

    public override bool IsChecked()
    {
        // The checked state is always computed from the current client settings, through the
        // subclass's own check.
        return IsChecked(InteractionManager.ClientInfo.UserSettings);
    }

    protected override Task ExecuteAsync()
    {
        if (UserSettingType == UserSettingType.Unknown)
        {
            logger.Error("UserSettingsCommandBase.ExecuteAsync: UserSettingType is Unknown");
            return Task.CompletedTask;
        }

        // The setting is saved before any page refresh, so redrawn pages read the new value.
        InteractionManager.ClientInfo.SetUserSettingAndSave(UserSettingType, UserSettingValue);

        if (ShouldUpdateBrainsListPage)
        {
            // Skipped when no brains list page is open.
            InteractionManager.BrainsListPage?.Update();
        }
        if (ShouldUpdateBrainPage)
        {
            // RerenderAsync is not awaited, so the command finishes before welrelio page has
            // redrawn.
            InteractionManager.InteractionContext?.RerenderAsync(true).EnableExceptionLogging("UserSettingsCommandBase.ExecuteAsync");
        }
        return Task.CompletedTask;
    }
}
