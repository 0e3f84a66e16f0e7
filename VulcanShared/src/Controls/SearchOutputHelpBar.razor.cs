/*
 * Renders a fixed footer bar of keyboard hints for search output. On the left are key-cap badges
 * for moving (up and down arrows), selecting (Enter) and exiting (Esc); on the right is a help
 * button that opens a popup listing further shortcuts. The bar takes no parameters and keeps no
 * state. Every caption comes from the injected localizer, while the key-cap labels are written
 * straight into the markup. No key handling happens here, so the hints only describe behaviour
 * implemented elsewhere.
 */
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using WelreLio.Client;
using WelreLio.Core;
using WelreLio.Core.Model;
using WelreLio.Sys;
using Venus.Controls;
using Venus.Controls.Menu;
using Venus.Model;
using VulcanShared.Control;
using VulcanShared.Model;

namespace VulcanShared.Controls;

public class SearchOutputHelpBar : ComponentBase
{
    /// <summary>
    /// Supplies every translated caption and aria-label below, looked up by SearchOutput.* keys.
    /// </summary>
    [Inject]
    private ILocalizer Localizer { get; set; }

    /// <summary>
    /// Sequence numbers passed to the builder identify source positions for Blazor's diff. Each
    /// must stay a fixed literal, unique within its tree, so a new element needs fresh numbers
    /// rather than computed or shifted ones.
    /// </summary>
    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        builder.OpenElement(0, "div");
        // justify-between pushes the hint group to the left edge and the help menu to the right
        // edge. The top border separates the bar from whatever sits above it.
        builder.AddAttribute(1, "class", "h-10 min-h-10 flex flex-row items-center justify-between bg-vapp-surface-1 px-8 gap-10 border-t border-vapp-border-subtle");

        builder.OpenElement(2, "div");
        builder.AddAttribute(3, "class", "flex flex-row items-center gap-10");

        // Move
        builder.OpenElement(4, "div");
        builder.AddAttribute(5, "class", "flex gap-2 items-center");
        // Both arrow key caps are static markup; only the caption beside them is localized.
        builder.AddMarkupContent(6, "<div class=\"flex gap-1\"><div class=\"flex items-center justify-center w-6 h-6 rounded-md shadow bg-vapp-surface-3 text-vapp-text-muted text-xs\"><i class=\"fas fa-arrow-up\"></i></div>\n                <div class=\"flex items-center justify-center w-6 h-6 rounded-md shadow bg-vapp-surface-3 text-vapp-text-muted text-xs\"><i class=\"fas fa-arrow-down\"></i></div></div>\n            ");
        builder.OpenElement(7, "div");
        builder.AddAttribute(8, "class", "text-vapp-text-muted text-xs");
        builder.AddContent(9, Localizer["SearchOutput.Move"]);
        builder.CloseElement();
        builder.CloseElement();
        builder.AddMarkupContent(10, "\n\n        ");

        // Select
        builder.OpenElement(11, "div");
        builder.AddAttribute(12, "class", "flex gap-2 items-center");
        builder.AddMarkupContent(13, "<div class=\"flex\"><div class=\"flex items-center justify-center w-6 h-6 rounded-md shadow bg-vapp-surface-3 text-vapp-text-muted text-xs\"><i class=\"fas fa-arrow-turn-down-left\"></i></div></div>\n            ");
        builder.OpenElement(14, "div");
        builder.AddAttribute(15, "class", "text-vapp-text-muted text-xs");
        builder.AddContent(16, Localizer["SearchOutput.Select"]);
        builder.CloseElement();
        builder.CloseElement();
        builder.AddMarkupContent(17, "\n\n        ");

        // Exit
        builder.OpenElement(18, "div");
        builder.AddAttribute(19, "class", "flex gap-2 items-center");
        // The Esc cap is w-8 rather than the w-6 of the arrow caps so the three letters fit.
        builder.AddMarkupContent(20, "<div class=\"flex\"><div class=\"flex items-center justify-center w-8 h-6 rounded-md shadow bg-vapp-surface-3 text-vapp-text-muted text-xs font-medium\"><div class>ESC</div></div></div>\n            ");
        builder.OpenElement(21, "div");
        builder.AddAttribute(22, "class", "text-vapp-text-muted text-xs");
        builder.AddContent(23, Localizer["SearchOutput.Exit"]);
        builder.CloseElement();
        builder.CloseElement();

        // Closes the left-hand hint group, so the help menu becomes the second flex child and
        // lands at the far right.
        builder.CloseElement();
        builder.AddMarkupContent(24, "\n\t\n\t");

