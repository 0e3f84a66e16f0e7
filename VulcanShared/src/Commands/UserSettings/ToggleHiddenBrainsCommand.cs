/*
 * Toggles whether hidden brains are shown in the brains list, and redraws the page after saving.
 */
using WelreLio.Core.Model;
using VulcanShared.Pages;

namespace VulcanShared.Commands.UserSettings;

public class ToggleHiddenBrainsCommand : UserSettingsCommandBase
{
    public ToggleHiddenBrainsCommand(VulcanInteractionManager interactionManager) : base(interactionManager)
    {
    }

    static ToggleHiddenBrainsCommand()
    {
        Ids[typeof(ToggleHiddenBrainsCommand)] = "BrainsList.ToggleHiddenBrains";
    }
    protected override UserSettingType UserSettingType => UserSettingType.ShowHiddenBrains;

    /// <summary>
    /// The value is the negation of the current setting, read at execution time, so each run flips
    /// it.
    /// </summary>
    protected override object UserSettingValue => ! InteractionManager.ClientInfo.UserSettings.ShowHiddenBrains;

    protected override bool ShouldUpdateBrainsListPage=>true;

    public override string Title()
    {
        // Without a brains list page, the title is an empty string.
        return InteractionManager.BrainsListPage?.GetHiddenBrainsLabel() ?? "";
    }

    public override bool IsVisible()
    {
        // With no page the count is null, and null > 0 is false, so the command is hidden.
        return InteractionManager.BrainsListPage?.HiddenBrainIds.Count > 0;
    }
}
