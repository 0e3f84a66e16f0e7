/*
 * Renders a dropdown listing the user's brains, optionally headed by an entry that opens the full
 * brains list. InitializeAsync loads the brains, removes hidden ones unless the user settings say
 * to show them, and then calls SortBrainsList. SortBrainsList splits the list into favorites and
 * the rest and orders each group by last access or by name. While the list is still unloaded the
 * menu shows a spinner. Every entry's click goes through SelectBrainAsync, which either reports an
 * unavailable brain or closes the menu and drawers and raises OnNavigateToBrain with the target
 * route.
 */
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using WelreLio.Client;
using WelreLio.Core;
using WelreLio.Core.Model;
using WelreLio.Sys;
using Venus;
using Venus.Controls;
using Venus.Model;
using VulcanShared.Control;
using VulcanShared.Model;
using VulcanShared.Pages;

namespace VulcanShared.Controls;

public class BrainsListMenu : VenusComponentBase
{
    /// <summary>
    /// Used both below the "open brains list" entry and between the favorite and non-favorite
    /// groups.
    /// </summary>
    private const string SeparatorMarkup = "<div class=\"cursor-default\"><div class=\"px-0 border-b h-[1px] border-vapp-border\"></div></div>";

    [Parameter] public string FAIcon { get; set; }
    [Parameter] public string Label { get; set; }
    [Parameter] public bool ShowLabel { get; set; }
    [Parameter] public bool HideBrainsOption { get; set; }
    [Parameter] public RenderFragment CustomButtonRenderFragment { get; set; }
    [Parameter] public MenuControl MenuControl { get; set; }
    [Parameter] public EventCallback<NavigateToBrainEventArgs> OnNavigateToBrain { get; set; }

    [Inject] private IDeviceSettings DeviceSettings { get; set; }
    [Inject] private BackendPlatformInfo BackendPlatformInfo { get; set; }
    [Inject] private UserMetaDataManager UserMetaDataManager { get; set; }
    [Inject] private BrainProvider BrainProvider { get; set; }
    [Inject] private ILocalizer Localizer { get; set; }
    [Inject] private BrainIconManager BrainIconManager { get; set; }
    [Inject] private VulcanClientInfo ClientInfo { get; set; }
    [Inject] private PageContainerLocator PageContainerLocator { get; set; }

    private VulcanShared.Pages.PageContainer PageContainer => PageContainerLocator.Current;

    /// <summary>
    /// Null means not loaded yet, and BuildRenderTree shows a spinner for as long as it stays null.
    /// </summary>
    private List<ExtendedBrainInfo> _brains;
    /// <summary>
    /// These two lists are filled by SortBrainsList and hold every entry of _brains once between
    /// them, because each brain either is or is not in the favorite id list.
    /// </summary>
    private List<ExtendedBrainInfo> _favoriteBrains = new();
    private List<ExtendedBrainInfo> _nonFavoriteBrains = new();

    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        builder.OpenElement(0, "div");
        builder.AddAttribute(1, "class", "w-64 pl-1 popup-window divide-y divide-vapp-border focus:outline-none overflow-y-auto");
        builder.AddAttribute(2, "style", "max-height: 80vh;");
        builder.AddAttribute(3, "role", "menu");
        builder.AddAttribute(4, "aria-orientation", "vertical");
        builder.AddAttribute(5, "aria-labelledby", "menu-button");
        builder.AddAttribute(6, "tabindex", "-1");

        builder.OpenElement(7, "div");
        builder.AddAttribute(8, "class", "flex flex-col gap-1 py-1");
        builder.AddAttribute(9, "role", "none");

