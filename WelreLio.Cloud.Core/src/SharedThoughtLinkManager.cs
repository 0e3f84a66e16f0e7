/*
 * Creates, resolves, edits and removes public share links to thoughts, each identified by a
 * lowercased username plus a URL slug. Every public method opens its own named data connection and
 * disposes it before returning. Creating or renaming a link runs the text through GenerateSlug and
 * then GetUniqueSlugAsync, which checks the slug against the user's existing links over a second
 * connection of its own. Edits and deletes by anyone other than the owner need Writer access to
 * the link's brain through ServerLogicHelper, and resolving needs the owner to still hold that
 * access. View counting and bulk renames log failures as warnings instead of throwing.
 */
using System;
using System.Collections.Generic;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using Microsoft.EntityFrameworkCore;
using WelreLio.Cloud.Core.Data;
using WelreLio.Cloud.Core.Model;
using WelreLio.Core.Model;
using WelreLio.Sys.Logging;

namespace WelreLio.Cloud.Core
{
    public sealed class SharedThoughtLinkManager : ISharedThoughtLinkManager
    {
        private static readonly ILogger logger = LogManager.GetLogger("WelreLio.Cloud.Core.SharedThoughtLinkManager");
        /// <summary>
        /// Matches any character that is not a lowercase ASCII letter, digit or hyphen;
        /// GenerateSlug lowercases first, so accented or non-Latin letters are removed rather than
        /// kept.
        /// </summary>
        private static readonly Regex slugRegex = new Regex(@"[^a-z0-9\-]", RegexOptions.Compiled);

        private readonly IServerDataConnectionManager serverDataConnectionManager;
        private readonly CloudConfiguration cloudConfiguration;
        private readonly ServerLogicHelper serverLogicHelper;

        public SharedThoughtLinkManager(
            IServerDataConnectionManager serverDataConnectionManager,
            CloudConfiguration cloudConfiguration,
            ServerLogicHelper serverLogicHelper)
        {
            this.serverDataConnectionManager = serverDataConnectionManager;
            this.cloudConfiguration = cloudConfiguration;
            this.serverLogicHelper = serverLogicHelper;
        }

        public async Task<SharedThoughtLink> ResolveAsync(string username, string slug)
        {
            string sanitizedUsername = username.ToLowerInvariant().Trim();
            // The slug is only lowercased and trimmed, not passed through GenerateSlug, so a
            // lookup must use the stored form: "My Plan" finds nothing where "my-plan" was saved.
            string normalizedSlug = slug.ToLowerInvariant().Trim();

            await using (ServerDataConnection conn = serverDataConnectionManager.GetConnection("ResolveAsync"))
            {
                SharedThoughtLink link = await conn.GetSharedThoughtLinkAsync(sanitizedUsername, normalizedSlug);
                // A deactivated link returns null just like a missing one, so callers cannot tell
                // them apart.
                if (link == null || !link.IsActive)
                    return null;

                // Verify the owner still has access to their brain
                bool hasAccess = await serverLogicHelper.DoesUserHaveBrainAccessAsync(conn, link.UserId, AccessType.Writer, link.BrainId);
                // Losing the owner's access hides the link without changing its stored record;
                // restoring access makes it resolve again.
                if (!hasAccess)
                    return null;

                return link;
            }
        }

        /// <summary>
        /// A customSlug of only whitespace counts as absent and the thought name is used instead;
        /// either way the text is slugged and then made unique for this username.
        /// </summary>
        public async Task<SharedThoughtLink> CreateAsync(Guid userId, string username, Guid brainId, Guid thoughtId, string thoughtName, string customSlug = null)
        {
            string sanitizedUsername = username.ToLowerInvariant().Trim();

            // Generate or use custom slug
            string slug = !string.IsNullOrWhiteSpace(customSlug)
                ? GenerateSlug(customSlug)
                : GenerateSlug(thoughtName);

            // Ensure uniqueness within user scope
            slug = await GetUniqueSlugAsync(sanitizedUsername, slug);

            // New links start active, open without login and at zero views; a null thoughtName is
            // stored as an empty string.
            SharedThoughtLink link = new SharedThoughtLink
            {
                Id = Guid.NewGuid(),
                BrainId = brainId,
                ThoughtId = thoughtId,
                UserId = userId,
                Slug = slug,
                SanitizedUsername = sanitizedUsername,
                ThoughtName = thoughtName ?? "",
                ViewCount = 0,
                IsActive = true,
                RequiresLogin = false,
                CreatedAtUtc = DateTime.UtcNow,
                UpdatedAtUtc = DateTime.UtcNow
            };

            await using (ServerDataConnection conn = serverDataConnectionManager.GetConnection("CreateAsync"))
            {
                await conn.InsertAsync<SharedThoughtLink>(link);
                await conn.SaveChangesAsync();
            }

            return link;
        }

