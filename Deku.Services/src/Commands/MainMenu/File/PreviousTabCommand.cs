using Venus;
using WelreLio.Sys.Logging;
using VulcanShared.Commands;
using VulcanShared.Pages;

namespace Deku.Services.Commands.MainMenu.File;

/// <summary>
/// Activates the tab positioned to the left of the active tab, wrapping to the last tab
/// when the active tab is already the first in the list. No-op if only one tab exists.
/// </summary>
public class PreviousTabCommand : VulcanCommandBaseAsync
{
    private static readonly ILogger logger = LogManager.GetLogger("Deku.Commands.PreviousTabCommand");
    private DekuInteractionManager? _dekuInteractionManager => InteractionManager as DekuInteractionManager;

    static PreviousTabCommand()
    {
        // Must set it here to get guaranteed unique ID (for deserialization)
        CommandBase.Ids[typeof(PreviousTabCommand)] = "MainMenu.File.PreviousTab";
    }

    public PreviousTabCommand(VulcanInteractionManager interactionManager) : base(interactionManager)
    {
    }

    public override bool IsVisible()
    {
        return IsDekuDesktop;
    }

    public override bool CanExecute()
    {
        // At least two tabs are needed before there is another tab to switch to.
        return _dekuInteractionManager?.WindowTabManager != null &&
               _dekuInteractionManager.WindowTabManager.Tabs.Count > 1;
    }

    protected override async Task ExecuteAsync()
    {
        var tabManager = _dekuInteractionManager?.WindowTabManager;
        if (tabManager == null)
        {
            logger.Error(LogMessage.Create("PreviousTabCommand.ExecuteAsync: WindowTabManager is null"));
            return;
        }

        var tabs = tabManager.Tabs;
        // Checked again because the tab list can change after CanExecute returns.
        if (tabs.Count <= 1)
        {
            return;
        }

        var currentId = tabManager.ActiveTabId;
        int currentIndex = -1;
        for (int i = 0; i < tabs.Count; i++)
        {
            if (tabs[i].Id == currentId) { currentIndex = i; break; }
        }
        // If the active id is not in the list, the command does nothing and does not guess a tab.
        if (currentIndex < 0)
        {
            return;
        }

        // Adding Count keeps the value from going negative before the modulo. With 4 tabs, index 0
        // becomes (0 - 1 + 4) % 4 = 3.
        int prevIndex = (currentIndex - 1 + tabs.Count) % tabs.Count;
        await tabManager.ActivateTabAsync(tabs[prevIndex]);
    }
}
