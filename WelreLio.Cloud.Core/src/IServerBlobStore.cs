using WelreLio.Core;
using WelreLio.Core.Response;

namespace WelreLio.Cloud.Core
{
    /// <summary>
    /// Interface for server-side blob storage operations.
    /// Provides server-specific methods for reading blob data,
    /// managing diagnostic bundles, and managing sync artifacts.
    /// </summary>
    public interface IServerBlobStore
    {
        /// <summary>
        /// Read a notes asset attachment by filename
        /// </summary>
        /// <param name="accessContext">The access context</param>
        /// <param name="sourceId">The source/brain ID</param>
        /// <param name="fileName">The filename of the attachment</param>
        /// <returns>The blob read response with attachment bytes</returns>
        Task<BlobReadResponse> ReadNotesAssetAttachmentByFileNameAsync(AccessContext accessContext, Guid sourceId, string fileName);

        /// <summary>
        /// Read a markdown image attachment by filename
        /// </summary>
        /// <param name="accessContext">The access context</param>
        /// <param name="sourceId">The source/brain ID</param>
        /// <param name="fileName">The filename of the image</param>
        /// <returns>The blob read response with image bytes</returns>
        Task<BlobReadResponse> ReadMarkdownImageAttachmentByFileNameAsync(AccessContext accessContext, Guid sourceId, string fileName);

        /// <summary>
        /// Store a diagnostic bundle as a blob
        /// </summary>
        /// <param name="diagnosticReportId">The diagnostic report ID</param>
        /// <param name="bundleStream">The bundle data stream</param>
        /// <returns>The blob write response</returns>
        Task<BlobWriteResponse> WriteDiagnosticBundleAsync(Guid diagnosticReportId, Stream bundleStream);

        /// <summary>
        /// Get list of diagnostic bundles with creation dates
        /// </summary>
        /// <returns>List of key-value pairs (diagnosticReportId, creationTimeUtc)</returns>
        List<KeyValuePair<Guid, DateTime>> GetDiagnosticBundleList();

        /// <summary>
        /// Delete a diagnostic bundle
        /// </summary>
        /// <param name="key">The diagnostic report ID</param>
        void DeleteDiagnosticBundle(Guid key);

        /// <summary>
        /// Get list of sync IDs with their creation dates
        /// </summary>
        /// <returns>List of key-value pairs (syncId, creationTimeUTC)</returns>
        List<KeyValuePair<Guid, DateTime>> GetSyncList();

        /// <summary>
        /// Delete sync artifacts for a specific sync ID
        /// </summary>
        /// <param name="syncId">The sync ID</param>
        void DeleteSyncArtifacts(Guid syncId);
    }
}
