/*
 * Works out whether an id names a thought or a link, and collects the ids of thoughts related to a
 * thought, with the option of dropping forgotten ones. Each method runs inside an operation scope
 * from BeginOperation that is disposed when it returns, and both look up thoughts through
 * GetThoughtAsync.
 */
using WelreLio.Core;
using WelreLio.Core.Model;
using static WelreLio.Core.Model.Attachment;
using EntityType = WelreLio.Core.Model.Attachment.EntityType;
using WelreLio.Core.Response;

namespace WelreLio.Client;

public abstract partial class BrainContext : IDisposable
{
    public async Task<EntityType> GetEntityTypeAsync(Guid id)
    {
        using (this.BeginOperation("GetEntityTypeAsync"))
        {
            ThoughtResponse response = await this.GetThoughtAsync(id, false);
            // Any id for which no thought comes back is reported as a link, so an id matching
            // nothing also yields Link.
            return response.Thought != null ? EntityType.Thought : EntityType.Link;
        }
    }

    public async Task<HashSet<Guid>> GetRelatedThoughtIdsAsync(Guid thoughtId, bool child, bool parent, bool jump, bool includeForgottenThoughts = true)
    {
        using (this.BeginOperation("GetRelatedThoughtIdsAsync"))
        {
            GenericResponse<HashSet<Guid>> response = await this.BrainLogicConnector.GetRelatedThoughtIdsAsync(this.Brain.Id, thoughtId, child, parent, jump);
            HashSet<Guid> relatedIds = [];

            // A failed connector response gives an empty set rather than an exception.
            if (!response.IsSuccess())
            {
                return relatedIds;
            }

            if (includeForgottenThoughts)
            {
                // The connector's set is returned as it is, with no per-id lookup.
                relatedIds = response.Item;
                return relatedIds;
            }

            // Each id is fetched one after another; an id whose thought cannot be loaded is kept,
            // and only thoughts with a ForgottenDateTime are dropped.
            foreach (Guid relatedId in response.Item)
            {
                Thought? thought = (await this.GetThoughtAsync(relatedId, false)).Thought;
                if (thought == null || !thought.ForgottenDateTime.HasValue)
                {
                    relatedIds.Add(relatedId);
                }
            }

            return relatedIds;
        }
    }
}
