using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using WelreLio.Core.AI;
using WelreLio.Core.AI.Models;

namespace WelreLio.Client.AI;

/// <summary>
/// The main AI agent interface for interacting with AI models and brain tools.
/// </summary>
public interface IAiAgent
{
    /// <summary>
    /// Sends a message to the AI and gets a response.
    /// </summary>
    Task<AgentResponse> SendMessageAsync(
        string userMessage,
        AgentContext context,
        CancellationToken cancellationToken = default);

    /// <summary>
    /// Sends a message and streams events as they occur.
    /// </summary>
    IAsyncEnumerable<AgentStreamEvent> SendMessageStreamingAsync(
        string userMessage,
        AgentContext context,
        CancellationToken cancellationToken = default);

    /// <summary>
    /// Gets the accumulated token usage statistics.
    /// </summary>
    AiUsage AccumulatedUsage { get; }

    /// <summary>
    /// Gets the number of tool calls made in the current agentic loop.
    /// Resets per message, accumulates across iterations within a loop.
    /// </summary>
    int AccumulatedToolCalls { get; }
}
