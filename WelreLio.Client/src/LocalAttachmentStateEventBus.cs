using WelreLio.Core;

namespace WelreLio.Client;

/// <summary>
/// Tells the screens about attachment files on this device: download progress and files that
/// were downloaded or deleted. Handlers run one after another.
/// </summary>
public class LocalAttachmentStateEventBus
{
    public event Func<AttachmentProgressEventArgs, Task>? OnAttachmentDownloadProgress;

    public event Func<AttachmentStatusEventArgs, Task>? OnAttachmentStatusChanged;

    public Task FireDownloadProgressAsync(AttachmentProgressEventArgs args) => RaiseAsync(OnAttachmentDownloadProgress, args);

    public Task FireStatusChangedAsync(AttachmentStatusEventArgs args) => RaiseAsync(OnAttachmentStatusChanged, args);

    private static async Task RaiseAsync<T>(Func<T, Task>? handlers, T args)
    {
        if (handlers == null)
            return;
        foreach (Func<T, Task> handler in handlers.GetInvocationList())
            await handler(args);
    }
}

public class AttachmentProgressEventArgs
{
    public Guid AttachmentId { get; init; }
    public Guid BrainId { get; init; }
    public string? AttachmentName { get; init; }
    public bool IsInProgress { get; init; }
    public double ProgressPercent { get; init; }
    public AttachmentProgressType ProgressType { get; init; }
}

public class AttachmentStatusEventArgs
{
    public Guid AttachmentId { get; init; }
    public Guid BrainId { get; init; }
    public string? AttachmentName { get; init; }
    public AttachmentStatusType StatusType { get; init; }
    public bool LocalFileExists { get; init; }
}
