/*
 * Renders a vertical popup menu of paragraph styles in four groups: normal text, six heading
 * levels, three list kinds and a code block. Each item reports its style's type string through
 * OnParagraphTypeSet, and the menu keeps no state of its own.
 */
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using WelreLio.Sys;

namespace Venus.Controls.Dialogs;

public class ParagraphStyleDialog : ComponentBase
{
	private const string MenuItemClass = "cursor-pointer block pl-2 py-1 hover:bg-vapp-btn-hover";

	[Inject]
	private ILocalizer Localizer { get; set; }

	[Parameter]
	public Action<string> OnParagraphTypeSet { get; set; }

	protected override void BuildRenderTree(RenderTreeBuilder builder)
	{
		builder.OpenElement(0, "div");
		builder.AddAttribute(1, "class", "popup-window w-32 text-xs divide-y divide-vapp-border-subtle focus:outline-none");
		builder.AddAttribute(2, "role", "menu");
		builder.AddAttribute(3, "aria-orientation", "vertical");
		builder.AddAttribute(4, "aria-labelledby", "menu-button");
		// Cancelling the default mousedown action keeps the clicked menu from taking focus, so
		// focus stays where it was before the menu was used.
		builder.AddAttribute(5, "onmousedown", "event.preventDefault();");

		AddMenuGroup(builder, 6,
			("normal", "fa-paragraph", "VenusEditorToolbar.Normal"));
		AddMenuGroup(builder, 7,
			("heading1", "fa-h1", "VenusEditorToolbar.Heading1"),
			("heading2", "fa-h2", "VenusEditorToolbar.Heading2"),
			("heading3", "fa-h3", "VenusEditorToolbar.Heading3"),
			("heading4", "fa-h4", "VenusEditorToolbar.Heading4"),
			("heading5", "fa-h5", "VenusEditorToolbar.Heading5"),
			("heading6", "fa-h6", "VenusEditorToolbar.Heading6"));
		AddMenuGroup(builder, 8,
			("listbullet", "fa-list-ul", "VenusEditorToolbar.UnorderedList"),
			("listordered", "fa-list-ol", "VenusEditorToolbar.OrderedList"),
			("listcheck", "fa-check-square", "VenusEditorToolbar.CheckboxList"));
		AddMenuGroup(builder, 9,
			("codeblock", "fa-rectangle-code", "VenusEditorToolbar.Code"));

		builder.CloseElement();
	}

	/// <summary>
	/// Each call renders one divided group. The tuple gives the type string passed back, the icon
	/// class and the localizer key for the label.
	/// </summary>
	private void AddMenuGroup(RenderTreeBuilder builder, int sequence, params (string Type, string Icon, string Key)[] items)
	{
		// The region gives each group its own sequence numbering, so the inner numbers 0 to 8 can
		// repeat across groups and across loop passes without confusing the diff.
		builder.OpenRegion(sequence);
		builder.OpenElement(0, "div");
		builder.AddAttribute(1, "class");
		builder.AddAttribute(2, "role", "none");
		foreach (var item in items)
		{
			builder.OpenElement(3, "div");
			builder.AddAttribute(4, "class", MenuItemClass);
			builder.AddAttribute(5, "role", "menuitem");
			// The foreach variable is a fresh copy on each pass, so each item's handler sends its
			// own Type. For example, the third heading item sends "heading3".
			builder.AddAttribute(6, "onclick", new Action(() => SetParagraphType(item.Type)));
			builder.AddMarkupContent(7, $"<i class=\"fas fa-fw {item.Icon} mr-1\"></i>");
			builder.AddContent(8, Localizer[item.Key, 0]);
			builder.CloseElement();
		}
		builder.CloseElement();
		builder.CloseRegion();
	}

	/// <summary>
	/// A null OnParagraphTypeSet makes a click do nothing.
	/// </summary>
	private void SetParagraphType(string type)
	{
		OnParagraphTypeSet?.Invoke(type);
	}
}
