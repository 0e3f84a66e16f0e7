/*
 * Read-only snapshot of one sync job's status change for event subscribers. It carries the job and
 * brain IDs, the new and previous status, overall progress, a sub-step indicator and its progress
 * value, the job type, whether the sync was automatic, and an optional message.
 */
using WelreLio.Core;
using WelreLio.Core.Model;

namespace WelreLio.Client.Sync;

public class SyncJobStatusEventArgs(
		Guid syncId,
		Guid brainId,
		ClientSyncJobStatus status,
		ClientSyncJobStatus previousStatus,
		double overallProgress,
		NotificationProgressIndicator subProgressIndicator,
		double subProgress,
		SyncJobType syncJobType, bool IsAutoSync,
		string? statusMessage = null) : EventArgs
{
	public Guid SyncId { get; } = syncId;

	public Guid BrainId { get; } = brainId;

	public ClientSyncJobStatus Status { get; } = status;

	public ClientSyncJobStatus PreviousStatus { get; } = previousStatus;

	public double OverallProgress { get; } = overallProgress;

	public NotificationProgressIndicator SubProgressIndicator { get; } = subProgressIndicator;

	public double SubProgress { get; } = subProgress;

	public SyncJobType SyncJobType { get; } = syncJobType;

	public bool IsAutoSync { get; } = IsAutoSync;

	public string? StatusMessage { get; } = statusMessage;
}
