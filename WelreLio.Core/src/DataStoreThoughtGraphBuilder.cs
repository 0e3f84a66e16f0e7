/*
 * Supplies the data-fetch hooks of ThoughtGraphBuilder by passing each call straight to a
 * BrainDataConnection. Because the store can answer for any thought, availability is always
 * reported as true, and the canBePartial hints are not passed on.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using WelreLio.Core.Data;
using WelreLio.Core.Model;

namespace WelreLio.Core
{
    /// <summary>
    /// Build a ThoughtGraph using a datastore directly.
    /// </summary>
    public class DataStoreThoughtGraphBuilder : ThoughtGraphBuilder
    {
        private readonly BrainDataConnection conn;

        public DataStoreThoughtGraphBuilder(Guid brainId, BrainDataConnection conn) : base(brainId)
        {
            this.conn = conn;
        }

        /// <summary>
        /// canBePartial is not forwarded, so the connection decides how complete the result is.
        /// </summary>
        protected override Task<List<Link>> GetChildLinksByParentIdsAsync(HashSet<Guid> parentIds, bool canBePartial)
            => conn.GetChildLinksByParentIdsAsync(parentIds);

        /// <summary>
        /// Every thought counts as reachable, whatever the includeSiblings value.
        /// </summary>
        protected override bool IsThoughtAvailable(Guid thoughtId, bool includeSiblings) => true;

        protected override Task<List<Thought>> GetThoughtsAsync(HashSet<Guid> thoughtIds, CancellationTokenSource cts = null)
            => conn.GetThoughtsAsync(thoughtIds, true, false, cts);

        protected override Task<List<Link>> GetLinksByThoughtIdAsync(Guid thoughtId, bool canBePartial) => conn.GetLinksAsync(thoughtId);
        protected override Task<List<Model.Attachment>> GetAttachmentsByThoughtIdAsync(Guid thoughtId, bool canBePartial) => conn.GetAttachmentsAsync(thoughtId);
        /// <summary>
        /// A type is hidden only when its hidden-flag field instance exists and its DecimalValue
        /// equals 1. A missing instance or any other value counts as not hidden.
        /// </summary>
        protected override async Task<bool> IsTypeHiddenAsParentAsync(Guid typeId) =>
            (await conn.GetFieldInstanceFromSourceAsync(typeId, thoughtTypeIsHiddenFieldDefinitionId))?.DecimalValue == 1;
    }
}
