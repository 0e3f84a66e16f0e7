/*
 * Renders a share button with a dropdown menu for the thought in EntityContext, and tracks whether
 * that thought is shared so the button can show a selected state and a matching label. The menu
 * data is rebuilt at initialization and on every parameter set, but only when the entity's brain
 * matches the interaction context's brain. The shared status is looked up in the background
 * through SharedThoughtCache. A lookup is skipped when the thought id equals the last checked one,
 * and a result is dropped if the component has moved on to another thought. A cache invalidation
 * clears the last checked id to force a new lookup, and Dispose unsubscribes from the cache and
 * disposes the menu data.
 */
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using WelreLio.Core.Model;
using WelreLio.Sys;
using WelreLio.Sys.Logging;
using VulcanShared.Commands;
using VulcanShared.Model;
using VulcanShared.Pages;
using VulcanShared.Pages.BrainView;
using VulcanShared.Services;

namespace VulcanShared.Controls;

public class ShareMenuButton : Venus.VenusComponentBase, IDisposable
{
    private static readonly ILogger logger = LogManager.GetLogger("VulcanShared.Controls.ShareMenuButton");

    [CascadingParameter] public IInteractionContext? InteractionContext { get; set; }
    [Parameter] public ContentEntityContext? EntityContext { get; set; }
    [Parameter] public EventCallback<bool> OnMenuToggledCallback { get; set; }
    [Parameter] public EventCallback<bool> OnSharedStatusChanged { get; set; }

    /// <summary>
    /// If true, the share button is being used as an overlay on a hero image.
    /// Selected styling uses a distinct treatment instead of the standard highlight.
    /// </summary>
    [Parameter] public bool HeroOverlayMode { get; set; }

    [Inject] private ILocalizer Localizer { get; set; } = null!;
    [Inject] private VulcanClientInfo ClientInfo { get; set; } = null!;
    [Inject] private VulcanInteractionManager InteractionManager { get; set; } = null!;
    [Inject] private VulcanCommandManager VulcanCommandManager { get; set; } = null!;
    [Inject] private SharedThoughtCache SharedThoughtCache { get; set; } = null!;

    /// <summary>
    /// Starts false and is only set by a completed lookup for the thought still shown.
    /// </summary>
    private bool _isThoughtShared;
    /// <summary>
    /// Remembers which thought id was last checked so repeated parameter sets for the same thought
    /// do not trigger new lookups.
    /// </summary>
    private Guid? _lastCheckedSharedThoughtId;
    private Venus.Controls.MenuControl? _menuControl;
    private Venus.MenuData? _shareMenuData;

    private string SelectedBgClasses
    {
        get
        {
            // In hero mode, the standard vusr-btn-active highlight clashes with the hero image.
            if (HeroOverlayMode)
            {
                // Only hero mode with a shared thought gets the distinct class. Hero mode with an
                // unshared thought, and every non-hero case, get the standard active class.
                return _isThoughtShared ? "bg-vusr-btn-selected" : "bg-vusr-btn-active";
            }
            return "bg-vusr-btn-active";
        }
    }

    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        // On a shared page the component renders nothing, so no menu or menu reference exists.
        if (ClientInfo.IsSharedPage)
        {
            return;
        }

