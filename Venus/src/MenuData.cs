namespace Venus;

/// <summary>
/// Menu or toolbar contents: the (resolved) item tree, the commands its ids name, and the shortcut
/// text per command id. Disposing it disposes the commands that hold subscriptions.
/// </summary>
public record MenuData : IDisposable
{
    public List<MenuItemDefinition> MenuItems { get; set; } = new();
    public Dictionary<string, CommandBase> Commands { get; set; } = new();
    public Dictionary<string, string> CommandShortcuts { get; set; }

    public void Dispose()
    {
        foreach (var command in this.Commands.Values)
            (command as IDisposable)?.Dispose();
    }
}

