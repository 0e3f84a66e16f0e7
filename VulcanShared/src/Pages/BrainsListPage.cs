using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using Microsoft.Maui.Storage;
using Venus;
using Venus.Model;
using WelreLio.Client;
using WelreLio.Core;
using WelreLio.Core.Model;
using WelreLio.Sys;
using VulcanShared.Commands;
using VulcanShared.Control;
using VulcanShared.Controls;
using VulcanShared.Controls.Dialogs;
using VulcanShared.Model;

namespace VulcanShared.Pages;

/// <summary>
/// The list of the user's brains, in sections after the chosen grouping (favourites, status or
/// access), sorted and shown as grid or list after the user settings, filtered by the toolbar's
/// query text. Hidden brains are left out unless the user chose to show them. The page is the
/// IPageContext of the controls and toolbars around it.
/// </summary>
public class BrainsListPage : VenusComponentBase, IPageContext, IDisposable
{
    [Parameter] public bool HideFeaturedPublicBrains { get; set; }
    [Parameter] public RenderFragment<ExtendedBrainInfo> BrainStatusCustomRenderFragment { get; set; }
    [Parameter] public EventCallback<NavigateToBrainEventArgs> OnNavigateToBrain { get; set; }
    [Parameter] public Func<PickOptions, bool, bool, Task<string[]>> OnFilePickerOverrideAsync { get; set; }

    [Inject] private IDeviceSettings DeviceSettings { get; set; } = default!;
    [Inject] private BackendPlatformInfo BackendPlatformInfo { get; set; } = default!;
    [Inject] private UserMetaDataManager UserMetaDataManager { get; set; } = default!;
    [Inject] private BrainProvider BrainProvider { get; set; } = default!;
    [Inject] private ILocalizer Localizer { get; set; } = default!;
    [Inject] private VulcanClientInfo ClientInfo { get; set; } = default!;
    [Inject] private PageContainerLocator PageContainerLocator { get; set; } = default!;
    [Inject] private BrainsListPageLocator BrainsListPageLocator { get; set; } = default!;
    [Inject] private TabState TabState { get; set; } = default!;
    [Inject] private EventBus EventBus { get; set; } = default!;
    [Inject] private VulcanCommandManager VulcanCommandManager { get; set; } = default!;
    [Inject] private VulcanInteractionManager InteractionManager { get; set; } = default!;

    private GeneralBrainDialogs _generalBrainDialogs;
    private List<ExtendedBrainInfo> _brains;
    private string _queryText = "";
    private Venus.Controls.Popover _brainMenuPopover;
    private MenuData _brainMenuData;
    private Guid _subscribedUserId;

    public GeneralBrainDialogs GeneralBrainDialogs => _generalBrainDialogs;

    /// <summary>The list page has no active brain, so there are no active-brain dialogs.</summary>
    public ActiveBrainDialogs ActiveBrainDialogs => null;

    public PageContainer PageContainer => PageContainerLocator.Current;

    /// <summary>The brain last picked on the page; the brain commands act on it.</summary>
    public ExtendedBrainInfo ActionBrain { get; private set; }

    public HashSet<Guid> HiddenBrainIds { get; private set; } = new();

    /// <summary>Set once the first load has finished; the locator runs its deferred actions then.</summary>
    public bool IsInitialized { get; private set; }

    /// <summary>The toolbar's filter text; brains whose name contains it (any case) are shown.</summary>
    public string QueryText
    {
        get => _queryText;
        set
        {
            _queryText = value ?? "";
            Update();
        }
    }

    protected override async Task InitializeAsync()
    {
        BrainsListPageLocator.Add(this, TabState.TabId, TabState.IsActiveTab);
        // A brain created, renamed or deleted elsewhere (dialogs, sync) shows at once.
        _subscribedUserId = ClientInfo.UserId;
        EventBus.SubscribeToUpdatedBrainsList(_subscribedUserId, UpdatedBrainsListHandlerAsync);
        await RebuildBrainsListAsync();
        IsInitialized = true;
        BrainsListPageLocator.InitializationComplete(this);
    }

