using VulcanShared.Pages;

namespace VulcanShared.Commands;

public class ManageSharedPagesCommand : VulcanCommandBase
{
    static ManageSharedPagesCommand()
    {
        Ids[typeof(ManageSharedPagesCommand)] = "Thought.ManageSharedPages";
    }

    public ManageSharedPagesCommand(VulcanInteractionManager interactionManager) : base(interactionManager) { }

    /// <summary>
    /// On the Deku desktop shared pages are only offered while welrelio is not open.
    /// </summary>
    public override bool IsVisible() => IsThoughtAvailable && (!BackendPlatformInfo.IsDekuDesktop || BrainContext.Brain.BrainStatus != WelreLio.Client.BrainStatus.Local);
    public override bool CanExecute() => IsThoughtAvailable;
    protected override void Execute() => InteractionManager.PageContainer.ShowSharedLinksSettingsDialog();
}
