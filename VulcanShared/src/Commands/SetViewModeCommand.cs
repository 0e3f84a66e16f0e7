/*
 * Commands that choose the content view mode, hidden for phone users. Each subclass of
 * SetViewModeCommandBase fixes one ContentViewMode, either Plex or Content. Such a command shows
 * as checked when the brain setting matches its mode. Executing it switches to that mode, or, if
 * the mode is already active, switches back to Split, so each command toggles between its mode and
 * Split. SetViewModeCommand is a menu section command with the same visibility rule.
 */
using WelreLio.Core.Model;
using VulcanShared.Pages;

namespace VulcanShared.Commands;

public abstract class SetViewModeCommandBase : VulcanCommandBaseAsync
{
    /// <summary>
    /// Init-only, set by each subclass constructor; it is compared with, and written to, the
    /// brain's content view mode.
    /// </summary>
    protected ContentViewMode ContentViewMode { get; init; }

    protected SetViewModeCommandBase(VulcanInteractionManager interactionManager)
        : base(interactionManager)
    {
    }

    public override bool IsVisible()
    {
        return IsBrainContextAvailable && InteractionManager.VenusSession.IsPhoneUser == false;
    }

    public override bool CanExecute()
    {
        // Enablement follows visibility, so phone users and sessions without a brain context can't
        // run it.
        return IsVisible();
    }

    public override bool IsChecked()
    {
        return IsBrainContextAvailable && BrainSettings.ContentViewMode == ContentViewMode;
    }

    protected override async Task ExecuteAsync()
    {
        // Example: if the mode is Split, SetPlexViewModeCommand switches it to Plex; run again
        // while Plex is active, it goes back to Split.
        if (BrainSettings.ContentViewMode != ContentViewMode)
        {
            // The null-forgiving operator assumes an interaction context exists whenever the
            // command runs.
            await InteractionManager.InteractionContext!.UpdateContentViewModeAsync(ContentViewMode);
        }
        else
        {
            ContentViewMode contentViewMode = ContentViewMode.Split;
            await InteractionManager.InteractionContext!.UpdateContentViewModeAsync(contentViewMode);
        }
    }
}

public class SetViewModeCommand : MenuSectionCommandBase
{
    static SetViewModeCommand()
    {
        Ids[typeof(SetViewModeCommand)] = "View.SetViewMode";
    }

    public SetViewModeCommand(VulcanInteractionManager interactionManager)
        : base(interactionManager)
    {
    }

    public override bool IsVisible()
    {
        // Uses the same condition as SetViewModeCommandBase.IsVisible.
        return IsBrainContextAvailable && InteractionManager.VenusSession.IsPhoneUser == false;
    }
}

public class SetPlexViewModeCommand : SetViewModeCommandBase
{
    static SetPlexViewModeCommand()
    {
        Ids[typeof(SetPlexViewModeCommand)] = "View.SetPlexViewMode";
    }

    public SetPlexViewModeCommand(VulcanInteractionManager interactionManager)
        : base(interactionManager)
    {
        ContentViewMode = ContentViewMode.Plex;
    }
}

public class SetContentViewModeCommand : SetViewModeCommandBase
{
    static SetContentViewModeCommand()
    {
        Ids[typeof(SetContentViewModeCommand)] = "View.SetContentViewMode";
    }

    public SetContentViewModeCommand(VulcanInteractionManager interactionManager)
        : base(interactionManager)
    {
        ContentViewMode = ContentViewMode.Content;
    }
}
