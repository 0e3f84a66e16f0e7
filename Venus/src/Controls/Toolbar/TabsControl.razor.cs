/*
 * Renders a horizontal tab strip inside a TopToolbarTemplate. Each TabTuples entry gives an icon
 * class (Item1) and a label (Item2); the label serves as the tooltip, as the value sent through
 * OnTabSelected, and as the key compared with SelectedTab to highlight the active tab. A generated
 * style element hides the labels below MinWidthToShowText pixels, leaving only icons. With
 * LeftContent, the tabs fill the toolbar's Right slot beside that content; otherwise they fill its
 * Left slot.
 */
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using System.Diagnostics.CodeAnalysis;

namespace Venus.Controls.Toolbar;

public partial class TabsControl : ComponentBase
{
	/// <summary>
	/// Enumerated on every render with no null check, so the parent must always supply an array;
	/// Item1 is appended after "fas " as the icon class.
	/// </summary>
	[Parameter]
	public Tuple<string, string>[] TabTuples { get; set; } = null!;

	/// <summary>
	/// Matched by exact string equality against each tab's Item2; if nothing matches, no tab is
	/// highlighted.
	/// </summary>
	[Parameter]
	public string SelectedTab { get; set; } = null!;

	/// <summary>
	/// Only reports the clicked label; the parent must pass the new SelectedTab back in for the
	/// highlight to move.
	/// </summary>
	[Parameter]
	public EventCallback<string> OnTabSelected { get; set; }

	[Parameter]
	public string MaxWidthClass { get; set; } = "max-w-7xl";

	[Parameter]
	public bool AdjustForSideBar { get; set; } = true;

	[Parameter]
	public int MinWidthToShowText { get; set; } = 768;

	[Parameter]
	public string HeightClass { get; set; } = "h-12";

	[Parameter]
	public string? BorderAttributes { get; set; } = "border-b border-vapp-border";

	[Parameter]
	public string? BackgroundAttributes { get; set; } = "bg-vapp-surface-2";

	[Parameter]
	public RenderFragment? LeftContent { get; set; }

	private string TextMediaQuery => "@media (min-width: " + MinWidthToShowText.ToString() + "px) { .min-width-to-show-text {display: inline;} }";

