using Deku.Services.Services;
using Microsoft.Extensions.DependencyInjection;
using WelreLio.Client;
using WelreLio.Client.ShadowPlex;
using WelreLio.Core.Model;
using Venus;
using WelreLio.Sys.Logging;
using VulcanShared;
using VulcanShared.Commands;
using VulcanShared.Control;
using VulcanShared.Pages;
using VulcanShared.Pages.BrainView;

namespace Deku.Services.Commands.MainMenu.File;

/// <summary>
/// Opens a copy of the action tab on the same brain, active thought, setting overrides and expanded
/// thoughts, then activates it.
/// </summary>
public class DuplicateTabCommand : VulcanCommandBaseAsync
{
    private static readonly ILogger logger = LogManager.GetLogger("Deku.Commands.DuplicateTabCommand");
    private DekuInteractionManager? _dekuInteractionManager => InteractionManager as DekuInteractionManager;
    
    static DuplicateTabCommand()
    {
        // Must set it here to get guaranteed unique ID (for deserialization)
        CommandBase.Ids[typeof(DuplicateTabCommand)] = "MainMenu.File.DuplicateTab";
    }

    public DuplicateTabCommand(VulcanInteractionManager interactionManager) : base(interactionManager)
    {
    }

    public override bool IsVisible()
    {
        return IsDekuDesktop;
    }

    public override bool CanExecute()
    {
        return _dekuInteractionManager?.ActionTab != null;
    }

    protected override async Task ExecuteAsync()
    {
        var tab = _dekuInteractionManager?.ActionTab;
        if (tab == null || _dekuInteractionManager?.WindowTabManager == null)
        {
            logger.Error(LogMessage.Create("DuplicateTabCommand.ExecuteAsync: ActionTab or WindowTabManager is null"));
            return;
        }

        // Handle "Brains" tab specially
        if (tab.BrainId == Guid.Empty)
        {
            await _dekuInteractionManager.WindowTabManager.CreateBrainsTabAsync(activateTab: true);
            return;
        }

        // Use TryGetBrainAsync to check for offline brains and prompt user
        var brain = await InteractionManager.BrainProvider.TryGetBrainAsync(tab.UserId, tab.BrainId);
        // A null brain means it could not be loaded or the user declined the offline prompt;
        // nothing is created.
        if (brain == null) return;

        // The seed is read before the new tab exists, so the source's state is not mixed up with
        // the new tab's.
        var seed = await GetSourceExpandedThoughtsAsync(tab);

        // CreateTabAsync may return null; in that case nothing is seeded or activated.
        var newTab = await _dekuInteractionManager.WindowTabManager.CreateTabAsync(brain, tab.TabState.ActiveThoughtId, false, false, tab.TabState.TabBrainSettingsOverrides);

        // Always send the seed to the new tab — even when the source has no expansions, so
        // the new tab doesn't fall through to its own PortableId-based slot lookup (which
        // could otherwise pick up stale shadow-plex expansions from the same brain).
        if (newTab != null)
        {
            newTab.TabState.InitialExpandedThoughts = seed ?? new HashSet<Guid>();
            await _dekuInteractionManager.WindowTabManager.ActivateTabAsync(newTab);
        }
    }

    /// <summary>
    /// Captures the set of thoughts that the source tab currently has expanded so the duplicate
    /// can replay the same expansion state. Two sources:
    /// 1. Live source BrainPage in the PageLocator — reflects expansions made since the page
    ///    was cached (but before navigation away / tab deactivation).
    /// 2. Shadow-plex slot for the source tab — fallback for the common case where the source
    ///    tab is offscreen (e.g. another brain is currently active) and its BrainPage was
    ///    torn down but its expansion state was saved to shadow-plex on deactivation.
    /// Returns null when neither source has data.
    /// </summary>
    private async Task<HashSet<Guid>?> GetSourceExpandedThoughtsAsync(IBrainTab sourceTab)
    {
        try
        {
            var sp = InteractionManager.ServiceProvider;
            if (sp == null) return null;

            var brainPageLocator = sp.GetService<BrainPageLocator>();
            var livePage = brainPageLocator?.GetByTabId(sourceTab.Id);
            var liveThoughts = livePage?.NavState?.GetExpandedThoughtsSnapshot();
            // An empty live snapshot is treated as missing, so the shadow-plex slot is tried next.
            if (liveThoughts != null && liveThoughts.Count > 0)
            {
                return liveThoughts;
            }

            var tabState = sourceTab.TabState;
            // Only a tab with a saved slot and a real brain id can be looked up in the store.
            if (tabState?.ExpandedThoughtsSlotId != null && sourceTab.BrainId != Guid.Empty)
            {
                var store = sp.GetService<IExpandedThoughtsStore>();
                if (store != null)
                {
                    return await store.PeekAsync(sourceTab.BrainId, tabState.ExpandedThoughtsSlotId.Value);
                }
            }
        }
        catch
        {
            // Best-effort — never block the duplicate on expanded-state retrieval
        }
        return null;
    }
}
