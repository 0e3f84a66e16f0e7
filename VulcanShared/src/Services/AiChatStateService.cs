using System.Collections.Concurrent;

namespace VulcanShared.Services;

/// <summary>
/// Keeps each AI chat's state for the life of the app, one per brain and page instance, so a
/// conversation survives closing and reopening the chat panel.
/// </summary>
public class AiChatStateService
{
    private readonly ConcurrentDictionary<(Guid BrainId, Guid InstanceId), AiChatState> _states = new();

    public AiChatState GetOrCreateState(Guid brainId, Guid instanceId) =>
        _states.GetOrAdd((brainId, instanceId), _ => new AiChatState());
}
