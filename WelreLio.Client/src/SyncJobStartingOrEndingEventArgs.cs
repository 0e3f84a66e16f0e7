/*
 * Event data naming a ClientSyncJob, plus an IsCancelled flag that defaults to false and stays
 * settable after construction.
 */
using WelreLio.Client.Sync;

namespace WelreLio.Client
{
	public class SyncJobStartingOrEndingEventArgs : EventArgs
	{
		public ClientSyncJob ClientSyncJob { get; }
		public bool IsCancelled { get; set; }

		public SyncJobStartingOrEndingEventArgs(ClientSyncJob job, bool isCancelled = false)
		{
			this.ClientSyncJob = job;
			this.IsCancelled = isCancelled;
		}
	}
}
