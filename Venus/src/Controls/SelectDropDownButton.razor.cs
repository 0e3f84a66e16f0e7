/*
 * Renders a focusable div styled as a dropdown trigger, with an optional Font Awesome icon,
 * optional text and an optional chevron; it attaches no event handlers of its own. ComputedClasses
 * picks between a bordered, padded style and a minimal one, and when HideControls is set and
 * ShowControls is false, the border, shadow and chevron fade out.
 */
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using System.Text;

namespace Venus.Controls
{
	public class SelectDropDownButton : ComponentBase
	{
		[Parameter] public string Class { get; set; }
		[Parameter] public string? FAIcon { get; set; }
		[Parameter] public string? ButtonText { get; set; }
		[Parameter] public string? ButtonTitle { get; set; }
		[Parameter] public bool HideChevron { get; set; }
		[Parameter] public bool IsSimpleButton { get; set; }
		[Parameter] public string BorderClasses { get; set; } = "border border-vapp-border-strong focus:border-vapp-border-focus";
		[Parameter] public string? BgClasses { get; set; }
		[Parameter] public string RingClasses { get; set; } = "focus:ring-1 focus:ring-offset-0 focus:ring-offset-vapp-border-focus focus:ring-vapp-border-focus";
		[Parameter] public string TextColorClasses { get; set; } = "text-vapp-text-primary hover:text-vapp-text-primary";
		[Parameter] public bool ShowControls { get; set; } = true;
		[Parameter] public bool HideControls { get; set; }
		[Parameter] public string TextSizeClass { get; set; } = "text-sm";
		[Parameter] public bool Disabled { get; set; }

		/// <summary>
		/// Class always comes first; IsSimpleButton swaps the bordered style for a plain opacity
		/// and colour transition. ShowControls defaults to true, so hiding needs HideControls set
		/// and ShowControls turned off.
		/// </summary>
		private string ComputedClasses
		{
			get
			{
				StringBuilder sb = new StringBuilder();
				sb.Append(Class);
				sb.Append(" ");
				sb.Append(
					!IsSimpleButton
						? $"btn-quiet w-full rounded-md {BorderClasses} {(HideControls && !ShowControls ? "shadow-none" : "shadow-sm")} px-4 {BgClasses} outline-none {RingClasses} transition-all duration-150 {(HideControls && !ShowControls ? "border-opacity-0" : "")}"
						: "transition-[opacity,color] ease-out duration-150 outline-none");

				return sb.ToString();
			}
		}

		protected override void BuildRenderTree(RenderTreeBuilder builder)
		{
			builder.OpenElement(0, "div");
			builder.AddAttribute(1, "class", $"flex place-items-center justify-center gap-2 {TextColorClasses} {ComputedClasses} {(Disabled ? "cursor-not-allowed" : "")}");
			builder.AddAttribute(2, "title", ButtonTitle);
			builder.AddAttribute(3, "aria-expanded", "true");
			builder.AddAttribute(4, "aria-haspopup", "true");
			// A disabled button drops out of the tab order (-1); otherwise it takes its natural
			// place (0).
			builder.AddAttribute(5, "tabindex", Disabled ? "-1" : "0");
			builder.AddAttribute(6, "aria-disabled", Disabled);

			if (!string.IsNullOrEmpty(FAIcon))
			{
				builder.OpenElement(7, "div");
				builder.OpenElement(8, "i");
				// FAIcon is the bare icon name, e.g. "calendar" gives "fas fa-fw fa-calendar".
				builder.AddAttribute(9, "class", "fas fa-fw fa-" + FAIcon);
				builder.CloseElement();
				builder.CloseElement();
			}

			if (!string.IsNullOrEmpty(ButtonText))
			{
				builder.OpenElement(10, "div");
				builder.AddAttribute(11, "class", "flex-grow text-left " + TextSizeClass);
				builder.AddContent(12, ButtonText);
				builder.CloseElement();
			}

			// A hidden-controls chevron is faded to opacity-0 instead of removed, so it still
			// takes up space.
			if (!HideChevron)
			{
				builder.OpenElement(13, "i");
				builder.AddAttribute(14, "class", $"fas fa-fw fa-chevron-down fa-xs transition-opacity duration-200 {(HideControls && !ShowControls ? "opacity-0" : "")}");
				builder.CloseElement();
			}

			builder.CloseElement();
		}
	}
}
