using System;
using System.Collections.Generic;

namespace WelreLio.Client
{
    /// <summary>
    /// Carries welrelio and the ids of the thoughts created in one event.
    /// </summary>
    public class ThoughtsCreatedEventArgs : EventArgs
    {
        public Guid BrainId { get; }
        public IReadOnlyList<Guid> ThoughtIds { get; }

        public ThoughtsCreatedEventArgs(Guid brainId, IReadOnlyList<Guid> thoughtIds)
        {
            BrainId = brainId;
            // The list is stored as given, not copied, so later changes by the caller are visible
            // to handlers.
            ThoughtIds = thoughtIds;
        }
    }
}
