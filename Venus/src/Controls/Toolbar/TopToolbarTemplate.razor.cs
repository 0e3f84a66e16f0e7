/*
 * Lays out a toolbar as a nav element holding a padded, width-limited container, arranging the
 * Left, Center and Right fragments according to which are set. When Center is set alongside a
 * side, a 12-column grid splits them 3/6/3. When Center is set alone, it fills a single box at the
 * toolbar height. Without Center, a flex row lets Left grow with clipped overflow and keeps Right
 * at the end. A scrollbar-hiding style rule is emitted after the nav.
 */
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;

namespace Venus.Controls.Toolbar;

public partial class TopToolbarTemplate : ComponentBase
{
	/// <summary>
	/// A fresh GUID per instance gives each nav a distinct id unless one is supplied.
	/// </summary>
	[Parameter]
	public string Id { get; set; } = Guid.NewGuid().ToString();

	[Parameter]
	public string? MaxWidthClass { get; set; } = null;

	[Parameter]
	public bool AdjustForSideBar { get; set; } = true;

	[Parameter]
	public RenderFragment? Left { get; set; } = null;

	[Parameter]
	public RenderFragment? Center { get; set; } = null;

	[Parameter]
	public RenderFragment? Right { get; set; } = null;

	[Parameter]
	public string PaddingClass { get; set; } = "px-2 sm:px-6 lg:px-8";

	[Parameter]
	public string? BorderAttributes { get; set; } = "border-b border-vapp-border";

	[Parameter]
	public string? BackgroundAttributes { get; set; } = "bg-vapp-surface-2";

	[Parameter]
	public string HeightClass { get; set; } = "h-12";

	[Parameter]
	public string OverflowClass { get; set; } = "overflow-x-hidden";

	/// <summary>
	/// Left null by default; string concatenation turns null into an empty string, so the nav class
	/// just gains extra spaces.
	/// </summary>
	[Parameter]
	public string ExtraClasses { get; set; } = null!;

	/// <summary>
	/// Shifts content right from the small breakpoint up; the Center-only layout never applies it.
	/// </summary>
	private string SideBarAdjust => AdjustForSideBar == true ? "sm:ml-20" : "";

	protected override void BuildRenderTree(RenderTreeBuilder __builder)
	{
		__builder.OpenElement(0, "nav");
		__builder.AddAttribute(1, "id", Id);
		__builder.AddAttribute(2, "class", "brain-toolbar " + ExtraClasses + " " + BackgroundAttributes + " " + BorderAttributes + " cursor-default transition-colors ease-out duration-300");
		__builder.OpenElement(3, "div");
		// A null MaxWidthClass leaves the class as " mx-auto " plus padding, with no width cap.
		__builder.AddAttribute(4, "class", MaxWidthClass + " mx-auto " + PaddingClass);
		if (Center != null)
		{
			// Only one side may be set here; the missing side's column still renders empty,
			// keeping Center in the middle six columns.
			if (Left != null || Right != null)
			{
				__builder.OpenElement(5, "div");
				__builder.AddAttribute(6, "class", "grid grid-cols-12 content-center " + HeightClass + " " + SideBarAdjust);
				__builder.OpenElement(7, "div");
				__builder.AddAttribute(8, "class", "col-span-3 flex justify-start whitespace-nowrap");
				__builder.AddContent(9, Left);
				__builder.CloseElement();
				__builder.AddMarkupContent(10, "\n\t\t\t\t\t");
				__builder.OpenElement(11, "div");
				__builder.AddAttribute(12, "class", "col-span-6 flex justify-center whitespace-nowrap");
				__builder.AddContent(13, Center);
				__builder.CloseElement();
				__builder.AddMarkupContent(14, "\n\t\t\t\t\t");
				__builder.OpenElement(15, "div");
				__builder.AddAttribute(16, "class", "col-span-3 flex justify-end whitespace-nowrap");
				__builder.AddContent(17, Right);
				__builder.CloseElement();
				__builder.CloseElement();
			}
			else
			{
				// No grid and no sidebar margin; Center fills this box.
				__builder.OpenElement(18, "div");
				__builder.AddAttribute(19, "class", HeightClass);
				__builder.AddContent(20, Center);
				__builder.CloseElement();
			}
		}
		else
		{
			// Without Center, any null Left or Right simply renders an empty div.
			__builder.OpenElement(21, "div");
			__builder.AddAttribute(22, "class", "flex place-items-center " + HeightClass + " " + SideBarAdjust);
			__builder.OpenElement(23, "div");
			__builder.AddAttribute(24, "class", "flex-grow " + OverflowClass);
			__builder.AddContent(25, Left);
			__builder.CloseElement();
			__builder.AddMarkupContent(26, "\n\t\t\t\t");
			__builder.OpenElement(27, "div");
			__builder.AddContent(28, Right);
			__builder.CloseElement();
			__builder.CloseElement();
		}
		__builder.CloseElement();
		__builder.CloseElement();
		__builder.AddMarkupContent(29, "\n\n\n");
		// Defines the scrollbar-hide class through the -ms-, standard and -webkit- properties so
		// slot content can hide its scrollbar.
		__builder.AddMarkupContent(30, "<style>\n\t.scrollbar-hide {\n\t\t-ms-overflow-style: none;\n\t\tscrollbar-width: none;\n\t}\n\t.scrollbar-hide::-webkit-scrollbar {\n\t\tdisplay: none;\n\t}\n</style>");
	}

}
