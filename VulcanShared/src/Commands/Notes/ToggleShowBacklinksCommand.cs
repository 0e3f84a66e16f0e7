/*
 * Adds a note-editor command that toggles the brain's ShowBacklinks setting. It is visible and
 * enabled only when brain context is available and a note editor is open, shows as checked while
 * the setting is true, and writes the inverted value back through the interaction manager.
 */
using System;
using System.Threading.Tasks;
using WelreLio.Core;
using WelreLio.Core.Model;
using Venus;
using VulcanShared.Pages;

namespace VulcanShared.Commands.Notes;

public class ToggleShowBacklinksCommand : NotesCommandBaseFullyAsync
{
    static ToggleShowBacklinksCommand()
    {
        CommandBase.Ids[typeof(ToggleShowBacklinksCommand)] = "Notes.ToggleShowBacklinks";
    }

    public ToggleShowBacklinksCommand(VulcanInteractionManager interactionManager) : base(interactionManager)
    {
    }

    public override Task<bool> IsVisibleAsync() => Task.FromResult(
        IsBrainContextAvailable &&
        InteractionManager?.InteractionContext?.NoteEditControl is not null);

    public override Task<bool> CanExecuteAsync() => IsVisibleAsync();

    /// <summary>
    /// A null BrainSettings makes the comparison false, so missing settings read as unchecked.
    /// </summary>
    public override Task<bool> IsCheckedAsync() => Task.FromResult(
        IsBrainContextAvailable && BrainSettings?.ShowBacklinks == true);

    protected override async Task ExecuteAsync()
    {
        // Without settings there is no current value to invert, so nothing is written.
        if (InteractionManager is not null && BrainSettings is not null)
        {
            // The setting is stored as the lowercase string "true" or "false", computed from the
            // current value, so it flips on each run.
            await InteractionManager.SetBrainSettingAsync(
                BrainSettingKey.Show_Backlinks,
                (!BrainSettings.ShowBacklinks).ToString().ToLower());
        }
    }
}
