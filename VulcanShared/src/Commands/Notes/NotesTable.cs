/*
 * These commands edit tables inside a note, and each one registers its id string in the shared Ids
 * map from a static constructor. An abstract base reads the selected row and column counts from
 * the editor's event bus, and the title overrides use these counts to choose a singular or a
 * plural localization key. A second abstract base lets the editor's reported state decide whether
 * moves and merges can run, falling back to the inherited check. The table menu and three
 * alignment submenus derive from MenuSectionCommandBase instead: the menu reads its visibility
 * from the event bus's command states, and the submenus repeat the selection checks privately.
 */
using System.Threading.Tasks;
using Venus;
using VulcanShared.Pages;

namespace VulcanShared.Commands.Notes;

/// <summary>
/// Base class for all table commands
/// </summary>
public abstract class NotesTableCommandBaseFullyAsync : NotesCommandBaseFullyAsync
{
	/// <summary>
	/// Constructor for table commands
	/// </summary>
	/// <param name="interactionManager"> InteractionManager</param>
	protected NotesTableCommandBaseFullyAsync(VulcanInteractionManager interactionManager)
		: base(interactionManager) { }

	/// <summary>
	/// Check if multiple rows are selected
	/// </summary>
	protected bool IsMultiRowSelected =>
		InteractionManager?.InteractionContext?.NoteEditControl?.NotesEditor?.GetEventBus()?.SelectedRowCount > 1;

	/// <summary>
	/// Check if multiple columns are selected
	/// </summary>
	protected bool IsMultiColumnSelected =>
		InteractionManager?.InteractionContext?.NoteEditControl?.NotesEditor?.GetEventBus()?.SelectedColumnCount > 1;

	/// <summary>
	/// Check if multiple cells are selected
	/// </summary>
	protected bool IsMultiCellSelected => IsMultiRowSelected || IsMultiColumnSelected;
}

/// <summary>
/// Base class for table commands with editor state-based visibility
/// </summary>
public abstract class NotesTableEditorStateCommandBase : NotesTableCommandBaseFullyAsync
{
	/// <summary>
	/// Moves and merges derive from this class. Deletes, duplicates, split, justify, align and
	/// theme commands use the plain table base and keep the inherited executability check.
	/// </summary>
	protected NotesTableEditorStateCommandBase(VulcanInteractionManager interactionManager)
		: base(interactionManager) { }

	/// <summary>
	/// Asks the editor for the state stored under this command's own id. A reported value, whether
	/// true or false, is returned as is; only when none is reported does the base class decide.
	/// </summary>
	public override Task<bool> CanExecuteAsync()
	{
		var editorState = GetEditorCommandState(Id);
		if (editorState.HasValue)
		{
			// A reported false disables the command outright, even if the base check would allow
			// it.
			return Task.FromResult(editorState.Value);
		}
		return base.CanExecuteAsync();
	}
}

/// <summary>
/// Table menu
/// </summary>
public class NotesTableMenuCommand : MenuSectionCommandBase
{
	/// <summary>
	/// The table menu's id is also the key its visibility is read under below.
	/// </summary>
	static NotesTableMenuCommand()
	{
		Ids[typeof(NotesTableMenuCommand)] = "Notes.Table";
	}
	public NotesTableMenuCommand(VulcanInteractionManager interactionManager)
		: base(interactionManager) { }

	/// <summary>
	/// Visibility here does not depend on the selection; it depends only on what the editor
	/// published in its command states.
	/// </summary>
	public override bool IsVisible()
	{
		// Table menu visibility comes from the editor's command states
		var states = InteractionContext?.NoteEditControl?.NotesEditor?.GetEventBus()?.CommandStates;
		// The lookup needs the whole chain from the context to the command states to be non-null.
		// A null anywhere skips to the hidden default.
		if (states != null && states.TryGetValue("Notes.Table", out bool isVisible))
		{
			// The editor's value is used unchanged, so an explicit false hides the menu just as a
			// missing entry does.
			return isVisible;
		}

		// If state not provided, hide the menu by default
		return false;
	}
}

/// <summary>
/// Delete column
/// </summary>
public class DeleteColumnCommand : NotesTableCommandBaseFullyAsync
{
	static DeleteColumnCommand()
	{
		Ids[typeof(DeleteColumnCommand)] = "Notes.Table.DeleteColumn";
	}
	public DeleteColumnCommand(VulcanInteractionManager interactionManager)
		: base(interactionManager) { }

