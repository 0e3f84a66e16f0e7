using WelreLio.Client;
using VulcanShared.Control;
using VulcanShared.Model;
using Deku.Controls;

namespace Deku;

/// <summary>
/// Centralized manager for all locator services that coordinates state across locators.
/// Serves as the single source of truth for locator-related operations.
/// </summary>
public class LocatorManager
{
    #region Private Fields

    private readonly PageContainerLocator _pageContainerLocator;
    private readonly BrainPageLocator _brainPageLocator;
    private readonly BrainsListPageLocator _brainsListPageLocator;
    private readonly DekuContainerLocator _dekuContainerLocator;

    #endregion

    #region Constructors

    public LocatorManager(
        PageContainerLocator pageContainerLocator,
        BrainPageLocator brainPageLocator,
        BrainsListPageLocator brainsListPageLocator,
        DekuContainerLocator dekuContainerLocator)
    {
        _pageContainerLocator = pageContainerLocator;
        _brainPageLocator = brainPageLocator;
        _brainsListPageLocator = brainsListPageLocator;
        _dekuContainerLocator = dekuContainerLocator;

    }

    #endregion

    #region Public Methods

    /// <summary>
    /// Sets current tab state across all locators for a specific tab.
    /// This is the primary method to call when switching active tabs.
    /// </summary>
    public void SetCurrentByTabId(Guid tabId)
    {
        // All four locators are updated together so they point at the same tab. Calling only one
        // of them would leave the others showing the previous tab's page and container.
        _pageContainerLocator.SetCurrentByTabId(tabId);
        _brainPageLocator.SetCurrentByTabId(tabId);
        _brainsListPageLocator.SetCurrentByTabId(tabId);
        _dekuContainerLocator.SetCurrentByTabId(tabId);
    }

    #endregion
}
