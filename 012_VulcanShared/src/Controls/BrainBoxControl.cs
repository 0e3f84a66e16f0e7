using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using Venus;
using VulcanShared.Model;
using WelreLio.Client.AI.Tooling;
using WelreLio.Core.Model;
using WelreLio.Search;
using WelreLio.Sys;

namespace VulcanShared.Controls;

/// <summary>
/// The user's BrainBox (inbox of web addresses and files waiting to be filed): lists its items,
/// each with a remove button. On the BrainBox page (IsStandalone) the header's search narrows the
/// list through FilterAttachmentsBySearchHandler.
/// </summary>
public class BrainBoxControl : VenusComponentBase
{
    [Parameter] public bool IsStandalone { get; set; }

    [Inject] private IBrainBoxProvider BrainBoxProvider { get; set; } = null!;
    [Inject] private VulcanClientInfo ClientInfo { get; set; } = null!;
    [Inject] private ILocalizer Localizer { get; set; } = null!;

    private IReadOnlyList<Attachment> _items = Array.Empty<Attachment>();
    private HashSet<Guid>? _filterIds;
    private string? _filterText;

    protected override async Task InitializeAsync() => await LoadAsync();

    private async Task LoadAsync()
    {
        if (ClientInfo.UserId != Guid.Empty)
            _items = await BrainBoxProvider.GetBrainBoxItemsAsync(ClientInfo.UserId, IsStandalone ? 500 : 50);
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
            builder.CloseComponent();
            builder.OpenElement(11, "button");
            builder.AddAttribute(12, "class", "btn-quiet ml-auto shrink-0");
            builder.AddAttribute(13, "title", Localizer["BrainBoxControl.Remove"]);
            builder.AddAttribute(14, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => RemoveAsync(item)));
            builder.AddContent(15, "✕");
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
}
