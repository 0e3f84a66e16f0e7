/*
 * Builds a draggable dialog listing formatting and command keyboard shortcuts by wrapping a
 * BaseDialog component. Show opens it by forwarding to the BaseDialog instance captured during
 * rendering.
 */
using Keza.View;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using WelreLio.Sys;

namespace Venus.Controls.Dialogs;

public class HelpDialog : ComponentBase
{
	/// <summary>
	/// Assigned by the reference capture while rendering, so it stays null until this component has
	/// rendered once.
	/// </summary>
	private BaseDialog _baseDialog;

	[Inject]
	private ILocalizer Localizer { get; set; }

	protected override void BuildRenderTree(RenderTreeBuilder builder)
	{
		builder.OpenComponent<BaseDialog>(0);
		builder.AddComponentParameter(1, "Title", Localizer["HelpDialog.Title"]);
		builder.AddComponentParameter(2, "Settings", new BaseDialog.DialogSettings
		{
			IsDraggable = true,
			IsFullPageWidthWhenNarrow = true
		});
		builder.AddAttribute(3, "ChildContent", (RenderFragment)(content =>
		{
			content.OpenElement(4, "div");
			content.AddAttribute(5, "class", "text-lg font-bold");
			content.AddContent(6, Localizer["HelpDialog.Shortcuts"]);
			content.CloseElement();
			content.AddMarkupContent(7, "\n\t");
			// The shortcut list is emitted as one fixed markup string, so its headings and entries
			// do not go through the localizer.
			content.AddMarkupContent(8, "<div class=\"pl-2 sm:pl-6 flex flex-col gap-2\"><h3 class=\"text-lg underline decoration-vapp-border underline-offset-8 mb-2\">Formatting:</h3>\n\t\t<div class=\"text-sm\"><p>Bold - Ctrl + B</p>\n\t\t\t<p>Italic - Ctrl + I</p>\n\t\t\t<p>Underline - Ctrl + U</p>\n\t\t\t<br></div>\n\t\t<h3 class=\"text-lg underline decoration-vapp-border underline-offset-8 mb-2\">Commands:</h3>\n\t\t<div class=\"text-sm\"><p>Undo - Ctrl + Z</p>\n\t\t\t<p>Redo - Ctrl + Y</p></div></div>");
		}));
		builder.AddComponentReferenceCapture(9, component => _baseDialog = (BaseDialog)component);
		builder.CloseComponent();
	}

	/// <summary>
	/// Forwards to the captured BaseDialog, so it relies on a first render having already assigned
	/// _baseDialog.
	/// </summary>
	public void Show() => _baseDialog.Show();
}