        /// <summary>
        /// Each optional argument left null keeps its field unchanged. Returns null both when the
        /// link does not exist and when a non-owner lacks Writer access on its brain.
        /// </summary>
        public async Task<SharedThoughtLink> UpdateAsync(Guid callerUserId, Guid linkId, string newSlug = null, bool? requiresLogin = null, bool? isActive = null)
        {
            await using (ServerDataConnection conn = serverDataConnectionManager.GetConnection("UpdateAsync"))
            {
                SharedThoughtLink link = await conn.GetAsync<SharedThoughtLink>(linkId);
                if (link == null)
                    return null;

                // Check authorization: owner or brain contributor
                if (link.UserId != callerUserId)
                {
                    bool hasAccess = await serverLogicHelper.DoesUserHaveBrainAccessAsync(conn, callerUserId, AccessType.Writer, link.BrainId);
                    if (!hasAccess)
                        return null;
                }

                if (newSlug != null)
                {
                    string sanitized = GenerateSlug(newSlug);
                    // Passing linkId lets the link keep its own slug: renaming "plan" to "Plan"
                    // yields "plan" instead of "plan-2".
                    string uniqueSlug = await GetUniqueSlugAsync(link.SanitizedUsername, sanitized, linkId);
                    link.Slug = uniqueSlug;
                }

                if (requiresLogin.HasValue)
                    link.RequiresLogin = requiresLogin.Value;

                if (isActive.HasValue)
                    link.IsActive = isActive.Value;

                // The timestamp moves and the row is saved even when no field was given.
                link.UpdatedAtUtc = DateTime.UtcNow;
                conn.Update<SharedThoughtLink>(link);
                await conn.SaveChangesAsync();

                return link;
            }
        }

        public async Task DeactivateAsync(Guid userId, Guid linkId)
        {
            // The result of UpdateAsync is dropped, so a missing link or a caller without access
            // ends quietly with nothing changed.
            await UpdateAsync(userId, linkId, isActive: false);
        }

        /// <summary>
        /// Removes the row outright rather than deactivating it, under the same owner-or-Writer
        /// rule as UpdateAsync, and returns without any signal when the link is missing or access
        /// is refused.
        /// </summary>
        public async Task DeleteAsync(Guid callerUserId, Guid linkId)
        {
            await using (ServerDataConnection conn = serverDataConnectionManager.GetConnection("DeleteAsync"))
            {
                SharedThoughtLink link = await conn.GetAsync<SharedThoughtLink>(linkId);
                if (link == null)
                    return;

                // Check authorization: owner or brain contributor
                if (link.UserId != callerUserId)
                {
                    bool hasAccess = await serverLogicHelper.DoesUserHaveBrainAccessAsync(conn, callerUserId, AccessType.Writer, link.BrainId);
                    if (!hasAccess)
                        return;
                }

                conn.Delete<SharedThoughtLink>(link);
                await conn.SaveChangesAsync();
            }
        }

        public async Task<List<SharedThoughtLink>> GetLinksForUserAsync(Guid userId)
        {
            await using (ServerDataConnection conn = serverDataConnectionManager.GetConnection("GetLinksForUserAsync"))
            {
                return await conn.GetSharedThoughtLinksByUserAsync(userId);
            }
        }

        public async Task<List<SharedThoughtLink>> GetLinksByBrainAsync(Guid brainId)
        {
            await using (ServerDataConnection conn = serverDataConnectionManager.GetConnection("GetLinksByBrainAsync"))
            {
                return await conn.GetSharedThoughtLinksByBrainAsync(brainId);
            }
        }

        public async Task<SharedThoughtLink> GetLinkByThoughtAsync(Guid brainId, Guid thoughtId)
        {
            await using (ServerDataConnection conn = serverDataConnectionManager.GetConnection("GetLinkByThoughtAsync"))
            {
                return await conn.GetSharedThoughtLinkByThoughtAsync(brainId, thoughtId);
            }
        }

        /// <summary>
        /// Reads the count, adds one and saves within one connection; any exception is logged as a
        /// warning with its message and not rethrown, so a failed count never reaches the caller.
        /// </summary>
        public async Task IncrementViewCountAsync(Guid linkId)
        {
            try
            {
                await using (ServerDataConnection conn = serverDataConnectionManager.GetConnection("IncrementViewCountAsync"))
                {
                    SharedThoughtLink link = await conn.GetAsync<SharedThoughtLink>(linkId);
                    if (link != null)
                    {
                        link.ViewCount += 1;
                        conn.Update<SharedThoughtLink>(link);
                        await conn.SaveChangesAsync();
                    }
                }
            }
            catch (Exception ex)
            {
                logger.Warn(LogMessage.Create($"Failed to increment view count for shared link {linkId}: {ex.Message}"));
            }
        }

