/*
 * Copies the current thought to the clipboard through ThoughtCopyHelper, wrapping its id in a
 * one-item list, and logs the start, the clipboard write and its completion. The menu entry is
 * hidden while alternate commands show, whereas the toolbar and CanExecute need only an available
 * thought.
 */
using Venus.CommandManager;
using WelreLio.Sys.Logging;
using VulcanShared.Pages;

namespace VulcanShared.Commands;

[ModifierUpdate]
public class CopyThoughtCommand(VulcanInteractionManager interactionManager) : VulcanCommandBaseAsync(interactionManager)
{
    static CopyThoughtCommand()
    {
        Ids[typeof(CopyThoughtCommand)] = "Thought.CopyThought";
    }

    private static readonly ILogger Logger = LogManager.GetLogger("Vulcan.CopyThoughtCommand");

    public override bool IsVisible()
    {
        return IsThoughtAvailable && !ShowAlternateCommands;
    }

    public override bool IsVisibleForToolbar()
    {
        return IsThoughtAvailable;
    }

    public override bool CanExecute()
    {
        return IsThoughtAvailable;
    }

    protected override async Task ExecuteAsync()
    {
        try
        {
            Logger.Info(LogMessage.Create("CopyThoughtCommand starting for thought: " + Thought.Name));

            Logger.Info(LogMessage.Create("About to write to clipboard: " + Thought.Name));
            await ThoughtCopyHelper.CopyThoughtsToClipboardAsync(
                new List<Guid> { Thought.Id },
                InteractionManager,
                BrainContext,
                BackendPlatformInfo);
            Logger.Info(LogMessage.Create("Clipboard write completed for: " + Thought.Name));
        }
        catch (Exception ex)
        {
            // Errors are only logged: no alert is shown, and the exception does not propagate to
            // the caller.
            Logger.Error(LogMessage.Create($"Failed to send thought {Thought.Id} to clipboard: {ex.Message}"));
        }
    }
}