        // The "open brains list" entry passes null to SelectBrainAsync, which then builds its
        // route from Guid.Empty ids.
        if (!HideBrainsOption)
        {
            builder.OpenElement(10, "div");
            builder.AddAttribute(11, "class", "cursor-pointer px-2 py-1 rounded-lg hover:bg-vapp-btn-hover");
            builder.AddAttribute(12, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => SelectBrainAsync(null)));
            builder.OpenElement(13, "div");
            builder.AddAttribute(14, "class", "flex place-items-center");
            builder.OpenElement(15, "div");
            builder.AddAttribute(16, "class", "w-40");
            builder.AddContent(17, Localizer["MainToolbar.OpenBrainsList"]);
            builder.CloseElement();
            builder.CloseElement();
            builder.CloseElement();
            builder.AddMarkupContent(18, SeparatorMarkup);
        }

        if (_brains == null)
        {
            builder.OpenComponent<Spinner>(19);
            builder.CloseComponent();
        }
        else
        {
            foreach (var brain in _favoriteBrains)
            {
                RenderBrainItem(builder, 20, brain);
            }

            // The separator appears only when both groups have entries, so 2 favorites and 0 other
            // brains render no separator.
            if (_favoriteBrains.Count > 0 && _nonFavoriteBrains.Count > 0)
            {
                builder.AddMarkupContent(21, SeparatorMarkup);
            }

            foreach (var brain in _nonFavoriteBrains)
            {
                RenderBrainItem(builder, 22, brain);
            }
        }

        builder.CloseElement();
        builder.CloseElement();
    }

    /// <summary>
    /// OpenRegion gives each item its own sequence scope, so the inner numbers 0–10 can repeat for
    /// every brain while the loops pass the same 20 or 22 each time. Unavailable brains are faded
    /// but keep their click handler, so SelectBrainAsync can still show the unavailable
    /// notification.
    /// </summary>
    private void RenderBrainItem(RenderTreeBuilder builder, int sequence, ExtendedBrainInfo brain)
    {
        builder.OpenRegion(sequence);
        builder.OpenElement(0, "div");
        builder.AddAttribute(1, "class", (brain.IsAvailable ? "cursor-pointer hover:bg-vapp-btn-hover" : "opacity-25 cursor-default") + " p-1 rounded-lg transition duration-150 ease-out");
        builder.AddAttribute(2, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => SelectBrainAsync(brain)));
        builder.OpenElement(3, "div");
        builder.AddAttribute(4, "class", "flex place-items-center");
        builder.OpenElement(5, "img");
        builder.AddAttribute(6, "class", "w-10 rounded-lg");
        builder.AddAttribute(7, "src", BrainIconManager.GetBrainThumbnailPath(brain));
        builder.CloseElement();
        builder.OpenElement(8, "div");
        builder.AddAttribute(9, "class", "pl-2 truncate");
        builder.AddContent(10, brain.Name);
        builder.CloseElement();
        builder.CloseElement();
        builder.CloseElement();
        builder.CloseRegion();
    }

    protected override async Task InitializeAsync()
    {
        // With neither an account nor offline access the list is set to empty rather than left
        // null, so the menu shows no spinner and no brains.
        if (ClientInfo.Account != null || DeviceSettings?.AllowOfflineAccess == true)
        {
            _brains = await BrainProvider.TryGetBrainsAsync(ClientInfo.UserId, filterRemoteBrains: false);

            if (!ClientInfo.UserSettings.ShowHiddenBrains)
            {
                // Remove hidden brains
                var hiddenBrainIds = await UserMetaDataManager.GetHiddenBrainsAsync(ClientInfo.UserId);
                // Keeps only brains whose id is absent from the user's hidden set.
                _brains = _brains.Where(b => !hiddenBrainIds.Contains(b.Id)).ToList();
            }
        }
        else
        {
            _brains = new List<ExtendedBrainInfo>();
        }

        // Runs in both branches, after _brains has been assigned.
        SortBrainsList();
    }

    /// <summary>
    /// A null brain stands for the "open brains list" entry.
    /// </summary>
    private async Task SelectBrainAsync(ExtendedBrainInfo brain)
    {
        // Check if brain is available
        if (brain != null && !brain.IsAvailable)
        {
            // The menu is closed before the notification is shown, so the notification is not
            // hidden behind the open popup.
            MenuControl?.HideMenu();

            string description = Localizer["BrainsListPage.BrainDataMissing"];
            var notification = new VenusNotification(NotificationType.Error)
            {
                Title = Localizer["BrainsListPage.BrainUnavailable"],
                Description = description
            };
            await ClientInfo.ShowNotificationAndAutoDismissAsync(notification, 3000);
            return;
        }

        // The menu and any drawers close before navigation, so neither stays open over the new
        // page.
        MenuControl?.HideMenu();
        HideDrawers();

        // Determine target route
        string route = Utils.GetBrainRoute(brain?.Id ?? Guid.Empty, brain?.HomeThoughtId ?? Guid.Empty);

        // Navigate
        var eventArgs = new NavigateToBrainEventArgs(route, BackendPlatformInfo.IsVulcan, false, false);
        // The route is built from the brain id and home thought id, or from Guid.Empty for both
        // when no brain was given. The navigation itself is done by whoever handles this callback.
        await OnNavigateToBrain.InvokeAsync(eventArgs);
    }

    private void SortBrainsList()
    {
        List<Guid> favoriteBrainIds = ClientInfo.UserSettings.FavoriteBrainsIdsList;
        _favoriteBrains = _brains.Where(b => favoriteBrainIds.Contains(b.Id)).ToList();
        _nonFavoriteBrains = _brains.Where(b => !favoriteBrainIds.Contains(b.Id)).ToList();

        // The comparer negates CompareTo so the newest access comes first. If A was opened after
        // B, A.CompareTo(B) is 1, which becomes -1 and puts A first. A brain with no recorded
        // access gets default(DateTime) from TryGetValue and sorts last.
        if (ClientInfo.UserSettings.BrainsListSortOption == BrainsListSortOptions.LastAccessed)
        {
            var brainsLastAccessed = ClientInfo.UserSettings.BrainsLastAccessed;
            _favoriteBrains.Sort((a, b) =>
            {
                brainsLastAccessed.TryGetValue(a.Id, out DateTime timeA);
                brainsLastAccessed.TryGetValue(b.Id, out DateTime timeB);
                return -timeA.CompareTo(timeB);
            });
            _nonFavoriteBrains.Sort((a, b) =>
            {
                brainsLastAccessed.TryGetValue(a.Id, out DateTime timeA);
                brainsLastAccessed.TryGetValue(b.Id, out DateTime timeB);
                return -timeA.CompareTo(timeB);
            });
        }
        else
        {
            // In any other sort mode both groups are ordered by name, ascending, with the default
            // string comparer.
            _favoriteBrains = _favoriteBrains.OrderBy(x => x.Name).ToList();
            _nonFavoriteBrains = _nonFavoriteBrains.OrderBy(x => x.Name).ToList();
        }
    }

    private void HideDrawers()
    {
        // When the locator has no current container, nothing is hidden.
        PageContainer?.HideDrawers();
    }
}
