/*
 * Sets the tab label setting to the thought name, saves it through the base command, then asks the
 * brain tabs to refresh their labels.
 */
using Microsoft.Extensions.DependencyInjection;
using VulcanShared.Pages;
using WelreLio.Core.Model;
using VulcanShared.Services;

namespace VulcanShared.Commands.UserSettings;

public class SetTabLabelToThoughtNameCommand : UserSettingsCommandBase
{
    public SetTabLabelToThoughtNameCommand(VulcanInteractionManager interactionManager) : base(interactionManager)
    {
    }

    static SetTabLabelToThoughtNameCommand()
    {
        Ids[typeof(SetTabLabelToThoughtNameCommand)] = "MainMenu.File.SetTabLabelToThoughtName";
    }

    protected override UserSettingType UserSettingType => UserSettingType.TabLabel;

    protected override object UserSettingValue => TabLabelType.ThoughtName;

    protected override bool IsChecked(WelreLio.Core.Model.UserSettings userSettings)
    {
        return userSettings.TabLabel == TabLabelType.ThoughtName;
    }

    protected override Task ExecuteAsync()
    {
        // The base command saves the setting synchronously and returns an already completed task,
        // so the new value is stored before the next step.
        base.ExecuteAsync();
        // Runs after the save so each tab relabels using the thought name.
        InteractionManager.ServiceProvider.GetRequiredService<BrainTabEventBus>().RequestUpdateBrainTabs();
        return Task.CompletedTask;
    }
}
