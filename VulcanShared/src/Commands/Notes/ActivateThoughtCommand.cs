/*
 * Activates the thought behind the note editor's last link tooltip through the core app actions
 * service. The title, visibility and executability all read the same live LastLinkTooltipThought,
 * so the command is offered only while such a thought is known.
 */
using Microsoft.Extensions.DependencyInjection;
using WelreLio.Core.Model;
using VulcanShared.Pages;
using VulcanShared.Services;

namespace VulcanShared.Commands.Notes;

public class ActivateThoughtCommand : NotesCommandBaseFullyAsync
{
    static ActivateThoughtCommand()
    {
        // Runs once, before the type is first used, so the command id is registered before any
        // instance exists.
        Ids[typeof(ActivateThoughtCommand)] = "Notes.ActivateThought";
    }

    /// <summary>
    /// Null when there is no interaction manager, context or note editor control.
    /// </summary>
    private Thought? Thought => InteractionManager?.InteractionContext?.NoteEditControl?.LastLinkTooltipThought;

    public ActivateThoughtCommand(VulcanInteractionManager interactionManager) : base(interactionManager)
    {
    }

    public override Task<string> TitleAsync()
    {
        // Thought can be null here, so the format may receive a null name argument.
        return Task.FromResult(Localizer.Format("Commands.Notes.ActivateThought", Thought?.CleanedUpName));
    }

    public override async Task<bool> CanExecuteAsync()
    {
        return await IsVisibleAsync();
    }

    public override Task<bool> IsVisibleAsync()
    {
        return Task.FromResult(Thought != null);
    }
    protected override async  Task ExecuteAsync()
    {
       // The service is resolved on each run, and ActionBrain.Id and the tooltip thought's id are
       // passed together.
       await InteractionManager.ServiceProvider.GetRequiredService<ICoreAppActions>().ActivateThoughtAsync(ActionBrain.Id, Thought.Id);
    }
}
