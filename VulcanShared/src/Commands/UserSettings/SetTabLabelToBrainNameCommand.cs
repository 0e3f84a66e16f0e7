/*
 * Sets the tab label setting to the brain name, saves it through the base command, then asks the
 * brain tabs to refresh their labels.
 */
using Microsoft.Extensions.DependencyInjection;
using WelreLio.Core.Model;
using VulcanShared.Pages;
using VulcanShared.Services;

namespace VulcanShared.Commands.UserSettings;

public class SetTabLabelToBrainNameCommand : UserSettingsCommandBase
{
    public SetTabLabelToBrainNameCommand(VulcanInteractionManager interactionManager) : base(interactionManager)
    {
    }

    static SetTabLabelToBrainNameCommand()
    {
        Ids[typeof(SetTabLabelToBrainNameCommand)] = "MainMenu.File.SetTabLabelToBrainName";
    }

    protected override UserSettingType UserSettingType => UserSettingType.TabLabel;

    protected override object UserSettingValue => TabLabelType.BrainName;

    protected override bool IsChecked(WelreLio.Core.Model.UserSettings userSettings)
    {
        return userSettings.TabLabel == TabLabelType.BrainName;
    }

    protected override Task ExecuteAsync()
    {
        // The base command saves the setting and returns an already completed task, so the setting
        // is stored before the tabs are updated.
        base.ExecuteAsync();
        // Runs after the save so the tabs read the new label setting.
        InteractionManager.ServiceProvider.GetRequiredService<BrainTabEventBus>().RequestUpdateBrainTabs();
        return Task.CompletedTask;
    }
}
