/*
 * Toggles the brain's Show_Mapped_Links setting from the note editor. The command is visible
 * whenever a brain context and note editor exist. In Cards or Tree navigation it shows as checked
 * but is disabled, so the stored setting cannot be flipped there. Executing it writes the negation
 * of the current value through SetBrainSettingAsync.
 */
using System.Threading.Tasks;
using WelreLio.Core;
using WelreLio.Core.Model;
using Venus;
using VulcanShared.Pages;

namespace VulcanShared.Commands.Notes;

public class ToggleShowMappedLinksCommand : NotesCommandBaseFullyAsync
{
    static ToggleShowMappedLinksCommand()
    {
        CommandBase.Ids[typeof(ToggleShowMappedLinksCommand)] = "Notes.ToggleShowMappedLinks";
    }

    public ToggleShowMappedLinksCommand(VulcanInteractionManager interactionManager) : base(interactionManager)
    {
    }

    private bool IsCardsOrTreeView => CurrentNavigationType is NavigationType.Cards or NavigationType.Tree;

    public override Task<bool> IsVisibleAsync() => Task.FromResult(
        IsBrainContextAvailable &&
        InteractionManager?.InteractionContext?.NoteEditControl is not null);

    public override Task<bool> CanExecuteAsync() => Task.FromResult(
        !IsCardsOrTreeView && IsBrainContextAvailable &&
        InteractionManager?.InteractionContext?.NoteEditControl is not null);

    /// <summary>
    /// In Cards or Tree view this reports checked whatever the stored setting is.
    /// </summary>
    public override Task<bool> IsCheckedAsync() => Task.FromResult(
        IsBrainContextAvailable && ((BrainSettings?.ShowMappedLinks == true) || IsCardsOrTreeView));

    protected override async Task ExecuteAsync()
    {
        if (InteractionManager is not null && BrainSettings is not null)
        {
            // bool.ToString gives "True" or "False", so ToLower is applied; with ShowMappedLinks
            // true, the string written is "false".
            await InteractionManager.SetBrainSettingAsync(
                BrainSettingKey.Show_Mapped_Links,
                (!BrainSettings.ShowMappedLinks).ToString().ToLower());
        }
    }
}
