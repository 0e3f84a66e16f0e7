using WelreLio.Cloud.Core.Model;

namespace WelreLio.Cloud.Core
{
    /// <summary>
    /// Manager interface for shared thought link operations.
    /// Handles resolution, creation, and management of shared thought links for public access.
    /// </summary>
    public interface ISharedThoughtLinkManager
    {
        /// <summary>
        /// Resolve a shared link by username and slug for viewing.
        /// Used by shared viewer pages to look up welrelio and thought.
        /// </summary>
        /// <param name="username">The username portion of the shared URL</param>
        /// <param name="slug">The slug portion of the shared URL</param>
        /// <returns>The matching shared thought link, or null</returns>
        Task<SharedThoughtLink?> ResolveAsync(string username, string slug);

        /// <summary>
        /// Create a shared thought link for a user's thought.
        /// If a slug collision exists, appends a counter (e.g., "my-brain-2").
        /// </summary>
        /// <param name="userId">The owner's user ID</param>
        /// <param name="username">The user's display name (sanitized for URL)</param>
        /// <param name="brainId">Welrelio containing the thought</param>
        /// <param name="thoughtId">The thought to share</param>
        /// <param name="thoughtName">The thought's name (used to generate default slug)</param>
        /// <param name="customSlug">Optional custom slug; if null, auto-generated from thought name</param>
        /// <returns>The created shared thought link</returns>
        Task<SharedThoughtLink> CreateAsync(Guid userId, string username, Guid brainId, Guid thoughtId, string thoughtName, string? customSlug = null);

        /// <summary>
        /// Update properties of an existing shared thought link.
        /// Only the link owner can update it.
        /// </summary>
        /// <param name="callerUserId">The user making the request (must be link owner)</param>
        /// <param name="linkId">The link ID to update</param>
        /// <param name="newSlug">New slug (null = no change)</param>
        /// <param name="requiresLogin">New login requirement setting (null = no change)</param>
        /// <param name="isActive">New active status (null = no change)</param>
        /// <returns>The updated shared thought link</returns>
        Task<SharedThoughtLink?> UpdateAsync(Guid callerUserId, Guid linkId, string? newSlug = null, bool? requiresLogin = null, bool? isActive = null);

        /// <summary>
        /// Deactivate a shared thought link (soft delete, preserves slug for potential reactivation)
        /// </summary>
        /// <param name="callerUserId">The user making the request (must be link owner)</param>
        /// <param name="linkId">The link ID to deactivate</param>
        Task DeactivateAsync(Guid callerUserId, Guid linkId);

        /// <summary>
        /// Permanently delete a shared thought link
        /// </summary>
        /// <param name="callerUserId">The user making the request (must be link owner)</param>
        /// <param name="linkId">The link ID to delete</param>
        Task DeleteAsync(Guid callerUserId, Guid linkId);

        /// <summary>
        /// Get all shared links owned by a user (across all brains)
        /// </summary>
        /// <param name="userId">The user ID</param>
        /// <returns>List of shared thought links</returns>
        Task<List<SharedThoughtLink>> GetLinksForUserAsync(Guid userId);

        /// <summary>
        /// Get a shared link by brain/thought combination (for quick lookup in editor UI)
        /// </summary>
        /// <param name="brainId">Welrelio ID</param>
        /// <param name="thoughtId">The thought ID</param>
        /// <returns>The shared thought link if one exists, null otherwise</returns>
        Task<SharedThoughtLink?> GetLinkByThoughtAsync(Guid brainId, Guid thoughtId);

        /// <summary>
        /// Get all shared links for a brain (used by sync to update cached thought names)
        /// </summary>
        /// <param name="brainId">Welrelio ID</param>
        /// <returns>List of shared thought links for welrelio</returns>
        Task<List<SharedThoughtLink>> GetLinksByBrainAsync(Guid brainId);

        /// <summary>
        /// Increment the view count for a shared link
        /// </summary>
        /// <param name="linkId">The link ID</param>
        Task IncrementViewCountAsync(Guid linkId);

        /// <summary>
        /// Update cached thought names for all shared links in a brain.
        /// Called during ingress sync when thoughts are created/renamed.
        /// </summary>
        /// <param name="brainId">Welrelio ID</param>
        /// <param name="thoughtNames">Dictionary of thoughtId -> thoughtName</param>
        Task UpdateThoughtNamesAsync(Guid brainId, Dictionary<Guid, string> thoughtNames);

        /// <summary>
        /// Get the full public URL for a shared thought link
        /// </summary>
        /// <param name="sanitizedUsername">The sanitized username</param>
        /// <param name="slug">The link slug</param>
        /// <returns>Full URL string</returns>
        string GetSharedUrl(string sanitizedUsername, string slug);
    }
}
