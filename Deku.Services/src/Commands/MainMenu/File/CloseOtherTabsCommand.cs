/*
 * Keeps only the interaction manager's ActionTab and removes every other tab through the window
 * tab manager. If the kept tab is not already active, it is activated first. The command is
 * enabled only while more than one tab exists. It needs a DekuInteractionManager; without one, or
 * without a tab manager, it logs an error and returns.
 */
using Venus;
using WelreLio.Sys.Logging;
using VulcanShared.Commands;
using VulcanShared.Pages;

namespace Deku.Services.Commands.MainMenu.File;

/// <summary>
/// Closes every tab except the currently active one. No-op if only one tab is open.
/// </summary>
public class CloseOtherTabsCommand : VulcanCommandBaseAsync
{
    private static readonly ILogger logger = LogManager.GetLogger("Deku.Commands.CloseOtherTabsCommand");
    private DekuInteractionManager? _dekuInteractionManager => InteractionManager as DekuInteractionManager;

    static CloseOtherTabsCommand()
    {
        // Must set it here to get guaranteed unique ID (for deserialization)
        CommandBase.Ids[typeof(CloseOtherTabsCommand)] = "MainMenu.File.CloseOtherTabs";
    }

    public CloseOtherTabsCommand(VulcanInteractionManager interactionManager) : base(interactionManager)
    {
    }

    public override bool IsVisible()
    {
        return IsDekuDesktop;
    }

    public override bool CanExecute()
    {
        // If the cast yields null or there is no tab manager, the lifted comparison null > 1 is
        // false, so the command is disabled.
        return _dekuInteractionManager?.WindowTabManager?.Tabs.Count > 1;
    }

    protected override async Task ExecuteAsync()
    {
        var action = _dekuInteractionManager?.ActionTab;
        if (action == null || _dekuInteractionManager?.WindowTabManager == null)
        {
            logger.Error(LogMessage.Create("CloseOtherTabsCommand.ExecuteAsync: ActionTab or WindowTabManager is null"));
            return;
        }

        if (action.Id != _dekuInteractionManager.WindowTabManager.ActiveTabId)
        {
            // Activating first means that once the others are gone, the kept tab is the active
            // one.
            await _dekuInteractionManager.WindowTabManager.ActivateTabAsync(action);
        }

        var targetTabId = action.Id;
        // ToList snapshots the IDs, so the loop doesn't enumerate Tabs while RemoveTabAsync is
        // changing it.
        var idsToRemove = _dekuInteractionManager.WindowTabManager.Tabs
            .Where(t => t.Id != targetTabId)
            .Select(t => t.Id)
            .ToList();
        foreach (var id in idsToRemove)
        {
            // Removals are awaited one at a time, in tab order.
            await _dekuInteractionManager.WindowTabManager.RemoveTabAsync(id);
        }
    }
}
