/*
 * Builds the top toolbar of the brains list page by writing its render tree by hand. The left
 * section holds a filter box that is two-way bound to the page's QueryText, a new-brain button,
 * and sort, group and view menus. The right section holds settings and account controls.
 * Initialize sets up the interaction manager, builds the menu data from the command manager and
 * subscribes to language changes. A language change rebuilds and re-renders the menus, and Dispose
 * unsubscribes and releases every menu data object.
 */
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.JSInterop;
using WelreLio.Core;
using WelreLio.Sys;
using Venus;
using Venus.Controls;
using Venus.Controls.Menu;
using Venus.Controls.Toolbar;
using VulcanShared.Commands;
using VulcanShared.Control;
using VulcanShared.Model;
using VulcanShared.Pages;

namespace VulcanShared.Controls.Toolbars;

/// <summary>
/// Toolbar for the brains list page: filter input, new brain, sort/group/view menus,
/// and account menu.
/// </summary>
public class BrainsListToolbar : VenusComponentBase, IDisposable
{
    /// <summary>
    /// Nullable, but OnAfterRenderAsync dereferences it with ! on first render, so that render
    /// depends on it being provided.
    /// </summary>
    [Inject] private VenusJS? VenusJS { get; set; }
    [Inject] private VulcanCommandManager VulcanCommandManager { get; set; } = null!;
    [Inject] private VulcanInteractionManager InteractionManager { get; set; } = null!;
    [Inject] private PageContainerLocator PageContainerLocator { get; set; } = null!;
    [Inject] private BackendPlatformInfo BackendPlatformInfo { get; set; } = null!;
    [Inject] private ILocalizer Localizer { get; set; } = null!;
    [Inject] private IJSRuntime JS { get; set; } = null!;
    [Inject] private VenusSession VenusSession { get; set; } = null!;
    [Inject] private VulcanClientInfo ClientInfo { get; set; } = null!;
    [Inject] private NavigationManager NavigationManager { get; set; } = null!;
    /// <summary>
    /// BrainsListPage is null whenever the cascaded context is some other page type, and
    /// BuildLeftSection dereferences it with !, so this toolbar only renders under a
    /// BrainsListPage.
    /// </summary>
    [CascadingParameter] public IPageContext? PageContext { get; set; }

    public BrainsListPage? BrainsListPage => PageContext as BrainsListPage;

    private Venus.Controls.MenuControl? _menuControl;
    private Venus.Controls.MenuControl? _sortByMenuControl;
    private Venus.Controls.MenuControl? _groupByMenuControl;
    private Venus.Controls.MenuControl? _viewAsMenuControl;
    /// <summary>
    /// The four MenuData objects belong to this component: each is disposed before being replaced
    /// in RebuildMenuData and again in Dispose.
    /// </summary>
    private MenuData? _menuListMenuData;
    private MenuData? _sortByMenuData;
    private MenuData? _groupByMenuData;
    private MenuData? _viewAsMenuData;
    /// <summary>
    /// Set by the reference capture during render, so it stays null until the input has rendered,
    /// and FocusFilterInput and ClearFilterInput do nothing before then.
    /// </summary>
    private VenusInput? _filterBrainsInput;

