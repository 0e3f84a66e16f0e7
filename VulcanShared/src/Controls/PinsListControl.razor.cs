/*
 * Renders a strip of pinned thoughts along the top of the brain view, each as a ThoughtControl
 * that navigates to its thought's brain route when clicked. Container colours come from the
 * cascaded interaction context, and item width comes from the BrainSettings parameter. When the
 * selection panel is visible, the width shrinks by the same clamp as the past-thoughts strip.
 * After rendering, a script initialises the list once and syncs accessory lists every time. The
 * scroll buttons come after the list here rather than before it.
 */
using VulcanShared.Model.Orion;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using WelreLio.Core;
using WelreLio.Core.Model;
using WelreLio.Sys;
using VulcanShared.Control;

namespace VulcanShared.Controls;

public class PinsListControl : ComponentBase, IDisposable
{
    [Inject]
    private VulcanJS VulcanJS { get; set; }

    [Inject]
    private NavigationManager NavigationManager { get; set; }

    [Parameter]
    public List<Thought> PinnedThoughts { get; set; }

    [Parameter]
    public Guid BrainId { get; set; }

    [Parameter]
    public bool IsSelectionPanelVisible { get; set; }

    [Parameter]
    public BrainSettings BrainSettings { get; set; }

    [Parameter]
    public string Class { get; set; }

    [CascadingParameter]
    public IInteractionContext InteractionContext { get; set; }

    private BrainSettings.ColorSettings BrainColors => InteractionContext.BrainSettings.Colors;

    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        builder.OpenElement(0, "div");
        // Class is appended after a space; a null Class concatenates as an empty string.
        builder.AddAttribute(1, "class", "pinned-thoughts-list-container min-h-[1.5rem] z-10 hidden sm:flex absolute gap-1 right-0 top-0 overflow-x-hidden transition-all ease-in-out duration-300 backdrop-blur-xl border " + Class);
        builder.AddAttribute(2, "style", GetContainerStyle());
        builder.OpenElement(3, "div");
        builder.AddAttribute(4, "class", "pinned-thoughts-list overflow-y-hidden flex gap-2 px-2 py-0.5 overflow-hidden items-center w-full h-full");
        foreach (var pinnedThought in PinnedThoughts)
        {
            // Each iteration reuses sequence numbers 5 to 14; the key set below tells the diff
            // which pin each group of frames belongs to.
            builder.OpenComponent<ThoughtControl>(5);
            builder.AddComponentParameter(6, "DoNotWrap", true);
            builder.AddComponentParameter(7, "MaxWidth", $"{BrainSettings.PinnedThoughtsListMaxWidth}px");
            builder.AddComponentParameter(8, "Thought", pinnedThought);
            builder.AddComponentParameter(9, "LinkRelation", default(LinkRelation));
            builder.AddComponentParameter(10, "AddPadding", true);
            // The callback re-renders this component after navigation is requested; only BrainId
            // and the clicked thought's Id vary in the route.
            builder.AddComponentParameter(11, "OnClickCallback", EventCallback.Factory.Create<Thought>(this, thought =>
                NavigationManager.NavigateTo(Utils.GetBrainRoute(BrainId, thought.Id, Guid.Empty, Guid.Empty, Guid.Empty, Guid.Empty, false, false))));
            builder.AddComponentParameter(12, "ShowIconPlaceholder", false);
            builder.AddComponentParameter(13, "UsePinnedAndPastThoughtsListFontSize", true);
            builder.AddComponentParameter(14, "PlaceContextMenuOverlayUnderContentRoot", true);
            // Keying by thought Id keeps each ThoughtControl paired with its thought when pins are
            // added, removed or reordered, instead of matching by position.
            builder.SetKey(pinnedThought.Id);
            builder.CloseComponent();
        }
        builder.CloseElement();
        builder.AddMarkupContent(15, "\n\n    ");
        builder.AddMarkupContent(16, "<div class=\"pinned-thoughts-list-scroll-buttons text-xs mr-1 flex gap-1 items-center\"><div class=\"pinned-thoughts-list-scroll-left bg-[#00000058] hover:bg-[#00000089] flex items-center text-tcolor-faded hover:text-tcolor-white rounded h-fit py-0.5 px-0 transition duration-150 ease-out cursor-pointer\"><i class=\"fas fa-fw fa-caret-left\"></i></div>\n\n        <div class=\"pinned-thoughts-list-scroll-right bg-[#00000058] hover:bg-[#00000089] flex items-center text-tcolor-faded hover:text-tcolor-white rounded h-fit py-0.5 px-0 transition duration-150 ease-out cursor-pointer\"><i class=\"fas fa-fw fa-caret-right\"></i></div></div>");
        builder.CloseElement();
    }

    private string GetContainerStyle()
    {
        // Same alpha suffixes as the past-thoughts strip: 40 gives about 25% background opacity,
        // 4d about 30% border opacity.
        var bgStyle = $"background-color: {BrainColors.ThoughtBackground.ToRgbString()}40;";
        var borderStyle = $"border-color: {BrainColors.ThoughtText.ToRgbString()}4d;";
        // Only the bottom border remains, separating the strip from the content below.
        var topStyle = "border-top: none; border-right: none; border-left: none;";
        var selectionStyle = IsSelectionPanelVisible
            ? "width: calc(100% - clamp(10rem, 25%, 25rem));"
            : "width: 100%;";
        return $"{bgStyle} {borderStyle} {topStyle} {selectionStyle}";
    }

    protected override async Task OnAfterRenderAsync(bool firstRender)
    {
        if (firstRender)
        {
            // Runs once on the first render, before the sync call that follows.
            await VulcanJS.PlexAnimatorInvokeVoidAsync("initPinnedThoughtsList");
        }

        await VulcanJS.PlexAnimatorInvokeVoidAsync("syncAccessoryLists");
    }

    /// <summary>
    /// No event subscriptions are held, so there is nothing to release.
    /// </summary>
    public void Dispose()
    {
    }
}