        builder.OpenComponent<Venus.Controls.MenuControl>(0);
        builder.AddComponentParameter(1, "OnMenuToggledCallback", EventCallback.Factory.Create<bool>(this, OnMenuToggledCallback));
        builder.AddAttribute(2, "ButtonFragment", (RenderFragment)(buttonBuilder =>
        {
            buttonBuilder.OpenComponent<Venus.Controls.CompactButton>(3);
            buttonBuilder.AddComponentParameter(4, "FAIcon", "share-from-square");
            buttonBuilder.AddComponentParameter(5, "ShowLabel", false);
            buttonBuilder.AddComponentParameter(6, "Label", _isThoughtShared ? Localizer["PropertiesDisplay.SharedThought", 0] : Localizer["BrainPage.Share", 0]);
            buttonBuilder.AddComponentParameter(7, "IsSelected", _isThoughtShared);
            buttonBuilder.AddComponentParameter(8, "IsMenuButton", true);
            buttonBuilder.AddComponentParameter(9, "ShowDropdownIndicator", true);
            buttonBuilder.AddComponentParameter(10, "TextColorClasses", "text-vusr-icon hover:text-vusr-icon-hover");
            buttonBuilder.AddComponentParameter(11, "HighlightBackgroundHoverColors", "hover:bg-vusr-btn-hover");
            buttonBuilder.AddComponentParameter(12, "SelectedBgColorClasses", SelectedBgClasses);
            buttonBuilder.AddComponentParameter(13, "SelectedTextColorClasses", "text-vusr-btn-active-text");
            buttonBuilder.AddComponentParameter(14, "XPadding", 0.375);
            buttonBuilder.AddComponentParameter(15, "YPadding", 0.375);
            buttonBuilder.CloseComponent();
        }));
        builder.AddAttribute(16, "MenuFragment", (RenderFragment)(menuBuilder =>
        {
            menuBuilder.OpenComponent<Venus.Controls.Menu.MenuListControl>(17);
            menuBuilder.AddComponentParameter(18, "MenuData", _shareMenuData);
            menuBuilder.AddComponentParameter(19, "OnMenuItemClickedAsync", new Func<string, Task>(OnMenuItemClicked));
            menuBuilder.CloseComponent();
        }));
        // The captured reference is what HideMenu and OnMenuItemClicked use, and it stays null
        // until the menu has rendered.
        builder.AddComponentReferenceCapture(20, value => _menuControl = (Venus.Controls.MenuControl)value);
        builder.CloseComponent();
    }

    protected override async Task InitializeAsync()
    {
        // This subscription must be removed in Dispose, which is done there.
        SharedThoughtCache.Invalidated += OnSharedThoughtCacheInvalidated;

        SetupShareMenu();
        // The lookup is fire-and-forget. Its lookup errors are caught and logged inside
        // CheckSharedStatusAsync.
        _ = CheckSharedStatusInBackgroundAsync();
    }

    protected override Task OnParametersSetAsync()
    {
        SetupShareMenu();
        _ = CheckSharedStatusInBackgroundAsync();
        return Task.CompletedTask;
    }

    private void SetupShareMenu()
    {
        // The menu is built only when the entity belongs to welrelio of the current interaction
        // context; otherwise any earlier menu data is kept as it is.
        if (EntityContext?.Source == null || InteractionContext == null || EntityContext.Source.BrainId != InteractionContext.BrainId)
        {
            return;
        }

        // The manager is initialized with the context and entity before the menu data is requested
        // from it.
        InteractionManager.Initialize(InteractionContext, EntityContext.Source);

        // Any previous menu data is disposed before it is replaced.
        _shareMenuData?.Dispose();
        _shareMenuData = VulcanCommandManager.GetMenuData("ThoughtShareMenu", InteractionManager);
    }

    private async Task CheckSharedStatusInBackgroundAsync()
    {
        Guid? currentThoughtId = EntityContext?.Thought?.Id;
        // For example, if parameters are set again for the same thought id, this returns without a
        // lookup.
        if (currentThoughtId == null || currentThoughtId == _lastCheckedSharedThoughtId)
        {
            return;
        }

        var previousState = _isThoughtShared;
        await CheckSharedStatusAsync();
        // If the thought changed during the await, the id is not recorded, so a later check for
        // the new thought still runs.
        if (EntityContext?.Thought?.Id != currentThoughtId)
        {
            return;
        }
        // The id is recorded only after a lookup whose thought is still current.
        _lastCheckedSharedThoughtId = currentThoughtId;

        // If state changed, notify parent and re-render
        if (_isThoughtShared != previousState)
        {
            // The parent is notified only on a real change, e.g. false to true after the first
            // successful lookup.
            await OnSharedStatusChanged.InvokeAsync(_isThoughtShared);
        }

        // A re-render is requested after every completed check, through InvokeAsync so it runs on
        // the renderer's context.
        await InvokeAsync(StateHasChanged);
    }

    /// <summary>
    /// Asynchronously checks if the current thought is shared in welrelio's dashboard.
    /// Uses SharedThoughtCache service for caching and request deduplication.
    /// </summary>
    private async Task CheckSharedStatusAsync()
    {
        // Without a thought or an interaction context the status is reset to not shared.
        if (EntityContext?.Thought == null || InteractionContext == null)
        {
            _isThoughtShared = false;
            return;
        }

        var thoughtId = EntityContext.Thought.Id;
        bool isShared;
        try
        {
            // The brain id comes from the interaction context, not from the entity.
            isShared = await SharedThoughtCache.IsThoughtSharedAsync(InteractionContext.BrainContext.BrainId, thoughtId);
        }
        catch (Exception ex)
        {
            // A failed lookup is logged and treated as not shared.
            logger.Error(LogMessage.Create($"CheckSharedStatusAsync failed for thought {thoughtId}: {ex}"), (int)VulcanLogEvent.ThoughtSharing);
            isShared = false;
        }
        // A lookup that ends after the button moved on to another thought is dropped.
        if (EntityContext?.Thought?.Id == thoughtId)
        {
            _isThoughtShared = isShared;
        }
    }

    /// <summary>
    /// Called when the SharedThoughtCache is invalidated (e.g., entry shared/unshared).
    /// Triggers a refresh of the shared status.
    /// </summary>
    private void OnSharedThoughtCacheInvalidated()
    {
        // Clear tracking to force a re-check, then do it
        _lastCheckedSharedThoughtId = null;
        // The same id guard now lets the lookup run, because the tracking was cleared.
        _ = CheckSharedStatusInBackgroundAsync();
    }

    private Task OnMenuItemClicked(string commandId)
    {
        // The command id is not inspected, so every item click closes the menu.
        _menuControl?.HideMenu();
        return Task.CompletedTask;
    }

    public void HideMenu()
    {
        _menuControl?.HideMenu();
    }

    public void Dispose()
    {
        SharedThoughtCache.Invalidated -= OnSharedThoughtCacheInvalidated;
        _shareMenuData?.Dispose();
    }
}