	/// <summary>
	/// The plural key is the base key with "Plural" appended. With two or more columns selected,
	/// IsMultiColumnSelected is true and the Plural entry is looked up. With one column, or with no
	/// editor, event bus or count, the lifted comparison of a null count with 1 is false and the
	/// singular key is used.
	/// </summary>
	public override Task<string> TitleAsync() => Task.FromResult(Localizer[IsMultiColumnSelected ? LocalizationId + "Plural" : LocalizationId]);
}

/// <summary>
/// Delete row
/// </summary>
public class DeleteRowCommand : NotesTableCommandBaseFullyAsync
{
	static DeleteRowCommand()
	{
		Ids[typeof(DeleteRowCommand)] = "Notes.Table.DeleteRow";
	}
	public DeleteRowCommand(VulcanInteractionManager interactionManager)
		: base(interactionManager) { }

	/// <summary>
	/// Only the row count matters here. Selecting three cells in a single row keeps the singular
	/// title, because SelectedRowCount stays at 1.
	/// </summary>
	public override Task<string> TitleAsync() => Task.FromResult(Localizer[IsMultiRowSelected ? LocalizationId + "Plural" : LocalizationId]);
}

/// <summary>
/// Duplicate row
/// </summary>
public class DuplicateRowCommand : NotesTableCommandBaseFullyAsync
{
	static DuplicateRowCommand()
	{
		Ids[typeof(DuplicateRowCommand)] = "Notes.Table.DuplicateRow";
	}
	public DuplicateRowCommand(VulcanInteractionManager interactionManager)
		: base(interactionManager) { }

	/// <summary>
	/// Same rule as deleting rows: a SelectedRowCount of 2 gives the Plural key, and 1 gives the
	/// singular key.
	/// </summary>
	public override Task<string> TitleAsync() => Task.FromResult(Localizer[IsMultiRowSelected ? LocalizationId + "Plural" : LocalizationId]);
}

/// <summary>
/// Duplicate column
/// </summary>
public class DuplicateColumnCommand : NotesTableCommandBaseFullyAsync
{
	static DuplicateColumnCommand()
	{
		Ids[typeof(DuplicateColumnCommand)] = "Notes.Table.DuplicateColumn";
	}
	public DuplicateColumnCommand(VulcanInteractionManager interactionManager)
		: base(interactionManager) { }

	/// <summary>
	/// The column count decides, as in the delete-column title.
	/// </summary>
	public override Task<string> TitleAsync() => Task.FromResult(Localizer[IsMultiColumnSelected ? LocalizationId + "Plural" : LocalizationId]);
}

/// <summary>
/// Move row up
/// </summary>
public class MoveRowUpCommand : NotesTableEditorStateCommandBase
{
	static MoveRowUpCommand()
	{
		Ids[typeof(MoveRowUpCommand)] = "Notes.Table.MoveRowUp";
	}
	public MoveRowUpCommand(VulcanInteractionManager interactionManager)
		: base(interactionManager) { }

	/// <summary>
	/// The title follows the row selection, while whether the command can run comes from the
	/// editor-state check in its base class.
	/// </summary>
	public override Task<string> TitleAsync() => Task.FromResult(Localizer[IsMultiRowSelected ? LocalizationId + "Plural" : LocalizationId]);
}

/// <summary>
/// Move row down
/// </summary>
public class MoveRowDownCommand : NotesTableEditorStateCommandBase
{
	static MoveRowDownCommand()
	{
		Ids[typeof(MoveRowDownCommand)] = "Notes.Table.MoveRowDown";
	}
	public MoveRowDownCommand(VulcanInteractionManager interactionManager)
		: base(interactionManager) { }

	/// <summary>
	/// Same title rule as moving a row up; only the registered id differs.
	/// </summary>
	public override Task<string> TitleAsync() => Task.FromResult(Localizer[IsMultiRowSelected ? LocalizationId + "Plural" : LocalizationId]);
}

/// <summary>
/// Move column left
/// </summary>
public class MoveColumnLeftCommand : NotesTableEditorStateCommandBase
{
	static MoveColumnLeftCommand()
	{
		Ids[typeof(MoveColumnLeftCommand)] = "Notes.Table.MoveColumnLeft";
	}
	public MoveColumnLeftCommand(VulcanInteractionManager interactionManager)
		: base(interactionManager) { }

	/// <summary>
	/// The column count decides the title; executability again comes from the editor state for this
	/// id.
	/// </summary>
	public override Task<string> TitleAsync() => Task.FromResult(Localizer[IsMultiColumnSelected ? LocalizationId + "Plural" : LocalizationId]);
}

