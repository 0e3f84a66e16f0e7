using System;
using System.Threading.Tasks;
using WelreLio.Core;
using WelreLio.Core.Model;
using WelreLio.Sys.Logging;
using Venus;
using VulcanShared.Pages;

namespace VulcanShared.Commands.Notes;

/// <summary>
/// Base class for contextual menu commands that map the right-clicked link
/// in the note editor to a specific thought-link relation.
/// </summary>
public abstract class NotesLinkAsCommandBase : NotesCommandBaseFullyAsync
{
    /// <summary>
    /// Static, so every subclass writes to this one logger.
    /// </summary>
    public static readonly WelreLio.Sys.Logging.ILogger logger = WelreLio.Sys.Logging.LogManager.GetLogger("VulcanShared.Commands.Notes.NotesLinkAsCommand");

    protected NotesLinkAsCommandBase(VulcanInteractionManager interactionManager) : base(interactionManager)
    {
    }

    /// <summary>
    /// The target relation this command should pin between the target
    /// thought and the active thought.
    /// </summary>
    protected abstract LinkRelation TargetRelation { get; }

    /// <summary>
    /// Re-evaluated by each entry point instead of being cached, so it reflects the editor's latest
    /// tooltip state; any missing piece makes it false.
    /// </summary>
    protected bool IsThoughtLinkContextAvailable()
    {
        var editor = InteractionManager?.InteractionContext?.NoteEditControl;
        if (editor is null || BrainContext?.ActiveThought is null) return false;
        if (!BrainContext.CanEditBrain()) return false;

        var targetThought = editor.LastLinkTooltipThought;
        if (targetThought is null) return false;

        var url = editor.LastLinkTooltipUrl;
        if (string.IsNullOrWhiteSpace(url) || !url.StartsWith("brain://", StringComparison.OrdinalIgnoreCase)) return false;

        // A thought from another brain, or the active thought itself, cannot be linked here.
        if (targetThought.BrainId != BrainContext.BrainId) return false;
        if (targetThought.Id == BrainContext.ActiveThought.Id) return false;

        return true;
    }

    public override Task<bool> IsVisibleAsync() =>
        Task.FromResult(IsThoughtLinkContextAvailable());

    public override Task<bool> CanExecuteAsync() =>
        Task.FromResult(IsThoughtLinkContextAvailable());

    public override async Task<bool> IsCheckedAsync()
    {
        // When no link exists the relation is null, and a null never equals TargetRelation, so the
        // item shows unchecked.
        var (relation, _) = await GetExistingRelationAndLinkIdAsync();
        return relation == TargetRelation;
    }

    protected override async Task ExecuteAsync()
    {
        if (!IsThoughtLinkContextAvailable()) return;

        // Read again after the check; the check does not hand its values back.
        var targetThought = InteractionManager?.InteractionContext?.NoteEditControl?.LastLinkTooltipThought;
        var activeThought = BrainContext?.ActiveThought;
        if (targetThought is null || activeThought is null) return;

        try
        {
            var (existingRelation, _) = await GetExistingRelationAndLinkIdAsync();
            // The link already has the requested relation, so nothing is written.
            if (existingRelation == TargetRelation) return;

            // The active thought goes first, matching the direction in which relations are
            // normalised on lookup.
            await BrainContext.CreateOrModifyLinkAsync(activeThought.Id, targetThought.Id, TargetRelation);
        }
        catch (ProUpgradeNoticeException ex)
        {
            // If there is no locator or current page, the message is simply not shown.
            InteractionManager.PageContainerLocator?.Current?.ShowProRequiredMessage(ex.Reason);
        }
        catch (Exception ex)
        {
            logger.Error(WelreLio.Sys.Logging.LogMessage.Create($"Exception linking thought {targetThought?.Id} as {TargetRelation}: {ex}"));
        }
    }

    /// <summary>
    /// Returns (null, null) both when the context check fails and when no link exists; callers
    /// cannot tell these cases apart.
    /// </summary>
    protected async Task<(LinkRelation? relation, Guid? linkId)> GetExistingRelationAndLinkIdAsync()
    {
        if (!IsThoughtLinkContextAvailable()) return (null, null);

        var editor = InteractionManager?.InteractionContext?.NoteEditControl;
        var targetThought = editor?.LastLinkTooltipThought;
        var activeThought = BrainContext?.ActiveThought;
        if (editor is null || targetThought is null || activeThought is null)
            return (null, null);

        var (existingLink, isLinkReversed) = await BrainContext.GetLinkBetweenThoughtsAsync(activeThought.Id, targetThought.Id);
        if (existingLink is null) return (null, null);

        // The lookup reports whether the stored link runs from the target to the active thought;
        // the relation is flipped so it reads from the active thought.
        var normalizedRelation = NormalizeRelation(existingLink.Relation, isLinkReversed);
        return (normalizedRelation, existingLink.Id);
    }

