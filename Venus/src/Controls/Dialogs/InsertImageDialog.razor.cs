/*
 * Renders a popup with a text area for an image address and a button to insert it. Typing updates
 * ImageAddress through a two-way binding on input. Both Enter and the button go to Submit. Submit
 * rejects blank input by setting a flag that makes the next render show an error line; otherwise
 * it passes the address to the OnSubmit callback.
 */
using Keza.View;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using WelreLio.Sys;

namespace Venus.Controls.Dialogs;

public class InsertImageDialog : ComponentBase
{
	[Parameter]
	public Action<string> OnSubmit { get; set; }
	[Parameter]
	public string ImageAddress { get; set; }
	/// <summary>
	/// Controls whether the localized empty-address message is rendered under the text area; a
	/// later valid submit clears it again.
	/// </summary>
	private bool ShowEmptyError { get; set; }

	[Inject]
	private ILocalizer Localizer { get; set; }

	protected override void BuildRenderTree(RenderTreeBuilder builder)
	{
		builder.OpenElement(0, "div");
		builder.AddAttribute(1, "class", "popup-window z-50 w-96 divide-y divide-vapp-border focus:outline-none drop-shadow-[0_10px_8px_rgba(0,0,0,0.25)]");
		builder.AddAttribute(2, "role", "menu");
		builder.AddAttribute(3, "aria-orientation", "vertical");
		builder.AddAttribute(4, "aria-labelledby", "menu-button");

		builder.OpenElement(5, "div");
		builder.AddAttribute(6, "class", "bg-vapp-elevated-2 rounded-md shadow p-4 max-w-xs sm:max-w-sm md:max-w-md lg:max-w-lg mx-auto");

		builder.OpenElement(7, "div");
		builder.AddAttribute(8, "class", "flex flex-col gap-2 overflow-y-auto");
		builder.AddAttribute(9, "style", "max-height:70vh;");

		builder.OpenElement(10, "h3");
		builder.AddAttribute(11, "class", "text-xs");
		builder.AddContent(12, Localizer["InsertImageDialog.AddressLabel"]);
		builder.CloseElement();
		builder.AddMarkupContent(13, "\n\t\t\t");

		builder.OpenElement(14, "textarea");
		builder.AddAttribute(15, "class", "text-input min-h-[2.25rem] h-[4.5rem]");
		builder.AddAttribute(16, "spellcheck", "false");
		builder.AddAttribute(17, "type", "text");
		builder.AddAttribute(18, "placeholder", "https://www.example.com/image.jpg");
		builder.AddAttribute(19, "onkeydown", EventCallback.Factory.Create<KeyboardEventArgs>(this, CheckForSubmit));
		builder.AddAttribute(20, "value", BindConverter.FormatValue(ImageAddress));
		// Binding on oninput rather than onchange updates ImageAddress on every keystroke, not
		// only when the text area loses focus.
		builder.AddAttribute(21, "oninput", EventCallback.Factory.CreateBinder(this, value => ImageAddress = value, ImageAddress));
		builder.SetUpdatesAttributeName("value");
		builder.CloseElement();

		if (ShowEmptyError)
		{
			builder.OpenElement(22, "p");
			builder.AddAttribute(23, "class", "text-vapp-accent-danger text-center text-xs");
			builder.AddContent(24, Localizer["InsertImageDialog.EmptyError"]);
			builder.CloseElement();
		}

		builder.OpenElement(25, "div");
		builder.AddAttribute(26, "class", "btn flex items-center justify-center gap-2");
		builder.AddAttribute(27, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, Submit));
		builder.AddMarkupContent(28, "<i class=\"fa-solid fa-image\"></i>\n\t\t\t\t");
		builder.OpenElement(29, "span");
		builder.AddContent(30, Localizer["InsertImageDialog.InsertImage"]);
		builder.CloseElement();
		builder.CloseElement();

		builder.CloseElement();
		builder.CloseElement();
		builder.CloseElement();
	}

	private void CheckForSubmit(KeyboardEventArgs e)
	{
		// Checks e.Code, the physical key, so both the main Enter key and the numeric keypad Enter
		// submit.
		if (e.Code == "Enter" || e.Code == "NumpadEnter")
		{
			Submit();
		}
	}

	private void Submit()
	{
		// Null, empty or whitespace-only addresses, such as "   ", stop here and never reach
		// OnSubmit.
		if (string.IsNullOrWhiteSpace(ImageAddress))
		{
			ShowEmptyError = true;
			return;
		}

		ShowEmptyError = false;
		// The callback is optional; if no handler is bound, a valid address is accepted without
		// further effect.
		OnSubmit?.Invoke(ImageAddress);
	}
}