	protected override void BuildRenderTree(RenderTreeBuilder __builder)
	{
		__builder.OpenElement(0, "style");
		__builder.AddContent(1, TextMediaQuery);
		__builder.CloseElement();
		// LeftContent decides which toolbar slot the tabs occupy.
		if (LeftContent != null)
		{
			__builder.OpenComponent<TopToolbarTemplate>(2);
			// MaxWidthClass is forwarded only in this branch; the other branch leaves the
			// template's null default.
			__builder.AddComponentParameter(3, "MaxWidthClass", (object)MaxWidthClass);
			__builder.AddComponentParameter(4, "HeightClass", (object)HeightClass);
			__builder.AddComponentParameter(5, "AdjustForSideBar", (object)AdjustForSideBar);
			__builder.AddComponentParameter(6, "BackgroundAttributes", (object)BackgroundAttributes);
			__builder.AddComponentParameter(7, "BorderAttributes", (object)BorderAttributes);
			__builder.AddAttribute(8, "Left", (RenderFragment)delegate(RenderTreeBuilder __builder2)
			{
				__builder2.AddContent(9, LeftContent);
			});
			__builder.AddAttribute(10, "Right", (RenderFragment)delegate(RenderTreeBuilder __builder2)
			{
				__builder2.OpenElement(11, "div");
				__builder2.AddAttribute(12, "class", "flex gap-0 place-items-center");
				Tuple<string, string>[] tabTuples = TabTuples;
				foreach (Tuple<string, string> tab in tabTuples)
				{
					__builder2.OpenElement(13, "div");
					__builder2.AddAttribute(14, "title", (object)tab.Item2);
					// Selected tab gets the accent border; others get a transparent border of the
					// same width, so switching keeps the layout from shifting, plus muted text,
					// pointer and hover styling.
					__builder2.AddAttribute(15, "class", (object)("flex place-items-center " + HeightClass + " px-2 border-b-2 mx-4 " + ((tab.Item2 == SelectedTab) ? "border-vapp-accent-primary font-medium" : "text-vapp-text-muted border-transparent font-medium cursor-pointer hover:bg-vapp-btn-hover")));
					// The lambda captures this iteration's tab, so each handler reports its own
					// label.
					__builder2.AddAttribute<MouseEventArgs>(16, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, async delegate()
					{
						await OnTabSelected.InvokeAsync(tab.Item2);
					}));
					__builder2.OpenElement(17, "div");
					__builder2.AddAttribute(18, "class", "text-sm");
					__builder2.OpenElement(19, "i");
					__builder2.AddAttribute(20, "class", (object)("fas " + tab.Item1 + " pr-0 sm:pr-1 "));
					__builder2.CloseElement();
					__builder2.OpenElement(21, "div");
					// Hidden by default; only the media rule emitted above makes the label
					// visible.
					__builder2.AddAttribute(22, "class", "pl-2 text-sm hidden min-width-to-show-text");
					__builder2.AddContent(23, tab.Item2);
					__builder2.CloseElement();
					__builder2.CloseElement();
					__builder2.CloseElement();
				}
				__builder2.CloseElement();
			});
			__builder.CloseComponent();
		}
		else
		{
			// Same tab markup as above, placed in the Left slot with no MaxWidthClass.
			__builder.OpenComponent<TopToolbarTemplate>(24);
			__builder.AddComponentParameter(25, "HeightClass", (object)HeightClass);
			__builder.AddComponentParameter(26, "AdjustForSideBar", (object)AdjustForSideBar);
			__builder.AddComponentParameter(27, "BackgroundAttributes", (object)BackgroundAttributes);
			__builder.AddComponentParameter(28, "BorderAttributes", (object)BorderAttributes);
			__builder.AddAttribute(29, "Left", (RenderFragment)delegate(RenderTreeBuilder __builder2)
			{
				__builder2.OpenElement(30, "div");
				__builder2.AddAttribute(31, "class", "flex gap-0 place-items-center");
				Tuple<string, string>[] tabTuples = TabTuples;
				foreach (Tuple<string, string> tab2 in tabTuples)
				{
					__builder2.OpenElement(32, "div");
					__builder2.AddAttribute(33, "title", (object)tab2.Item2);
					__builder2.AddAttribute(34, "class", (object)("flex place-items-center " + HeightClass + " px-2 border-b-2 mx-4 " + ((tab2.Item2 == SelectedTab) ? "border-vapp-accent-primary font-medium" : "text-vapp-text-muted border-transparent font-medium cursor-pointer hover:bg-vapp-btn-hover")));
					__builder2.AddAttribute<MouseEventArgs>(35, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, async delegate()
					{
						await OnTabSelected.InvokeAsync(tab2.Item2);
					}));
					__builder2.OpenElement(36, "div");
					__builder2.AddAttribute(37, "class", "text-sm");
					__builder2.OpenElement(38, "i");
					__builder2.AddAttribute(39, "class", (object)("fas " + tab2.Item1 + " pr-0 sm:pr-1 "));
					__builder2.CloseElement();
					__builder2.OpenElement(40, "div");
					__builder2.AddAttribute(41, "class", "pl-2 text-sm hidden min-width-to-show-text");
					__builder2.AddContent(42, tab2.Item2);
					__builder2.CloseElement();
					__builder2.CloseElement();
					__builder2.CloseElement();
				}
				__builder2.CloseElement();
			});
			__builder.CloseComponent();
		}
	}

	/// <summary>
	/// Lets a holder of a component reference force a re-render, since no parameter change occurs
	/// in that case.
	/// </summary>
	public void Update()
	{
		StateHasChanged();
	}
}
