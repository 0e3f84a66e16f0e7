/*
 * Copies a short web link for the current thought to the clipboard and confirms it with a
 * notification. Execute first offers the upload prompt and stops if that prompt was shown.
 * Otherwise it starts CopyWebThoughtUrlAsync without awaiting it. That method asks the brain
 * provider for the link, writes it to the clipboard and shows an auto-dismissing notice. An error
 * response or an exception ends in a log entry and the same localized failure alert.
 */
using VulcanShared.Pages;
using VulcanShared.Services;
using System.Threading.Tasks;
using Microsoft.Extensions.DependencyInjection;
using WelreLio.Core.Model;
using WelreLio.Core.Response;
using WelreLio.Sys.Logging;
using Venus.CommandManager;
using Venus.Model;

namespace VulcanShared.Commands;

[ModifierUpdate]
public class CopyWebThoughtUrlCommand : VulcanCommandBase
{
    private static readonly ILogger logger = LogManager.GetLogger("Vulcan.CopyWebThoughtUrlCommand");

    /// <summary>
    /// Registers the command's id in the shared Ids map, keyed by type. A static constructor runs
    /// before the type is first used, so the id exists once any instance is built.
    /// </summary>
    static CopyWebThoughtUrlCommand()
    {
        Ids[typeof(CopyWebThoughtUrlCommand)] = "Thought.CopyWebThoughtUrl";
    }

    public CopyWebThoughtUrlCommand(VulcanInteractionManager interactionManager) : base(interactionManager) { }

    /// <summary>
    /// On the Deku desktop this is hidden while alternate commands show, and also while welrelio
    /// is open.
    /// </summary>
    public override bool IsVisible() => IsThoughtAvailable
        && (!ShowAlternateCommands || !BackendPlatformInfo.IsDekuDesktop)
        && (!BackendPlatformInfo.IsDekuDesktop || BrainContext.Brain.BrainStatus != WelreLio.Client.BrainStatus.Local);

    public override bool CanExecute() => IsThoughtAvailable;

    protected override void Execute()
    {
        // If the prompt to upload welrelio first was shown, nothing is copied, because no web
        // link exists yet to fetch.
        if (TryShowUploadBrainFirstPrompt())
        {
            return;
        }

        // The task is discarded rather than awaited, so Execute returns at once.
        // CopyWebThoughtUrlAsync catches its own exceptions and reports them.
        _ = CopyWebThoughtUrlAsync();
    }

    private async Task CopyWebThoughtUrlAsync()
    {
        try
        {
            var urlResponse = await InteractionManager.BrainProvider.GetShortWebLinkAsync(
                InteractionManager.ClientInfo.UserId,
                BrainContext.BrainId,
                Thought.Id,
                ShortUrlEntityType.Thought);

            // On an error response the method returns before touching the clipboard, so the
            // clipboard keeps whatever it held before.
            if (urlResponse.HasErrors())
            {
                logger.Error(LogMessage.Create($"Failed to get short web link for thought {Thought.Id} in brain {BrainContext.BrainId}"));
                InteractionManager.VenusSession.DisplayAlert(Localizer["SharedPage.FailedToCopyThoughtUrl"]);
                return;
            }

            var url = urlResponse.Item;

            var clipboardService = InteractionManager.ServiceProvider.GetRequiredService<IClipboardService>();
            await clipboardService.SetTextAsync(url);

            var notification = new VenusNotification(NotificationType.Info)
            {
                Title = Localizer["SharedPage.WebThoughtUrlCopied"],
                Description = url
            };

            await InteractionManager.ClientInfo.ShowNotificationAndAutoDismissAsync(notification);
        }
        catch (System.Exception ex)
        {
            logger.Error(LogMessage.Create($"Failed to copy web thought URL for thought {Thought.Id}. Exception:\n{ex}"));
            InteractionManager.VenusSession.DisplayAlert(Localizer["SharedPage.FailedToCopyThoughtUrl"]);
        }
    }
}
