namespace Deku.Services.Platform;

    /// <summary>
    /// Represents a service that provides access to bundled resources on various platforms
    /// </summary>
    public interface IBundledResourceProvider
    {
        /// <summary>
        /// Gets a stream for reading a bundled resource
        /// </summary>
        /// <param name="resourceName">The name of the resource to retrieve</param>
        /// <returns>A stream containing the resource data, or null if the resource doesn't exist or the platform doesn't support this operation</returns>
        Task<Stream?> GetStreamAsync(string resourceName);

        /// <summary>
        /// Checks if a bundled resource exists
        /// </summary>
        /// <param name="resourceName">The name of the resource to check</param>
        /// <returns>True if the resource exists, false otherwise</returns>
        Task<bool> ExistsAsync(string resourceName);
    }

    /// <summary>
    /// Default implementation of IBundledResourceProvider that doesn't support any bundled resources
    /// </summary>
    public class NullBundledResourceProvider : IBundledResourceProvider
    {
        /// <summary>
        /// Callers must handle a null stream, because this provider returns null for every name.
        /// </summary>
        public Task<Stream?> GetStreamAsync(string resourceName) => Task.FromResult<Stream?>(null);
        /// <summary>
        /// Kept consistent with GetStreamAsync: no resource ever exists.
        /// </summary>
        public Task<bool> ExistsAsync(string resourceName) => Task.FromResult(false);
    }