    private static LinkRelation NormalizeRelation(LinkRelation relation, bool isLinkReversed)
    {
        // Example: a stored Parent link that is reversed becomes Child, and reversed Child becomes
        // Parent. Jump and any other value pass through unchanged.
        return (relation, isLinkReversed) switch
        {
            (LinkRelation.Parent, true) => LinkRelation.Child,
            (LinkRelation.Child, true) => LinkRelation.Parent,
            _ => relation,
        };
    }
}

public class NotesLinkAsParentCommand : NotesLinkAsCommandBase
{
    static NotesLinkAsParentCommand()
    {
        CommandBase.Ids[typeof(NotesLinkAsParentCommand)] = "Notes.LinkAsParent";
    }

    public NotesLinkAsParentCommand(VulcanInteractionManager interactionManager) : base(interactionManager) { }

    protected override LinkRelation TargetRelation => LinkRelation.Parent;
}

public class NotesLinkAsJumpCommand : NotesLinkAsCommandBase
{
    static NotesLinkAsJumpCommand()
    {
        CommandBase.Ids[typeof(NotesLinkAsJumpCommand)] = "Notes.LinkAsJump";
    }

    public NotesLinkAsJumpCommand(VulcanInteractionManager interactionManager) : base(interactionManager) { }

    protected override LinkRelation TargetRelation => LinkRelation.Jump;
}

public class NotesLinkAsChildCommand : NotesLinkAsCommandBase
{
    static NotesLinkAsChildCommand()
    {
        CommandBase.Ids[typeof(NotesLinkAsChildCommand)] = "Notes.LinkAsChild";
    }

    public NotesLinkAsChildCommand(VulcanInteractionManager interactionManager) : base(interactionManager) { }

    protected override LinkRelation TargetRelation => LinkRelation.Child;
}

public class NotesNoMappedLinkCommand : NotesLinkAsCommandBase
{
    static NotesNoMappedLinkCommand()
    {
        CommandBase.Ids[typeof(NotesNoMappedLinkCommand)] = "Notes.NoMappedLink";
    }

    public NotesNoMappedLinkCommand(VulcanInteractionManager interactionManager) : base(interactionManager) { }

    protected override LinkRelation TargetRelation => LinkRelation.NoValue;

    public override Task<bool> IsVisibleAsync() =>
        Task.FromResult(IsThoughtLinkContextAvailable());

    /// <summary>
    /// Enabled only when there is an existing link to remove.
    /// </summary>
    public override async Task<bool> CanExecuteAsync()
    {
        if (!IsThoughtLinkContextAvailable()) return false;

        var (relation, _) = await GetExistingRelationAndLinkIdAsync();
        return relation is not null;
    }

    public override async Task<bool> IsCheckedAsync()
    {
        var (relation, _) = await GetExistingRelationAndLinkIdAsync();
        // Checked exactly when no link exists, the inverse of the base rule.
        return relation is null;
    }

    protected override async Task ExecuteAsync()
    {
        // A lighter check than the base one; GetExistingRelationAndLinkIdAsync still applies the
        // full check and returns nulls when it fails.
        if (InteractionManager?.InteractionContext?.NoteEditControl is null || BrainContext?.ActiveThought is null) return;

        var (existingRelation, existingLinkId) = await GetExistingRelationAndLinkIdAsync();

        // No link means nothing to delete.
        if (existingRelation is null || existingLinkId is null) return;

        try
        {
            await BrainContext.DeleteLinkAsync(existingLinkId.Value);
        }
        catch (ProUpgradeNoticeException ex)
        {
            InteractionManager.PageContainerLocator?.Current?.ShowProRequiredMessage(ex.Reason);
        }
        catch (Exception ex)
        {
            logger.Error(WelreLio.Sys.Logging.LogMessage.Create($"Exception removing link {existingLinkId}: {ex}"));
        }
    }
}
