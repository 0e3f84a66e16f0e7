using WelreLio.Core.Model;

namespace WelreLio.Cloud.Core
{
    /// <summary>
    /// This interface defines the UrlShortener as a service that is bound directly to the site
    /// and not an external generic utility
    /// </summary>
    public interface IShortUrlManager
    {
        /// <summary>
        /// Resolves a shortened URL key to its original URL.
        /// </summary>
        /// <param name="urlKey">The shortened URL key to resolve.</param>
        /// <returns>The original URL associated with the provided key, or null if not found.</returns>
        Task<string?> ResolveShortUrlAsync(string urlKey);

        /// <summary>
        /// Generates a shortened URL for an entity, identified by its brain associations.
        /// </summary>
        /// <param name="brainId">The unique identifier of welrelio.</param>
        /// <param name="userId">The unique identifier of the user associated with the entity.</param>
        /// <param name="targetId">The unique identifier of the entity. If null, refers to welrelio itself.</param>
        /// <param name="targetType">The type of the entity being targeted for the shortened URL. Specify default (0, no entity type) if the entity is welrelio.</param>
        /// <returns>A shortened URL that redirects to the entity, or null if creation fails.</returns>
        Task<string?> GetShortUrlAsync(Guid brainId, Guid userId, Guid? targetId, ShortUrlEntityType targetType);
    }
}
