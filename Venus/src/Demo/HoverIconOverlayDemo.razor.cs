/*
 * Renders a showcase of HoverIconOverlay in three groups. The first has two basic overlays and a
 * status line, the second places four overlays at each corner position, and the third wraps a
 * CompactButton. Each overlay's OnClick calls HandleAction with a fixed message, which is stored
 * in _lastAction and shown in the status line. The callbacks are created with this component as
 * their receiver. Because of that, Blazor re-renders the page after each handler runs, and no
 * explicit StateHasChanged call is needed.
 */
using Microsoft.AspNetCore.Components;
using Venus.Controls;

namespace Venus.Demo
{
	public class HoverIconOverlayDemo : ComponentBase
	{
		/// <summary>
		/// Sequence numbers continue inside the nested ChildContent fragments (10, 17, 33 and so
		/// on), so numbers in a fragment must not collide with those in the outer tree.
		/// </summary>
		protected override void BuildRenderTree(Microsoft.AspNetCore.Components.Rendering.RenderTreeBuilder __builder)
		{
			__builder.AddMarkupContent(0, "<div class=\"h2 py-6\">HoverIconOverlay</div>\n\n");
			__builder.AddMarkupContent(1, "<div class=\"h4 pb-2\">Basic Examples</div>\n\n");
			__builder.OpenElement(2, "div");
			__builder.AddAttribute(3, "class", "flex flex-col gap-4");
			__builder.OpenElement(4, "div");
			__builder.AddAttribute(5, "class", "flex gap-4 items-center");
			__builder.OpenComponent<HoverIconOverlay>(6);
			// No Position or BackgroundColorClass is passed here, so this overlay shows the
			// component's defaults for both.
			__builder.AddComponentParameter(7, "FAIcon", "xmark");
			// The lambda fixes the message for each overlay, so HandleAction never needs to know
			// which overlay was clicked.
			__builder.AddComponentParameter(8, "OnClick", EventCallback.Factory.Create(this, () => HandleAction("Removed item 1")));
			// The wrapped content is written through the builder the overlay supplies
			// (__builder2), not through the page's own builder.
			__builder.AddComponentParameter(9, "ChildContent", (RenderFragment)((__builder2) => {
				__builder2.AddMarkupContent(10, "<div class=\"px-4 py-2 bg-vapp-surface-3 rounded\">\n                Hover to show remove icon\n            </div>");
			}
			));
			__builder.CloseComponent();
			__builder.AddMarkupContent(11, "\n        \n        ");
			__builder.OpenComponent<HoverIconOverlay>(12);
			__builder.AddComponentParameter(13, "FAIcon", "edit");
			// The bg-[...] form is a Tailwind arbitrary-value class. It is passed as a plain
			// string, so it must be spelled out in full for Tailwind to generate it.
			__builder.AddComponentParameter(14, "BackgroundColorClass", "bg-[#3b82f6]");
			__builder.AddComponentParameter(15, "OnClick", EventCallback.Factory.Create(this, () => HandleAction("Edited item 2")));
			__builder.AddComponentParameter(16, "ChildContent", (RenderFragment)((__builder2) => {
				__builder2.AddMarkupContent(17, "<div class=\"px-4 py-2 bg-vapp-surface-3 rounded\">\n                Hover to show edit icon\n            </div>");
			}
			));
			__builder.CloseComponent();
			__builder.CloseElement();
			__builder.AddMarkupContent(18, "\n    \n    ");
			__builder.OpenElement(19, "div");
			__builder.AddAttribute(20, "class", "text-sm text-vapp-text-secondary");
			__builder.AddMarkupContent(21, "\n        Last action: ");
			__builder.AddContent(22, _lastAction);
			__builder.CloseElement();
			__builder.CloseElement();
			__builder.AddMarkupContent(23, "\n\n");
			__builder.AddMarkupContent(24, "<div class=\"h4 py-2\">Different Positions</div>\n\n");
			__builder.OpenElement(25, "div");
			// The two-column grid lays the four corner examples out in two rows, with the top pair
			// first, so each label sits at the spot its Position names.
			__builder.AddAttribute(26, "class", "grid grid-cols-2 gap-4");
			__builder.OpenComponent<HoverIconOverlay>(27);
			__builder.AddComponentParameter(28, "FAIcon", "star");
			// Position takes the corner strings top-left, top-right, bottom-left and bottom-right,
			// as used in this group.
			__builder.AddComponentParameter(29, "Position", "top-left");
			__builder.AddComponentParameter(30, "BackgroundColorClass", "bg-[#eab308]");
			__builder.AddComponentParameter(31, "OnClick", EventCallback.Factory.Create(this, () => HandleAction("Star top-left")));
			__builder.AddComponentParameter(32, "ChildContent", (RenderFragment)((__builder2) => {
				__builder2.AddMarkupContent(33, "<div class=\"px-8 py-4 bg-vapp-surface-3 rounded text-center\">\n            Top Left\n        </div>");
			}
			));
			__builder.CloseComponent();
			__builder.AddMarkupContent(34, "\n    \n    ");
			__builder.OpenComponent<HoverIconOverlay>(35);
			__builder.AddComponentParameter(36, "FAIcon", "heart");
			__builder.AddComponentParameter(37, "Position", "top-right");
			__builder.AddComponentParameter(38, "BackgroundColorClass", "bg-[#ef4444]");
			__builder.AddComponentParameter(39, "OnClick", EventCallback.Factory.Create(this, () => HandleAction("Heart top-right")));
			__builder.AddComponentParameter(40, "ChildContent", (RenderFragment)((__builder2) => {
				__builder2.AddMarkupContent(41, "<div class=\"px-8 py-4 bg-vapp-surface-3 rounded text-center\">\n            Top Right\n        </div>");
			}
			));
			__builder.CloseComponent();
			__builder.AddMarkupContent(42, "\n    \n    ");
			__builder.OpenComponent<HoverIconOverlay>(43);
			__builder.AddComponentParameter(44, "FAIcon", "trash");
			__builder.AddComponentParameter(45, "Position", "bottom-left");
			__builder.AddComponentParameter(46, "BackgroundColorClass", "bg-[#6b7280]");
			__builder.AddComponentParameter(47, "OnClick", EventCallback.Factory.Create(this, () => HandleAction("Trash bottom-left")));
			__builder.AddComponentParameter(48, "ChildContent", (RenderFragment)((__builder2) => {
				__builder2.AddMarkupContent(49, "<div class=\"px-8 py-4 bg-vapp-surface-3 rounded text-center\">\n            Bottom Left\n        </div>");
			}
			));
			__builder.CloseComponent();
			__builder.AddMarkupContent(50, "\n    \n    ");
			__builder.OpenComponent<HoverIconOverlay>(51);
			__builder.AddComponentParameter(52, "FAIcon", "check");
			__builder.AddComponentParameter(53, "Position", "bottom-right");
			__builder.AddComponentParameter(54, "BackgroundColorClass", "bg-[#22c55e]");
			__builder.AddComponentParameter(55, "OnClick", EventCallback.Factory.Create(this, () => HandleAction("Check bottom-right")));
			__builder.AddComponentParameter(56, "ChildContent", (RenderFragment)((__builder2) => {
				__builder2.AddMarkupContent(57, "<div class=\"px-8 py-4 bg-vapp-surface-3 rounded text-center\">\n            Bottom Right\n        </div>");
			}
			));
			__builder.CloseComponent();
			__builder.CloseElement();
			__builder.AddMarkupContent(58, "\n\n");
			__builder.AddMarkupContent(59, "<div class=\"h4 py-2\">With Other Components</div>\n\n");
			__builder.OpenElement(60, "div");
			__builder.AddAttribute(61, "class", "flex gap-2");
			__builder.OpenComponent<HoverIconOverlay>(62);
			// Here the wrapped content is a component rather than plain markup, which shows that
			// the overlay can sit on top of an interactive control.
			__builder.AddComponentParameter(63, "FAIcon", "times");
			__builder.AddComponentParameter(64, "OnClick", EventCallback.Factory.Create(this, () => HandleAction("Removed button")));
			__builder.AddComponentParameter(65, "ChildContent", (RenderFragment)((__builder2) => {
				__builder2.OpenComponent<CompactButton>(66);
				__builder2.AddComponentParameter(67, "FAIcon", "folder");
				__builder2.AddComponentParameter(68, "Label", "Folder");
				__builder2.AddComponentParameter(69, "ShowOutline", true);
				__builder2.CloseComponent();
			}
			));
			__builder.CloseComponent();
			__builder.CloseElement();
			__builder.AddMarkupContent(70, "\n\n");
			__builder.AddMarkupContent(71, "<div class=\"text-sm text-vapp-text-secondary pt-4\">\n    The HoverIconOverlay component wraps any content and shows an overlay icon on hover. Perfect for adding quick actions like delete, edit, or favorite.\n</div>");
		}
		
			/// <summary>
			/// The value starts as "None" so the status line has text before any click.
			/// </summary>
			string _lastAction = "None";
			/// <summary>
			/// This method only stores the text, and the refresh comes from the EventCallback
			/// receiver.
			/// </summary>
			void HandleAction(string action)
			{
				_lastAction = action;
			}
	}
}
