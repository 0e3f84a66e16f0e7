/*
 * Teaches the spell checker the word the note edit control last flagged as misspelled, then clears
 * the spellcheck cache and has the editor reprocess its text.
 */
using Venus;
using VulcanShared.Pages;

namespace VulcanShared.Commands.Notes
{
	public class NotesSpellcheckLearnWordCommand : NotesCommandBaseFullyAsync
	{
		static NotesSpellcheckLearnWordCommand()
		{
			CommandBase.Ids[typeof(NotesSpellcheckLearnWordCommand)] = "Notes.Spellcheck.LearnWord";
		}

		public override Task<string> TitleAsync() => Task.FromResult<string>(Localizer["Commands.Notes.Spellcheck.LearnWord"]);

		public NotesSpellcheckLearnWordCommand(VulcanInteractionManager interactionManager)
			: base(interactionManager)
		{
		}

		public override Task<bool> CanExecuteAsync()
		{
			return IsVisibleAsync();
		}

		public override Task<bool> IsVisibleAsync()
		{
			var editControl = InteractionManager?.InteractionContext?.NoteEditControl;

			// IsDeku must be true in addition to the flagged-word and spell-checker tests that the
			// ignore command uses.
			return Task.FromResult((IsDeku) && (editControl?.LastMisspelledWord != null && editControl.VulcanSpellCheckers.Count > 0));
		}

		protected override async Task ExecuteAsync()
		{
			var editControl = InteractionManager.InteractionContext.NoteEditControl;

			if (editControl?.LastMisspelledWord != null && editControl.VulcanSpellCheckers.Count > 0)
			{
				// Only the first spell checker in the list learns the word; any others are left
				// unchanged.
				editControl.VulcanSpellCheckers[0].LearnWord(editControl.LastMisspelledWord);
				// Cleared before the refresh so the reprocessing doesn't reuse earlier results for
				// this word.
				editControl.ClearSpellCheckCache();
				await editControl.NotesEditor.RefreshTextProcessingAsync();
			}
		}
	}
}
