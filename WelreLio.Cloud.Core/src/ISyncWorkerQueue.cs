namespace WelreLio.Cloud.Core
{
    /// <summary>
    /// Interface for managing sync worker tasks.
    /// Handles queuing and execution of egress (server→tenant) and ingress (tenant→server) operations.
    /// </summary>
    public interface ISyncWorkerQueue
    {
        /// <summary>
        /// Sets the delegate for executing egress operations.
        /// Egress processes pending thoughtLinks/thoughts from tenant to server.
        /// </summary>
        /// <param name="egressDelegate">Async function taking tenantId and brainId</param>
        void SetEgressDelegate(Func<Guid, Guid, Task> egressDelegate);

        /// <summary>
        /// Sets the delegate for executing ingress operations.
        /// Ingress processes incoming snapshot files from tenant servers.
        /// </summary>
        /// <param name="ingressDelegate">Async function taking tenantId and brainId</param>
        void SetIngressDelegate(Func<Guid, Guid, Task> ingressDelegate);

        /// <summary>
        /// Enqueues an egress task for a tenant.
        /// Used to push config updates or pending operations to tenant.
        /// </summary>
        /// <param name="syncId">The current sync iteration ID</param>
        Task EnqueueEgressTaskAsync(Guid syncId);

        /// <summary>
        /// Enqueues an ingress task for a tenant.
        /// Called when client notifies server that a snapshot file is ready.
        /// </summary>
        /// <param name="syncId">The current sync iteration ID</param>
        Task EnqueueIngressTaskAsync(Guid syncId);
    }
}
