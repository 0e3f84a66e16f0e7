/*
 * Defines the notes formatting commands and a few related link commands. The style commands (bold,
 * italic and others) add only their ids and inherit a checked state that asks the notes editor
 * whether the command with that Id is active at the cursor. NotesFormattingCommand registers an id
 * for the formatting menu section. Remove, copy and paste formatting derive from the plain notes
 * base and so get no editor-driven checked state. LinkMentionCommand turns the last hovered
 * mention into a link to its thought, when the brain is writable.
 */
using WelreLio.Core.Model;
using VulcanShared.Pages;
using VulcanShared.Services;
using Venus.Controls;

namespace VulcanShared.Commands.Notes;

/// <summary>
/// Shared base for formatting commands whose checked state mirrors the editor.
/// </summary>
public abstract class NotesFormattingCommandBaseFullyAsync : NotesCommandBaseFullyAsync
{
    protected NotesFormattingCommandBaseFullyAsync(VulcanInteractionManager interactionManager) : base(interactionManager)
    {
    }

    public override async Task<bool> IsCheckedAsync()
    {
        // If any step of the chain is null, task is null and the result is false; otherwise the
        // editor's answer for this command's Id is awaited.
        var task = InteractionManager?.InteractionContext?.NoteEditControl?.NotesEditor?.IsCommandCheckedAsync(Id);
        return task != null && await task;
    }
}

/// <summary>
/// Registers the id of the formatting menu section and adds no behaviour of its own.
/// </summary>
public class NotesFormattingCommand : MenuSectionCommandBase
{
    public NotesFormattingCommand(VulcanInteractionManager interactionManager) : base(interactionManager)
    {
    }

    static NotesFormattingCommand()
    {
        Ids[typeof(NotesFormattingCommand)] = "Notes.Formatting";
    }
}

/// <summary>
/// Derives from the plain notes base, not the formatting base, so it reports no checked state from
/// the editor.
/// </summary>
public class NotesFormattingRemoveCommand : NotesCommandBaseFullyAsync
{
    static NotesFormattingRemoveCommand()
    {
        Ids[typeof(NotesFormattingRemoveCommand)] = "Notes.Formatting.Remove";
    }

    public NotesFormattingRemoveCommand(VulcanInteractionManager interactionManager) : base(interactionManager)
    {
    }
}

/// <summary>
/// Each style subclass only registers its id; the checked state comes from the shared base, queried
/// with that id.
/// </summary>
public class NotesFormattingBoldCommand : NotesFormattingCommandBaseFullyAsync
{
    static NotesFormattingBoldCommand()
    {
        Ids[typeof(NotesFormattingBoldCommand)] = "Notes.Formatting.Bold";
    }

    public NotesFormattingBoldCommand(VulcanInteractionManager interactionManager) : base(interactionManager)
    {
    }
}

public class NotesFormattingItalicCommand : NotesFormattingCommandBaseFullyAsync
{
    static NotesFormattingItalicCommand()
    {
        Ids[typeof(NotesFormattingItalicCommand)] = "Notes.Formatting.Italic";
    }

    public NotesFormattingItalicCommand(VulcanInteractionManager interactionManager) : base(interactionManager)
    {
    }
}

public class NotesFormattingUnderlineCommand : NotesFormattingCommandBaseFullyAsync
{
    static NotesFormattingUnderlineCommand()
    {
        Ids[typeof(NotesFormattingUnderlineCommand)] = "Notes.Formatting.Underline";
    }

    public NotesFormattingUnderlineCommand(VulcanInteractionManager interactionManager) : base(interactionManager)
    {
    }
}

public class NotesFormattingStrikeCommand : NotesFormattingCommandBaseFullyAsync
{
    static NotesFormattingStrikeCommand()
    {
        Ids[typeof(NotesFormattingStrikeCommand)] = "Notes.Formatting.Strike";
    }

    public NotesFormattingStrikeCommand(VulcanInteractionManager interactionManager) : base(interactionManager)
    {
    }
}

public class NotesFormattingCodeCommand : NotesFormattingCommandBaseFullyAsync
{
    static NotesFormattingCodeCommand()
    {
        Ids[typeof(NotesFormattingCodeCommand)] = "Notes.Formatting.Code";
    }

    public NotesFormattingCodeCommand(VulcanInteractionManager interactionManager) : base(interactionManager)
    {
    }
}

public class NotesFormattingSuperscriptCommand : NotesFormattingCommandBaseFullyAsync
{
    static NotesFormattingSuperscriptCommand()
    {
        Ids[typeof(NotesFormattingSuperscriptCommand)] = "Notes.Formatting.Superscript";
    }

    public NotesFormattingSuperscriptCommand(VulcanInteractionManager interactionManager) : base(interactionManager)
    {
    }
}

public class NotesFormattingSubscriptCommand : NotesFormattingCommandBaseFullyAsync
{
    static NotesFormattingSubscriptCommand()
    {
        Ids[typeof(NotesFormattingSubscriptCommand)] = "Notes.Formatting.Subscript";
    }

    public NotesFormattingSubscriptCommand(VulcanInteractionManager interactionManager) : base(interactionManager)
    {
    }
}

/// <summary>
/// Copy and paste formatting, like Remove, derive from the plain notes base and carry only their
/// ids.
/// </summary>
public class NotesCopyFormattingCommand : NotesCommandBaseFullyAsync
{
    static NotesCopyFormattingCommand()
    {
        Ids[typeof(NotesCopyFormattingCommand)] = "Notes.CopyFormatting";
    }

    public NotesCopyFormattingCommand(VulcanInteractionManager interactionManager) : base(interactionManager)
    {
    }
}

public class NotesPasteFormattingCommand : NotesCommandBaseFullyAsync
{
    static NotesPasteFormattingCommand()
    {
        Ids[typeof(NotesPasteFormattingCommand)] = "Notes.PasteFormatting";
    }

    public NotesPasteFormattingCommand(VulcanInteractionManager interactionManager) : base(interactionManager)
    {
    }
}

/// <summary>
/// Offered when the last tooltip is a mention, and converts that mention into a real link to its
/// thought.
/// </summary>
public class LinkMentionCommand : NotesCommandBaseFullyAsync
{
    static LinkMentionCommand()
    {
        Ids[typeof(LinkMentionCommand)] = "Notes.LinkMention";
    }

    public LinkMentionCommand(VulcanInteractionManager interactionManager) : base(interactionManager)
    {
    }

    private Thought? Thought => InteractionManager?.InteractionContext?.NoteEditControl?.LastLinkTooltipThought;

    public override Task<string> TitleAsync()
    {
        // Formats the title with the tooltip thought's cleaned-up name.
        return Task.FromResult(Localizer.Format("Commands.Notes.LinkMention", Thought!.CleanedUpName));
    }

    public override async Task<bool> CanExecuteAsync()
    {
        return await IsVisibleAsync();
    }

    public override Task<bool> IsVisibleAsync()
    {
        // && stops at the first false term, so the brain and the edit control are read only once a
        // tooltip thought exists, which also implies the edit control is present.
        return Task.FromResult(
            Thought != null 
            && BrainContext.Brain.AccessContext.CanWrite 
            && InteractionManager.InteractionContext.NoteEditControl.IsLastLinkTooltipAMention
        );
    }

    protected override async Task ExecuteAsync()
    {
        // Inserts a link to the tooltip thought in place of the last mention.
        await InteractionManager.InteractionContext.NoteEditControl.InsertLinkForLastMention(Thought!);
    }
}