/// <summary>
/// Move column right
/// </summary>
public class MoveColumnRightCommand : NotesTableEditorStateCommandBase
{
	static MoveColumnRightCommand()
	{
		Ids[typeof(MoveColumnRightCommand)] = "Notes.Table.MoveColumnRight";
	}
	public MoveColumnRightCommand(VulcanInteractionManager interactionManager)
		: base(interactionManager) { }

	/// <summary>
	/// Same title rule as moving a column left.
	/// </summary>
	public override Task<string> TitleAsync() => Task.FromResult(Localizer[IsMultiColumnSelected ? LocalizationId + "Plural" : LocalizationId]);
}

/// <summary>
/// Move cell up
/// </summary>
public class MoveCellUpCommand : NotesTableEditorStateCommandBase
{
	static MoveCellUpCommand()
	{
		Ids[typeof(MoveCellUpCommand)] = "Notes.Table.MoveCellUp";
	}
	public MoveCellUpCommand(VulcanInteractionManager interactionManager)
		: base(interactionManager) { }

	/// <summary>
	/// Cell moves use the combined check. The Plural key is chosen when either count exceeds 1, so
	/// a selection of one row by three columns reads as plural even though only one row is
	/// selected.
	/// </summary>
	public override Task<string> TitleAsync() => Task.FromResult(Localizer[IsMultiCellSelected ? LocalizationId + "Plural" : LocalizationId]);
}

/// <summary>
/// Move cell down
/// </summary>
public class MoveCellDownCommand : NotesTableEditorStateCommandBase
{
	static MoveCellDownCommand()
	{
		Ids[typeof(MoveCellDownCommand)] = "Notes.Table.MoveCellDown";
	}
	public MoveCellDownCommand(VulcanInteractionManager interactionManager)
		: base(interactionManager) { }

	/// <summary>
	/// Same combined row-or-column rule as moving a cell up.
	/// </summary>
	public override Task<string> TitleAsync() => Task.FromResult(Localizer[IsMultiCellSelected ? LocalizationId + "Plural" : LocalizationId]);
}

/// <summary>
/// Move cell left
/// </summary>
public class MoveCellLeftCommand : NotesTableEditorStateCommandBase
{
	static MoveCellLeftCommand()
	{
		Ids[typeof(MoveCellLeftCommand)] = "Notes.Table.MoveCellLeft";
	}
	public MoveCellLeftCommand(VulcanInteractionManager interactionManager)
		: base(interactionManager) { }

	/// <summary>
	/// Same combined rule; only the id differs among the four cell moves.
	/// </summary>
	public override Task<string> TitleAsync() => Task.FromResult(Localizer[IsMultiCellSelected ? LocalizationId + "Plural" : LocalizationId]);
}

/// <summary>
/// Move cell right
/// </summary>
public class MoveCellRightCommand : NotesTableEditorStateCommandBase
{
	static MoveCellRightCommand()
	{
		Ids[typeof(MoveCellRightCommand)] = "Notes.Table.MoveCellRight";
	}
	public MoveCellRightCommand(VulcanInteractionManager interactionManager)
		: base(interactionManager) { }

	/// <summary>
	/// Same combined rule as the other cell moves.
	/// </summary>
	public override Task<string> TitleAsync() => Task.FromResult(Localizer[IsMultiCellSelected ? LocalizationId + "Plural" : LocalizationId]);
}

/// <summary>
/// Split table
/// </summary>
public class SplitTableCommand : NotesTableCommandBaseFullyAsync
{
	/// <summary>
	/// Adds no title or executability logic of its own; both come from the table base.
	/// </summary>
	static SplitTableCommand()
	{
		Ids[typeof(SplitTableCommand)] = "Notes.Table.SplitTable";
	}
	public SplitTableCommand(VulcanInteractionManager interactionManager)
		: base(interactionManager) { }
}

/// <summary>
/// Merge table above
/// </summary>
public class MergeTableAboveCommand : NotesTableEditorStateCommandBase
{
	/// <summary>
	/// Unlike splitting, merging defers to the editor's reported state for this id before falling
	/// back to the inherited check.
	/// </summary>
	static MergeTableAboveCommand()
	{
		Ids[typeof(MergeTableAboveCommand)] = "Notes.Table.MergeTableAbove";
	}
	public MergeTableAboveCommand(VulcanInteractionManager interactionManager)
		: base(interactionManager) { }
}

