/*
 * Carries an alert request for one brain and user, with a title, message and action choices. The
 * handler sets its chosen answer on ResultSource, and the requester can await it there.
 */
using WelreLio.Sys.Logging;

namespace WelreLio.Client.Sync;

public class SyncAlertRequestedEventArgs(Guid brainId, Guid userId, string title, string message, string[] actions) : EventArgs
{
    public Guid BrainId { get; } = brainId;

    public Guid UserId { get; } = userId;

    public string Title { get; } = title;

    public string Message { get; } = message;

    public string[] Actions { get; } = actions;

    public TaskCompletionSource<string> ResultSource { get; } = new();
}
