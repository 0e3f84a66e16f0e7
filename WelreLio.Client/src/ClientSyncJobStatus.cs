/*
 * Stages of a client sync job, grouped as initial states, client-side active states covering
 * deltas, merging and commit, and terminal outcomes.
 */
using System.Reflection;

namespace WelreLio.Client
{
    /// <summary>
    /// Undefined, as the first member, has the value 0 and is what a default or uninitialized
    /// status holds.
    /// </summary>
    public enum ClientSyncJobStatus
    {
        // Initial states
        [Obfuscation(Exclude = true)] Undefined,
        [Obfuscation(Exclude = true)] Pending,
        [Obfuscation(Exclude = true)] Negotiating,

        // Active processing states (client-side)
        [Obfuscation(Exclude = true)] CreatingLocalDelta,
        [Obfuscation(Exclude = true)] UploadingLocalDelta,
        [Obfuscation(Exclude = true)] WaitingForRemoteDelta,
        [Obfuscation(Exclude = true)] DownloadingRemoteDelta,
        [Obfuscation(Exclude = true)] MergingLocally,
        [Obfuscation(Exclude = true)] WaitingForRemoteMerge,
        [Obfuscation(Exclude = true)] CommittingSyncPoints,
        [Obfuscation(Exclude = true)] Finalizing,

        // Terminal states
        [Obfuscation(Exclude = true)] Finished,
        [Obfuscation(Exclude = true)] Failed,
        // The sync ended but not everything went across.
        [Obfuscation(Exclude = true)] CompletedIncomplete
    }
}
