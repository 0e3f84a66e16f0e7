/*
 * Lets the user ignore the word the note edit control last flagged as misspelled. The word is
 * added to the client's ignored spellcheck words, and the editor then reprocesses its text.
 */
using Venus;
using VulcanShared.Pages;

namespace VulcanShared.Commands.Notes
{
	public class NotesSpellcheckIgnoreWordCommand : NotesCommandBaseFullyAsync
	{
		static NotesSpellcheckIgnoreWordCommand()
		{
			CommandBase.Ids[typeof(NotesSpellcheckIgnoreWordCommand)] = "Notes.Spellcheck.IgnoreWord";
		}

		public override Task<string> TitleAsync() => Task.FromResult<string>(Localizer["Commands.Notes.Spellcheck.IgnoreWord"]);

		public NotesSpellcheckIgnoreWordCommand(VulcanInteractionManager interactionManager)
			: base(interactionManager)
		{
		}

		/// <summary>
		/// Enablement mirrors visibility, so both a flagged word and at least one spell checker are
		/// required.
		/// </summary>
		public override Task<bool> CanExecuteAsync()
		{
			return IsVisibleAsync();
		}

		public override Task<bool> IsVisibleAsync()
		{
			var editControl = InteractionManager?.InteractionContext?.NoteEditControl;

			return Task.FromResult(editControl?.LastMisspelledWord != null && editControl.VulcanSpellCheckers.Count > 0);
		}


		protected override async Task ExecuteAsync()
		{
			var editControl = InteractionManager.InteractionContext.NoteEditControl;

			// The visibility test is repeated here, so execution does nothing without a flagged
			// word and a spell checker.
			if (editControl?.LastMisspelledWord != null && editControl.VulcanSpellCheckers.Count > 0)
			{
				InteractionManager.ClientInfo.IgnoredSpellcheckWords.Add(editControl.LastMisspelledWord);
				// The cache is cleared before the refresh so reprocessing doesn't reuse spellcheck
				// results computed before the word was ignored.
				editControl.ClearSpellCheckCache();
				await editControl.NotesEditor.RefreshTextProcessingAsync();
			}
		}
	}
}
