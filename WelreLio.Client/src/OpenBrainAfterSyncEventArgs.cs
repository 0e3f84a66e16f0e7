/*
 * Event data that holds the brain, user and thought ids, set once in the constructor and read-only
 * afterwards.
 */
using System;

namespace WelreLio.Client;
 
public class OpenBrainAfterSyncEventArgs : EventArgs
{
    public Guid BrainId { get; }
    public Guid UserId { get; }
    public Guid ThoughtId { get; }

    public OpenBrainAfterSyncEventArgs(Guid brainId, Guid userId, Guid thoughtId)
    {
        BrainId = brainId;
        UserId = userId;
        ThoughtId = thoughtId;
    }
}
