/*
 * Copies the action brain's id to the clipboard and reports the result with a localized success or
 * error notification. The command is shown and enabled only for an available brain that is not the
 * user's MetaBrain. The clipboard service is looked up when the command runs, not when it is
 * built.
 */
using Microsoft.Extensions.DependencyInjection;
using WelreLio.Core;
using WelreLio.Sys.Logging;
using Venus;
using Venus.Model;
using VulcanShared.Pages;
using VulcanShared.Services;

namespace VulcanShared.Commands;

public class CopyIdCommand : VulcanCommandBaseAsync
{
    static CopyIdCommand()
    {
        // Runs once, before the type is first used, and records this command's id in the shared
        // Ids map, keyed by the command type.
        Ids[typeof(CopyIdCommand)] = "Brain.CopyId";
    }

    public CopyIdCommand(VulcanInteractionManager interactionManager) : base(interactionManager)
    {
    }

    public override bool IsVisible()
    {
        // The MetaBrain uses the UserId as welrelio ID so we shouldn't allow the user to copy this ID since it's not what they'll want to
        // actually use.
        return IsActionBrainAvailable && !UserMetaBrainHelper.IsUserMetaBrainId(ActionBrain.Id, ActionBrain.UserId);
    }

    public override bool CanExecute()
    {
        return IsActionBrainAvailable && IsVisible();
    }

    protected override async Task ExecuteAsync()
    {
        // GetRequiredService throws if no IClipboardService is registered; otherwise the bool
        // returned by SetTextAsync alone decides which notification follows.
        if (await InteractionManager.ServiceProvider.GetRequiredService<IClipboardService>().SetTextAsync(ActionBrain.Id.ToString()))
        {
            VenusNotification notification = new VenusNotification(NotificationType.Success)
            {
                Title = Localizer["Commands.Brain.CopyIdSuccessNotifTitle"],
                Description = Localizer["Commands.Brain.CopyIdSuccessNotifDesc"]
            };
            await InteractionManager.ClientInfo.ShowNotificationAndAutoDismissAsync(notification, 3000);
        }
        else
        {
            VenusNotification notification = new VenusNotification(NotificationType.Error)
            {
                Title = Localizer["Commands.Brain.CopyIdFailedNotifTitle"],
                Description = Localizer["Commands.Brain.CopyIdFailedNotifDesc"]
            };
            await InteractionManager.ClientInfo.ShowNotificationAndAutoDismissAsync(notification, 3000);
        }
    }
}