/// <summary>
/// Merge table below
/// </summary>
public class MergeTableBelowCommand : NotesTableEditorStateCommandBase
{
	/// <summary>
	/// Uses the same editor-state check as merging above, under its own id.
	/// </summary>
	static MergeTableBelowCommand()
	{
		Ids[typeof(MergeTableBelowCommand)] = "Notes.Table.MergeTableBelow";
	}
	public MergeTableBelowCommand(VulcanInteractionManager interactionManager)
		: base(interactionManager) { }
}

/// <summary>
/// Justify table left
/// </summary>
public class JustifyTableLeftCommand : NotesTableCommandBaseFullyAsync
{
	/// <summary>
	/// The three justify commands keep the inherited title and executability and register only
	/// their ids.
	/// </summary>
	static JustifyTableLeftCommand()
	{
		Ids[typeof(JustifyTableLeftCommand)] = "Notes.Table.JustifyLeft";
	}
	public JustifyTableLeftCommand(VulcanInteractionManager interactionManager)
		: base(interactionManager) { }
}
/// <summary>
/// Justify table center
/// </summary>
public class JustifyTableCenterCommand : NotesTableCommandBaseFullyAsync
{
	static JustifyTableCenterCommand()
	{
		Ids[typeof(JustifyTableCenterCommand)] = "Notes.Table.JustifyCenter";
	}
	public JustifyTableCenterCommand(VulcanInteractionManager interactionManager)
		: base(interactionManager) { }
}
/// <summary>
/// Justify table right
/// </summary>
public class JustifyTableRightCommand : NotesTableCommandBaseFullyAsync
{
	static JustifyTableRightCommand()
	{
		Ids[typeof(JustifyTableRightCommand)] = "Notes.Table.JustifyRight";
	}
	public JustifyTableRightCommand(VulcanInteractionManager interactionManager)
		: base(interactionManager) { }
}

/// <summary>
/// Align cell 
/// </summary>
public class AlignCellMenuCommand : MenuSectionCommandBase
{
	static AlignCellMenuCommand()
	{
		Ids[typeof(AlignCellMenuCommand)] = "Notes.Table.AlignCell";
	}
	public AlignCellMenuCommand(VulcanInteractionManager interactionManager)
		: base(interactionManager) { }

	/// <summary>
	/// MenuSectionCommandBase does not supply the table selection helpers, so the combined check is
	/// written out here. The event bus is fetched once per count, and either count above 1 makes it
	/// true; a null chain on both sides gives false.
	/// </summary>
	bool IsMultiCellSelected =>
		InteractionManager?.InteractionContext?.NoteEditControl?.NotesEditor?.GetEventBus()?.SelectedRowCount > 1 ||
		InteractionManager?.InteractionContext?.NoteEditControl?.NotesEditor?.GetEventBus()?.SelectedColumnCount > 1;

	/// <summary>
	/// Title is synchronous here, unlike the TitleAsync overrides of the table commands, and
	/// follows the same singular and plural key rule.
	/// </summary>
	public override string Title() => Localizer[IsMultiCellSelected ? LocalizationId + "Plural" : LocalizationId];
}

/// <summary>
/// Align cell left
/// </summary>
public class AlignCellLeftCommand : NotesTableCommandBaseFullyAsync
{
	/// <summary>
	/// The cell, row and column alignment commands keep the default title; only their submenu
	/// headers switch between singular and plural.
	/// </summary>
	static AlignCellLeftCommand()
	{
		Ids[typeof(AlignCellLeftCommand)] = "Notes.Table.AlignCellLeft";
	}
	public AlignCellLeftCommand(VulcanInteractionManager interactionManager)
		: base(interactionManager) { }
}

/// <summary>
/// Align cell center
/// </summary>
public class AlignCellCenterCommand : NotesTableCommandBaseFullyAsync
{
	static AlignCellCenterCommand()
	{
		Ids[typeof(AlignCellCenterCommand)] = "Notes.Table.AlignCellCenter";
	}
	public AlignCellCenterCommand(VulcanInteractionManager interactionManager)
		: base(interactionManager) { }
}

/// <summary>
/// Align cell right
/// </summary>
public class AlignCellRightCommand : NotesTableCommandBaseFullyAsync
{
	static AlignCellRightCommand()
	{
		Ids[typeof(AlignCellRightCommand)] = "Notes.Table.AlignCellRight";
	}
	public AlignCellRightCommand(VulcanInteractionManager interactionManager)
		: base(interactionManager) { }
}

