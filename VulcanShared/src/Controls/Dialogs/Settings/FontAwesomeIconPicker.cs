using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using Venus.Model;
using Venus.Services;

namespace Venus.Controls;

/// <summary>
/// A searchable grid of Font Awesome icons from <see cref="FontAwesomeIconCatalog"/>; clicking one
/// reports its name through OnIconSelected. The current icon is highlighted.
/// </summary>
public class FontAwesomeIconPicker : VenusComponentBase
{
	[Parameter] public string CurrentIcon { get; set; }
	[Parameter] public EventCallback<string> OnIconSelected { get; set; }
	[Parameter] public string HeightPx { get; set; }
	[Parameter] public string MaxHeightPx { get; set; }
	[Parameter] public int ColumnsPerRow { get; set; } = 8;
	[Parameter] public int ItemsPerPage { get; set; } = 120;

	private string _query = "";

	protected override void BuildRenderTree(RenderTreeBuilder builder)
	{
		builder.OpenElement(0, "div");
		builder.AddAttribute(1, "class", "flex flex-col gap-2");
		builder.OpenElement(2, "input");
		builder.AddAttribute(3, "type", "text");
		builder.AddAttribute(4, "value", _query);
		builder.AddAttribute(5, "placeholder", "Search icons...");
		builder.AddAttribute(6, "oninput", EventCallback.Factory.Create<ChangeEventArgs>(this, e => _query = e.Value?.ToString() ?? ""));
		builder.AddAttribute(7, "class", "w-full px-2 py-1 text-sm bg-vapp-elevated-3 border border-vapp-border rounded-lg");
		builder.CloseElement();
		builder.OpenElement(8, "div");
		builder.AddAttribute(9, "class", "grid gap-1 overflow-y-auto");
		builder.AddAttribute(10, "style", $"grid-template-columns: repeat({ColumnsPerRow}, minmax(0, 1fr)); height: {HeightPx}; max-height: {MaxHeightPx};");
		foreach (var icon in FontAwesomeIconCatalog.SearchIcons(_query, ItemsPerPage))
		{
			builder.OpenElement(11, "button");
			builder.SetKey(icon);
			builder.AddAttribute(12, "type", "button");
			builder.AddAttribute(13, "title", icon);
			builder.AddAttribute(14, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => OnIconSelected.InvokeAsync(icon)));
			builder.AddAttribute(15, "class", $"h-8 flex items-center justify-center rounded hover:bg-vapp-elevated-3 {(icon == CurrentIcon ? "bg-vapp-accent-primary/20 text-vapp-accent-primary" : "text-vapp-text-muted")}");
			builder.OpenElement(16, "i");
			builder.AddAttribute(17, "class", FontAwesomeHelper.GetFAIconClasses(icon));
			builder.CloseElement();
			builder.CloseElement();
		}
		builder.CloseElement();
		builder.CloseElement();
	}
}
