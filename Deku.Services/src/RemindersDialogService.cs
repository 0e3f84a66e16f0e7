/*
 * Triggers the past-due reminders check on an open brain page while blocking repeated triggers for
 * the same brain. A lock-guarded map records which brains have a show in progress. Each call
 * claims the brain's entry, asks the first open page showing that brain to run its check, and then
 * schedules the entry's removal five seconds later. `IsDialogShowing` reads the same map under the
 * same lock.
 */
using Microsoft.Extensions.DependencyInjection;
using WelreLio.Sys.Logging;
using VulcanShared.Control;

namespace Deku.Services;

public class RemindersDialogService
{
    private readonly IServiceProvider serviceProvider;
    /// <summary>
    /// Keyed by brain ID; an entry is present only while a show is in progress or within its
    /// five-second cooldown, and its value is always true.
    /// </summary>
    private readonly Dictionary<Guid, bool> dialogShowingStates = new();
    private readonly object _stateLock = new();

    // Static logger for this service
    private static readonly ILogger logger = LogManager.GetLogger("Deku.RemindersDialogService");

    public RemindersDialogService(IServiceProvider serviceProvider)
    {
        this.serviceProvider = serviceProvider;
    }

    public async Task<bool> ShowRemindersDialogAsync(Guid brainId)
    {
        var brainPageLocator = serviceProvider.GetService<BrainPageLocator>();
        if (brainPageLocator == null)
        {
            logger.Warn(LogMessage.Create("BrainPageLocator service not available"));
            // This return comes before the flag is set, so it leaves nothing behind to clear.
            return false;
        }

        // Prevent concurrent dialog displays for the same brain
        lock (_stateLock)
        {
            if (dialogShowingStates.TryGetValue(brainId, out var isShowing) && isShowing)
            {
                logger.Debug(LogMessage.Create($"Reminders: show already in progress for brain {brainId}, skipping duplicate trigger"));
                return false;
            }

            dialogShowingStates[brainId] = true;
        }

        try
        {
            // Route through the open BrainPage showing this brain so it runs the reminders check.
            var brainPages = brainPageLocator.GetBrainPages();
            var dialogShown = false;
            foreach (var page in brainPages)
            {
                // Only the first page whose context matches is checked; a page with no context is
                // skipped.
                if (page.BrainContext?.BrainId == brainId)
                {
                    dialogShown = true;
                    await page.CheckForPastDueRemindersAsync();
                    break;
                }
            }

            if (!dialogShown)
            {
                logger.Info(LogMessage.Create($"Reminders: no open page for brain {brainId}"));
            }

            return dialogShown;
        }
        catch (Exception ex)
        {
            logger.Error(LogMessage.Create($"Error showing reminders dialog for brain {brainId}: {ex}"));
            return false;
        }
        finally
        {
            // Clear state after a delay to allow dialog to complete and prevent rapid reopening
            _ = Task.Delay(TimeSpan.FromSeconds(5)).ContinueWith(_ =>
            {
                lock (_stateLock)
                {
                    dialogShowingStates.Remove(brainId);
                }
            });
        }
    }

    public bool IsDialogShowing(Guid brainId)
    {
        lock (_stateLock)
        {
            return dialogShowingStates.TryGetValue(brainId, out var isShowing) && isShowing;
        }
    }
}
