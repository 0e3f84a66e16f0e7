/*
 * Displays a centered, localized notice that a brain is unavailable: a warning icon, a title, a
 * description and two buttons. The buttons raise the parent-supplied OnTroubleshootClicked and
 * OnGoHomeClicked callbacks. The widget keeps no state and decides nothing itself; all four texts
 * come from the localizer.
 */
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using WelreLio.Sys;

namespace VulcanShared.Controls
{
    public class BrainUnavailableWidget : ComponentBase
    {
        [Inject]
        private ILocalizer Localizer { get; set; }

        [Parameter]
        public EventCallback OnTroubleshootClicked { get; set; }

        [Parameter]
        public EventCallback OnGoHomeClicked { get; set; }

        protected override void BuildRenderTree(RenderTreeBuilder builder)
        {
            builder.OpenElement(0, "div");
            // The panel's height is the viewport height minus 8rem, so the content is centered
            // within that area.
            builder.AddAttribute(1, "class", "flex flex-col items-center justify-center h-[calc(100vh-8rem)] p-8");

            builder.OpenElement(2, "div");
            builder.AddAttribute(3, "class", "flex flex-col items-center gap-6 max-w-md text-center");
            // Markup content is inserted as raw HTML without encoding. Here it is a fixed string
            // containing the icon.
            builder.AddMarkupContent(4, "<div class=\"text-6xl text-vapp-text-muted\"><i class=\"fas fa-triangle-exclamation\"></i></div>\n\n\t\t");

            builder.OpenElement(5, "h1");
            builder.AddAttribute(6, "class", "text-2xl font-semibold text-vapp-text-primary");
            builder.AddContent(7, Localizer["BrainUnavailable.Title"]);
            builder.CloseElement();
            // These whitespace-only text nodes reproduce the template's spacing between the
            // elements.
            builder.AddMarkupContent(8, "\n\n\t\t");

            builder.OpenElement(9, "p");
            builder.AddAttribute(10, "class", "text-vapp-text-secondary");
            builder.AddContent(11, Localizer["BrainUnavailable.Description"]);
            builder.CloseElement();
            builder.AddMarkupContent(12, "\n\n\t\t");

            builder.OpenElement(13, "div");
            // The buttons stack vertically on narrow screens and sit in a row from the sm
            // breakpoint up.
            builder.AddAttribute(14, "class", "flex flex-col sm:flex-row gap-3 mt-4");

            builder.OpenElement(15, "button");
            builder.AddAttribute(16, "class", "btn-featured px-6 py-2 w-40");
            // Wraps the parent's callback so that a click invokes it. If the parent supplies
            // nothing, the default EventCallback has no delegate and the click does nothing.
            builder.AddAttribute(17, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, OnTroubleshootClicked));
            builder.AddContent(18, Localizer["BrainUnavailable.Troubleshoot"]);
            builder.CloseElement();
            builder.AddMarkupContent(19, "\n\t\t\t");

            builder.OpenElement(20, "button");
            builder.AddAttribute(21, "class", "btn px-6 py-2 w-40");
            // This button works the same way as the troubleshoot button but raises
            // OnGoHomeClicked, which lets the parent choose the destination.
            builder.AddAttribute(22, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, OnGoHomeClicked));
            builder.AddContent(23, Localizer["BrainUnavailable.GoHome"]);
            builder.CloseElement();

            builder.CloseElement();
            builder.CloseElement();
            builder.CloseElement();
        }
    }
}
