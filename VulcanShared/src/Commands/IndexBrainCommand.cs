/*
 * Rebuilds the action brain's search index after the user confirms an estimated duration.
 * ExecuteAsync counts the objects to index and shows a confirmation alert. On OK, it hands the
 * brain to the resolved ISearcher, with callbacks that drive an IndexNotificationHandler. The
 * count is kept in _totalObjectsToIndex between confirmation and rebuild, so
 * ConfirmRebuildIndexAsync must run first. The command is shown only to admins, and only in
 * alternate mode.
 */
using WelreLio.Client;
using WelreLio.Core;
using WelreLio.Core.Model;
using WelreLio.Search;
using WelreLio.Sys;
using WelreLio.Sys.Logging;
using Venus;
using Venus.CommandManager;
using Venus.Model;
using VulcanShared.Pages;
using VulcanShared.Pages.BrainView;

namespace VulcanShared.Commands;

[ModifierUpdate]
public class IndexBrainCommand : VulcanCommandBaseAsync
{
    private static readonly ILogger logger = LogManager.GetLogger("Commands.RebuildBrainIndex");

    /// <summary>
    /// Set by ConfirmRebuildIndexAsync and read by RebuildBrainIndexAsync as the handler's total. A
    /// second confirmation made before the first rebuild starts overwrites it.
    /// </summary>
    private long _totalObjectsToIndex;

    static IndexBrainCommand()
    {
        Ids[typeof(IndexBrainCommand)] = "Brain.RebuildBrainIndex";
    }

    public override string LocalizationId
    {
        get
        {
            // When there is no action brain, or it is the MetaBrain, the brain-box label key is
            // used instead of the base key.
            if (ActionBrain == null || UserMetaBrainHelper.IsUserMetaBrainId(ActionBrain.Id, ActionBrain.UserId))
            {
                return "Commands.Brain.RebuildBrainBoxIndex";
            }
            else
            {
                return base.LocalizationId;
            }
        }
    }

    public IndexBrainCommand(VulcanInteractionManager interactionManager) : base(interactionManager)
    {
    }

    public override bool IsVisible()
    {
        return IsActionBrainAdminable && ShowAlternateCommands;
    }

    public override bool IsAlternativeShowing()
    {
        return ShowAlternateCommands;
    }

    public override bool CanExecute()
    {
        return IsActionBrainLocalOrSynced && IsVisible();
    }

    protected override async Task ExecuteAsync()
    {
        // This mirrors ShowAlternateCommands, which IsVisible, and therefore CanExecute, also
        // require.
        bool force = ShowAlternateCommands;
        await ConfirmRebuildIndexAsync(ActionBrain.Id, force);
    }

    protected async Task ConfirmRebuildIndexAsync(Guid brainId, bool forceIndex = false)
    {
        ExtendedBrainInfo brain = await InteractionManager.BrainProvider.TryGetBrainAsync(InteractionManager.ClientInfo.UserId, brainId);
        if (brain == null)
        {
            throw new InvalidOperationException("Failed to get brain");
        }

        _totalObjectsToIndex = await BrainIndexUpdater.CountObjectsToIndexAsync(brain);
        // The estimate assumes 4 ms per object. For example, 5000 objects give 20.0 seconds, and
        // 30000 objects give 120.0 seconds, which is shown as 2.0 minutes.
        double estimatedSeconds = _totalObjectsToIndex * 4.0 / 1000.0;
        string timeText;
        string unit;
        if (estimatedSeconds < 60)
        {
            // Under a minute, the value is rounded and floored at 1. So 100 objects (0.4 s) round
            // to 0 but still show 1 second.
            timeText = Math.Max(1, (int)Math.Round(estimatedSeconds)).ToString();
            unit = "seconds";
        }
        else
        {
            // F1 formats one decimal place in the current culture; for example, 90 seconds becomes
            // 1.5.
            timeText = (estimatedSeconds / 60.0).ToString("F1");
            unit = "minutes";
        }

        // OK's action runs the rebuild. Cancel's action is null, so cancelling does nothing
        // further.
        InteractionManager.VenusSession.DisplayAlert(Localizer.Format("BrainSearcher.ConfirmRebuildIndex", timeText, unit),
            null, new[] { Localizer["Button.OK"], Localizer["Button.Cancel"] },
            new Func<Task>[]
            {
                async () =>
                {
                    await RebuildBrainIndexAsync(brain, forceIndex);
                },
                null
            });
    }

    protected async Task RebuildBrainIndexAsync(ExtendedBrainInfo brain, bool forceIndex = false)
    {
        VenusNotification startNotification =
            new VenusNotification(NotificationType.Info)
            {
                Title = Localizer["BrainSearcher.BrainIndexStarting"]
            };

        await InteractionManager.ClientInfo.ShowNotificationAndAutoDismissAsync(startNotification, 3000);

        ISearcher searcher = InteractionManager.DependencyResolver.Resolve<ISearcher>();
        BrainContext context = null;
        // A context is fetched only for searchers that require one. Otherwise null is passed on,
        // and the using block disposes nothing.
        if (searcher.RequireBrainContextWhenIndexing)
        {
            context = await InteractionManager.BrainProvider.TryGetBrainContextAsync(
                InteractionManager.ClientInfo.ClientId,
                brain.UserId, brain.Id);
            if (context == null)
            {
                logger.Error(LogMessage.Create($"Failed to get BrainContext {ActionBrain.Id}"));
                InteractionManager.VenusSession.DisplayAlert(Localizer["BrainSearcher.ErrorStartingIndexing"]);
                return;
            }
        }

        using (context)
        {
            IndexNotificationHandler notificationHandler = new IndexNotificationHandler(Localizer, InteractionManager.ClientInfo, brain);
            // This total comes from the count taken during confirmation, not from a fresh count.
            notificationHandler.TotalObjectsForBrainIndex = _totalObjectsToIndex;
            await searcher.IndexBrainAsync(context, brain.Id,
                notificationHandler.OnBrainIndexStartedAsync,
                (notificationId, thoughtCount, linkCount, attachmentCount) =>
                {
                    notificationHandler.OnBrainIndexCompleted(notificationId, thoughtCount,
                        linkCount, attachmentCount);
                },
                notificationHandler.OnBrainIndexProgress,
                (notificationId, message) =>
                {
                    // A failure is logged before the handler marks its notification incomplete.
                    logger.Error(LogMessage.Create($"Brain index failed for {brain.Id}: {message}"));
                    notificationHandler.OnBrainIndexIncomplete(notificationId, message);
                },
                forceIndex);
        }
    }
}
