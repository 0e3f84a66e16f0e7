namespace WelreLio.Core.Data;

public class UnloadAttachmentEventArgs(string fullAttachmentPath) : EventArgs
{
    public string FullAttachmentPath { get; } = fullAttachmentPath;
}

/// <summary>
/// Tells whoever holds an attachment's file open (a preview, a player) to let it go, before the
/// file is moved or deleted.
/// </summary>
public class UnloadAttachmentEventBus
{
    public event EventHandler<UnloadAttachmentEventArgs>? UnloadAttachment;

    public void FireUnloadAttachment(UnloadAttachmentEventArgs e) => UnloadAttachment?.Invoke(this, e);
}
