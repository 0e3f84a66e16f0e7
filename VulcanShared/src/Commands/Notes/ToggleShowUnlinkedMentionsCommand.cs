/*
 * Adds a note-editor command that flips the brain's ShowUnlinkedMentions setting. Visibility and
 * enablement share one check, brain context plus an open note editor, while the checked state
 * follows the stored flag. Running it inverts the flag and writes it back through the interaction
 * manager.
 */
using System.Threading.Tasks;
using WelreLio.Core;
using WelreLio.Core.Model;
using Venus;
using VulcanShared.Pages;

namespace VulcanShared.Commands.Notes;

public class ToggleShowUnlinkedMentionsCommand : NotesCommandBaseFullyAsync
{
    static ToggleShowUnlinkedMentionsCommand()
    {
        // A static constructor runs before the type is first used, so the id is registered before
        // any instance exists.
        CommandBase.Ids[typeof(ToggleShowUnlinkedMentionsCommand)] = "Notes.ToggleShowUnlinkedMentions";
    }

    public ToggleShowUnlinkedMentionsCommand(VulcanInteractionManager interactionManager) : base(interactionManager)
    {
    }

    public override Task<bool> IsVisibleAsync() => Task.FromResult(
        IsBrainContextAvailable &&
        InteractionManager?.InteractionContext?.NoteEditControl is not null);

    public override Task<bool> CanExecuteAsync() => IsVisibleAsync();

    public override Task<bool> IsCheckedAsync() => Task.FromResult(
        IsBrainContextAvailable && BrainSettings?.ShowUnlinkedMentions == true);

    protected override async Task ExecuteAsync()
    {
        if (InteractionManager is not null && BrainSettings is not null)
        {
            // Flips the stored flag, written as a lowercase "true" or "false" string.
            await InteractionManager.SetBrainSettingAsync(
                BrainSettingKey.Show_Unlinked_Mentions,
                (!BrainSettings.ShowUnlinkedMentions).ToString().ToLower());
        }
    }
}