    public void Dispose()
    {
        BrainsListPageLocator.Remove(this);
        EventBus.UnsubscribeFromUpdatedBrainsList(_subscribedUserId, UpdatedBrainsListHandlerAsync);
        _brainMenuData?.Dispose();
    }

    private Task UpdatedBrainsListHandlerAsync(object sender, UpdatedBrainsListEventArgs e) => RebuildBrainsListAsync();

    /// <summary>Loads the brains again (e.g. after one was hidden) and re-renders.</summary>
    public async Task RebuildBrainsListAsync()
    {
        // Without an account or offline access there is nothing to load; an empty list (not null)
        // ends the loading state.
        if (ClientInfo.Account != null || DeviceSettings?.AllowOfflineAccess == true)
        {
            // A signed-in account's cloud brains that are not on this device are listed too.
            if (ClientInfo.Account?.IsAuthenticated == true)
            {
                await BrainProvider.TryGetBrainsAsync(ClientInfo.UserId, filterRemoteBrains: false);
                await BrainProvider.PopulateCacheWithRemoteBrainsAsync(ClientInfo.UserId);
            }
            _brains = await BrainProvider.TryGetBrainsAsync(ClientInfo.UserId, filterRemoteBrains: false);
            // A brain deleted while hidden stays in the stored list: only the brains listed count.
            HiddenBrainIds = (await UserMetaDataManager.GetHiddenBrainsAsync(ClientInfo.UserId)).Intersect(_brains.Select(b => b.Id)).ToHashSet();
        }
        else
        {
            _brains = new List<ExtendedBrainInfo>();
            HiddenBrainIds = new HashSet<Guid>();
        }
        await InvokeAsync(StateHasChanged);
    }

    /// <summary>Re-renders with the current settings (sort, grouping, view, hidden brains).</summary>
    public void Update()
    {
        InvokeAsync(StateHasChanged);
    }

    public bool IsFavoriteBrain(Guid brainId) => ClientInfo.UserSettings.FavoriteBrainsIdsList.Contains(brainId);

    public void ToggleFavoriteBrain(Guid brainId)
    {
        var favorites = ClientInfo.UserSettings.FavoriteBrainsIdsList.ToList();
        if (!favorites.Remove(brainId))
        {
            favorites.Add(brainId);
        }
        ClientInfo.SetUserSettingAndSave(UserSettingType.FavoriteBrainsIdsList, favorites);
        Update();
    }

    public string GetHiddenBrainsLabel() => ClientInfo.UserSettings.ShowHiddenBrains
        ? Localizer["BrainsListPage.HideHiddenBrains", HiddenBrainIds.Count]
        : Localizer["BrainsListPage.ShowHiddenBrains", HiddenBrainIds.Count];

    public string GetHideBrainsIconStyle() => ClientInfo.UserSettings.ShowHiddenBrains ? "eye" : "eye-slash";

    public string GetHideBrainsHoverIconStyle() => ClientInfo.UserSettings.ShowHiddenBrains ? "eye-slash" : "eye";

    private List<ExtendedBrainInfo> VisibleBrains()
    {
        IEnumerable<ExtendedBrainInfo> brains = _brains ?? new List<ExtendedBrainInfo>();
        if (!ClientInfo.UserSettings.ShowHiddenBrains)
        {
            brains = brains.Where(b => !HiddenBrainIds.Contains(b.Id));
        }
        if (!string.IsNullOrWhiteSpace(_queryText))
        {
            brains = brains.Where(b => (b.Name ?? "").Contains(_queryText.Trim(), StringComparison.OrdinalIgnoreCase));
        }
        if (ClientInfo.UserSettings.BrainsListSortOption == BrainsListSortOptions.LastAccessed)
        {
            // Newest first; a brain never opened sorts after all the others.
            var lastAccessed = ClientInfo.UserSettings.BrainsLastAccessed;
            return brains.OrderByDescending(b => lastAccessed.TryGetValue(b.Id, out var time) ? time : default).ToList();
        }
        return brains.OrderBy(b => b.Name).ToList();
    }

