using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using Venus;
using Vulcan.Model;
using VulcanShared.Model;
using WelreLio.Client;
using WelreLio.Client.AI.Tooling;
using WelreLio.Core;
using WelreLio.Core.Model;
using WelreLio.Search;
using WelreLio.Sys;

namespace VulcanShared.Controls;

/// <summary>
/// The user's BrainBox (inbox of web addresses and files waiting to be filed): lists its items,
/// each with a remove button; an item's menu (right-click or long press) holds the filing commands,
/// bound to the item in the user's meta brain. On the BrainBox page (IsStandalone) the header's
/// search narrows the list through FilterAttachmentsBySearchHandler.
/// </summary>
public class BrainBoxControl : VenusComponentBase, IDisposable
{
    [Parameter] public bool IsStandalone { get; set; }

    [Inject] private IBrainBoxProvider BrainBoxProvider { get; set; } = null!;
    [Inject] private VulcanClientInfo ClientInfo { get; set; } = null!;
    [Inject] private ILocalizer Localizer { get; set; } = null!;
    [Inject] private MetaBrainManager MetaBrainManager { get; set; } = null!;

    private BrainContext? _metaBrainContext;
    private IReadOnlyList<Attachment> _items = Array.Empty<Attachment>();
    private HashSet<Guid>? _filterIds;
    private string? _filterText;

    /// <summary>
    /// The meta brain's context is kept while the list shows: the items' menus act through it, and
    /// its changes (an item filed or removed) reload the list.
    /// </summary>
    protected override async Task InitializeAsync()
    {
        if (ClientInfo.UserId != Guid.Empty)
        {
            _metaBrainContext = await MetaBrainManager.GetMetaBrainContextAsync(ClientInfo.UserId);
            _metaBrainContext.BrainGraph!.DataEvicted += HandleDataEvictedAsync;
        }
        await LoadAsync();
    }

    private async Task LoadAsync()
    {
        if (ClientInfo.UserId != Guid.Empty)
            _items = await BrainBoxProvider.GetBrainBoxItemsAsync(ClientInfo.UserId, IsStandalone ? 500 : 50);
    }

    private async Task HandleDataEvictedAsync(object? sender, DataChangedEventArgs e)
    {
        await LoadAsync();
        await InvokeAsync(StateHasChanged);
    }

    private IEnumerable<Attachment> VisibleItems => _filterIds == null ? _items
        : _items.Where(a => _filterIds.Contains(a.Id) || (a.Name ?? "").Contains(_filterText ?? "", StringComparison.OrdinalIgnoreCase));

    /// <summary>
    /// Keeps the items the search found (or whose name holds the query); an empty query shows all.
    /// </summary>
    public void FilterAttachmentsBySearchHandler(object sender, DisplaySearchResultsEventArgs e)
    {
        if (string.IsNullOrWhiteSpace(e.SearchQueryText))
        {
            _filterIds = null;
            _filterText = null;
        }
        else
        {
            _filterIds = e.SearchResults.SelectMany(r => new[] { r.AttachmentId, r.SourceId }).ToHashSet();
            _filterText = e.SearchQueryText.Trim();
        }
        InvokeAsync(StateHasChanged);
    }

    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        builder.OpenElement(0, "div");
        builder.AddAttribute(1, "class", "flex flex-col gap-1" + (IsStandalone ? " p-4" : ""));
        if (!VisibleItems.Any())
        {
            builder.OpenElement(2, "div");
            builder.AddAttribute(3, "class", "text-vapp-text-muted p-2");
            builder.AddContent(4, Localizer["BrainBoxControl.Empty"]);
            builder.CloseElement();
        }
        foreach (var item in VisibleItems)
        {
            builder.OpenElement(5, "div");
            builder.SetKey(item.Id);
            builder.AddAttribute(6, "class", "flex items-center gap-2");
            builder.OpenComponent<AttachmentControl>(7);
            builder.AddComponentParameter(8, "Attachment", item);
            builder.AddComponentParameter(9, "UseCompactLayoutOverride", (bool?)true);
            builder.AddComponentParameter(10, "Truncate", true);
            builder.AddComponentParameter(11, "BrainContext", _metaBrainContext);
            builder.CloseComponent();
            builder.OpenElement(12, "button");
            builder.AddAttribute(13, "class", "btn-quiet ml-auto shrink-0");
            builder.AddAttribute(14, "title", Localizer["BrainBoxControl.Remove"]);
            builder.AddAttribute(15, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => RemoveAsync(item)));
            builder.AddContent(16, "✕");
            builder.CloseElement();
            builder.CloseElement();
        }
        builder.CloseElement();
    }

    private async Task RemoveAsync(Attachment item)
    {
        if (await BrainBoxProvider.RemoveBrainBoxItemAsync(ClientInfo.UserId, item.Id))
            await LoadAsync();
    }

    public void Dispose()
    {
        if (_metaBrainContext?.BrainGraph != null)
            _metaBrainContext.BrainGraph.DataEvicted -= HandleDataEvictedAsync;
        _metaBrainContext?.Dispose();
    }
}
