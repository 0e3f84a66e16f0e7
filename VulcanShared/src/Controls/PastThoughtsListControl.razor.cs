/*
 * Renders a strip of past thoughts along the bottom of the brain view, each as a ThoughtControl
 * that navigates to its thought's brain route when clicked. The strip's colours come from the
 * cascaded interaction context, and item width is capped by the BrainSettings parameter. The strip
 * gets narrower when the selection panel is visible. Script functions initialise the strip once,
 * sync accessory lists after every render, and reset its scroll whenever the subscribed brain
 * context raises ActivatingThought. That subscription follows the context across parameter updates
 * and is released on disposal.
 */
using VulcanShared.Model.Orion;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using WelreLio.Client;
using WelreLio.Core;
using WelreLio.Core.Model;
using VulcanShared.Control;
using Venus;
using WelreLio.Sys;

namespace VulcanShared.Controls;

public class PastThoughtsListControl : ComponentBase, IDisposable
{
    [Inject]
    private VulcanJS VulcanJS { get; set; }

    [Inject]
    private NavigationManager NavigationManager { get; set; }

    [Parameter]
    public List<Thought> PastThoughts { get; set; }

    [Parameter]
    public Guid BrainId { get; set; }

    [Parameter]
    public bool IsSelectionPanelVisible { get; set; }

    [Parameter]
    public BrainSettings BrainSettings { get; set; }

    [CascadingParameter]
    public IInteractionContext InteractionContext { get; set; }

    private BrainSettings.ColorSettings BrainColors => InteractionContext.BrainSettings.Colors;

    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        builder.OpenElement(0, "div");
        builder.AddAttribute(1, "class", "past-thoughts-list-container min-h-[1.5rem] z-10 hidden sm:flex absolute gap-1 right-0 bottom-0 overflow-x-hidden transition-all ease-in-out duration-300 backdrop-blur-xl border");
        builder.AddAttribute(2, "style", GetContainerStyle());
        // Static markup for the scroll buttons; it carries no Blazor event handlers.
        builder.AddMarkupContent(3, "<div class=\"past-thoughts-list-scroll-buttons text-xs ml-1 flex gap-1 items-center\"><div class=\"past-thoughts-list-scroll-left bg-[#00000058] hover:bg-[#00000089] flex items-center text-tcolor-faded hover:text-tcolor-white rounded h-fit py-0.5 px-0 transition duration-150 ease-out cursor-pointer\"><i class=\"fas fa-fw fa-caret-left\"></i></div>\n        \n        <div class=\"past-thoughts-list-scroll-right bg-[#00000058] hover:bg-[#00000089] flex items-center text-tcolor-faded hover:text-tcolor-white rounded h-fit py-0.5 px-0 transition duration-150 ease-out cursor-pointer\"><i class=\"fas fa-fw fa-caret-right\"></i></div></div>\n\n    ");
        builder.OpenElement(4, "div");
        // flex-row-reverse lays items out from right to left, so the first thought in PastThoughts
        // sits at the right edge.
        builder.AddAttribute(5, "class", "past-thoughts-list overflow-y-hidden flex flex-row-reverse gap-2 px-2 py-0.5 overflow-hidden items-center w-full h-full");
        foreach (var pastThought in PastThoughts)
        {
            builder.OpenComponent<ThoughtControl>(6);
            builder.AddComponentParameter(7, "DoNotWrap", true);
            builder.AddComponentParameter(8, "MaxWidth", $"{BrainSettings.PastThoughtsListMaxWidth}px");
            builder.AddComponentParameter(9, "Thought", pastThought);
            builder.AddComponentParameter(10, "LinkRelation", default(LinkRelation));
            builder.AddComponentParameter(11, "AddPadding", true);
            // Created with this component as receiver, so Blazor re-renders it after the click.
            // Only BrainId and the clicked thought's Id are set; the other ids are Guid.Empty and
            // both flags are false.
            builder.AddComponentParameter(12, "OnClickCallback", EventCallback.Factory.Create<Thought>(this, thought =>
                NavigationManager.NavigateTo(Utils.GetBrainRoute(BrainId, thought.Id, Guid.Empty, Guid.Empty, Guid.Empty, Guid.Empty, false, false))));
            builder.AddComponentParameter(13, "ShowIconPlaceholder", false);
            builder.AddComponentParameter(14, "UsePinnedAndPastThoughtsListFontSize", true);
            builder.AddComponentParameter(15, "PlaceContextMenuOverlayUnderContentRoot", true);
            builder.CloseComponent();
        }
        builder.CloseElement();
        builder.CloseElement();
    }

    private string GetContainerStyle()
    {
        // The trailing hex digits are appended to the colour string as an alpha byte: 40 is
        // 64/255, about 25% opacity, and 4d below is 77/255, about 30%.
        var bgStyle = $"background-color: {BrainColors.ThoughtBackground.ToRgbString()}40;";
        var borderStyle = $"border-color: {BrainColors.ThoughtText.ToRgbString()}4d;";
        // Only the top border remains, marking the strip's upper edge.
        var bottomStyle = "border-bottom: none; border-right: none; border-left: none;";
        // With the panel visible, the strip leaves room for it. In a 1000px container with a 16px
        // rem, 25% is 250px, which lies inside the 160px to 400px clamp, so the strip is 750px
        // wide.
        var selectionStyle = IsSelectionPanelVisible
            ? "width: calc(100% - clamp(10rem, 25%, 25rem));"
            : "width: 100%;";
        return $"{bgStyle} {borderStyle} {bottomStyle} {selectionStyle}";
    }

    private BrainContext _subscribedBrainContext;

    protected override void OnParametersSet()
    {
        // Keep a stable subscription across re-renders; reattach when the context changes.
        var brainContext = InteractionContext?.BrainContext;
        // Comparing by reference means a re-render with the same context changes nothing, so the
        // handler is never attached twice. Going from context A to B detaches A first, and a null
        // context leaves no subscription.
        if (!ReferenceEquals(brainContext, _subscribedBrainContext))
        {
            if (_subscribedBrainContext != null)
                _subscribedBrainContext.ActivatingThought -= OnActivatingThought;
            _subscribedBrainContext = brainContext;
            if (_subscribedBrainContext != null)
                _subscribedBrainContext.ActivatingThought += OnActivatingThought;
        }
    }

    private void OnActivatingThought(object sender, ActivatingEventArgs e)
    {
        // Not awaited; the script call is dispatched through the renderer's context because the
        // event may fire from elsewhere.
        _ = InvokeAsync(async () => await VulcanJS.PlexAnimatorInvokeVoidAsync("resetPastThoughtsListScroll"));
    }

    protected override async Task OnAfterRenderAsync(bool firstRender)
    {
        if (firstRender)
        {
            // Runs once, before the first sync call below.
            await VulcanJS.PlexAnimatorInvokeVoidAsync("initPastThoughtsList");
        }

        // Runs after every render, including the first.
        await VulcanJS.PlexAnimatorInvokeVoidAsync("syncAccessoryLists");
    }

    public void Dispose()
    {
        if (_subscribedBrainContext != null)
        {
            _subscribedBrainContext.ActivatingThought -= OnActivatingThought;
            _subscribedBrainContext = null;
        }
    }
}