    /// <summary>The sections to show: a title and its brains, in order.</summary>
    private List<(string Title, List<ExtendedBrainInfo> Brains)> Sections(List<ExtendedBrainInfo> brains)
    {
        switch (ClientInfo.UserSettings.BrainsListGroupOption)
        {
            case BrainsListGroupOptions.BrainStatus:
                return brains.GroupBy(b => b.BrainStatus).OrderBy(g => g.Key)
                    .Select(g => ((string)Localizer["BrainPage." + g.Key], g.ToList())).ToList();
            case BrainsListGroupOptions.AccessType:
                return brains.GroupBy(b => b.AccessContext.CanWrite).OrderByDescending(g => g.Key)
                    .Select(g => ((string)Localizer[g.Key ? "BrainsListPage.CanEdit" : "BrainsListPage.ReadOnly"], g.ToList())).ToList();
            default:
                var favorites = brains.Where(b => IsFavoriteBrain(b.Id)).ToList();
                var others = brains.Where(b => !IsFavoriteBrain(b.Id)).ToList();
                var sections = new List<(string, List<ExtendedBrainInfo>)>();
                if (favorites.Count > 0) sections.Add((Localizer["BrainsListPage.Favorites"], favorites));
                if (others.Count > 0) sections.Add((Localizer["BrainsListPage.Brains"], others));
                return sections;
        }
    }

    private async Task SelectBrainAsync(ExtendedBrainInfo brain)
    {
        ActionBrain = brain;
        if (!brain.IsAvailable)
        {
            await ClientInfo.ShowNotificationAndAutoDismissAsync(new VenusNotification(NotificationType.Error)
            {
                Title = Localizer["BrainsListPage.BrainUnavailable"],
                Description = Localizer["BrainsListPage.BrainDataMissing"]
            }, 3000);
            return;
        }
        // A cloud brain not on this device is offered for download (as a deep link to it is),
        // since there is nothing here to open yet.
        if (BackendPlatformInfo.IsDeku && brain.BrainStatus == BrainStatus.Remote)
        {
            InteractionManager.Initialize(this, actionBrain: brain);
            VulcanCommandManager.GetCommandById(InteractionManager, "Brain.Sync")?.VerifyAndExecute();
            return;
        }
        string route = Utils.GetBrainRoute(brain.Id, brain.HomeThoughtId);
        await OnNavigateToBrain.InvokeAsync(new NavigateToBrainEventArgs(route, BackendPlatformInfo.IsVulcan, false, false));
    }

    /// <summary>The brain's menu ("BrainsListMenu") at the pointer; its commands act on that brain.</summary>
    private async Task ShowBrainMenuAsync(MouseEventArgs evt, ExtendedBrainInfo brain)
    {
        ActionBrain = brain;
        InteractionManager.Initialize(this, null, brain, PageContainer);
        _brainMenuData?.Dispose();
        _brainMenuData = VulcanCommandManager.GetMenuData("BrainsListMenu", InteractionManager);
        // The menu is rendered with this brain's commands before it shows.
        await ForceRenderAsync();
        _brainMenuPopover?.Show(evt.ClientX, evt.ClientY);
    }