/// <summary>
/// Align row
/// </summary>
public class AlignRowMenuCommand : MenuSectionCommandBase
{
	static AlignRowMenuCommand()
	{
		Ids[typeof(AlignRowMenuCommand)] = "Notes.Table.AlignRow";
	}
	public AlignRowMenuCommand(VulcanInteractionManager interactionManager)
		: base(interactionManager) { }

	/// <summary>
	/// The row count alone decides this submenu's title. A null event bus or count compares as
	/// false and gives the singular key.
	/// </summary>
	bool IsMultiRowSelected =>
		InteractionManager?.InteractionContext?.NoteEditControl?.NotesEditor?.GetEventBus()?.SelectedRowCount > 1;
	public override string Title() => Localizer[IsMultiRowSelected ? LocalizationId + "Plural" : LocalizationId];
}

/// <summary>
/// Align row left
/// </summary>
public class AlignRowLeftCommand : NotesTableCommandBaseFullyAsync
{
	static AlignRowLeftCommand()
	{
		Ids[typeof(AlignRowLeftCommand)] = "Notes.Table.AlignRowLeft";
	}
	public AlignRowLeftCommand(VulcanInteractionManager interactionManager)
		: base(interactionManager) { }
}

/// <summary>
/// Align row center
/// </summary>
public class AlignRowCenterCommand : NotesTableCommandBaseFullyAsync
{
	static AlignRowCenterCommand()
	{
		Ids[typeof(AlignRowCenterCommand)] = "Notes.Table.AlignRowCenter";
	}
	public AlignRowCenterCommand(VulcanInteractionManager interactionManager)
		: base(interactionManager) { }
}

/// <summary>
/// Align row right
/// </summary>
public class AlignRowRightCommand : NotesTableCommandBaseFullyAsync
{
	static AlignRowRightCommand()
	{
		Ids[typeof(AlignRowRightCommand)] = "Notes.Table.AlignRowRight";
	}
	public AlignRowRightCommand(VulcanInteractionManager interactionManager)
		: base(interactionManager) { }
}

/// <summary>
/// Align column
/// </summary>
public class AlignColumnMenuCommand : MenuSectionCommandBase
{
	static AlignColumnMenuCommand()
	{
		Ids[typeof(AlignColumnMenuCommand)] = "Notes.Table.AlignColumn";
	}
	public AlignColumnMenuCommand(VulcanInteractionManager interactionManager)
		: base(interactionManager) { }
	/// <summary>
	/// The column count alone decides this submenu's title, with the same null handling as the row
	/// check.
	/// </summary>
	bool IsMultiColumnSelected =>
		InteractionManager?.InteractionContext?.NoteEditControl?.NotesEditor?.GetEventBus()?.SelectedColumnCount > 1;
	public override string Title() => Localizer[IsMultiColumnSelected ? LocalizationId + "Plural" : LocalizationId];
}

/// <summary>
/// Align column left
/// </summary>
public class AlignColumnLeftCommand : NotesTableCommandBaseFullyAsync
{
	static AlignColumnLeftCommand()
	{
		Ids[typeof(AlignColumnLeftCommand)] = "Notes.Table.AlignColumnLeft";
	}
	public AlignColumnLeftCommand(VulcanInteractionManager interactionManager)
		: base(interactionManager) { }
}

/// <summary>
/// Align column center
/// </summary>
public class AlignColumnCenterCommand : NotesTableCommandBaseFullyAsync
{
	static AlignColumnCenterCommand()
	{
		Ids[typeof(AlignColumnCenterCommand)] = "Notes.Table.AlignColumnCenter";
	}
	public AlignColumnCenterCommand(VulcanInteractionManager interactionManager)
		: base(interactionManager) { }
}

/// <summary>
/// Align column right
/// </summary>
public class AlignColumnRightCommand : NotesTableCommandBaseFullyAsync
{
	static AlignColumnRightCommand()
	{
		Ids[typeof(AlignColumnRightCommand)] = "Notes.Table.AlignColumnRight";
	}
	public AlignColumnRightCommand(VulcanInteractionManager interactionManager)
		: base(interactionManager) { }
}

/// <summary>
/// Table theme
/// </summary>
public class TableThemeCommand : NotesTableCommandBaseFullyAsync
{
	/// <summary>
	/// The theme command keeps the inherited title and executability; only its id is registered
	/// here.
	/// </summary>
	static TableThemeCommand()
	{
		Ids[typeof(TableThemeCommand)] = "Notes.Table.Theme";
	}
	public TableThemeCommand(VulcanInteractionManager interactionManager)
		: base(interactionManager) { }
}
