/*
 * These are the note editor's line-move, outline expand/collapse and edit-as-text commands. Each
 * class registers its id string in the shared Ids map from a static constructor, which runs before
 * the type is first used, so the id is present once an instance exists. All but the last derive
 * from NotesEditorStateCommandBase and add no execution logic. The line moves also opt in to
 * keyboard repeat. The edit-as-text command instead overrides execution and calls the interaction
 * context directly.
 */
using System.Threading.Tasks;
using Venus;
using VulcanShared.Pages;

namespace VulcanShared.Commands.Notes;

/// <summary>
/// Move Line Up
/// </summary>
public class NotesMoveLineUpCommand : NotesEditorStateCommandBase
{
	static NotesMoveLineUpCommand()
	{
		Ids[typeof(NotesMoveLineUpCommand)] = "Notes.MoveLineUp";
	}
	public NotesMoveLineUpCommand(VulcanInteractionManager interactionManager)
		: base(interactionManager) { }
	/// <summary>
	/// Returns true for both line-move commands. The other commands in this file do not override it
	/// and keep the base class value.
	/// </summary>
	public override bool AllowKeyboardRepeat => true;
}

/// <summary>
/// Move Line Down
/// </summary>
public class NotesMoveLineDownCommand : NotesEditorStateCommandBase
{
	static NotesMoveLineDownCommand()
	{
		Ids[typeof(NotesMoveLineDownCommand)] = "Notes.MoveLineDown";
	}
	public NotesMoveLineDownCommand(VulcanInteractionManager interactionManager)
		: base(interactionManager) { }
	public override bool AllowKeyboardRepeat => true;
}

/// <summary>
/// Expand/Collapse Toggle
/// </summary>
public class NotesExpandCollapseToggleCommand : NotesEditorStateCommandBase
{
	/// <summary>
	/// This and the following outline commands add nothing beyond their id registration and the
	/// base-class behaviour.
	/// </summary>
	static NotesExpandCollapseToggleCommand()
	{
		Ids[typeof(NotesExpandCollapseToggleCommand)] = "Notes.ExpandCollapseToggle";
	}
	public NotesExpandCollapseToggleCommand(VulcanInteractionManager interactionManager)
		: base(interactionManager) { }
}

/// <summary>
/// Collapse Here
/// </summary>
public class NotesCollapseHereCommand : NotesEditorStateCommandBase
{
	static NotesCollapseHereCommand()
	{
		Ids[typeof(NotesCollapseHereCommand)] = "Notes.CollapseHere";
	}
	public NotesCollapseHereCommand(VulcanInteractionManager interactionManager)
		: base(interactionManager) { }
}

/// <summary>
/// Expand Here (recursive)
/// </summary>
public class NotesExpandHereCommand : NotesEditorStateCommandBase
{
	static NotesExpandHereCommand()
	{
		Ids[typeof(NotesExpandHereCommand)] = "Notes.ExpandHere";
	}
	public NotesExpandHereCommand(VulcanInteractionManager interactionManager)
		: base(interactionManager) { }
}

/// <summary>
/// Collapse All Except Here
/// </summary>
public class NotesCollapseAllExceptHereCommand : NotesEditorStateCommandBase
{
	static NotesCollapseAllExceptHereCommand()
	{
		Ids[typeof(NotesCollapseAllExceptHereCommand)] = "Notes.CollapseAllExceptHere";
	}
	public NotesCollapseAllExceptHereCommand(VulcanInteractionManager interactionManager)
		: base(interactionManager) { }
}

/// <summary>
/// Collapse All
/// </summary>
public class NotesCollapseAllCommand : NotesEditorStateCommandBase
{
	static NotesCollapseAllCommand()
	{
		Ids[typeof(NotesCollapseAllCommand)] = "Notes.CollapseAll";
	}
	public NotesCollapseAllCommand(VulcanInteractionManager interactionManager)
		: base(interactionManager) { }
}

/// <summary>
/// Expand All
/// </summary>
public class NotesExpandAllCommand : NotesEditorStateCommandBase
{
	static NotesExpandAllCommand()
	{
		Ids[typeof(NotesExpandAllCommand)] = "Notes.ExpandAll";
	}
	public NotesExpandAllCommand(VulcanInteractionManager interactionManager)
		: base(interactionManager) { }
}

/// <summary>
/// Edit as text
/// </summary>
public class NotesEditAsTextCommand : NotesCommandBaseFullyAsync
{
	/// <summary>
	/// This class derives from NotesCommandBaseFullyAsync rather than the editor-state base used by
	/// the other commands in this file.
	/// </summary>
	static NotesEditAsTextCommand()
	{
		Ids[typeof(NotesEditAsTextCommand)] = "Notes.EditAsText";
	}
	public NotesEditAsTextCommand(VulcanInteractionManager interactionManager)
		: base(interactionManager) { }

	/// <summary>
	/// Rather than passing its id to the editor, this calls the interaction context directly.
	/// InteractionManager and its InteractionContext must both be set when it runs, since neither
	/// is null-checked.
	/// </summary>
	protected override async Task ExecuteAsync()
	{
		await InteractionManager.InteractionContext.PreviewNoteAsTextInContentArea();
	}
}
