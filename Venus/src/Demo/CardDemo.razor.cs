/*
 * Renders a demo page of Card variants by building the render tree by hand instead of from Razor
 * markup. Two cards and a CompactButton always render. The button's callback flips _showMore, and
 * the remaining cards are emitted only while it is true. One of those cards carries an OnClick
 * callback routed to HandleCardClick, which bumps _clickCount and asks for a rerender, after which
 * that card's child content shows the count. Both fields live on the component instance, so they
 * persist across renders of this component.
 */
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Venus.Controls;

namespace Venus.Demo;

/// <summary>
/// Derives from ComponentBase directly and overrides BuildRenderTree, so there is no markup
/// template; every element and component opened here must be closed in matching order.
/// </summary>
public class CardDemo : ComponentBase
{
    /// <summary>
    /// Number of times the clickable card has been clicked; while it is 0 the count paragraph is
    /// left out of that card.
    /// </summary>
    private int _clickCount = 0;
    /// <summary>
    /// When false, only the first two cards and the toggle button render; each click of the button
    /// flips it.
    /// </summary>
    private bool _showMore = false;

    /// <summary>
    /// Sequence numbers are literal constants tied to their place in the code, rising from 0 to 133
    /// with none reused, including inside the child fragments. The diff matches frames between
    /// renders by these numbers, so when the _showMore block appears or disappears, the frames
    /// before and after it still line up. Numbers produced by a running counter would shift
    /// whenever a branch is skipped and make the diff pair unrelated frames. New items should take
    /// fresh numbers rather than renumbering existing ones.
    /// </summary>
    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        // Markup content is inserted as raw HTML without escaping, so a static heading is a single
        // frame rather than separate element frames; any text added this way must already be valid
        // HTML.
        builder.AddMarkupContent(0, "<div class=\"h2 py-6\">Card</div>\n\n");
        // Outer column container; it stays open until the last CloseElement of the method, so
        // every card, the button and the conditional block become its children.
        builder.OpenElement(1, "div");
        builder.AddAttribute(2, "class", "flex flex-col gap-6");

        builder.AddMarkupContent(3, "<div class=\"text-sm font-medium text-vapp-text-muted mb-2\">Basic Card</div>\n    ");
        // Parameter names are plain strings matched at runtime to Card's parameter properties; a
        // misspelled name is not caught at compile time and makes Blazor throw when it sets the
        // card's parameters.
        builder.OpenComponent<Card>(4);
        builder.AddComponentParameter(5, "Title", "Simple Card");
        builder.AddComponentParameter(6, "Subtitle", "A basic card with title and subtitle");
        // ChildContent is passed as a RenderFragment delegate that Card invokes where it places
        // its body, and the lambda's own builder writes into that spot. A new delegate is created
        // on every render, so Blazor treats the parameter as possibly changed and the card
        // rerenders whenever this component does.
        builder.AddAttribute(7, "ChildContent", new RenderFragment(content =>
        {
            content.AddMarkupContent(8, "<p class=\"text-sm\">This is a simple card with just a title, subtitle, and some content.</p>");
        }));
        builder.CloseComponent();
        // Whitespace text node between the always-shown items, carried over from the markup
        // layout; the cards inside the conditional block have none between them.
        builder.AddMarkupContent(9, "\n\n    ");

        builder.AddMarkupContent(10, "<div class=\"text-sm font-medium text-vapp-text-muted mb-2\">Card with Hero Image (Dark Background)</div>\n    ");
        builder.OpenComponent<Card>(11);
        builder.AddComponentParameter(12, "Title", "Mountain Vista");
        builder.AddComponentParameter(13, "Subtitle", "Beautiful mountain scenery");
        builder.AddComponentParameter(14, "HeroImageUrl", "https://images.unsplash.com/photo-1506905925346-21bda4d32df4?w=800&h=400&fit=crop");
        builder.AddComponentParameter(15, "ShowTitleOnHero", true);
        builder.AddAttribute(16, "ChildContent", new RenderFragment(content =>
        {
            content.AddMarkupContent(17, "<p class=\"text-sm\">The title and subtitle are displayed on top of the hero image. Text color automatically adjusts based on image brightness.</p>");
        }));
        builder.CloseComponent();
        builder.AddMarkupContent(18, "\n\n    ");