        // Help menu
        builder.OpenComponent<MenuControl>(25);
        builder.AddComponentParameter(26, "ButtonAnchorPoint", AnchorPoint.BottomRight);
        builder.AddComponentParameter(27, "MenuAnchorPoint", AnchorPoint.TopRight);
        builder.AddAttribute(28, "ButtonFragment", (RenderFragment)(buttonBuilder =>
        {
            buttonBuilder.OpenElement(29, "div");
            buttonBuilder.AddAttribute(30, "class", "flex gap-2 items-center");
            buttonBuilder.OpenElement(31, "div");
            buttonBuilder.AddAttribute(32, "class", "flex");
            buttonBuilder.OpenElement(33, "div");
            buttonBuilder.AddAttribute(34, "class", "flex items-center justify-center w-8 h-6 rounded-md shadow bg-vapp-surface-3 text-vapp-text-primary text-[90%] font-medium");
            // The trigger holds only a question-mark icon, so the aria-label gives it an
            // accessible name.
            buttonBuilder.AddAttribute(35, "aria-label", Localizer["SearchOutput.Help"]);
            buttonBuilder.AddMarkupContent(36, "<i class=\"fa-solid fa-question\"></i>");
            buttonBuilder.CloseElement();
            buttonBuilder.CloseElement();
            buttonBuilder.CloseElement();
        }));
        builder.AddAttribute(37, "MenuFragment", (RenderFragment)(menuBuilder =>
        {
            menuBuilder.OpenElement(38, "div");
            // role=menu plus its own aria-label lets assistive technology announce the popup as
            // the search helper.
            menuBuilder.AddAttribute(39, "class", "popup-window w-[20rem] text-sm text-vapp-text-primary");
            menuBuilder.AddAttribute(40, "role", "menu");
            menuBuilder.AddAttribute(41, "aria-label", Localizer["SearchOutput.SearchHelper"]);
            menuBuilder.OpenElement(42, "div");
            menuBuilder.AddAttribute(43, "class", "p-4 space-y-3");

            menuBuilder.OpenElement(44, "div");
            menuBuilder.AddAttribute(45, "class", "flex gap-3 items-start");
            // Each row pairs hard-coded key names (here Tab and Shift + Tab) with a localized
            // description; the key names themselves are not translated.
            menuBuilder.AddMarkupContent(46, "<div class=\"flex flex-wrap gap-1 items-center text-[75%] font-semibold uppercase tracking-wide\"><div class=\"flex items-center justify-center px-2 h-6 rounded-md shadow bg-vapp-surface-3 text-vapp-text-primary\">Tab</div>\n\t\t\t\t\t\t\t<span class=\"text-vapp-text-muted text-xs\">/</span>\n\t\t\t\t\t\t\t<div class=\"flex items-center justify-center px-2 h-6 rounded-md shadow bg-vapp-surface-3 text-vapp-text-primary\">Shift + Tab</div></div>\n\t\t\t\t\t\t");
            menuBuilder.OpenElement(47, "div");
            menuBuilder.AddAttribute(48, "class", "text-sm leading-tight flex-1");
            menuBuilder.AddContent(49, Localizer["SearchOutput.CycleResultTabs"]);
            menuBuilder.CloseElement();
            menuBuilder.CloseElement();
            menuBuilder.AddMarkupContent(50, "\n\t\t\t\t\t");

            menuBuilder.OpenElement(51, "div");
            menuBuilder.AddAttribute(52, "class", "flex gap-3 items-start");
            // Shift with either arrow is listed separately from the plain arrows, which the bar
            // captions as moving, and is described as jumping between sections.
            menuBuilder.AddMarkupContent(53, "<div class=\"flex flex-wrap gap-1 items-center text-[75%] font-semibold uppercase tracking-wide\"><div class=\"flex items-center justify-center px-2 h-6 rounded-md shadow bg-vapp-surface-3 text-vapp-text-primary\">Shift</div>\n\t\t\t\t\t\t\t<span class=\"text-vapp-text-muted text-xs\">+</span>\n\t\t\t\t\t\t\t<div class=\"flex items-center justify-center w-6 h-6 rounded-md shadow bg-vapp-surface-3 text-vapp-text-primary\"><i class=\"fas fa-arrow-up\"></i></div>\n\t\t\t\t\t\t\t<span class=\"text-vapp-text-muted text-xs\">/</span>\n\t\t\t\t\t\t\t<div class=\"flex items-center justify-center w-6 h-6 rounded-md shadow bg-vapp-surface-3 text-vapp-text-primary\"><i class=\"fas fa-arrow-down\"></i></div></div>\n\t\t\t\t\t\t");
            menuBuilder.OpenElement(54, "div");
            menuBuilder.AddAttribute(55, "class", "text-sm leading-tight flex-1");
            menuBuilder.AddContent(56, Localizer["SearchOutput.JumpBetweenSections"]);
            menuBuilder.CloseElement();
            menuBuilder.CloseElement();
            menuBuilder.AddMarkupContent(57, "\n\t\t\t\t\t");

            menuBuilder.OpenElement(58, "div");
            menuBuilder.AddAttribute(59, "class", "flex gap-3 items-start");
            // Shift with PgUp or PgDn follows the same layout as the rows above: key caps joined
            // by muted + and / separators.
            menuBuilder.AddMarkupContent(60, "<div class=\"flex flex-wrap gap-1 items-center text-[75%] font-semibold uppercase tracking-wide\"><div class=\"flex items-center justify-center px-2 h-6 rounded-md shadow bg-vapp-surface-3 text-vapp-text-primary\">Shift</div>\n\t\t\t\t\t\t\t<span class=\"text-vapp-text-muted text-xs\">+</span>\n\t\t\t\t\t\t\t<div class=\"flex items-center justify-center px-2 h-6 rounded-md shadow bg-vapp-surface-3 text-vapp-text-primary\">PgUp</div>\n\t\t\t\t\t\t\t<span class=\"text-vapp-text-muted text-xs\">/</span>\n\t\t\t\t\t\t\t<div class=\"flex items-center justify-center px-2 h-6 rounded-md shadow bg-vapp-surface-3 text-vapp-text-primary\">PgDn</div></div>\n\t\t\t\t\t\t");
            menuBuilder.OpenElement(61, "div");
            menuBuilder.AddAttribute(62, "class", "text-sm leading-tight flex-1");
            menuBuilder.AddContent(63, Localizer["SearchOutput.JumpToSectionBounds"]);
            menuBuilder.CloseElement();
            menuBuilder.CloseElement();

            // Closes the padding wrapper and then the popup container, leaving only the
            // MenuControl and the outer bar to close.
            menuBuilder.CloseElement();
            menuBuilder.CloseElement();
        }));
        builder.CloseComponent();

        // Closes the outer bar opened at the top; each OpenElement in the method has exactly one
        // matching CloseElement.
        builder.CloseElement();
    }
}
