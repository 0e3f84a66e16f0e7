/*
 * Wraps an Entity Framework Core context over the sync job, task worker and worker process tables,
 * with one method per narrow update, each run as raw interpolated SQL. Every update goes through
 * UpdateAsync, which checks the affected row count and throws on a mismatch, so an update that
 * matches no row fails instead of passing silently. Guid ids are passed as strings under SQLite
 * and as Guid values otherwise. Reads are untracked, and each instance owns its context until it
 * is disposed.
 */
using System;
using System.Linq;
using System.Threading.Tasks;
using Microsoft.EntityFrameworkCore;
using WelreLio.Core;
using WelreLio.Core.DataExchange;
using WelreLio.Cloud.Core.Model;

namespace WelreLio.Cloud.Core.Data
{
    public sealed class SyncDataConnection : IDisposable, IAsyncDisposable
    {
        /// <summary>
        /// The caller's delegate chooses and configures the provider, and isSqlite is passed to
        /// each entity's model builder.
        /// </summary>
        internal sealed class SyncDbContext : DbContext
        {
            readonly bool isSqlite;
            readonly Action<DbContextOptionsBuilder> configurationDelegate;

            public SyncDbContext(bool isSqlite, Action<DbContextOptionsBuilder> configurationDelegate)
            {
                this.isSqlite = isSqlite;
                this.configurationDelegate = configurationDelegate;
            }

            protected override void OnConfiguring(DbContextOptionsBuilder optionsBuilder)
            {
                configurationDelegate(optionsBuilder);
                // No-tracking is applied after the delegate, so it holds whatever the delegate
                // sets; entities read here are not tracked, and changes made to them are not saved
                // by a later SaveChangesAsync.
                optionsBuilder.UseQueryTrackingBehavior(QueryTrackingBehavior.NoTracking);
            }

            protected override void OnModelCreating(ModelBuilder modelBuilder)
            {
                ServerSyncJob.BuildModel(isSqlite, modelBuilder);
                TaskWorker.BuildModel(isSqlite, modelBuilder);
                WorkerProcess.BuildModel(isSqlite, modelBuilder);
            }
        }

        readonly SyncDbContext ctx;
        readonly bool isSqlite;

        public SyncDataConnection(bool isSqlite, Action<DbContextOptionsBuilder> configurationDelegate)
        {
            this.isSqlite = isSqlite;
            ctx = new SyncDbContext(isSqlite, configurationDelegate);
        }

        public async Task InitializeAsync()
        {
            // Migrations are applied only under SQLite; other providers are not migrated here.
            if (isSqlite)
                await ctx.Database.MigrateAsync();
        }

        /// <summary>
        /// Returns the id as its string form under SQLite and as the Guid itself otherwise, boxed
        /// so that it can be passed as an interpolated SQL argument.
        /// </summary>
        object GetValueForProvider(Guid guid)
        {
            if (isSqlite)
                return guid.ToString();
            return guid;
        }

        public async Task SetTotalBytesReceivedAsync(Guid syncId, long totalBytesReceived)
        {
            // The interpolated values become command parameters rather than SQL text.
            await UpdateAsync(
                $"UPDATE [ServerSyncJobs] SET [TotalBytesReceived] = {totalBytesReceived} WHERE [Id] = {GetValueForProvider(syncId)}");
        }

        public async Task SetWorkerStatusAsync(Guid syncId, Guid workerId)
        {
            // Two statements run in one command, and the reported count may be 1 or 2, so the call
            // still succeeds when only one of the two rows is updated.
            await UpdateAsync(
                $"UPDATE [ServerSyncJobs] SET [CurrentWorkerId] = {workerId}, [CurrentWorkerHeartbeatDateTime] = {DateTime.UtcNow} WHERE [Id] = {GetValueForProvider(syncId)}; UPDATE [TaskWorkers] SET [State] = {(byte) TaskWorkerState.Working}, [CurrentJobId] = {GetValueForProvider(syncId)}, [WorkingHeartbeatDateTime] = {DateTime.UtcNow} WHERE [Id] = {GetValueForProvider(workerId)}",
                1, 2);
        }

        public async Task SetHeartbeatDateTimeAsync(Guid syncId, Guid workerId, TimeSpan additionalWorkingTime)
        {
            // Only a count of 2 is accepted, so both the job row and the worker row must exist.
            await UpdateAsync(
                $"UPDATE [ServerSyncJobs] SET [CurrentWorkerHeartbeatDateTime] = {DateTime.UtcNow} WHERE [Id] = {GetValueForProvider(syncId)}; UPDATE [TaskWorkers] SET [WorkingHeartbeatDateTime] = {DateTime.UtcNow}, [TotalWorkingTime] = [TotalWorkingTime] + {additionalWorkingTime.Ticks} WHERE [Id] = {GetValueForProvider(workerId)}",
                2);
        }

        public async Task SetClientDeltaLengthAsync(Guid syncId, long clientDeltaLength)
        {
            await UpdateAsync(
                $"UPDATE [ServerSyncJobs] SET [ClientDeltaLength] = {clientDeltaLength} WHERE [Id] = {GetValueForProvider(syncId)}");
        }