        // The toggle button sits outside the conditional block, so its place in the tree and its
        // sequence numbers are the same whether the extra cards are shown or not.
        builder.OpenComponent<CompactButton>(19);
        // Icon and label are recomputed from _showMore on every render: with _showMore false the
        // button shows chevron-down and "Show More", and after one click chevron-up and "Show
        // Less".
        builder.AddComponentParameter(20, "FAIcon", _showMore ? "chevron-up" : "chevron-down");
        builder.AddComponentParameter(21, "Label", _showMore ? "Show Less" : "Show More");
        builder.AddComponentParameter(22, "ShowLabel", true);
        // The callback's receiver is this component, so after the lambda runs, Blazor routes the
        // event through the component's own event handling, which for ComponentBase requests a
        // render. That is why the lambda only flips the flag and never calls StateHasChanged.
        builder.AddComponentParameter(23, "OnClickCallback", EventCallback.Factory.Create(this, () => { _showMore = !_showMore; }));
        builder.CloseComponent();

        // Everything inside this block is emitted only when _showMore is true; on a toggle back to
        // false these frames are removed by the diff while the button and first two cards keep
        // theirs.
        if (_showMore)
        {
            builder.AddMarkupContent(24, "<div class=\"text-sm font-medium text-vapp-text-muted mb-2\">Card with Hero Image (Light Background)</div>\n    ");
            builder.OpenComponent<Card>(25);
            builder.AddComponentParameter(26, "Title", "Snowy Peaks");
            builder.AddComponentParameter(27, "Subtitle", "Winter wonderland");
            builder.AddComponentParameter(28, "HeroImageUrl", "https://images.unsplash.com/photo-1491002052546-bf38f186af56?w=800&h=400&fit=crop");
            builder.AddComponentParameter(29, "ShowTitleOnHero", true);
            builder.AddAttribute(30, "ChildContent", new RenderFragment(content =>
            {
                content.AddMarkupContent(31, "<p class=\"text-sm\">For light images, the text color will be black for better contrast.</p>");
            }));
            builder.CloseComponent();

            builder.AddMarkupContent(32, "<div class=\"text-sm font-medium text-vapp-text-muted mb-2\">Left Hero (Auto - adapts to container width)</div>\n    ");
            builder.OpenComponent<Card>(33);
            builder.AddComponentParameter(34, "Title", "Forest Path");
            builder.AddComponentParameter(35, "Subtitle", "A walk through nature");
            builder.AddComponentParameter(36, "HeroImageUrl", "https://images.unsplash.com/photo-1448375240586-882707db888b?w=400&h=600&fit=crop");
            // This card and the next two pass HeroPosition.Auto, Left and Top in turn, so the
            // three placements can be compared one after another.
            builder.AddComponentParameter(37, "HeroPosition", HeroPosition.Auto);
            builder.AddComponentParameter(38, "ShowTitleOnHero", true);
            builder.AddAttribute(39, "ChildContent", new RenderFragment(content =>
            {
                content.AddMarkupContent(40, "<p class=\"text-sm\">When the container is wide enough, the hero image displays on the left side. Resize the window to see it switch to top placement when narrow.</p>\n        ");
                // The greater-than sign is written as &gt; because markup content is not escaped
                // by the builder.
                content.AddMarkupContent(41, "<p class=\"text-sm mt-2 text-vapp-text-muted\">HeroPosition.Auto uses left layout when container width &gt; 500px.</p>");
            }));
            builder.CloseComponent();

            builder.AddMarkupContent(42, "<div class=\"text-sm font-medium text-vapp-text-muted mb-2\">Left Hero (Forced - always left when wide)</div>\n    ");
            builder.OpenComponent<Card>(43);
            builder.AddComponentParameter(44, "Title", "City Skyline");
            builder.AddComponentParameter(45, "Subtitle", "Urban architecture");
            builder.AddComponentParameter(46, "HeroImageUrl", "https://images.unsplash.com/photo-1480714378408-67cf0d13bc1b?w=400&h=500&fit=crop");
            builder.AddComponentParameter(47, "HeroPosition", HeroPosition.Left);
            builder.AddComponentParameter(48, "HeroWidthPercent", 35);
            builder.AddComponentParameter(49, "ShowTitleOnHero", true);
            builder.AddComponentParameter(50, "ShowShadow", true);
            builder.AddAttribute(51, "ChildContent", new RenderFragment(content =>
            {
                content.AddMarkupContent(52, "<p class=\"text-sm\">This card forces left hero placement (falls back to top when narrow). The hero width is set to 35% of the card width.</p>\n        ");
                content.AddMarkupContent(53, "<div class=\"flex gap-2 flex-wrap mt-3\"><span class=\"px-2 py-1 text-xs rounded-full bg-vapp-surface-selected text-vapp-accent-secondary\">Architecture</span>\n            <span class=\"px-2 py-1 text-xs rounded-full bg-vapp-surface-3 text-vapp-accent-warning\">Urban</span></div>");
            }));
            builder.CloseComponent();

            builder.AddMarkupContent(54, "<div class=\"text-sm font-medium text-vapp-text-muted mb-2\">Top Hero (Forced - always top)</div>\n    ");
            builder.OpenComponent<Card>(55);
            builder.AddComponentParameter(56, "Title", "Ocean Sunset");
            builder.AddComponentParameter(57, "Subtitle", "Peaceful evening");
            builder.AddComponentParameter(58, "HeroImageUrl", "https://images.unsplash.com/photo-1507525428034-b723cf961d3e?w=800&h=300&fit=crop");
            builder.AddComponentParameter(59, "HeroPosition", HeroPosition.Top);
            builder.AddComponentParameter(60, "ShowTitleOnHero", true);
            builder.AddAttribute(61, "ChildContent", new RenderFragment(content =>
            {
                content.AddMarkupContent(62, "<p class=\"text-sm\">This card always displays the hero at the top regardless of container width. Useful for landscape-oriented images.</p>");
            }));
            builder.CloseComponent();

            builder.AddMarkupContent(63, "<div class=\"text-sm font-medium text-vapp-text-muted mb-2\">Left Hero + Two Sections (divider extends full height)</div>\n    ");
            builder.OpenComponent<Card>(64);
            builder.AddComponentParameter(65, "Title", "Mountain Lake");
            builder.AddComponentParameter(66, "Subtitle", "Serene waters");
            builder.AddComponentParameter(67, "HeroImageUrl", "https://images.unsplash.com/photo-1439066615861-d1af74d74000?w=400&h=500&fit=crop");
            builder.AddComponentParameter(68, "HeroPosition", HeroPosition.Left);
            builder.AddComponentParameter(69, "HeroWidthPercent", 30);
            builder.AddComponentParameter(70, "ShowTitleOnHero", true);
            // Cards with TwoSectionLayout supply SectionOneContent and SectionTwoContent fragments
            // instead of ChildContent, each built by its own lambda with its own sequence numbers.
            builder.AddComponentParameter(71, "TwoSectionLayout", true);
            builder.AddComponentParameter(72, "FirstColumnPercent", 40);
            builder.AddComponentParameter(73, "ShowShadow", true);
            builder.AddAttribute(74, "SectionOneContent", new RenderFragment(content =>
            {
                content.AddMarkupContent(75, "<div class=\"flex flex-col gap-2\"><div class=\"text-xs font-semibold uppercase text-vapp-text-muted\">Details</div>\n                <div class=\"flex items-center gap-2\"><i class=\"fas fa-map-marker-alt text-vapp-text-muted\"></i>\n                    <span class=\"text-sm\">Swiss Alps</span></div>\n                <div class=\"flex gap-2 flex-wrap mt-2\"><span class=\"px-2 py-1 text-xs rounded-full bg-vapp-surface-selected text-vapp-accent-primary\">Lake</span>\n                    <span class=\"px-2 py-1 text-xs rounded-full bg-vapp-surface-3 text-vapp-accent-success\">Mountains</span></div></div>");
            }));
            builder.AddAttribute(76, "SectionTwoContent", new RenderFragment(content =>
            {
                content.AddMarkupContent(77, "<div class=\"flex flex-col gap-2\"><div class=\"text-xs font-semibold uppercase text-vapp-text-muted\">Description</div>\n                <p class=\"text-sm\">This demonstrates left hero with two-section layout. The divider between hero and content extends the full height of the card.</p></div>");
            }));
            builder.CloseComponent();

            builder.AddMarkupContent(78, "<div class=\"text-sm font-medium text-vapp-text-muted mb-2\">Card with Custom Colors</div>\n    ");
            builder.OpenComponent<Card>(79);
            builder.AddComponentParameter(80, "Title", "Colorful Card");
            builder.AddComponentParameter(81, "Subtitle", "Custom foreground and background colors");
            builder.AddComponentParameter(82, "ShowColoredBackground", true);
            // Colors are passed as CSS color strings; the child paragraph below also sets the same
            // foreground color inline in its own style attribute.
            builder.AddComponentParameter(83, "BackgroundColor", "rgba(59, 130, 246, 0.2)");
            builder.AddComponentParameter(84, "ForegroundColor", "#1d4ed8");
            builder.AddAttribute(85, "ChildContent", new RenderFragment(content =>
            {
                content.AddMarkupContent(86, "<p class=\"text-sm\" style=\"color: #1d4ed8;\">Content inherits the color scheme. This card has a blue theme.</p>");
            }));
            builder.CloseComponent();

            builder.AddMarkupContent(87, "<div class=\"text-sm font-medium text-vapp-text-muted mb-2\">Two-Section Layout (resize window to see responsive behavior)</div>\n    ");
            builder.OpenComponent<Card>(88);
            builder.AddComponentParameter(89, "Title", "Two Sections");
            builder.AddComponentParameter(90, "Subtitle", "Side-by-side when wide, stacked when narrow");
            builder.AddComponentParameter(91, "TwoSectionLayout", true);
            // NarrowWidthCutoff and FirstColumnPercent are plain int values: this card passes 500
            // and 35, and the combined card further down passes 600 and 40.
            builder.AddComponentParameter(92, "NarrowWidthCutoff", 500);
            builder.AddComponentParameter(93, "FirstColumnPercent", 35);
            builder.AddAttribute(94, "SectionOneContent", new RenderFragment(content =>
            {
                content.AddMarkupContent(95, "<div class=\"flex flex-col gap-2\"><div class=\"text-xs font-semibold uppercase text-vapp-text-muted\">Section One</div>\n                <p class=\"text-sm\">This is the first section. It contains metadata, labels, or navigation.</p>\n                <div class=\"flex gap-2 flex-wrap\"><span class=\"px-2 py-1 text-xs rounded bg-vapp-surface-3\">Tag 1</span>\n                    <span class=\"px-2 py-1 text-xs rounded bg-vapp-surface-3\">Tag 2</span></div></div>");
            }));
            builder.AddAttribute(96, "SectionTwoContent", new RenderFragment(content =>
            {
                content.AddMarkupContent(97, "<div class=\"flex flex-col gap-2\"><div class=\"text-xs font-semibold uppercase text-vapp-text-muted\">Section Two</div>\n                <p class=\"text-sm\">This is the second section. It typically contains the main content, notes, or attachments.</p>\n                <p class=\"text-sm\">Lorem ipsum dolor sit amet, consectetur adipiscing elit. Sed do eiusmod tempor incididunt ut labore et dolore magna aliqua.</p></div>");
            }));
            builder.CloseComponent();

            builder.AddMarkupContent(98, "<div class=\"text-sm font-medium text-vapp-text-muted mb-2\">Hero Image + Two-Section Layout</div>\n    ");
            builder.OpenComponent<Card>(99);
            builder.AddComponentParameter(100, "Title", "Complete Card");
            builder.AddComponentParameter(101, "Subtitle", "All features combined");
            builder.AddComponentParameter(102, "HeroImageUrl", "https://images.unsplash.com/photo-1682687220742-aba13b6e50ba?w=800&h=300&fit=crop");
            builder.AddComponentParameter(103, "ShowTitleOnHero", true);
            builder.AddComponentParameter(104, "TwoSectionLayout", true);
            builder.AddComponentParameter(105, "NarrowWidthCutoff", 600);
            builder.AddComponentParameter(106, "FirstColumnPercent", 40);
            builder.AddComponentParameter(107, "ShowShadow", true);
            builder.AddAttribute(108, "SectionOneContent", new RenderFragment(content =>
            {
                content.AddMarkupContent(109, "<div class=\"flex flex-col gap-2 mt-2\"><div class=\"flex items-center gap-2\"><i class=\"fas fa-calendar text-vapp-text-muted\"></i>\n                    <span class=\"text-sm\">December 5, 2025</span></div>\n                <div class=\"flex items-center gap-2\"><i class=\"fas fa-user text-vapp-text-muted\"></i>\n                    <span class=\"text-sm\">John Doe</span></div>\n                <div class=\"flex gap-2 flex-wrap mt-2\"><span class=\"px-2 py-1 text-xs rounded-full bg-vapp-surface-3 text-vapp-accent-success\">Nature</span>\n                    <span class=\"px-2 py-1 text-xs rounded-full bg-vapp-surface-selected text-vapp-accent-primary\">Travel</span></div></div>");
            }));
            builder.AddAttribute(110, "SectionTwoContent", new RenderFragment(content =>
            {
                content.AddMarkupContent(111, "<div class=\"flex flex-col gap-2\"><p class=\"text-sm\">This card demonstrates the full functionality: a hero image with title overlay, two-section responsive layout, and custom styling.</p>\n                <p class=\"text-sm text-vapp-text-muted\">The layout automatically adjusts when the container width changes. Try resizing the window!</p></div>");
            }));
            builder.CloseComponent();

            builder.AddMarkupContent(112, "<div class=\"text-sm font-medium text-vapp-text-muted mb-2\">Clickable Card</div>\n    ");
            builder.OpenComponent<Card>(113);
            builder.AddComponentParameter(114, "Title", "Click Me!");
            builder.AddComponentParameter(115, "Subtitle", "This card has a click handler");
            // Binds the parameterless HandleCardClick with this component as receiver; Card
            // invokes it when it raises OnClick.
            builder.AddComponentParameter(116, "OnClick", EventCallback.Factory.Create(this, HandleCardClick));
            builder.AddComponentParameter(117, "ShowShadow", true);
            builder.AddAttribute(118, "ChildContent", new RenderFragment(content =>
            {
                content.AddMarkupContent(119, "<p class=\"text-sm\">Hover over this card to see the cursor change. Click to trigger an action.</p>");
                // Evaluated when the fragment runs, which happens during Card's render, so the
                // count read is the value at that moment; at 0 nothing is added and sequence
                // numbers 120 to 124 are simply absent from the tree.
                if (_clickCount > 0)
                {
                    content.OpenElement(120, "p");
                    content.AddAttribute(121, "class", "text-sm mt-2 text-vapp-accent-success");
                    content.AddContent(122, "Clicked ");
                    // AddContent with an int renders its text form, so after three clicks the
                    // paragraph reads "Clicked 3 time(s)!". These are text frames, not markup, so
                    // their content is escaped.
                    content.AddContent(123, _clickCount);
                    content.AddContent(124, " time(s)!");
                    content.CloseElement();
                }
            }));
            builder.CloseComponent();

            builder.AddMarkupContent(125, "<div class=\"text-sm font-medium text-vapp-text-muted mb-2\">Card without Border</div>\n    ");
            // Wrapper div with its own padding and surface background, so the borderless card has
            // a contrasting area around it; it is closed right after the card.
            builder.OpenElement(126, "div");
            builder.AddAttribute(127, "class", "p-4 bg-vapp-surface-3 rounded-lg");
            builder.OpenComponent<Card>(128);
            builder.AddComponentParameter(129, "Title", "Borderless Card");
            builder.AddComponentParameter(130, "Subtitle", "Useful for nested contexts");
            builder.AddComponentParameter(131, "ShowBorder", false);
            builder.AddAttribute(132, "ChildContent", new RenderFragment(content =>
            {
                content.AddMarkupContent(133, "<p class=\"text-sm\">This card has no border, making it suitable for placement inside other containers.</p>");
            }));
            builder.CloseComponent();
            // Closes the wrapper div; the outer column opened at the start stays open until after
            // the conditional block.
            builder.CloseElement();
        }

        // Closes the outer column container; it must come after the conditional block so the extra
        // cards are nested inside it whenever they render.
        builder.CloseElement();
    }

    /// <summary>
    /// Handler for the clickable card: increments the counter and requests a render so the card's
    /// child content picks up the new value.
    /// </summary>
    private void HandleCardClick()
    {
        _clickCount++;
        // Queues a render of this component so the Clicked paragraph appears or updates; the
        // EventCallback's receiver also requests a render once this method returns.
        StateHasChanged();
    }
}