        public async Task UpdateThoughtNamesAsync(Guid brainId, Dictionary<Guid, string> thoughtNames)
        {
            try
            {
                await using (ServerDataConnection conn = serverDataConnectionManager.GetConnection("UpdateThoughtNamesAsync"))
                {
                    // Only links in this brain whose ThoughtId is a key of thoughtNames are
                    // loaded.
                    List<SharedThoughtLink> links = await conn.GetSharedThoughtLinksByThoughtIdsAsync(brainId, thoughtNames.Keys);

                    bool changed = false;
                    foreach (SharedThoughtLink link in links)
                    {
                        // Only names that differ are written: with {A: "New"}, a link for A named
                        // "Old" is updated while one already named "New" is left alone.
                        if (thoughtNames.TryGetValue(link.ThoughtId, out string newName) && link.ThoughtName != newName)
                        {
                            link.ThoughtName = newName;
                            conn.Update<SharedThoughtLink>(link);
                            changed = true;
                        }
                    }

                    // No save happens when nothing changed; errors here, as in
                    // IncrementViewCountAsync, are only logged.
                    if (changed)
                        await conn.SaveChangesAsync();
                }
            }
            catch (Exception ex)
            {
                logger.Warn(LogMessage.Create($"Failed to update thought names for shared links in brain {brainId}: {ex.Message}"));
            }
        }

        public string GetSharedUrl(string sanitizedUsername, string slug)
        {
            // Values are inserted as given, without escaping, so they should already be in stored
            // form: username "user1" and slug "plan" give {FrontEndBaseUrl}/s/user1/plan.
            return $"{cloudConfiguration.FrontEndBaseUrl}/s/{sanitizedUsername}/{slug}";
        }

        /// <summary>
        /// Sanitize a string into a URL-safe slug: lowercase, hyphens for spaces, alphanumeric only, max 100 chars.
        /// </summary>
        private static string GenerateSlug(string input)
        {
            // Null, empty or whitespace input gets the first eight hex characters of a new GUID,
            // so the slug is random.
            if (string.IsNullOrWhiteSpace(input))
                return Guid.NewGuid().ToString("N").Substring(0, 8);

            string slug = input.ToLowerInvariant().Trim();
            slug = slug.Replace(' ', '-');
            // Only spaces become hyphens; tabs and other characters are stripped. For "  Hello,
            // World!! " the steps give "hello, world!!", then "hello,-world!!", then
            // "hello-world".
            slug = slugRegex.Replace(slug, "");
            // Collapse multiple hyphens
            slug = Regex.Replace(slug, @"-{2,}", "-");
            // Trim leading/trailing hyphens
            slug = slug.Trim('-');

            // Input made only of stripped characters, such as "!!!", ends empty here and falls
            // back to a random slug.
            if (string.IsNullOrEmpty(slug))
                slug = Guid.NewGuid().ToString("N").Substring(0, 8);

            // Enforce max length
            if (slug.Length > 100)
                slug = slug.Substring(0, 100).TrimEnd('-');

            return slug;
        }

        /// <summary>
        /// Ensure the slug is unique for this user. If taken, append -2, -3, etc.
        /// </summary>
        private async Task<string> GetUniqueSlugAsync(string sanitizedUsername, string slug, Guid? excludeLinkId = null)
        {
            // Opens its own connection, so when called from UpdateAsync a second connection is
            // open alongside the caller's.
            await using (ServerDataConnection conn = serverDataConnectionManager.GetConnection("GetUniqueSlugAsync"))
            {
                string candidateSlug = slug;
                int suffix = 2;

                // Lookups cover the base slug and then base-2 through base-99. Once all are taken,
                // the fallback appends six random hex characters with no further lookup, and any
                // suffix may push the slug past 100 characters.
                while (suffix <= 100)
                {
                    SharedThoughtLink existing = await conn.GetSharedThoughtLinkAsync(sanitizedUsername, candidateSlug);
                    // A hit on the excluded link counts as free, so a link can keep its current
                    // slug.
                    if (existing == null || (excludeLinkId.HasValue && existing.Id == excludeLinkId.Value))
                        return candidateSlug;

                    candidateSlug = $"{slug}-{suffix}";
                    suffix++;
                }

                // Fallback: append a short GUID
                candidateSlug = slug + "-" + Guid.NewGuid().ToString("N").Substring(0, 6);
                return candidateSlug;
            }
        }
    }
}
