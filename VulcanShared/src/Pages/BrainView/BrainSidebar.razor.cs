/*
 * Renders a tabbed sidebar for the current brain, with tabs for an actions menu, a type tree, a
 * tag tree, the current selection and a day navigator. InitializeAsync builds the drawer menu,
 * loads the type and tag trees and defines each tab's content as a render fragment that reads
 * component fields when it renders. The selected tab is kept in a static field, so a new instance
 * reopens the last tab; a changed InitialSelectedTab parameter overrides it. Clicking a thought or
 * menu item hides the page drawers, and the menus built here are disposed with the component.
 */
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using WelreLio.Client;
using WelreLio.Core;
using WelreLio.Core.Model.Transient;
using WelreLio.Sys;
using VulcanShared.Controls;
using VulcanShared.Control;
using VulcanShared.Model;
using Venus;
using VulcanShared.Commands;
using Venus.Controls.Tabs;
using Venus.Controls.Menu;
using WelreLio.Core.Model;

namespace VulcanShared.Pages.BrainView;

public class BrainSidebar()
 : VenusComponentBase
   , IDisposable
{
    /// <summary>
    /// Loaded by UpdateTypesAndTagsAsync before the tabs are built and reloaded after every render;
    /// it keeps its previous value while BrainContext is null.
    /// </summary>
    private ThoughtTypeTree _typesList;
    private ThoughtTagTree _tagsList;
    private string _filterPinsQueryText;
    private List<TabInfo> _tabs;

    /// <summary>
    /// Being static, this value is shared by every instance. Only the first initialization seeds
    /// it; later instances keep whatever tab was selected last.
    /// </summary>
    private static string _lastSelectedTab;  // Remember the last selected tab across component instances

    /// <summary>
    /// Holds the last value of InitialSelectedTab that was seen, so OnParametersSet acts only when
    /// the parameter actually changes rather than on every parameter pass.
    /// </summary>
    private string _previousInitialSelectedTab;

    [CascadingParameter]
    public IInteractionContext InteractionContext { get; set; }

    [Parameter]
    public string InitialSelectedTab { get; set; }

    [Inject]
    VulcanClientInfo InjectedClientInfo { get; set; }

    [Inject]
    CoreConfiguration CoreConfiguration { get; set; }

    [Inject]
    ILocalizer Localizer { get; set; }

    [Inject]
    VulcanCommandManager VulcanCommandManager { get; set; }

    [Inject]
    VulcanInteractionManager InteractionManager { get; set; }

    [Inject]
    PageContainerLocator PageContainerLocator { get; set; }

    /// <summary>
    /// Keyed by menu prefix id. Each entry is built once by GetMenuData, reused on later renders,
    /// and disposed in Dispose.
    /// </summary>
    private readonly Dictionary<string, MenuData> _menuDataCache = [];

    /// <summary>
    /// Built once in InitializeAsync outside the cache, so Dispose releases it separately.
    /// </summary>
    private MenuData _brainsListContextMenuData;
    private BrainContext BrainContext => InteractionContext?.BrainContext;
    private ExtendedBrainInfo Brain => BrainContext?.Brain;

    private PageContainer PageContainer => PageContainerLocator.Current;

    /// <summary>
    /// Evaluated on each access, so every render of the Selection tab fetches the current selection
    /// again.
    /// </summary>
    List<Thought> SelectionList => InteractionContext.GetSelectedThoughts();

    /// <summary>
    /// Reads BrainContext.Brain directly, so the cascaded interaction context must already carry a
    /// brain context when this runs.
    /// </summary>
    protected override async Task InitializeAsync()
    {
        // Order matters. The drawer menu data is built while the manager is initialized with only
        // welrelio. The manager is then re-initialized with the full interaction context, which
        // later menus such as "SelectMenu" are built against.
        InteractionManager.Initialize(null, null, BrainContext.Brain);
        _brainsListContextMenuData = VulcanCommandManager.GetMenuData("BrainDrawerMenu", InteractionManager);
        InteractionManager.Initialize(InteractionContext);

        // The trees are loaded before the tabs are defined, so the first render of the Types and
        // Tags tabs already has data to count and show.
        await UpdateTypesAndTagsAsync();

        // Each Content lambda captures the component rather than a copy of its fields. A refreshed
        // _typesList or _tagsList therefore shows on the next render without rebuilding _tabs.
        // Sequence numbers restart at 0 in each fragment because each one is a separate render
        // fragment.
        _tabs = [
                new TabInfo() { Label = Localizer["BrainSidebar.Actions"],
                                Icon = "bars",
                                Content = __builder =>
                                {
                                    __builder.OpenElement(0, "div");
                                    __builder.AddAttribute(1, "class", "h-full overflow-y-auto overscroll-contain");
                                    __builder.OpenComponent<MenuListControl>(2);
                                    __builder.AddComponentParameter(3, "MenuData", _brainsListContextMenuData);
                                    __builder.AddComponentParameter(4, "IsPopup", false);
                                    __builder.AddComponentParameter(5, "MaxWidth", "100%");
                                    __builder.AddComponentParameter(6, "UseAccordionStyle", (bool?)true);
                                    __builder.AddComponentParameter(7, "OnMenuItemClickedAsync", (Func<string, Task>)HandleMenuItemClicked);
                                    __builder.CloseComponent();
                                    __builder.CloseElement();
                                } },
                new TabInfo() { Label = Localizer["BrainSidebar.Types"],
                                Icon = "shapes",
                                Content = __builder =>
                                {
                                    __builder.OpenElement(0, "div");
                                    __builder.AddAttribute(1, "class", "h-full overflow-y-auto overscroll-contain");
                                    // The type list appears only if the brain is writable or
                                    // already has at least one type. For example, a read-only
                                    // brain with zero types shows just the empty scroll container.
                                    if((BrainContext.Brain.AccessContext.CanWrite) || (_typesList.Count > 0))
                                    {
                                        __builder.OpenComponent<ThoughtListMenu>(2);
                                        __builder.AddComponentParameter(3, "ThoughtTree", (ItemTree<Thought>)_typesList);
                                        __builder.AddComponentParameter(4, "OnThoughtClickedAsync", (Func<Guid, Task>)HandleThoughtClickedAsync);
                                        __builder.AddComponentParameter(5, "CreateNewLocalizationString", "ThoughtContextMenu.NewType");
                                        __builder.AddComponentParameter(6, "OnCreateNewClickedCallbackAsync", (Func<string, Task>)CreateNewTypeThoughtAsync);
                                        __builder.AddComponentParameter(7, "MaxDisplayCount", 200);
                                        __builder.CloseComponent();
                                    }
                                    __builder.CloseElement();
                                } },
                new TabInfo() { Label = Localizer["BrainSidebar.Tags"],
                                Icon = "tag",
                                Content = __builder =>
                                    {
                                        __builder.OpenElement(0, "div");
                                        __builder.AddAttribute(1, "class", "h-full overflow-y-auto overscroll-contain");
                                        // Uses the same rule as the Types tab: the list appears
                                        // only for a writable brain or one with at least one tag.
                                        if((BrainContext.Brain.AccessContext.CanWrite) || (_tagsList.Count > 0))
                                        {
                                            __builder.OpenComponent<ThoughtListMenu>(2);
                                            __builder.AddComponentParameter(3, "ThoughtTree", (ItemTree<Thought>)_tagsList);
                                            __builder.AddComponentParameter(4, "OnThoughtClickedAsync", (Func<Guid, Task>)HandleThoughtClickedAsync);
                                            __builder.AddComponentParameter(5, "CreateNewLocalizationString", "ThoughtContextMenu.NewTag");
                                            __builder.AddComponentParameter(6, "OnCreateNewClickedCallbackAsync", (Func<string, Task>)CreateNewTagThoughtAsync);
                                            __builder.AddComponentParameter(7, "MaxDisplayCount", 200);
                                            __builder.CloseComponent();
                                        }
                                        __builder.CloseElement();
                                        } },
                new TabInfo() { Label = Localizer["BrainSidebar.Selection"],
                                Icon = "square-dashed",
                                Content = __builder =>
                                {
                                    __builder.OpenElement(0, "div");
                                    __builder.AddAttribute(1, "class", "h-full overflow-y-auto overscroll-contain");
                                    // Read-only brains get an empty container here, so no
                                    // selection actions or list are offered.
                                    if(BrainContext.Brain.AccessContext.CanWrite)
                                    {
                                        // The selection is read once so that the count text and
                                        // the list come from the same snapshot.
                                        var selections = SelectionList;

                                        // Add to selection actions menu
                                        __builder.OpenComponent<MenuListControl>(2);
                                        // Built lazily through the cache, after InitializeAsync
                                        // has re-initialized the manager with the full interaction
                                        // context.
                                        __builder.AddComponentParameter(3, "MenuData", GetMenuData("SelectMenu"));
                                        __builder.AddComponentParameter(4, "IsPopup", false);
                                        __builder.AddComponentParameter(5, "MaxWidth", "100%");
                                        __builder.AddComponentParameter(6, "UseAccordionStyle", (bool?)true);
                                        __builder.AddComponentParameter(7, "OnMenuItemClickedAsync", (Func<string, Task>)HandleMenuItemClicked);
                                        __builder.CloseComponent();

                                        __builder.OpenElement(8, "div");
                                        __builder.AddAttribute(9, "class", "pl-6 text-sm text-vapp-text-muted");
                                        __builder.AddContent(10, Localizer["BrainToolbar.ThoughtsSelected"]);
                                        __builder.AddContent(11, ": ");
                                        // N0 formats with group separators and no decimals, in the
                                        // current culture. For example, 1234 becomes "1,234" under
                                        // an English culture.
                                        __builder.AddContent(12, selections.Count.ToString("N0"));
                                        __builder.CloseElement();

                                        __builder.OpenComponent<ThoughtListMenu>(13);
                                        __builder.AddComponentParameter(14, "ThoughtList", selections);
                                        __builder.AddComponentParameter(15, "OnThoughtClickedAsync", (Func<Guid, Task>)HandleThoughtClickedAsync);
                                        // The count text above always shows the full selection
                                        // size, whatever cap is passed here.
                                        __builder.AddComponentParameter(16, "MaxDisplayCount", 1000);
                                        __builder.AddComponentParameter(17, "ShowNoThoughtsToDisplayMessage", false);
                                        __builder.CloseComponent();
                                    }
                                    __builder.CloseElement();
                                } },
                new TabInfo() { Label = Localizer["BrainSidebar.DayNavigator"],
                                Icon = "calendar",
                                Content = __builder =>
                                {
                                    __builder.OpenElement(0, "div");
                                    __builder.AddAttribute(1, "class", "h-full overflow-y-auto overscroll-contain");
                                    // No parameters are passed, so the navigator works only from
                                    // its own injected or cascaded state.
                                    __builder.OpenComponent<DayNavigator>(2);
                                    __builder.CloseComponent();
                                    __builder.CloseElement();
                                } },
                ];

        // Remember the last selected tab
        if (string.IsNullOrEmpty(_lastSelectedTab))
        {
            // Tabs are identified by their localized label. For example, with no parameter the
            // seed is the localized text for BrainSidebar.Actions, which is the same string
            // CloseTabs later selects.
            _lastSelectedTab = string.IsNullOrEmpty(InitialSelectedTab) ? Localizer["BrainSidebar.Actions"] : InitialSelectedTab;
        }

        // Track the initial value to detect changes
        _previousInitialSelectedTab = InitialSelectedTab;
    }

    /// <summary>
    /// Set by the reference capture in BuildRenderTree and null until the first render has
    /// completed.
    /// </summary>
    private TabbedPanel _tabbedPanel;

    /// <summary>
    /// A change to null or empty is recorded but leaves the current tab alone. Before the first
    /// render, _tabbedPanel is null; the new value then reaches the panel only through
    /// _lastSelectedTab in BuildRenderTree.
    /// </summary>
    protected override void OnParametersSet()
    {
        // Check if InitialSelectedTab parameter changed
        if (InitialSelectedTab != _previousInitialSelectedTab)
        {
            _previousInitialSelectedTab = InitialSelectedTab;

            if (!string.IsNullOrEmpty(InitialSelectedTab))
            {
                // Update to the new requested tab
                _lastSelectedTab = InitialSelectedTab;

                _tabbedPanel?.SelectTab(InitialSelectedTab);
            }
        }
    }

    /// <summary>
    /// Runs after every render, including the first. No StateHasChanged is called here, so reloaded
    /// trees appear at the next render that happens for another reason.
    /// </summary>
    protected override async Task OnAfterRenderAsync(bool firstRender)
    {
        await UpdateTypesAndTagsAsync();
    }

    protected override void BuildRenderTree(RenderTreeBuilder __builder)
    {
        __builder.OpenComponent<TabbedPanel>(0);
        __builder.AddComponentParameter(1, "Tabs", _tabs);
        // Passes the remembered tab, so re-renders and new instances open on the tab that was last
        // chosen.
        __builder.AddComponentParameter(2, "InitialSelectedTab", _lastSelectedTab);
        // Every tab change goes through TabSelectedHandler, which keeps _lastSelectedTab current.
        __builder.AddComponentParameter(3, "OnTabSelected", (Func<string, bool>)TabSelectedHandler);
        __builder.AddComponentParameter(4, "ShowLabels", false);
        __builder.AddComponentParameter(5, "HideLabelsAtSize", "");
        __builder.AddComponentParameter(6, "TabPaddingClass", "py-3 px-3");
        __builder.AddComponentParameter(7, "BackgroundAttributes", "bg-vapp-elevated-1");
        __builder.AddComponentParameter(8, "BorderAttributes", "");
        __builder.AddComponentParameter(9, "EnableScrolling", true);
        // Captures the panel instance so that SelectTab, CloseTabs and OnParametersSet can switch
        // tabs directly.
        __builder.AddComponentReferenceCapture(10, value => _tabbedPanel = (TabbedPanel)value);
        __builder.CloseComponent();
    }

    private async Task UpdateTypesAndTagsAsync()
    {
        // With no brain context the fields are left untouched rather than cleared.
        if (BrainContext is not null)
        {
            _typesList = await BrainContext.GetThoughtTypeTreeAsync();
            _tagsList = await BrainContext.GetThoughtTagTreeAsync();
        }
    }

    /// <summary>
    /// The drawers are hidden even when there is no brain context and so nothing is activated.
    /// </summary>
    async Task HandleThoughtClickedAsync(Guid thoughtId)
    {
        if (BrainContext is not null)
        {
            await BrainContext.ActivateThoughtAsync(thoughtId);
        }

        HideDrawers();
    }

    /// <summary>
    /// The item id is ignored; the only effect here is hiding the drawers.
    /// </summary>
    Task HandleMenuItemClicked(string itemId)
    {
        HideDrawers();
        return Task.CompletedTask;
    }

    private void HideDrawers()
    {
        PageContainer.HideDrawers();
    }

    async Task CreateNewTypeThoughtAsync(string thoughtName)
    {
        // Without Pro access the drawers are hidden and an upgrade message is shown, and no
        // thought is created.
        if (!BrainContext.Brain.AccessContext.AllowPro)
        {
            HideDrawers();
            PageContainer.ShowProRequiredMessage(ProUpgradeReason.TypesAndTags);
            return;
        }

        // Creates a thought of kind Type and applies the user's auto-capitalize setting. The new
        // type reaches _typesList through the refresh in OnAfterRenderAsync.
        await BrainContext.CreateThoughtAsync(Guid.Empty, LinkRelation.Child, thoughtName, ThoughtKind.Type, null,
                             InteractionContext.ClientInfo.UserSettings.AutoCapitalizeThoughtNameOnCreation, true, true);
    }

    async Task CreateNewTagThoughtAsync(string thoughtName)
    {
        if (!BrainContext.Brain.AccessContext.AllowPro)
        {
            HideDrawers();
            PageContainer.ShowProRequiredMessage(ProUpgradeReason.TypesAndTags);
            return;
        }

        // The same flow as CreateNewTypeThoughtAsync, but it creates a thought of kind Tag, which
        // later shows up in _tagsList.
        await BrainContext.CreateThoughtAsync(Guid.Empty, LinkRelation.Child, thoughtName, ThoughtKind.Tag, null,
                             InteractionContext.ClientInfo.UserSettings.AutoCapitalizeThoughtNameOnCreation, true, true);
    }

    /// <summary>
    /// A null result from the command manager is cached as well, since TryGetValue then succeeds
    /// with a null value. Dispose skips such entries.
    /// </summary>
    MenuData GetMenuData(string menuPrefixId)
    {
        if (!_menuDataCache.TryGetValue(menuPrefixId, out var menuData))
        {
            menuData = VulcanCommandManager.GetMenuData(menuPrefixId, InteractionManager);
            _menuDataCache[menuPrefixId] = menuData;
        }

        return menuData;
    }

    /// <summary>
    /// The cache is cleared and the drawer menu field is nulled, so a second Dispose call finds
    /// nothing left to dispose again.
    /// </summary>
    public void Dispose()
    {
        foreach (var menuData in _menuDataCache.Values)
        {
            menuData?.Dispose();
        }
        _menuDataCache.Clear();
        _brainsListContextMenuData?.Dispose();
        _brainsListContextMenuData = null;
    }

    private bool TabSelectedHandler(string tab)
    {
        // Storing the tab before StateHasChanged makes the re-render pass it back to the panel as
        // InitialSelectedTab.
        _lastSelectedTab = tab;
        StateHasChanged();
        return true;
    }

    /// <summary>
    /// Unlike CloseTabs, this does not check for null, so it may be called only after the first
    /// render has captured the panel.
    /// </summary>
    public void SelectTab(string tabId)
    {
        _tabbedPanel.SelectTab(tabId);
    }

    public void CloseTabs()
    {
        // Returns to the Actions tab by its localized label and does nothing before the panel
        // reference exists.
        _tabbedPanel?.SelectTab(Localizer["BrainSidebar.Actions"]);
    }
}