    /// <summary>
    /// Left and Right are passed as RenderFragment delegates, so TopToolbarTemplate decides where
    /// and when each section is rendered.
    /// </summary>
    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        builder.OpenComponent<TopToolbarTemplate>(0);
        builder.AddComponentParameter(1, "AdjustForSideBar", false);
        builder.AddComponentParameter(2, "PaddingClass", "px-1");
        builder.AddComponentParameter(3, "HeightClass", "h-10");
        builder.AddAttribute(4, "Left", (RenderFragment)BuildLeftSection);
        builder.AddAttribute(60, "Right", (RenderFragment)BuildRightSection);
        builder.CloseComponent();
    }

    private void BuildLeftSection(RenderTreeBuilder builder)
    {
        builder.OpenElement(5, "div");
        builder.AddAttribute(6, "class", "flex place-items-center gap-2");

        // The logo, main menu button and trailing divider appear only on the Vulcan backend, so
        // the filter input starts the row otherwise.
        if (BackendPlatformInfo.IsVulcan)
        {
            builder.OpenComponent<WelreLioLogoIcon>(7);
            builder.AddComponentParameter(8, "Monotone", true);
            builder.AddComponentParameter(9, "ExtraClasses", "h-8");
            builder.CloseComponent();

            builder.OpenComponent<MainMenuButton>(10);
            builder.CloseComponent();

            builder.AddMarkupContent(11, "<div class=\"h-6 w-px bg-vapp-border mx-2\"></div>");
        }

        var page = BrainsListPage!;

        builder.OpenComponent<VenusInput>(12);
        builder.AddComponentParameter(13, "Id", "filter-brains-input");
        builder.AddComponentParameter(14, "Placeholder", Localizer["BrainsListPage.FilterBrainsList", 0]);
        builder.AddComponentParameter(15, "Spellcheck", ClientInfo.UserSettings.EnableSpellcheck);
        builder.AddComponentParameter(16, "FAIcon", "magnifying-glass");
        builder.AddComponentParameter(17, "ContainerClass", "max-w-40 w-40 flex-shrink-0 transition-all duration-300 ease-out");
        builder.AddComponentParameter(18, "BorderClass", "border border-vapp-border-subtle");
        builder.AddComponentParameter(19, "InputClass", "text-input");
        // Value comes from page.QueryText and ValueChanged writes typed text back to it, so the
        // box and the page's query stay in step in both directions.
        builder.AddComponentParameter(20, "Value", page.QueryText);
        builder.AddComponentParameter(21, "ValueChanged",
            EventCallback.Factory.Create<string>(this, value => BrainsListPage!.QueryText = value));
        builder.AddComponentReferenceCapture(22, reference => _filterBrainsInput = (VenusInput)reference);
        builder.CloseComponent();

        builder.OpenComponent<CompactButton>(24);
        builder.AddComponentParameter(25, "FAIcon", "add");
        builder.AddComponentParameter(26, "Label", Localizer["BrainsListPage.NewBrain", 0]);
        builder.AddComponentParameter(27, "ShowOutline", false);
        builder.AddComponentParameter(28, "ShowLabel", true);
        builder.AddComponentParameter(29, "HideLabelAtSize", "md");
        // The new-brain action is delegated entirely to the page's dialog helper, and the toolbar
        // keeps no state of its own for it.
        builder.AddComponentParameter(30, "OnClickCallback",
            EventCallback.Factory.Create(this, new Func<Task>(page.GeneralBrainDialogs.ShowNewBrainDialog)));
        builder.AddComponentParameter(31, "HighlightBackgroundHoverColors", "hover:bg-vapp-btn-hover");
        builder.AddComponentParameter(32, "Class", "new-brain-button");
        builder.CloseComponent();

        builder.AddMarkupContent(33, "<div class=\"h-6 w-px bg-vapp-border mx-2\"></div>");

        builder.OpenComponent<MenuButton>(34);
        builder.AddComponentParameter(35, "FAIcon", "sort");
        builder.AddComponentParameter(36, "Label", Localizer["BrainsListPage.SortBy", 0]);
        // The current MenuData instance is read on every render, so after RebuildMenuData swaps it
        // the next render hands the new one to the button.
        builder.AddComponentParameter(37, "MenuData", _sortByMenuData);
        builder.AddComponentParameter(38, "ShowLabel", false);
        builder.AddComponentParameter(39, "ShowOutline", false);
        builder.CloseComponent();

        builder.OpenComponent<MenuButton>(41);
        builder.AddComponentParameter(42, "FAIcon", "grid-2");
        builder.AddComponentParameter(43, "Label", Localizer["BrainsListPage.GroupBy", 0]);
        builder.AddComponentParameter(44, "MenuData", _groupByMenuData);
        builder.AddComponentParameter(45, "ShowLabel", false);
        builder.AddComponentParameter(46, "ShowOutline", false);
        builder.CloseComponent();

        builder.OpenComponent<MenuButton>(48);
        builder.AddComponentParameter(49, "FAIcon", "gallery-thumbnails");
        builder.AddComponentParameter(50, "Label", Localizer["BrainsListPage.ViewAs", 0]);
        builder.AddComponentParameter(51, "MenuData", _viewAsMenuData);
        builder.AddComponentParameter(52, "ShowLabel", false);
        builder.AddComponentParameter(53, "ShowOutline", false);
        builder.CloseComponent();

        // The hidden-brains toggle appears only while the page has hidden brains: with a count of
        // 0 no button is rendered, and with any positive count its icons and label come from the
        // page.
        if (page.HiddenBrainIds.Count > 0)
        {
            builder.OpenComponent<CompactButton>(54);
            builder.AddComponentParameter(55, "FAIcon", page.GetHideBrainsIconStyle());
            builder.AddComponentParameter(56, "FAHoverIcon", page.GetHideBrainsHoverIconStyle());
            builder.AddComponentParameter(57, "Label", page.GetHiddenBrainsLabel());
            builder.AddComponentParameter(58, "ShowLabel", false);
            builder.AddComponentParameter(59, "OnClickCallback",
                EventCallback.Factory.Create(this, new Action(ToggleShowHiddenBrainsSetting)));
            builder.CloseComponent();
        }

        builder.CloseElement();
    }

    private void BuildRightSection(RenderTreeBuilder builder)
    {
        // On the Deku backend it returns before opening the wrapper div, so the right section
        // renders nothing at all.
        if (BackendPlatformInfo.IsDeku)
        {
            return;
        }

        builder.OpenElement(61, "div");
        builder.AddAttribute(62, "class", "flex place-items-center gap-2");

        builder.OpenComponent<CompactButton>(63);
        builder.AddComponentParameter(64, "Label", Localizer["BrainToolbar.Settings", 0]);
        builder.AddComponentParameter(65, "FAIcon", "gear");
        builder.AddComponentParameter(66, "OnClickCallback",
            EventCallback.Factory.Create(this, new Func<Task>(() =>
            {
                // The null-conditional means a click does nothing when no page container is
                // current.
                PageContainerLocator.Current?.ShowSettingsDialog();
                return Task.CompletedTask;
            })));
        builder.AddComponentParameter(67, "HighlightBackgroundHoverColors", "hover:bg-vapp-btn-hover");
        builder.CloseComponent();

        builder.OpenComponent<BrainBoxButton>(69);
        builder.CloseComponent();

        builder.OpenComponent<AccountMenu>(71);
        builder.AddComponentParameter(72, "IsLarge", true);
        builder.CloseComponent();

        builder.CloseElement();
    }

    protected override void Initialize()
    {
        // Only the page context and the current page container are supplied, and every other
        // argument is null or default. This runs before RebuildMenuData, which passes this manager
        // to each GetMenuData call.
        InteractionManager.Initialize(
            PageContext,
            null,
            null,
            PageContainerLocator.Current,
            null,
            null,
            null,
            null,
            null,
            null,
            default(DateTime?),
            default(Guid?),
            null);

        RebuildMenuData();
        // Paired with the unsubscribe in Dispose so the client info does not keep calling a
        // disposed toolbar.
        ClientInfo.LanguageChanged += OnLanguageChanged;
    }

    /// <summary>
    /// On the first call every field is null and the ?. disposals are skipped, and on later calls
    /// the old menus are released before new ones are built.
    /// </summary>
    private void RebuildMenuData()
    {
        _menuListMenuData?.Dispose();
        _sortByMenuData?.Dispose();
        _groupByMenuData?.Dispose();
        _viewAsMenuData?.Dispose();

        _menuListMenuData = VulcanCommandManager.GetMenuData("BrainsListMenu", InteractionManager);
        // Sort, group and view menus all come from the same command menu source, each picked by a
        // different sub-menu id.
        _sortByMenuData = VulcanCommandManager.GetMenuData("LeftDrawerBrainsListMenu", "BrainsList.SortBy", InteractionManager);
        _groupByMenuData = VulcanCommandManager.GetMenuData("LeftDrawerBrainsListMenu", "BrainsList.GroupBy", InteractionManager);
        _viewAsMenuData = VulcanCommandManager.GetMenuData("LeftDrawerBrainsListMenu", "BrainsList.ViewAs", InteractionManager);
    }

    /// <summary>
    /// The event may be raised outside the renderer's context, so StateHasChanged is marshalled
    /// through InvokeAsync after the menus are rebuilt with new localized text.
    /// </summary>
    private async void OnLanguageChanged(object? sender, EventArgs e)
    {
        RebuildMenuData();
        await InvokeAsync(StateHasChanged);
    }

    protected override async Task OnAfterRenderAsync(bool firstRender)
    {
        // Runs only once. The id passed here must match the Id given to the VenusInput in
        // BuildLeftSection for the focus to land on the filter box.
        if (firstRender)
        {
            // Handle auto-focus on startup
            await VenusJS!.DomUtilsInvokeVoidAsync("focusElementByIdWithRetry", "filter-brains-input");
        }
    }

    /// <summary>
    /// The commandId argument is not used, and each menu control that is non-null is hidden.
    /// </summary>
    private Task HideMenus(string commandId)
    {
        _menuControl?.HideMenu();
        _sortByMenuControl?.HideMenu();
        _groupByMenuControl?.HideMenu();
        _viewAsMenuControl?.HideMenu();
        return Task.CompletedTask;
    }

    /// <summary>
    /// Public so outside code can move focus to the filter box, and it is a no-op until the input
    /// reference has been captured.
    /// </summary>
    public async Task FocusFilterInput()
    {
        if (_filterBrainsInput != null)
        {
            await _filterBrainsInput.FocusAsync();
        }
    }

    /// <summary>
    /// Clears the box through the input component itself, so the change is expected to reach
    /// QueryText through the input's ValueChanged binding.
    /// </summary>
    public async Task ClearFilterInput()
    {
        if (_filterBrainsInput != null)
        {
            await _filterBrainsInput.ClearAsync();
        }
    }

    /// <summary>
    /// Unsubscribing comes first so a late language change cannot rebuild menus that are being
    /// released.
    /// </summary>
    public void Dispose()
    {
        ClientInfo.LanguageChanged -= OnLanguageChanged;
        _menuListMenuData?.Dispose();
        _sortByMenuData?.Dispose();
        _groupByMenuData?.Dispose();
        _viewAsMenuData?.Dispose();
    }

    private void ToggleShowHiddenBrainsSetting()
    {
        // Saves the inverse of the current setting, so true becomes false and the reverse, and
        // then asks the page to update so the list shows or hides hidden brains to match.
        ClientInfo.SetUserSettingAndSave(WelreLio.Core.Model.UserSettingType.ShowHiddenBrains, !ClientInfo.UserSettings.ShowHiddenBrains);
        BrainsListPage?.Update();
    }
}
