namespace WelreLio.Client.AI.Tooling
{
    /// <summary>
    /// Interface for tools that need access to a service provider for DI.
    /// Tools implementing this interface will receive the executor's service provider before execution.
    /// </summary>
    public interface IServiceAwareBrainTool : IBrainTool
    {
        /// <summary>
        /// Sets the service provider for dependency injection.
        /// Called by the executor before tool execution.
        /// </summary>
        void SetServiceProvider(System.IServiceProvider serviceProvider);
    }
}
