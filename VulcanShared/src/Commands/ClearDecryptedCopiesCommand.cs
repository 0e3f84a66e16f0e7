/*
 * Offers a desktop-only menu command that deletes the decrypted copies of encrypted attachments
 * kept on disk and tells the user how many were removed. Visibility and executability both depend
 * on the platform being desktop and on EncryptedAttachmentCache reporting that copies exist, with
 * the path resolver fetched from the service provider on each call.
 */
using Microsoft.Extensions.DependencyInjection;
using WelreLio.Core.FileSystem;
using WelreLio.Sys;
using WelreLio.Sys.Logging;
using VulcanShared.Pages;
using VulcanShared.Services;

namespace VulcanShared.Commands;

/// <summary>
/// Command to clear cached decrypted copies of encrypted attachments.
/// </summary>
public class ClearDecryptedCopiesCommand : VulcanCommandBase
{
	private static readonly ILogger Logger = LogManager.GetLogger("Commands.ClearDecryptedCopiesCommand");

	static ClearDecryptedCopiesCommand()
	{
		// Runs once per type before first use, registering the command id in the shared Ids map.
		Ids[typeof(ClearDecryptedCopiesCommand)] = "MainMenu.File.ClearDecryptedCopies";
	}

	public ClearDecryptedCopiesCommand(VulcanInteractionManager interactionManager)
		: base(interactionManager)
	{
	}

	public override bool IsVisible()
	{
		return InteractionManager.BackendPlatformInfo.IsDekuDesktop
			&& EncryptedAttachmentCache.HasDecryptedCopies(InteractionManager.ServiceProvider.GetRequiredService<CoreFilePathResolver>());
	}

	public override bool CanExecute()
	{
		// Same test as visibility, so the command cannot run once the cache reports no copies.
		return IsVisible();
	}

	protected override void Execute()
	{
		// The returned count feeds both the log line and the {0} slot of the localized
		// description.
		var deleted = EncryptedAttachmentCache.ClearAllDecryptedCopies(InteractionManager.ServiceProvider.GetRequiredService<CoreFilePathResolver>());
		Logger.Info(LogMessage.Create($"Manually cleared {deleted} decrypted attachment copies."));

		var notification = new Venus.Model.VenusNotification(Venus.Model.NotificationType.Info)
		{
			Title = Localizer["ClearDecryptedCopies.NotificationTitle"],
			Description = string.Format(Localizer["ClearDecryptedCopies.NotificationDescription"], deleted),
		};
		// The notification task is not awaited, and it is dismissed after 3000 ms;
		// EnableExceptionLogging is attached with this command's name.
		InteractionManager.ClientInfo.ShowNotificationAndAutoDismissAsync(notification, 3000).EnableExceptionLogging("ClearDecryptedCopiesCommand");
	}
}
