/*
 * Upgrades a brain's stored data and the client's local data to the schema version held in
 * CURRENT_VERSION, and records that version in CoreSettings.SchemaVersion once every step has run.
 * MigratePart1Async runs a single pre-v12 conversion of the client database and logs any failure
 * instead of throwing. MigratePart2 uses reflection to collect the private methods tagged with
 * MigrationVersionAttribute, then calls them in ascending version order from just above the stored
 * version up to CURRENT_VERSION. Most per-brain steps read ClientBrain rows and accounts from the
 * client database, build an AccessContext for each brain, and open a separate brain connection, so
 * a failure in one brain does not stop the others. Both entry points return early in the desktop
 * and mobile development environments.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using WelreLio.Core;
using WelreLio.Core.Data;
using WelreLio.Core.FileSystem;
using WelreLio.Core.Model;
using WelreLio.Sys.Logging;
using System.IO;
using WelreLio.Client.Data;
using System.Threading.Tasks;
using WelreLio.Client.Model;
using WelreLio.Client.Sync;

namespace WelreLio.Client.Migration
{
    /// <summary>
    /// Handles upgrades of a brain and client data. This happens when deploying a new release that includes a schema change.
    /// Migrations are based on version numbers that use a simple monotonically increasing number (eg. 6, 7, 8, 9, ...).
    /// </summary>
    public sealed class Migrator
    {
        /// <summary>
        /// Highest schema version this class migrates to, and the value written to SchemaVersion at
        /// the end. For example, a stored version of 40 runs versions 41 and 42 and then stores 42.
        /// Tagged methods with a higher number are never called.
        /// </summary>
        private const int CURRENT_VERSION = 42;

        /// <summary>
        /// Read only to detect the development environments in which both migration entry points do
        /// nothing.
        /// </summary>
        private readonly BackendPlatformInfo _backendPlatformInfo;
        private readonly ApplicationFilePathResolver applicationFilePathResolver;
        private readonly IBrainFilePathResolverFactory brainFilePathResolverFactory;
        private readonly CoreSettings coreSettings;
        private readonly IBrainDataConnectionManager brainDataConnectionManager;
        /// <summary>
        /// Used by the notes steps (9 and 21) to move note containers and to read attachment
        /// lengths.
        /// </summary>
        private readonly ICoreBlobStore blobStore;
        private readonly WelreLio.Client.Data.IClientDataConnectionManager clientDataConnectionManager;
        private static readonly ILogger logger = LogManager.GetLogger("WelreLio.Core.Migration.Migrator");

        /// <summary>
        /// Tags a private instance method with the schema version it brings the data to.
        /// MigratePart2 finds these methods with GetMethods and GetCustomAttribute. Being a private
        /// nested type, it can only be applied to this class's own methods.
        /// </summary>
        private class MigrationVersionAttribute : Attribute
        {
            public int Version { get; private set; }

            public MigrationVersionAttribute(int version)
            {
                Version = version;
            }
        }

        public Migrator(BackendPlatformInfo backendPlatformInfo, ApplicationFilePathResolver applicationFilePathResolver, IBrainFilePathResolverFactory brainFilePathResolverFactory, 
            CoreSettings coreSettings, IBrainDataConnectionManager brainDataConnectionManager, ICoreBlobStore blobStore,
            WelreLio.Client.Data.IClientDataConnectionManager clientDataConnectionManager)
        {
            _backendPlatformInfo = backendPlatformInfo;
            this.applicationFilePathResolver = applicationFilePathResolver;
            this.brainFilePathResolverFactory = brainFilePathResolverFactory;
            this.coreSettings = coreSettings;
            this.blobStore = blobStore;
            this.brainDataConnectionManager = brainDataConnectionManager;
            this.clientDataConnectionManager = clientDataConnectionManager;
        }

        /// <summary>
        /// Compares only the stored version with CURRENT_VERSION. It does not check the
        /// environment, so it can return true in a development environment where MigratePart2 then
        /// changes nothing.
        /// </summary>
        public bool NeedsMigration()
        {
            return coreSettings.SchemaVersion < CURRENT_VERSION;
        }

        /// <summary>
        /// Runs whenever it is called, because nothing checks SchemaVersion here. Any exception
        /// from opening the connection or from MigrateFromPre12Async is logged and swallowed, so
        /// startup carries on with the client data as it is.
        /// </summary>
        public async Task MigratePart1Async()
        {
            if (_backendPlatformInfo.EnvironmentType == EnvironmentType.DesktopDevelopment || _backendPlatformInfo.EnvironmentType == EnvironmentType.MobileDevelopment)
            {
                // don't update in these environments so as not to interfere with our test environment
                return;
            }

            // Pre-11 and pre-12 migrations need to happen before any client data is loaded via an IUserMetaBrainManager
            try
            {
                var connection = clientDataConnectionManager.GetConnection();
                // await using disposes the connection asynchronously even when the migration
                // throws, and does so before the catch below logs the error.
                await using (connection)
                {
                    await connection.MigrateFromPre12Async();
                }
            }
            catch (Exception e)
            {
                logger.Error(LogMessage.Create($"Exception caught while attempting to migrate client data from pre-v12: {e}"));
            }
        }

        /// <summary>
        /// Blocks the calling thread until every pending migration has finished. Unlike Part 1, an
        /// exception from a migration step is not caught here, so it reaches the caller.
        /// </summary>
        public void MigratePart2()
        {
            if (_backendPlatformInfo.EnvironmentType == EnvironmentType.DesktopDevelopment || _backendPlatformInfo.EnvironmentType == EnvironmentType.MobileDevelopment)
            {
                // don't update in these environments so as not to interfere with our test environment
                return;
            }

            logger.Info(LogMessage.Create($"Setting SchemaVersion: {coreSettings.SchemaVersion}. Current SchemaVersion: {CURRENT_VERSION}"));

            // Also covers a stored version above CURRENT_VERSION. Such a version is left as it is
            // and never lowered.
            if (coreSettings.SchemaVersion >= CURRENT_VERSION)
            {
                // no migration needed
                return;
            }

            // A snapshot of the starting version. coreSettings.SchemaVersion itself stays
            // unchanged until the final assignment, so a step such as Version29Async that reads it
            // sees this same starting value.
            int currentSchemaVersion = coreSettings.SchemaVersion;

            // Get all methods in the current class with the MigrationVersionAttribute
            MethodInfo[] methods = GetType().GetMethods(BindingFlags.NonPublic | BindingFlags.Instance);
            // Maps each schema version to its migration method. GetMethods returns methods in no
            // guaranteed order, so if two methods carried the same version, whichever came last
            // would win.
            Dictionary<int, MethodInfo> versionMethods = new Dictionary<int, MethodInfo>();

            foreach (MethodInfo method in methods)
            {
                MigrationVersionAttribute attribute = method.GetCustomAttribute<MigrationVersionAttribute>();
                if (attribute != null)
                {
                    versionMethods[attribute.Version] = method;
                }
            }

            // Execute methods from the current schema version to the CURRENT_VERSION
            for (int version = currentSchemaVersion + 1; version <= CURRENT_VERSION; version++)
            {
                // Version numbers that have no tagged method, such as 7 or 8, are skipped
                // silently.
                if (versionMethods.ContainsKey(version))
                {
                    MethodInfo method = versionMethods[version];
                    logger.Info(LogMessage.Create($"Running migration for version {version}"));
                    // The return type decides how a method is called. Methods declared as async
                    // Task are treated as awaitable, and any other return type is invoked
                    // synchronously.
                    if (method.ReturnType == typeof(Task))
                    {
                        // The invocation runs on the thread pool so that the async method's
                        // continuations do not need this blocked thread's synchronization context.
                        // GetResult rethrows the method's own exception rather than an
                        // AggregateException.
                        Task.Run(() => (Task)method.Invoke(this, new object[] { })).GetAwaiter().GetResult();
                    }
                    else
                    {
                        // A synchronous step that throws surfaces here wrapped in a
                        // TargetInvocationException.
                        method.Invoke(this, new object[] { });
                    }
                    logger.Info(LogMessage.Create($"Finished migration for version {version}"));
                }
            }

            // Reached only when no step has thrown. If any step throws, the stored version stays
            // at its old value and the whole range is attempted again on the next call.
            coreSettings.SchemaVersion = CURRENT_VERSION;
        }

        // Migrations

        [MigrationVersion(6)]
        private async Task Version6Async()
        {
            // Unlike the later steps, this step has no try/catch. A failure propagates out of
            // MigratePart2 and leaves SchemaVersion unchanged.
            var conn = clientDataConnectionManager.GetConnection();
            await using (conn)
            {
                var users = await conn.GetAllAsync<BrainAutoSync>();

                // delete everything as we have a new table layout and we'll regenerate it with default values
                foreach (BrainAutoSync user in users)
                {
                    conn.Delete(user);
                }
                await conn.SaveChangesAsync();
            }
        }

        [MigrationVersion(9)]
        private async Task Version9Async()
        {
            // Starting with empty lists means a failure to read client data is logged and welrelio
            // loop then runs zero times.
            List<ClientBrain> clientBrains = new List<ClientBrain>();
            // Both lists come from the same client connection. GetAccountsAsync also appends a
            // local-user entry, so brains owned by the local user find a matching account.
            List<Account> accounts = new List<Account>();
            try
            {
                var conn = clientDataConnectionManager.GetConnection();
                await using (conn)
                {
                    clientBrains = await conn.GetAllAsync<ClientBrain>();
                    accounts = await GetAccountsAsync(conn);
                }
            }
            catch (Exception ex)
            {
                logger.Error(LogMessage.Create(ex.ToString()));
            }

            // Brains are handled one by one in client-database order. The counter i is used only
            // for the "x of n" progress log.
            for (int i = 0; i < clientBrains.Count; i++)
            {
                var clientBrain = clientBrains[i];
                // Each UserId must appear at most once in accounts, because SingleOrDefault throws
                // on duplicates and this call is outside the per-brain try. Brains with no
                // matching account are skipped without a log entry.
                var account = accounts.SingleOrDefault(a => a.UserId == clientBrain.UserId);
                if (account == null)
                {
                    continue;
                }

                logger.Info(LogMessage.Create("Processing Notes migration for Brain {0}, User {1} ({2} of {3})", clientBrain.BrainId, clientBrain.UserId, i + 1, clientBrains.Count));

                // Built once per brain from the owning account's key and welrelio's key. Each
                // brain's failures are caught separately so the rest still run.
                var accessContext = new AccessContext(account.UserId, account.AccountKey, clientBrain.BrainId, clientBrain.BrainKey, AccessType.Writer, false);
                try
                {
                    await using (var connection = brainDataConnectionManager.GetConnection(accessContext, nameof(Version9Async)))
                    {
                        // Only attachments of type NotesV9 are passed to the blob store. An
                        // exception from any one of them ends the work for this brain, and the
                        // catch below logs it.
                        var attachments = (await connection.GetAllInBrainAsync<Attachment>()).Where(a => a.Type == AttachmentType.NotesV9).ToList();
                        foreach (var attachment in attachments)
                        {
                            blobStore.MigrateNotesContainer(accessContext, attachment);
                        }
                    }
                }
                catch (Exception ex)
                {
                    logger.Error(LogMessage.Create(ex.ToString()));
                }
            }
        }

        [MigrationVersion(19)]
        private async Task Version19Async()
        {
            // Loads brains and accounts the same way as Version9Async. A read failure leaves both
            // lists empty, so the loop does nothing.
            List<ClientBrain> clientBrains = new List<ClientBrain>();
            List<Account> accounts = new List<Account>();
            try
            {
                var conn = clientDataConnectionManager.GetConnection();
                await using (conn)
                {
                    clientBrains = await conn.GetAllAsync<ClientBrain>();
                    accounts = await GetAccountsAsync(conn);
                }
            }
            catch (Exception ex)
            {
                logger.Error(LogMessage.Create(ex.ToString()));
            }

            for (int i = 0; i < clientBrains.Count; i++)
            {
                var clientBrain = clientBrains[i];
                var account = accounts.SingleOrDefault(a => a.UserId == clientBrain.UserId);
                if (account == null)
                {
                    continue;
                }

                logger.Info(LogMessage.Create("Processing CalendarEvent Status migration for Brain {0}, User {1} ({2} of {3})", clientBrain.BrainId, clientBrain.UserId, i + 1, clientBrains.Count));

                var accessContext = new AccessContext(account.UserId, account.AccountKey, clientBrain.BrainId, clientBrain.BrainKey, AccessType.Writer, false);

                try
                {
                    // The first connection only initialises welrelio database and is disposed
                    // before the second one reads events.
                    await using (var connection = brainDataConnectionManager.GetConnection(accessContext, nameof(Version19Async)))
                    {
                        await connection.InitializeAsync();
                    }

                    await using (var connection = brainDataConnectionManager.GetConnection(accessContext, nameof(Version19Async)))
                    {
                        // Each event whose status is already Confirmed is assigned Confirmed again
                        // and passed to UpdateSyncable, so every such event is written in the
                        // single SaveChangesAsync that follows.
                        var result = (await connection.GetAllInBrainAsync<CalendarEvent>())
                            .Where(e => e.Status == CalendarEventStatus.Confirmed)
                            .ToList();
                        foreach (var calendarEvent in result)
                        {
                            calendarEvent.Status = CalendarEventStatus.Confirmed;
                            connection.UpdateSyncable(calendarEvent);
                        }
                        await connection.SaveChangesAsync();
                    }
                }
                catch (Exception ex)
                {
                    logger.Error(LogMessage.Create(ex.ToString()));
                }
            }
        }

        [MigrationVersion(20)]
        private async Task Version20Async()
        {
            // Repeats the version-19 step. When the starting version is below 19, the loop in
            // MigratePart2 runs that work twice in one pass.
            await Version19Async();
        }

        [MigrationVersion(21)]
        private async Task Version21Async()
        {
            List<ClientBrain> clientBrains = new List<ClientBrain>();
            List<Account> accounts = new List<Account>();
            try
            {
                var conn = clientDataConnectionManager.GetConnection();
                await using (conn)
                {
                    clientBrains = await conn.GetAllAsync<ClientBrain>();
                    accounts = await GetAccountsAsync(conn);
                }
            }
            catch (Exception ex)
            {
                logger.Error(LogMessage.Create(ex.ToString()));
            }

            for (int i = 0; i < clientBrains.Count; i++)
            {
                var clientBrain = clientBrains[i];
                var account = accounts.SingleOrDefault(a => a.UserId == clientBrain.UserId);
                if (account == null)
                {
                    continue;
                }

                logger.Info(LogMessage.Create($"Processing Notes DataLength Correction for Brain {clientBrain.BrainId}, User {clientBrain.UserId} ({i + 1} of {clientBrains.Count})"));

                var accessContext = new AccessContext(account.UserId, account.AccountKey, clientBrain.BrainId, clientBrain.BrainKey, AccessType.Writer, false);
                try
                {
                    await using (var connection = brainDataConnectionManager.GetConnection(accessContext, nameof(Version21Async)))
                    {
                        // Only NotesV9 attachments are checked. The Debug log counts exactly those
                        // attachments.
                        var attachments = (await connection.GetAllInBrainAsync<Attachment>()).Where(a => a.Type == AttachmentType.NotesV9).ToList();
                        logger.Debug(LogMessage.Create($"Checking {attachments.Count} notes in brain {clientBrain.Id}"));
                        foreach (var attachment in attachments)
                        {
                            var blobLength = blobStore.GetAttachmentLength(accessContext, attachment);
                            // A stored length is corrected only when the blob-store lookup
                            // succeeds and disagrees. For example, a DataLength of 100 with a blob
                            // of 120 bytes becomes 120. A failed lookup leaves the stored value
                            // unchanged.
                            if (blobLength.IsSuccess() && attachment.DataLength != blobLength.Item)
                            {
                                logger.Info(LogMessage.Create($"    Updating notes length from {attachment.DataLength} to {blobLength.Item} for {attachment.Id}"));
                                attachment.DataLength = blobLength.Item;
                                connection.UpdateSyncable(attachment);
                            }
                        }
                        // Saves once per brain, even when no attachment was updated.
                        await connection.SaveChangesAsync();
                        logger.Debug(LogMessage.Create($"Finished checking notes in brain {clientBrain.Id}"));
                    }
                }
                catch (Exception ex)
                {
                    logger.Error(LogMessage.Create($"Exception while updating notes DataLength for brain {clientBrain.Id}: {ex}"));
                }
            }
        }

        /// <summary>
        /// Has no body. MigratePart2 still invokes it and logs the start and end of version 22.
        /// </summary>
        [MigrationVersion(22)]
        private void Version22()
        {
        }

        [MigrationVersion(23)]
        private void Version23()
        {
            // Can remove this migration, but leave the function in case further tweaks are needed.
        }

        [MigrationVersion(24)]
        private void Version24()
        {
            // Can remove this migration, but leave the function in case further tweaks are needed.
        }

        [MigrationVersion(25)]
        private void Version25()
        {
            // Renames legacy theme files in the theme directory. This step has no try/catch, so a
            // file-system error stops MigratePart2 before the version is stored.
            foreach (var path in Directory.GetFiles(applicationFilePathResolver.ResolveThemeDir(), "*.Brain9Theme"))
            {
                // Swaps the extension by trimming the old suffix. For example, "Dark.Brain9Theme"
                // becomes "Dark.BrainTheme".
                var destFile = path.Substring(0, path.Length - ".Brain9Theme".Length) + ".BrainTheme";
                // An existing new-format file is kept and the legacy copy is deleted, so a file
                // that was already converted is never overwritten.
                if (File.Exists(destFile))
                {
                    File.Delete(path);
                }
                else
                {
                    File.Move(path, destFile);
                }
            }
        }

        [MigrationVersion(26)]
        private async Task Version26Async()
        {
            List<ClientBrain> clientBrains = new List<ClientBrain>();
            List<Account> accounts = new List<Account>();
            try
            {
                var conn = clientDataConnectionManager.GetConnection();
                await using (conn)
                {
                    clientBrains = await conn.GetAllAsync<ClientBrain>();
                    accounts = await GetAccountsAsync(conn);
                }
            }
            catch (Exception ex)
            {
                logger.Error(LogMessage.Create(ex.ToString()));
            }

            for (int i = 0; i < clientBrains.Count; i++)
            {
                var clientBrain = clientBrains[i];
                var account = accounts.SingleOrDefault(a => a.UserId == clientBrain.UserId);
                if (account == null)
                {
                    continue;
                }

                logger.Info(LogMessage.Create($"Processing migration 26 for brain {clientBrain.BrainId}, user {clientBrain.UserId} ({i + 1} of {clientBrains.Count})"));

                var accessContext = new AccessContext(account.UserId, account.AccountKey, clientBrain.BrainId, clientBrain.BrainKey, AccessType.Writer, false);

                try
                {
                    await using (var connection = brainDataConnectionManager.GetConnection(accessContext, nameof(Version26Async)))
                    {
                        var events = await connection.GetAllInBrainAsync<CalendarEvent>();
                        foreach (var evnt in events)
                        {
                            // Turns a null Location into an empty string. Events that already have
                            // a location, including an empty one, are not touched.
                            if (evnt.Location == null)
                            {
                                evnt.Location = "";
                                connection.UpdateSyncable(evnt);
                            }
                        }
                        await connection.SaveChangesAsync();
                    }
                }
                catch (Exception ex)
                {
                    logger.Info(LogMessage.Create($"Exception while processing migration 26 for brain {clientBrain.BrainId}, user {clientBrain.UserId}: {ex}"));
                }
            }
        }

        /// <summary>
        /// Has no body. The version number is kept so the loop reaches it and logs it.
        /// </summary>
        [MigrationVersion(27)]
        private void Version27()
        {
        }

        [MigrationVersion(28)]
        private async Task Version28Async()
        {
            List<ClientBrain> clientBrains = new List<ClientBrain>();
            List<Account> accounts = new List<Account>();
            try
            {
                var conn = clientDataConnectionManager.GetConnection();
                await using (conn)
                {
                    clientBrains = await conn.GetAllAsync<ClientBrain>();
                    accounts = await GetAccountsAsync(conn);
                }
            }
            catch (Exception ex)
            {
                logger.Error(LogMessage.Create(ex.ToString()));
            }

            for (int i = 0; i < clientBrains.Count; i++)
            {
                var clientBrain = clientBrains[i];
                var account = accounts.SingleOrDefault(a => a.UserId == clientBrain.UserId);
                if (account == null)
                {
                    continue;
                }

                logger.Info(LogMessage.Create($"Processing migration 28 for brain {clientBrain.BrainId}, user {clientBrain.UserId} ({i + 1} of {clientBrains.Count})"));

                var accessContext = new AccessContext(account.UserId, account.AccountKey, clientBrain.BrainId, clientBrain.BrainKey, AccessType.Writer, false);

                try
                {
                    await using (var connection = brainDataConnectionManager.GetConnection(accessContext, nameof(Version28Async)))
                    {
                        var events = await connection.GetAllInBrainAsync<CalendarEvent>();
                        foreach (var evnt in events)
                        {
                            // Only events that have no ExternalId are given one. Existing
                            // identifiers are kept.
                            if (evnt.ExternalId == null)
                            {
                                // A series uses its own Id with the hyphens removed. An instance
                                // or override uses its series Id with the hyphens removed, then
                                // "_", then its original start formatted as eight date digits, a
                                // literal T, six time digits and a literal Z. An instance whose
                                // OriginalStartDateTime is null throws on .Value, and that
                                // abandons every unsaved change in this brain.
                                if (evnt.RecurringEventId == null)
                                {
                                    // This is an event series
                                    evnt.ExternalId = evnt.Id.ToString().Replace("-", "");
                                }
                                else
                                {
                                    // This is an individual event in a series or a modification to the recurrence
                                    evnt.ExternalId = $"{evnt.RecurringEventId.Value.ToString().Replace("-", "")}_{evnt.OriginalStartDateTime.Value.ToString("yyyyMMddTHHmmssZ")}";
                                }
                                // Only events that were given an ExternalId are marked for update,
                                // and all of them are saved together after the loop.
                                connection.UpdateSyncable(evnt);
                            }
                        }
                        await connection.SaveChangesAsync();
                    }
                }
                catch (Exception ex)
                {
                    logger.Info(LogMessage.Create($"Exception while processing migration 28 for brain {clientBrain.BrainId}, user {clientBrain.UserId}: {ex}"));

                }
            }
        }

        [MigrationVersion(29)]
        private async Task Version29Async()
        {
            // Compares against the starting version, because SchemaVersion is stored only after
            // the whole run. Below 26, the loop has already run Version26Async in this pass, so it
            // is not repeated here. At 26 to 28, the null-location fix runs again.
            if (coreSettings.SchemaVersion >= 26)
            {
                await Version26Async();
            }
        }

        [MigrationVersion(30)]
        private async Task Version30Async()
        {
            List<ClientBrain> clientBrains = new List<ClientBrain>();
            List<Account> accounts = new List<Account>();
            try
            {
                var conn = clientDataConnectionManager.GetConnection();
                await using (conn)
                {
                    clientBrains = await conn.GetAllAsync<ClientBrain>();
                    accounts = await GetAccountsAsync(conn);
                }
            }
            catch (Exception ex)
            {
                logger.Error(LogMessage.Create(ex.ToString()));
            }

            for (int i = 0; i < clientBrains.Count; i++)
            {
                var clientBrain = clientBrains[i];
                var account = accounts.SingleOrDefault(a => a.UserId == clientBrain.UserId);
                if (account == null)
                {
                    continue;
                }

                logger.Info(LogMessage.Create($"Processing migration 30 (brain settings cleanup) for Brain {clientBrain.BrainId}, User {clientBrain.UserId} ({i + 1} of {clientBrains.Count})"));

                var accessContext = new AccessContext(account.UserId, account.AccountKey, clientBrain.BrainId, clientBrain.BrainKey, AccessType.Writer, false);

                // Nov 19 2024: The intended brain dirtiness behaviour needs re-evaluation as there is no reason to make brain
                // settings dirty when incrementing the SchemaVersion since they are brain-independent and there are no
                // plans to add any brain-scope settings. For the time being, it's still good to run this script once
                // so let's just set SyncUpdateDateTime = Now for any brain settings present on the user's brains.
                // Going forward, the BrainObject SchemaVersion should no longer be incremented.
                try
                {
                    await using (var connection = brainDataConnectionManager.GetConnection(accessContext, nameof(Version30Async)))
                    {
                        // Builds the set of allowed setting ids for this brain from each key index
                        // between 0 and numSettings - 1. Any stored BrainSetting whose id is not
                        // in the set is deleted below.
                        var validIds = new HashSet<Guid>();
                        int numSettings = 122;
                        for (int settingIndex = 0; settingIndex < numSettings; settingIndex++)
                        {
                            var id = BrainSetting.GetId(clientBrain.BrainId, (BrainSettingKey)settingIndex);
                            validIds.Add(id);
                        }

                        // This is a deferred query. Count() and the foreach below each evaluate
                        // the filter over the same loaded settings.
                        var brainSettings = (await connection.GetAllInBrainAsync<BrainSetting>())
                            .Where(s => !validIds.Contains(s.Id));

                        int numNecessary = brainSettings.Count();
                        if (numNecessary > 0)
                        {
                            foreach (var brainSetting in brainSettings)
                            {
                                connection.Delete<BrainSetting>(brainSetting);
                            }
                            logger.Debug(LogMessage.Create($"Removed {numNecessary} invalid brain settings in brain {clientBrain.BrainId}"));
                        }

                        // Now fix any brain settings so they will be synced down again
                        foreach (var brainSetting in await connection.GetAllInBrainAsync<BrainSetting>())
                        {
                            // Every setting read back from this connection gets the current UTC
                            // time as its SyncUpdateDateTime and is marked for update. The
                            // deletions and these updates are committed together by the single
                            // SaveChangesAsync.
                            brainSetting.SyncUpdateDateTime = DateTime.UtcNow;
                            connection.UpdateSyncable(brainSetting);
                        }
                        logger.Debug(LogMessage.Create($"Set SyncUpdateDateTime for brain settings in brain {clientBrain.BrainId}"));

                        await connection.SaveChangesAsync();
                    }
                }
                catch (Exception ex)
                {
                    logger.Error(LogMessage.Create($"Exception during migration 30 for brain {clientBrain.BrainId}: {ex}"));
                }
            }
        }

        [MigrationVersion(31)]
        private async Task Version31Async()
        {
            List<ClientBrain> clientBrains = new List<ClientBrain>();
            List<Account> accounts = new List<Account>();
            try
            {
                var conn = clientDataConnectionManager.GetConnection();
                await using (conn)
                {
                    clientBrains = await conn.GetAllAsync<ClientBrain>();
                    accounts = await GetAccountsAsync(conn);
                }
            }
            catch (Exception ex)
            {
                logger.Error(LogMessage.Create(ex.ToString()));
            }

            for (int i = 0; i < clientBrains.Count; i++)
            {
                var clientBrain = clientBrains[i];
                var account = accounts.SingleOrDefault(a => a.UserId == clientBrain.UserId);
                if (account == null)
                {
                    continue;
                }

                logger.Info(LogMessage.Create($"Processing migration 31 for brain {clientBrain.BrainId}, user {clientBrain.UserId} ({i + 1} of {clientBrains.Count})"));

                var accessContext = new AccessContext(account.UserId, account.AccountKey, clientBrain.BrainId, clientBrain.BrainKey, AccessType.Writer, false);

                try
                {
                    await using (var connection = brainDataConnectionManager.GetConnection(accessContext, nameof(Version31Async)))
                    {
                        // All of the brain's events are loaded once. Instances are filtered from
                        // that list, and their parent series are looked up in the same list.
                        var allEvents = (await connection.GetAllInBrainAsync<CalendarEvent>());
                        var eventInstances = allEvents
                            .Where(e => e.IsAllDay && e.RecurringEventId != null)
                            .ToList();
                        foreach (var eventInstance in eventInstances)
                        {
                            // Single throws when the parent series is missing or duplicated. That
                            // ends this brain's step before SaveChangesAsync, and the catch below
                            // logs it.
                            var parentEvent = allEvents.Single(e => e.Id == eventInstance.RecurringEventId);
                            // Rewrites an all-day instance's ExternalId only when it still has the
                            // timestamp suffix from version 28. The suffix is reduced to the date
                            // digits alone, for example "_yyyyMMdd" in place of
                            // "_yyyyMMddTHHmmssZ".
                            if (eventInstance.ExternalId == $"{parentEvent.ExternalId}_{eventInstance.OriginalStartDateTime.Value.ToString("yyyyMMddTHHmmssZ")}")
                            {
                                eventInstance.ExternalId = $"{parentEvent.ExternalId}_{eventInstance.OriginalStartDateTime.Value.ToString("yyyyMMdd")}";
                                eventInstance.SyncUpdateDateTime = DateTime.UtcNow;
                                connection.UpdateSyncable(eventInstance);
                            }
                        }
                        await connection.SaveChangesAsync();
                    }
                }
                catch (Exception ex)
                {
                    logger.Info(LogMessage.Create($"Exception while processing migration 31 for brain {clientBrain.BrainId}, user {clientBrain.UserId}: {ex}"));
                }
            }
        }

        [MigrationVersion(32)]
        private void Version32()
        {
        }

        [MigrationVersion(33)]
        private async Task Version33Async()
        {
            // Works per account rather than per brain, including the local-user entry added by
            // GetAccountsAsync.
            var accounts = new List<Account>();
            try
            {
                var conn = clientDataConnectionManager.GetConnection();
                await using (conn)
                {
                    accounts = await GetAccountsAsync(conn);
                }
            }
            catch (Exception ex)
            {
                logger.Error(LogMessage.Create(ex.ToString()));
            }

            foreach (var account in accounts)
            {
                var accessContext = UserMetaBrainHelper.GetAccessContext(account.UserId, account.AccountKey);
                // The target is the attachments directory for the user's inbox thought, resolved
                // through the meta-brain access context that UserMetaBrainHelper builds for the
                // account.
                var path = brainFilePathResolverFactory.CreateWithAccessContext(accessContext).ResolveAttachmentsDirectory(UserMetaBrainHelper.GetInboxThoughtId(account.UserId));

                // The old inbox folder is looked for as a sibling of the target, under the same
                // parent directory.
                var oldDir = Path.Combine(Directory.GetParent(path).FullName, ClientBrainFilePathResolverFactory.OLD_INBOX_ROOT_FOLDER_NAME);

                if (Directory.Exists(oldDir))
                {
                    // Directory errors in this loop are not caught, so they stop MigratePart2
                    // before the version is stored.
                    logger.Info(LogMessage.Create("Old BrainBox folder exists at " + oldDir));

                    // The existing target folder is never merged into or replaced. The old folder
                    // is then left in place, and a warning is logged.
                    if (!Directory.Exists(path))
                    {
                        logger.Info(LogMessage.Create("Moving BrainBox to folder " + path));
                        Directory.Move(oldDir, path);
                        logger.Info(LogMessage.Create("Completed move from " + oldDir + " to " + path));
                    }
                    else
                    {
                        logger.Warn(LogMessage.Create("Not moving BrainBox to folder " + path + " because the folder already exists"));
                    }
                }
            }
        }

        [MigrationVersion(34)]
        private async Task Version34Async()
        {
            try
            {
                var conn = clientDataConnectionManager.GetConnection();
                await using (conn)
                {
                    // Accounts without an authentication token are marked unauthenticated.
                    // SaveChangesAsync runs only if at least one account was changed.
                    var accounts = await GetAccountsAsync(conn);
                    var saveChanges = false;
                    foreach (var account in accounts)
                    {
                        if (account.AuthenticationTokenId == Guid.Empty)
                        {
                            account.IsAuthenticated = false;
                            conn.Update(account);
                            saveChanges = true;
                        }
                    }
                    if (saveChanges)
                    {
                        await conn.SaveChangesAsync();
                    }
                }
            }
            catch (Exception ex)
            {
                logger.Error(LogMessage.Create(ex.ToString()));
            }
        }

        /// <summary>
        /// Declared async with no awaits, so it returns a completed Task. The loop still treats it
        /// as an awaitable method because its return type is Task.
        /// </summary>
        [MigrationVersion(35)]
        private async Task Version35Async()
        {
        }

        [MigrationVersion(36)]
        private void Version36()
        {
            // Can remove this migration, but leave the function in case further tweaks are needed.
        }

        /// <summary>
        /// Returns every stored Account plus an extra in-memory Account for LOCAL_USER_ID. The
        /// extra account is not added to the connection, so brains owned by the local user can be
        /// matched without a stored row.
        /// </summary>
        private async Task<List<Account>> GetAccountsAsync(ClientDataConnection conn)
        {
            var result = await conn.GetAllAsync<Account>();

            // add entry for local user
            var account = new Account();
            account.UserId = Account.LOCAL_USER_ID;
            account.AccountKeyInt = 0;
            result.Add(account);

            return result;
        }

        /// <summary>
        /// Has no version attribute, so MigratePart2 never calls it directly. It runs only through
        /// Version40Async and applies each brain database's own MigrateAsync.
        /// </summary>
        private async Task MigrateBrainsAsync()
        {
            List<ClientBrain> clientBrains = new List<ClientBrain>();
            List<Account> accounts = new List<Account>();
            try
            {
                var conn = clientDataConnectionManager.GetConnection();

                await using (conn)
                {
                    clientBrains = await conn.GetAllAsync<ClientBrain>();
                    accounts = await GetAccountsAsync(conn);
                }
            }
            catch (Exception ex)
            {
                logger.Error(LogMessage.Create(ex.ToString()));
            }

            for (int i = 0; i < clientBrains.Count; i++)
            {
                var clientBrain = clientBrains[i];
                var account = accounts.SingleOrDefault(a => a.UserId == clientBrain.UserId);
                if (account == null)
                {
                    continue;
                }

                logger.Info(LogMessage.Create($"Processing db migration for brain {clientBrain.BrainId}, user {clientBrain.UserId} ({i + 1} of {clientBrains.Count})"));

                // Unlike the other per-brain steps, this context also carries the account's
                // GroupIds and marks the actor as System.
                var accessContext = new AccessContext(account.UserId, account.AccountKey, clientBrain.BrainId, clientBrain.BrainKey, AccessType.Writer, false, account.GroupIds, ModificationLog.ActorType.System);

                try
                {
                    var databaseState = await brainDataConnectionManager.GetBrainDatabaseStateAsync(accessContext);
                    // Only databases reported as Encryptable are migrated. Any other state is
                    // logged as a warning and the brain is skipped.
                    if (databaseState == BrainDatabaseState.Encryptable)
                    {
                        await using (var connection = brainDataConnectionManager.GetConnection(accessContext, nameof(MigrateBrainsAsync)))
                        {
                            await connection.MigrateAsync();
                        }
                    }
                    else
                    {
                        logger.Warn(LogMessage.Create($"Skipping db migration for brain {clientBrain.BrainId}, user {clientBrain.UserId}. Database state: {databaseState}."));
                    }
                }
                catch (Exception ex)
                {
                    logger.Info(LogMessage.Create($"Exception while processing db migration for brain {clientBrain.BrainId}, user {clientBrain.UserId}: {ex}"));
                }
            }
        }

        /// <summary>
        /// Has no body. The version is still walked and logged by MigratePart2.
        /// </summary>
        [MigrationVersion(37)]
        private void Version37()
        {
        }

        [MigrationVersion(38)]
        private void Version38()
        {
        }

        [MigrationVersion(39)]
        private void Version39()
        {
        }

        [MigrationVersion(40)]
        private async Task Version40Async()
        {
            // After adding a bunch of new compiled query on DateTimeOffset? properties for new
            // indexes to speed up this sorting, query cache appears to have got confused about
            // the different query patterns when using the same DbContext. Solution: do a migration!
            await MigrateBrainsAsync();
        }

        [MigrationVersion(41)]
        private void Version41()
        {
        }

        /// <summary>
        /// Deletes every persisted client sync job in one SaveChangesAsync. Any failure is logged,
        /// and the version is still recorded afterwards.
        /// </summary>
        [MigrationVersion(42)]
        private async Task Version42Async()
        {
            try
            {
                var conn = clientDataConnectionManager.GetConnection();
                await using (conn)
                {
                    var jobs = await conn.GetAllAsync<PersistedClientSyncJob>();
                    foreach (var client in jobs)
                    {
                        conn.Delete(client);
                    }
                    await conn.SaveChangesAsync();
                }
            }
            catch (Exception ex)
            {
                logger.Error(LogMessage.Create(ex.ToString()));
            }
        }
    }
}
