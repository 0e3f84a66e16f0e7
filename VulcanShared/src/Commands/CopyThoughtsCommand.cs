/*
 * Copies the selected thoughts to the clipboard by passing their ids to ThoughtCopyHelper. The
 * command is enabled only while thoughts are selected, and an exception from the copy is logged
 * instead of propagating.
 */
using WelreLio.Client;
using WelreLio.Sys;
using WelreLio.Sys.Logging;
using VulcanShared.Pages;
using VulcanShared.Services;
using Venus;

namespace VulcanShared.Commands;

public class CopyThoughtsCommand : VulcanCommandBaseAsync
{
    private static readonly ILogger Logger = LogManager.GetLogger("Vulcan.CopyThoughtsCommand");

    static CopyThoughtsCommand()
    {
        CommandBase.Ids[typeof(CopyThoughtsCommand)] = "Select.Copy";
    }

    public CopyThoughtsCommand(VulcanInteractionManager interactionManager) : base(interactionManager)
    {
    }

    public override bool CanExecute() => HasSelectedThoughts;

    protected override async Task ExecuteAsync()
    {
        try
        {
            // Ids are taken in the order SelectedThoughts enumerates them. The helper builds the
            // bundle and writes the clipboard formats.
            await ThoughtCopyHelper.CopyThoughtsToClipboardAsync(
                InteractionManager.SelectedThoughts.Select(t => t.Id).ToList(),
                InteractionManager, BrainContext, BackendPlatformInfo);
        }
        catch (Exception ex)
        {
            // The exception is not rethrown; only its message is written to the log.
            Logger.Error(LogMessage.Create("Failed to send thoughts to clipboard: " + ex.Message), 27);
        }
    }
}
