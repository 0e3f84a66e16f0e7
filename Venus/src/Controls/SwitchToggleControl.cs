using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;

namespace Venus.Controls;

/// <summary>
/// A toggle control with two text options where one is highlighted as active
/// </summary>
public class SwitchToggleControl : VenusComponentBase
{
	/// <summary>
	/// Text size class for the toggle options (for example: text-xs, text-sm, text-base)
	/// </summary>
	[Parameter]
	public string TextSize { get; set; } = "";

	/// <summary>
	/// First text option to display
	/// </summary>
	[Parameter]
	public string Option1 { get; set; }

	/// <summary>
	/// Second text option to display
	/// </summary>
	[Parameter]
	public string Option2 { get; set; }

	/// <summary>
	/// Initial selected option (defaults to Option1 if not specified)
	/// </summary>
	[Parameter]
	public string InitialOption { get; set; }

	/// <summary>
	/// Callback invoked when the selection changes
	/// </summary>
	[Parameter]
	public Action<string> OnSelectionChanged { get; set; }

	/// <summary>
	/// Height class based on text size
	/// </summary>
	private string Height
	{
		get
		{
			// Any other TextSize, including the empty default, gets the tallest height.
			return this.TextSize switch
			{
				"text-xs" => "h-7",
				"text-sm" => "h-8",
				_ => "h-9"
			};
		}
	}

	/// <summary>
	/// Horizontal padding class based on text size
	/// </summary>
	private string Padding
	{
		get
		{
			return this.TextSize switch
			{
				"text-xs" => "px-3",
				"text-sm" => "px-3",
				_ => "px-4"
			};
		}
	}

	private string _activeOption;
	private string _highlightStyle = "";

	/// <summary>
	/// Initialize component state
	/// </summary>
	protected override void Initialize()
	{
		// A null or empty InitialOption falls back to Option1. Any other value that is not Option1
		// makes Option2 look active, even if it matches neither option.
		this._activeOption = string.IsNullOrEmpty(this.InitialOption) ? this.Option1 : this.InitialOption;
	}

	/// <summary>
	/// Applies the highlight style after the first render.
	/// </summary>
	protected override void OnAfterRender(bool firstRender)
	{
		// The highlight style starts empty, so the first render draws the highlight with no size.
		// It is set once here, and a second render is requested to show it; later moves go through
		// HandleClick.
		if (firstRender)
		{
			this.UpdateHighlightStyle();
			this.StateHasChanged();
		}
	}

	/// <summary>
	/// Builds the component's render tree with the sliding highlight and both options.
	/// </summary>
	protected override void BuildRenderTree(RenderTreeBuilder __builder)
	{
		__builder.OpenElement(0, "div");
		__builder.AddAttribute(1, "class", "flex place-items-center justify-center transition-opacity ease-out duration-150");

		__builder.OpenElement(2, "div");
		__builder.AddAttribute(3, "class", "relative flex flex-row place-items-center justify-center w-full border border-vapp-border-strong rounded-lg shadow-md " + this.TextSize);

		__builder.OpenElement(4, "div");
		__builder.AddAttribute(5, "class", "absolute bg-vapp-accent-primary rounded-lg transition-all ease-[cubic-bezier(.17,.67,.18,.94)] duration-300 select-none");
		__builder.AddAttribute(6, "style", this._highlightStyle);
		__builder.CloseElement();

		__builder.AddMarkupContent(7, "\n\t\t");

		string optionClass = "relative flex justify-center items-center " + this.Height + " w-1/2 " + this.Padding + " rounded-lg cursor-pointer transition-colors ease-out duration-150 select-none ";

		__builder.OpenElement(8, "div");
		__builder.AddAttribute(9, "class", optionClass + (this.IsShowingOption1() ? "text-vapp-text-on-accent" : "text-vapp-text-primary"));
		__builder.AddAttribute(10, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => this.HandleClick(this.Option1)));
		__builder.AddContent(11, this.Option1);
		__builder.CloseElement();

		__builder.AddMarkupContent(12, "\n\t\t");

		__builder.OpenElement(13, "div");
		__builder.AddAttribute(14, "class", optionClass + (!this.IsShowingOption1() ? "text-vapp-text-on-accent" : "text-vapp-text-primary"));
		__builder.AddAttribute(15, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => this.HandleClick(this.Option2)));
		__builder.AddContent(16, this.Option2);
		__builder.CloseElement();

		__builder.CloseElement();
		__builder.CloseElement();
	}

	/// <summary>
	/// Handles click on a toggle option to select it
	/// </summary>
	private void HandleClick(string option)
	{
		// Clicking the option that is already active changes nothing and does not raise the
		// callback.
		if (this._activeOption == option)
			return;

		this._activeOption = option;
		this.UpdateHighlightStyle();
		// The style is updated before the callback, so a handler that re-renders already sees the
		// new position.
		this.OnSelectionChanged?.Invoke(this._activeOption);
	}

	/// <summary>
	/// Returns true when Option1 is currently active
	/// </summary>
	private bool IsShowingOption1()
	{
		// This is a plain string comparison, so if Option1 and Option2 are equal, Option1 always
		// counts as active.
		return this._activeOption == this.Option1;
	}

	/// <summary>
	/// Updates only the highlight style
	/// </summary>
	private void UpdateHighlightStyle()
	{
		// The highlight is 2px wider than half and shifted 1px so it covers the parent's 1px
		// border. Left: from -1px to 50% + 1px. Right: from 50% - 1px to 100% + 1px.
		this._highlightStyle = this.IsShowingOption1()
			? "width: calc(50% + 2px); height: 100%; left: -1px;"
			: "width: calc(50% + 2px); height: 100%; left: calc(50% - 1px);";
	}
}
