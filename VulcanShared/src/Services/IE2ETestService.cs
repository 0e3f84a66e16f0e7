/*
 * Gives end-to-end tests a Guid-addressed surface over login, brains, thoughts, search and note
 * markdown, without going through the UI. Login returns a success flag and message as a tuple.
 */
using WelreLio.Core.Model;

namespace VulcanShared.Services;

/// <summary>
/// Interface for E2E test operations - exposes programmatic access to brain operations
/// for black-box testing.
/// </summary>
public interface IE2ETestService
{
    Task<(bool Success, string Message)> LoginAsync(string username, string password);
    Task<Guid> CreateBrainAsync(string brainName);
    /// <summary>
    /// Returns only the new thought's id, unlike the list returned by
    /// ICoreAppActions.CreateThoughtAsync.
    /// </summary>
    Task<Guid> CreateThoughtAsync(Guid brainId, string thoughtName,
        Guid sourceThoughtId = default, LinkRelation linkRelation = default);
    Task OpenBrainAsync(Guid brainId);
    Task CloseBrainTabAsync(Guid brainId);
    Task DeleteBrainAsync(Guid brainId);
    Task ExecuteBrainBoxCommandAsync();
    Task<List<E2ESearchResult>> SearchInBrainAsync(Guid brainId, string query);
    Task ActivateThoughtAsync(Guid brainId, Guid thoughtId);
    Task AppendToNoteAsync(Guid brainId, Guid thoughtId, string markdownToAppend);
    Task<string> GetNoteMarkdownAsync(Guid brainId, Guid thoughtId);
}
