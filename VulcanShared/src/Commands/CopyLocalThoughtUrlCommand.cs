/*
 * Copies a link to the current thought onto the clipboard on Deku desktop, building it from the
 * client's remote host and the brain context. In menus the command appears only while alternate
 * commands are shown or when the brain status is AccessAllowedReadOnlyShort. Toolbar visibility
 * and CanExecute need just an available thought and the desktop platform.
 */
using Venus.CommandManager;
using VulcanShared.Pages;
using VulcanShared.Services;
using Microsoft.Extensions.DependencyInjection;
using WelreLio.Client;

namespace VulcanShared.Commands;

[ModifierUpdate]
public class CopyLocalThoughtUrlCommand(VulcanInteractionManager interactionManager)
    : VulcanCommandBase(interactionManager)
{
    static CopyLocalThoughtUrlCommand()
    {
        Ids[typeof(CopyLocalThoughtUrlCommand)] = "Thought.CopyLocalThoughtUrl";
    }

    public override bool IsVisible()
    {
        return IsThoughtAvailable && BackendPlatformInfo.IsDekuDesktop
            && (ShowAlternateCommands
                || (IsBrainContextAvailable && BrainContext.Brain.BrainStatus == BrainStatus.AccessAllowedReadOnlyShort));
    }

    public override bool IsVisibleForToolbar()
    {
        return IsThoughtAvailable && BackendPlatformInfo.IsDekuDesktop;
    }

    public override bool CanExecute()
    {
        return IsThoughtAvailable && BackendPlatformInfo.IsDekuDesktop;
    }

    public override bool IsAlternativeShowing()
    {
        return ShowAlternateCommands;
    }

    protected override void Execute()
    {
        // The returned task is not awaited, so failures reach the user only through the catch in
        // CopyLocalThoughtUrlAsync, which shows the exception message in an alert.
        CopyLocalThoughtUrlAsync();
    }

    private async Task CopyLocalThoughtUrlAsync()
    {
        try
        {
            string remoteHost = await InteractionManager.ClientInfo.GetBrainThoughtLinkRemoteHostAsync();
            string url = BrainContext.MakeBrainThoughtLinkURL(Thought, remoteHost, true);
            await InteractionManager.ServiceProvider.GetRequiredService<IClipboardService>()
                .SetTextAsync(url);
        }
        catch (Exception ex)
        {
            InteractionManager.VenusSession.DisplayAlert(
                $"Failed to copy local thought URL: {ex.Message}", null, null, null, false, false);
        }
    }
}
