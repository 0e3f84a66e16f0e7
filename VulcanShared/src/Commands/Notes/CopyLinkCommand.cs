/*
 * Copies the URL of the note editor's last link tooltip to the clipboard. Visibility depends on
 * the URL alone, not on a resolved thought.
 */
using Microsoft.Extensions.DependencyInjection;
using WelreLio.Core.Model;
using VulcanShared.Pages;
using VulcanShared.Services;

namespace VulcanShared.Commands.Notes;

public class CopyLinkCommand : NotesCommandBaseFullyAsync
{
    static CopyLinkCommand()
    {
        Ids[typeof(CopyLinkCommand)] = "Notes.CopyLink";
    }

    private Thought? Thought => InteractionManager?.InteractionContext?.NoteEditControl.LastLinkTooltipThought;

    public CopyLinkCommand(VulcanInteractionManager interactionManager) : base(interactionManager)
    {
    }
    public override async Task<bool> CanExecuteAsync()
    {
        return await IsVisibleAsync();
    }

    public override Task<bool> IsVisibleAsync()
    {
        // Any tooltip link with a URL qualifies, whether or not a thought is attached to it.
        return Task.FromResult(InteractionManager?.InteractionContext?.NoteEditControl?.LastLinkTooltipUrl != null);
    }

    protected override async Task ExecuteAsync()
    {
        var url = InteractionManager?.InteractionContext?.NoteEditControl.LastLinkTooltipUrl;
        // The URL is read again because the tooltip can change after the visibility check.
        if (url == null)
        {
            return;
        }
        // The clipboard service is resolved from the service provider on each run.
        await InteractionManager.ServiceProvider.GetRequiredService<IClipboardService>().SetTextAsync(url);
    }
}