        public async Task ClearWorkerStatusAsync(Guid syncId, Guid workerId, TimeSpan additionalWorkingTime)
        {
            // An interpolated null is sent as a NULL parameter, which clears the worker link and
            // the heartbeat columns; TotalWorkingTime is raised by the elapsed ticks.
            await UpdateAsync(
                $"UPDATE [ServerSyncJobs] SET [CurrentWorkerId] = {null}, [CurrentWorkerHeartbeatDateTime] = {null} WHERE [Id] = {GetValueForProvider(syncId)}; UPDATE [TaskWorkers] SET [State] = {(byte) TaskWorkerState.Idle}, [CurrentJobId] = {null}, [WorkingHeartbeatDateTime] = {null}, [TotalWorkingTime] = [TotalWorkingTime] + {additionalWorkingTime.Ticks} WHERE [Id] = {GetValueForProvider(workerId)}",
                1, 2);
        }

        public async Task SetMergeHasStartedAsync(Guid syncId)
        {
            await UpdateAsync(
                $"UPDATE [ServerSyncJobs] SET [MergeHasStarted] = {true} WHERE [Id] = {GetValueForProvider(syncId)}");
        }

        public async Task SetTotalBytesSentAsync(Guid syncId, long totalBytesSent)
        {
            await UpdateAsync(
                $"UPDATE [ServerSyncJobs] SET [TotalBytesSent] = {totalBytesSent} WHERE [Id] = {GetValueForProvider(syncId)}");
        }

        public async Task SetJobStatusAsync(Guid syncId, SyncJobStatus status)
        {
            await UpdateAsync(
                $"UPDATE [ServerSyncJobs] SET [JobStatus] = {status} WHERE [Id] = {GetValueForProvider(syncId)}");
        }

        public async Task SetSuccessfulCompletionDateTimeAsync(Guid syncId, DateTime dateTime, SyncJobStatus status)
        {
            await UpdateAsync(
                $"UPDATE [ServerSyncJobs] SET [SuccessfulCompletionDateTime] = {dateTime}, [JobStatus] = {status} WHERE [Id] = {GetValueForProvider(syncId)}");
        }

        public async Task SetIsReadyToFinalizeAsync(Guid syncId)
        {
            await UpdateAsync(
                $"UPDATE [ServerSyncJobs] SET [IsReadyToFinalize] = {true} WHERE [Id] = {GetValueForProvider(syncId)}");
        }

        public async Task SetServerDeltaReadyAsync(Guid syncId, long compressedLength, long uncompressedLength)
        {
            await UpdateAsync(
                $"UPDATE [ServerSyncJobs] SET [IsServerDeltaReady] = {true}, [ServerDeltaCompressedLength] = {compressedLength}, [ServerDeltaUncompressedLength] = {uncompressedLength} WHERE [Id] = {GetValueForProvider(syncId)}");
        }

        public async Task SetWorkerProcessHeartbeatDateTimeAsync(Guid processId, DateTime heartbeatDateTime)
        {
            await UpdateAsync(
                $"UPDATE [WorkerProcesses] SET [HeartbeatDateTime] = {heartbeatDateTime} WHERE [Id] = {GetValueForProvider(processId)}");
        }

        /// <summary>
        /// With no expected counts given, the default is exactly one row. For example,
        /// SetJobStatusAsync for an id with no row affects 0, and 0 is not in [1], so it throws,
        /// and the message shows the SQL with its values.
        /// </summary>
        async Task UpdateAsync(FormattableString sql, params int[] expectedAffectedRowCounts)
        {
            int affectedRowCount = await ctx.Database.ExecuteSqlInterpolatedAsync(sql);
            if (expectedAffectedRowCounts.Length == 0)
                expectedAffectedRowCounts = [1]; // Default to 1
            if (!expectedAffectedRowCounts.Contains(affectedRowCount))
                throw new Exception(
                    $"Expected to affect [{string.Join(", ", expectedAffectedRowCounts)}], but affected {affectedRowCount}. SQL: {sql}");
        }

        /// <summary>
        /// Returns null when no row has the id, and throws if more than one does.
        /// </summary>
        public async Task<T?> GetAsync<T>(Guid syncId) where T : SyncDataEntity
        {
            return await ctx
                .Set<T>()
                .SingleOrDefaultAsync(e => e.Id == syncId);
        }

        /// <summary>
        /// Saves immediately, so the entity is written as soon as this call completes.
        /// </summary>
        public async Task InsertAsync(SyncDataEntity serverSyncJob)
        {
            await ctx.AddAsync(serverSyncJob);
            await ctx.SaveChangesAsync();
        }

        /// <summary>
        /// Both dispose paths just dispose the owned context.
        /// </summary>
        public void Dispose()
        {
            ctx.Dispose();
        }

        public ValueTask DisposeAsync()
        {
            return ctx.DisposeAsync();
        }
    }
}
