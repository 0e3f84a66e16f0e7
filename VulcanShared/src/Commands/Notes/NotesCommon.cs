/*
 * Two note-editor commands are defined here: one reads clipboard text through the clipboard
 * service and inserts it into the notes editor as plain text, and the other only registers its id.
 * Each static constructor writes the command's id into the shared Ids map, keyed by the command's
 * type, before that type is first used.
 */
using System.Threading.Tasks;
using Microsoft.Extensions.DependencyInjection;
using Venus;
using VulcanShared.Pages;

namespace VulcanShared.Commands.Notes;

/// <summary>
/// Paste Without Formatting
/// </summary>
public class NotesPasteWithoutFormattingCommand : VulcanCommandBaseAsync
{
	static NotesPasteWithoutFormattingCommand()
	{
		Ids[typeof(NotesPasteWithoutFormattingCommand)] = "Notes.PasteWithoutFormatting";
	}
	public NotesPasteWithoutFormattingCommand(VulcanInteractionManager interactionManager)
		: base(interactionManager) { }

	/// <summary>
	/// True only when every link from the interaction manager down to the notes editor is non-null,
	/// so a missing context, edit control or editor disables the command.
	/// </summary>
	public override bool CanExecute()
	{
		return InteractionManager?.InteractionContext?.NoteEditControl?.NotesEditor != null;
	}

	protected override async Task ExecuteAsync()
	{
		var clipboard = InteractionManager.ServiceProvider.GetService<VulcanShared.Services.IClipboardService>();
		// If no clipboard service is registered, GetService returns null and plainText stays null.
		// Null or empty text skips the direct insert and falls through to the editor command
		// below.
		var plainText = clipboard != null ? await clipboard.GetTextAsync() : null;

		if (!string.IsNullOrEmpty(plainText))
		{
			var editor = InteractionManager?.InteractionContext?.NoteEditControl?.NotesEditor;
			// The editor is looked up again here rather than reused from CanExecute, because the
			// chain may have changed while the clipboard read was awaited.
			if (editor != null)
			{
				// Always insert as plain text — no conversion needed
				await editor.InsertPlainTextAsync(plainText, insertParagraph: true);
				return;
			}
		}

		// This is the fallback when there is no usable text or no editor: the command's id goes to
		// the editor's own command handler. If the conditional chain yields null, there is no task
		// and nothing is awaited.
		var commandTask = InteractionManager?.InteractionContext?.NoteEditControl.NotesEditor?.ExecuteCommandAsync(Id);
		if (commandTask != null)
		{
			await commandTask;
		}
	}
}

/// <summary>
/// Select All
/// </summary>
public class NotesSelectAllCommand : NotesCommandBaseFullyAsync
{
	static NotesSelectAllCommand()
	{
		Ids[typeof(NotesSelectAllCommand)] = "Notes.SelectAll";
	}
	public NotesSelectAllCommand(VulcanInteractionManager interactionManager)
		: base(interactionManager) { }
}
