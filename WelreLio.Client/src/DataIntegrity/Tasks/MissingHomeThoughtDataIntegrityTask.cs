/*
 * Detects a brain whose home Thought setting is absent or names a Thought that does not exist, and
 * reports it as one issue carrying a repair action. User meta brains are skipped. The check only
 * reads through the run's data connection. The nested action opens its own connection, checks
 * again, creates a Thought, then inserts or updates the setting and commits. After the commit it
 * publishes a resolved system event. The constructor's dependencies are handed on to that action.
 */
using WelreLio.Core.Data;
using WelreLio.Core;
using WelreLio.Core.Model;
using WelreLio.Sys.Logging;

namespace WelreLio.Client.DataIntegrity.Tasks;

public sealed class MissingHomeThoughtDataIntegrityTask(NotificationManager notificationManager,
    IBrainDataConnectionManager brainDataConnectionManager, EventBus eventBus) : BrainDataIntegrityTask
{
    private static readonly ILogger logger = LogManager.GetLogger("WelreLio.Core.DataIntegrity.Tasks.MissingHomeThoughtDataIntegrityTask");

    /// <summary>
    /// Records one issue when welrelio has no home Thought setting, or when the setting points at a
    /// Thought that no longer exists. The repair is left to the attached action.
    /// </summary>
    public override async Task ProcessAsync(DataIntegrityRunContext runContext)
    {
        // User meta brains are exempt, so no issue is ever raised for them.
        if (runContext.Brain.AccessContext.IsUserMetaBrain)
            return;

        // The setting is found by its composite id, built from the brain id and the HomeThoughtId
        // key. SingleOrDefault throws if more than one setting matches.
        BrainSetting? homeThoughtSetting = (await runContext.DataConnection.GetAllInBrainAsync<BrainSetting>())
            .SingleOrDefault(s => s.Id == BrainSetting.GetId(runContext.AccessContext.BrainId, BrainSettingKey.HomeThoughtId));

        if (homeThoughtSetting != null)
        {
            // Guid.Parse throws a FormatException when the stored value is not a GUID, so the run
            // gets an exception instead of an issue.
            Guid value = Guid.Parse(homeThoughtSetting.Value);

            if (await runContext.DataConnection.GetAsync<Thought>(value) != null)
                return; // All good

            // Home Thought setting present but the Thought it points to is missing
            logger.Warn($"Could not find home Thought for Brain {runContext.AccessContext.BrainId}");
        }
        else
        {
            logger.Warn($"Could not find home Thought setting for Brain {runContext.AccessContext.BrainId}");
        }

        // Both failure branches fall through to here, so each brain gets one issue whichever cause
        // applies. The action captures the run's client id and access context so it can still work
        // after the run has finished.
        runContext.Issues.Add(new()
        {
            ShortDescription = Localization.GetText("DataIntegrity.MissingHomeThoughtShortDescription"),
            LongDescription = Localization.GetText("DataIntegrity.MissingHomeThoughtLongDescription"),
            Action = new MissingHomeThoughtDataIntegrityTaskAction(runContext.ClientId, notificationManager,
                brainDataConnectionManager, runContext.AccessContext, eventBus)
        });
    }

    private sealed class MissingHomeThoughtDataIntegrityTaskAction(Guid clientId, NotificationManager notificationManager,
        IBrainDataConnectionManager brainDataConnectionManager, AccessContext accessContext, EventBus eventBus)
        : DataIntegrityTaskAction(clientId, notificationManager)
    {
        public override string Title => Localization.GetText("DataIntegrity.MissingHomeThoughtActionTitle");

        /// <summary>
        /// The state is checked again on a fresh connection because welrelio may have changed since
        /// the issue was reported. If a valid home Thought now exists, nothing is written and no
        /// event is published.
        /// </summary>
        protected override async Task PerformActionInternalAsync()
        {
            // await using disposes the connection on every path, including the one where nothing
            // needs fixing and nothing is written.
            await using var dataConnection = await brainDataConnectionManager.OpenAsync(accessContext);
            logger.Important($"Fixing MissingHomeThoughtDataIntegrityTask on Brain {accessContext.BrainId}...");

            var homeThoughtSetting = (await dataConnection.GetAllInBrainAsync<BrainSetting>())
                .SingleOrDefault(s => s.Id == BrainSetting.GetId(accessContext.BrainId, BrainSettingKey.HomeThoughtId));

            // Short-circuiting means Guid.Parse runs only when a setting exists.
            if (homeThoughtSetting == null || await dataConnection.GetAsync<Thought>(Guid.Parse(homeThoughtSetting.Value)) == null)
            {
                var homeThought = new Thought(Guid.NewGuid())
                {
                    BrainId = accessContext.BrainId,
                    Kind = ThoughtKind.Normal,
                    Name = Localization.GetText("DataIntegrity.InitialHomeThoughtName")
                };

                // An existing setting is kept and repointed with UpdateSyncableAsync; otherwise a
                // new setting is inserted. In both branches the Thought is inserted before the
                // setting that refers to it.
                if (homeThoughtSetting != null)
                {
                    logger.Warn($"Could not find home Thought for Brain {accessContext.BrainId}. Creating a new home Thought with id {homeThought.Id} and updating the home Thought Setting accordingly.");
                    homeThoughtSetting.Value = homeThought.Id.ToString();
                    await dataConnection.InsertAsync(homeThought);
                    await dataConnection.UpdateSyncableAsync(homeThoughtSetting);
                }
                else
                {
                    logger.Warn($"Could not find home Thought setting for Brain {accessContext.BrainId}. Creating a new home Thought with id {homeThought.Id} and a new home Thought Setting accordingly.");
                    await dataConnection.InsertAsync(homeThought);
                    await dataConnection.InsertAsync(new BrainSetting(accessContext.BrainId, BrainSettingKey.HomeThoughtId, homeThought.Id.ToString()));
                }

                // The commit comes before the event, so subscribers are notified only after the
                // writes are stored. If the commit throws, no event is published.
                await dataConnection.CommitTransactionAsync();
                await eventBus.PublishAsync(new SystemEventRaised(clientId, new(accessContext.BrainId,
                    SystemEventType.DataIntegrityIssueResolved, SystemEventId.MissingHomeThought)));

                logger.Important($"Fixed MissingHomeThoughtDataIntegrityTask on Brain {accessContext.BrainId}.");
            }
        }
    }
}
