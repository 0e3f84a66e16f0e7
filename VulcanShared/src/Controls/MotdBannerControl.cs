/*
 * Renders one card per entry in Messages. Each card is styled as a warning or as information
 * according to its Type, and has a close button. Nothing is emitted when the list is null or
 * empty. The close button only reports the message's Id through OnDismiss. The card goes away only
 * if the parent passes a list without that message.
 */
using System.Collections.Generic;
using Microsoft.AspNetCore.Components;

namespace VulcanShared.Controls
{
	public class MotdBannerControl : ComponentBase
	{
		[Parameter]
		public List<WelreLio.Core.Model.Api.MotdMessageInfo>? Messages { get; set; }

		[Parameter]
		public EventCallback<string> OnDismiss { get; set; }

		protected override void BuildRenderTree(Microsoft.AspNetCore.Components.Rendering.RenderTreeBuilder __builder)
		{
			if (Messages != null && Messages.Count > 0)
			{
				__builder.OpenElement(0, "div");
				__builder.AddAttribute(1, "class", "flex flex-col gap-2 px-2 py-2");

				foreach (var msg in Messages)
				{
					// Every loop pass reuses the same sequence numbers, and no key is set. Blazor
					// therefore matches cards to earlier renders by their position in the list.
					__builder.OpenElement(2, "div");
					// Any Type other than Warning falls through to the primary colours.
					__builder.AddAttribute(3, "class", "p-2 border rounded-xl backdrop-blur-xl " + (msg.Type == WelreLio.Core.Model.MotdType.Warning ? "bg-vapp-accent-warning/15 border-vapp-accent-warning" : "bg-vapp-accent-primary/15  border-vapp-accent-primary"));

					__builder.OpenElement(4, "div");
					// With no title, the icon is centred against the single body block. With a
					// title, the icon aligns to the top so it sits beside the title line.
					__builder.AddAttribute(5, "class", "flex gap-2.5 " + (string.IsNullOrEmpty(msg.Title) ? "items-center" : "items-start"));

					__builder.OpenElement(6, "div");
					__builder.AddAttribute(7, "class", "flex items-center justify-center w-7 h-7 rounded-lg shrink-0 mt-0.5 " + (msg.Type == WelreLio.Core.Model.MotdType.Warning ? "bg-vapp-accent-warning/10" : "bg-vapp-accent-primary/10"));

					// The two branches use different sequence numbers, 8 and 9. This lets the diff
					// tell the warning icon from the info icon when a message's Type changes.
					if (msg.Type == WelreLio.Core.Model.MotdType.Warning)
					{
						__builder.AddMarkupContent(8, "<i class=\"fa-solid fa-triangle-exclamation text-vapp-accent-warning text-sm\"></i>");
					}
					else
					{
						__builder.AddMarkupContent(9, "<i class=\"fa-solid fa-circle-info text-vapp-accent-primary text-sm\"></i>");
					}

					__builder.CloseElement();
					__builder.AddMarkupContent(10, "\n\t\t\t\t\t");
					__builder.OpenElement(11, "div");
					__builder.AddAttribute(12, "class", "flex-1 min-w-0");

					if (!string.IsNullOrEmpty(msg.Title))
					{
						__builder.OpenElement(13, "div");
						__builder.AddAttribute(14, "class", "font-semibold text-sm text-vapp-text-primary mb-0.5");
						__builder.AddContent(15, msg.Title);
						__builder.CloseElement();
					}

					__builder.OpenElement(16, "div");
					__builder.AddAttribute(17, "class", "text-sm font-light text-vapp-text-primary/80 whitespace-pre-wrap custom-prose");
					__builder.AddContent(18, (MarkupString) msg.Body);
					__builder.CloseElement();
					__builder.CloseElement();
					__builder.AddMarkupContent(19, "\n\t\t\t\t\t");
					__builder.OpenElement(20, "button");
					__builder.AddAttribute(21, "class", "shrink-0 p-1 leading-[0.5rem] text-vapp-text-primary/30 hover:text-vapp-text-primary/70 transition-colors");
					// In C# the foreach variable is fresh on each pass. So each lambda captures
					// its own message, and clicking the third card sends the third message's Id.
					__builder.AddAttribute(22, "onclick", Microsoft.AspNetCore.Components.EventCallback.Factory.Create<Microsoft.AspNetCore.Components.Web.MouseEventArgs>(this, () => OnDismiss.InvokeAsync(msg.Id)));
					__builder.AddAttribute(23, "title", "Dismiss");
					__builder.AddMarkupContent(24, "<i class=\"fa-solid fa-xmark text-xs\"></i>");
					__builder.CloseElement();
					// These two calls close the row container and then the card, which matches the
					// order they were opened.
					__builder.CloseElement();
					__builder.CloseElement();
				}

				__builder.CloseElement();
			}
		}
	}
}