    private Task HideBrainMenuAsync(string commandId)
    {
        _brainMenuPopover?.Hide();
        return Task.CompletedTask;
    }

    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        builder.OpenComponent<CascadingValue<IPageContext>>(0);
        builder.AddComponentParameter(1, "Value", this);
        // Not fixed: each render of the page reaches the toolbars too (the hidden brains button).
        builder.AddComponentParameter(2, "IsFixed", false);
        builder.AddComponentParameter(3, "ChildContent", (RenderFragment)(container =>
        {
            container.OpenComponent<PageContainer>(20);
            container.AddComponentParameter(21, "ToolbarFragment", (RenderFragment)BuildToolbars);
            container.AddComponentParameter(22, "PageFragment", (RenderFragment)BuildPageContent);
            container.AddComponentParameter(23, "OnNavigateToBrain", OnNavigateToBrain);
            container.CloseComponent();
        }));
        builder.CloseComponent();
    }

    private static void BuildToolbars(RenderTreeBuilder builder)
    {
        // Both toolbars render; the wide one shows from the sm breakpoint up, the compact one below it.
        builder.OpenElement(0, "div");
        builder.AddAttribute(1, "class", "hidden sm:block");
        builder.OpenComponent<Controls.Toolbars.BrainsListToolbar>(2);
        builder.CloseComponent();
        builder.CloseElement();
        builder.OpenElement(3, "div");
        builder.AddAttribute(4, "class", "sm:hidden");
        builder.OpenComponent<Controls.Toolbars.BrainsListToolbarCompact>(5);
        builder.CloseComponent();
        builder.CloseElement();
    }

    private void BuildPageContent(RenderTreeBuilder content)
    {
        content.OpenElement(4, "div");
        content.AddAttribute(5, "class", "flex flex-col gap-4 p-4");
        if (_brains == null)
        {
            content.OpenComponent<Venus.Controls.Spinner>(6);
            content.CloseComponent();
        }
        else
        {
            var sections = Sections(VisibleBrains());
            foreach (var section in sections)
            {
                content.OpenComponent<BrainListSection>(7);
                content.SetKey(section.Title);
                content.AddComponentParameter(8, "ShowTitle", sections.Count > 1);
                content.AddComponentParameter(9, "SectionTitle", section.Title);
                content.AddComponentParameter(10, "Brains", section.Brains);
                content.AddComponentParameter(11, "GroupOption", ClientInfo.UserSettings.BrainsListGroupOption);
                content.AddComponentParameter(12, "ViewOption", ClientInfo.UserSettings.BrainsListViewOption);
                content.AddComponentParameter(13, "HiddenBrainIds", HiddenBrainIds.ToList());
                content.AddComponentParameter(14, "OnBrainSelected", EventCallback.Factory.Create<ExtendedBrainInfo>(this, SelectBrainAsync));
                content.AddComponentParameter(15, "BrainStatusCustomRenderFragment", BrainStatusCustomRenderFragment);
                content.AddComponentParameter(24, "OnContextMenuAsync", new Func<MouseEventArgs, ExtendedBrainInfo, Task>(ShowBrainMenuAsync));
                content.CloseComponent();
            }
        }
        content.CloseElement();

        content.OpenComponent<GeneralBrainDialogs>(16);
        content.AddComponentParameter(17, "ActionBrain", ActionBrain);
        content.AddComponentParameter(18, "OnFilePickerOverrideAsync", OnFilePickerOverrideAsync);
        content.AddComponentReferenceCapture(19, value => _generalBrainDialogs = (GeneralBrainDialogs)value);
        content.CloseComponent();

        content.OpenComponent<Venus.Controls.Popover>(25);
        content.AddAttribute(26, "ChildContent", (RenderFragment)(menu =>
        {
            menu.OpenComponent<Venus.Controls.Menu.MenuListControl>(27);
            menu.AddComponentParameter(28, "MenuData", _brainMenuData);
            menu.AddComponentParameter(29, "OnMenuItemClickedAsync", (Func<string, Task>)HideBrainMenuAsync);
            menu.CloseComponent();
        }));
        content.AddComponentReferenceCapture(30, value => _brainMenuPopover = (Venus.Controls.Popover)value);
        content.CloseComponent();
    }
}
