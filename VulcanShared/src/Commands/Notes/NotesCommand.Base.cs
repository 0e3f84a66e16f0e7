/*
 * Shared base types for notes editor commands. A command is shown and enabled only while a note
 * edit control is present, and running it passes the command's Id to the notes editor's
 * ExecuteCommandAsync. State lookups read the CommandStates map on the editor's event bus. The
 * state-aware subclass lets that map decide enablement whenever it has an entry.
 */
using Venus;
using VulcanShared.Pages;

namespace VulcanShared.Commands.Notes
{
	public abstract class NotesCommandBaseFullyAsync : VulcanCommandBaseFullyAsync
	{
		protected NotesCommandBaseFullyAsync(VulcanInteractionManager interactionManager)
			: base(interactionManager)
		{
		}

		public override Task<bool> IsVisibleAsync()
		{
			return Task.FromResult(InteractionManager?.InteractionContext?.NoteEditControl != null);
		}

		public override Task<bool> CanExecuteAsync()
		{
			return Task.FromResult(InteractionManager?.InteractionContext?.NoteEditControl != null);
		}

		/// <summary>
		/// Only an explicit true counts, so a missing or null state means "not in a table".
		/// </summary>
		protected bool IsInTable => GetEditorCommandState("Notes.Table") == true;

		/// <summary>
		/// Returns null in three cases: the id is empty, any link in the editor chain is missing,
		/// or the map has no entry for the id.
		/// </summary>
		protected bool? GetEditorCommandState(string commandId)
		{
			if (string.IsNullOrEmpty(commandId))
			{
				return null;
			}

			var commandStates = InteractionManager?.InteractionContext?.NoteEditControl?.NotesEditor?.GetEventBus()?.CommandStates;

			if (commandStates != null && commandStates.TryGetValue(commandId, out var state))
			{
				return state;
			}

			return null;
		}

		protected override async Task ExecuteAsync()
		{
			var task = InteractionManager?.InteractionContext?.NoteEditControl.NotesEditor?.ExecuteCommandAsync(Id);

			if (task != null)
			{
				await task;
			}
		}
	}

	public abstract class NotesEditorStateCommandBase : NotesCommandBaseFullyAsync
	{
		protected NotesEditorStateCommandBase(VulcanInteractionManager interactionManager)
			: base(interactionManager)
		{
		}

		/// <summary>
		/// A state reported by the editor wins, even when it is false; only when there is none does
		/// enablement fall back to the edit control check.
		/// </summary>
		public override Task<bool> CanExecuteAsync()
		{
			var state = GetEditorCommandState(Id);

			if (state != null)
			{
				return Task.FromResult(state.Value);
			}

			return base.CanExecuteAsync();
		}
	}
}
