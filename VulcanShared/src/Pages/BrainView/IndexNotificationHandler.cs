/*
 * Turns the indexing callbacks for one brain into client notifications that share a
 * caller-supplied notification id. The start call counts the objects to index once and shows a
 * progress notice. The progress calls rewrite that notice's description with a percentage and an
 * optional localized status. If the notice is missing, a progress call adds it instead. Completion
 * shows a success notice that hides itself. An incomplete run shows an error notice, and only some
 * known failures dismiss themselves. TotalObjectsForBrainIndex is the state shared between these
 * calls: percentages stay at 0 until it holds a positive count.
 */
using WelreLio.Client;
using WelreLio.Search;
using WelreLio.Sys;
using Venus.Model;
using VulcanShared.Model;

namespace VulcanShared.Pages.BrainView;

/// <summary>
/// Handles notification logic for brain indexing operations.
/// Encapsulates the state and logic for showing progress notifications during indexing.
/// </summary>
public class IndexNotificationHandler
{
	private ILocalizer Localizer { get; }
	private VulcanClientInfo ClientInfo { get; }
	private ExtendedBrainInfo Brain { get; }

	public IndexNotificationHandler(ILocalizer localizer, VulcanClientInfo clientInfo, ExtendedBrainInfo brain)
	{
		Localizer = localizer;
		ClientInfo = clientInfo;
		Brain = brain;
	}

	/// <summary>
	/// This is the denominator for progress. It can be preset from outside, and then the start call
	/// skips the count.
	/// </summary>
	public long? TotalObjectsForBrainIndex { get; set; }

	public async Task OnBrainIndexStartedAsync(Guid notificationId)
	{
		// ??= runs the count only while the total is null, so repeated starts reuse the first
		// count.
		long totalObjects = TotalObjectsForBrainIndex ??=
			await BrainIndexUpdater.CountObjectsToIndexAsync(Brain);
				
		ClientInfo.AddNotification(new VenusNotification(NotificationType.Info, notificationId)
		{
			Title = Localizer.Format("BrainSearcher.BrainIndexing", Brain.Name),
			IsProgressNotification = true,
			IsLowPriority = true
		});
	}
		
	public void OnBrainIndexProgress(Guid notificationId, int thoughtCount, int linkCount, int attachmentCount, string? status = null)
	{
		if (ClientInfo == null)
			return;
			
		// Capped at 99 so progress never shows done before the completion notice; e.g. 150+40+10
		// of 200 objects gives 100, shown as 99.00.
		// The searcher's first report comes before the start notice has counted the objects; it
		// shows 0.
		double percentComplete = TotalObjectsForBrainIndex is > 0
			? Math.Min(((thoughtCount + linkCount + attachmentCount) * 100.0) / TotalObjectsForBrainIndex.Value, 99)
			: 0;

		string baseDescription = Localizer.Format("BrainSearcher.BrainIndexProgress", percentComplete.ToString("F2"));
		// A status is turned into a localization key by adding the "BrainSearcher." prefix. A null
		// or empty status leaves only the percentage text.
		string? statusText = !string.IsNullOrEmpty(status)
			? Localizer["BrainSearcher." + status]
			: null;
		string description = !string.IsNullOrEmpty(statusText)
			? baseDescription + " - " + statusText
			: baseDescription;

		// If no notice has this id yet, a new one is added with the same id and content. Otherwise
		// the existing notice is changed in place.
		var existing = ClientInfo.GetNotification(notificationId);
		if (existing is null)
		{
			var notification = new VenusNotification(NotificationType.Info, notificationId)
			{
				Title = Localizer.Format("BrainSearcher.BrainIndexing", Brain.Name),
				Description = description,
				IsProgressNotification = true,
				IsLowPriority = true
			};
			ClientInfo.AddNotification(notification);
		}
		else
		{
			existing.Title = Localizer.Format("BrainSearcher.BrainIndexing", Brain.Name);
			existing.Description = description;
			// The existing notice is mutated rather than added again, so UpdateNotifications is
			// called after the change.
			ClientInfo.UpdateNotifications();
		}
	}
		
	public void OnBrainIndexCompleted(Guid notificationId, int thoughtCount, int linkCount, int attachmentCount)
	{
		if (ClientInfo == null)
			return;
			
		string finalTitle = Localizer.Format("BrainSearcher.BrainIndexComplete", Brain.Name);
		string finalDescription = Localizer.Format("BrainSearcher.BrainIndexResult", (object)thoughtCount, linkCount, attachmentCount);
			
		// This notice reuses the progress id but is not a progress notice. It is shown through the
		// auto-hide call as a fire-and-forget task whose exceptions are logged.
		var completionNotification = new VenusNotification(NotificationType.Success, notificationId)
		{
			Title = finalTitle,
			Description = finalDescription,
			IsLowPriority = true,
		};
			
		_ = ClientInfo.ShowNotificationAndAutoHideAsync(completionNotification, 3000).EnableExceptionLogging();
	}
		
	public void OnBrainIndexIncomplete(Guid notificationId, string errorMessage)
	{
		if (ClientInfo == null)
			return;
			
		bool autoDismiss = false;
		string title = Localizer.Format("BrainSearcher.BrainIndexIncomplete", Brain.Name);
		string description = Localizer["BrainSearcher.BrainIndexIncomplete", 1];
		
		// The error text is matched by prefix against three fixed messages. Already-being-indexed
		// and cancelled dismiss themselves. Flagged brains and any other message stay until the
		// user closes them, and flagged keeps the generic title.
		if (errorMessage.StartsWith("Not indexing brain, because it is already being indexed."))
		{
			title = Localizer.Format("BrainSearcher.BrainIndexIncompleteAlreadyBeingIndexed", Brain.Name);
			description = Localizer["BrainSearcher.BrainIndexIncompleteAlreadyBeingIndexed", 1];
			autoDismiss = true;					
		}
		else if (errorMessage.StartsWith("Not indexing brain, because it is flagged as a problem brain."))
		{
			description = Localizer.Format("BrainSearcher.BrainIndexIncompleteFlaggedBrain", Brain.Name);
		}
		else if (errorMessage.StartsWith("Brain Indexing cancelled."))
		{
			description = Localizer.Format("BrainSearcher.BrainIndexCancelled", Brain.Name);
			autoDismiss = true;
		}		

		var failureNotification = new VenusNotification(NotificationType.Error, notificationId)
		{
			Title = title,
			Description = description,
			IsLowPriority = true,
		};
			
		if (autoDismiss)
			_ = ClientInfo.ShowNotificationAndAutoDismissAsync(failureNotification, 3000).EnableExceptionLogging("IndexNotificationHandler.OnBrainIndexIncomplete");
		else
			ClientInfo.AddNotification(failureNotification);
	}
}
