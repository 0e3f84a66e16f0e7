/*
 * Renders one link as a clickable row and shows the link's name on top of a coloured line. It can
 * also show a checkmark when selected, and the names of the two thoughts the link joins.
 * OnParametersSetAsync resolves the link name each time parameters are set. It uses the link's own
 * name first, then the name of the link found by its TypeId, and otherwise an empty string. It
 * fetches the thought names only when ShowThoughtNames is on. Colours are read from the cascaded
 * InteractionContext's brain settings on every render. A click sends the link Id and the mouse
 * arguments out through OnLinkClickedCallback.
 */
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using System;
using System.Threading.Tasks;
using WelreLio.Client;
using WelreLio.Core.Model;
using WelreLio.Graphics;

namespace VulcanShared.Controls;

public class LinkControl : ComponentBase
{
    /// <summary>
    /// Set by OnParametersSetAsync. When ShowThoughtNames is on, an empty value drops the middle
    /// span so only the two thought names show.
    /// </summary>
    private string _linkName;
    /// <summary>
    /// Refreshed only while ShowThoughtNames is true. It is an empty string when the lookup returns
    /// no thought.
    /// </summary>
    private string _thoughtNameA;
    private string _thoughtNameB;

    protected override void BuildRenderTree(RenderTreeBuilder __builder)
    {
        __builder.OpenElement(0, "div");
        __builder.AddAttribute(1, "keyboard-selectable");
        // A fixed h-7 row in the plain layout. With thought names it becomes h-auto with a min-h-7
        // floor.
        __builder.AddAttribute(2, "class", "thought-control w-full px-1 py-1 " + (ShowThoughtNames ? "h-auto min-h-7" : "h-7") + " border border-transparent leading-tight rounded cursor-pointer");
        __builder.AddAttribute<MouseEventArgs>(3, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, new Func<MouseEventArgs, Task>(HandleLinkClickedAsync)));
        // Suppresses the browser's own context menu on right click over the row.
        __builder.AddEventPreventDefaultAttribute(4, "oncontextmenu", true);
        __builder.OpenElement(5, "div");
        __builder.AddAttribute(6, "class", "flex place-items-center relative h-full");
        // A full-width, absolutely positioned border that draws the link line behind the row. Its
        // z-45 keeps it under the z-50 checkmark and label.
        __builder.OpenElement(7, "div");
        __builder.AddAttribute(8, "class", "absolute w-full text justify-center border z-45");
        __builder.AddAttribute(9, "style", LinkColorStyle);
        __builder.CloseElement();
        if (IsSelected)
        {
            __builder.OpenElement(10, "div");
            __builder.AddAttribute(11, "class", "w-6 z-50");
            __builder.OpenElement(12, "i");
            __builder.AddAttribute(13, "class", "fas fa-fw fa-check rounded-full");
            __builder.AddAttribute(14, "style", CheckmarkColorStyle);
            __builder.CloseElement();
            __builder.CloseElement();
        }
        else
            __builder.AddMarkupContent(15, "<div class=\"ml-6\"></div>");
        __builder.OpenElement(16, "div");
        __builder.AddAttribute(17, "class", "w-fit place-items-center center rounded px-1 z-50");
        __builder.AddAttribute(18, "style", LabelColorStyle);
        // Lays out thought A, the link name and thought B in one row, padded with non-breaking
        // spaces.
        if (ShowThoughtNames)
        {
            __builder.OpenElement(19, "div");
            __builder.AddAttribute(20, "class", "flex items-center gap-1 text-sm");
            __builder.AddAttribute(21, "style", "overflow: hidden; text-overflow: ellipsis;");
            __builder.OpenElement(22, "span");
            __builder.AddAttribute(23, "class", "text-xs opacity-40");
            __builder.AddContent(24, _thoughtNameA);
            __builder.AddContent(25, " \u00A0");
            __builder.CloseElement();
            if (!string.IsNullOrEmpty(_linkName))
            {
                __builder.OpenElement(26, "span");
                __builder.AddAttribute(27, "class", "font-medium");
                __builder.AddContent(28, _linkName);
                __builder.CloseElement();
            }
            __builder.OpenElement(29, "span");
            __builder.AddAttribute(30, "class", "text-xs opacity-40");
            __builder.AddContent(31, "\u00A0 ");
            __builder.AddContent(32, _thoughtNameB);
            __builder.CloseElement();
            __builder.CloseElement();
        }
        else
        {
            __builder.OpenElement(33, "div");
            __builder.AddAttribute(34, "style", "overflow: hidden; text-overflow: ellipsis;");
            __builder.AddContent(35, _linkName);
            __builder.CloseElement();
        }
        __builder.CloseElement();
        __builder.CloseElement();
        __builder.CloseElement();
    }

    /// <summary>
    /// Set the link to be presented with the inner text as the link name.
    /// </summary>
    [Parameter]
    public Link Link { get; set; }

    /// <summary>
    /// When true, a checkmark is rendered in front of the label.
    /// </summary>
    [Parameter]
    public bool IsSelected { get; set; }

    /// <summary>
    /// The default link color used if the link does not specify one. This definition allows
    /// the control to present the correct color if the user changes the default link color in a brain.
    /// </summary>
    [Parameter]
    public string DefaultLinkColorStyle { get; set; }

    [Parameter]
    public EventCallback<LinkClickedEventArgs> OnLinkClickedCallback { get; set; }

    [Parameter]
    public bool ShowThoughtNames { get; set; }


    [CascadingParameter]
    public IInteractionContext InteractionContext { get; set; }

    /// <summary>
    /// Needs a cascaded IInteractionContext; the brain context and the colour settings are all
    /// reached through it.
    /// </summary>
    private BrainContext BrainContext => InteractionContext.BrainContext;

    /// <summary>
    /// Both colours come from welrelio settings on each render, so a settings change shows on the
    /// next render.
    /// </summary>
    private Color TextCol => InteractionContext.BrainSettings.Colors.ThoughtText;
    private Color BackgroundColor => InteractionContext.BrainSettings.Colors.ThoughtBackground;
    

    private string TextColorStyle
    {
        get
        {
            return $"color: {TextCol.ToCssRgba()}; ";
        }
    }

    private string CheckmarkColorStyle
    {
        get
        {
            // Four 1px diagonal shadows with a 2px blur, in the background colour, outline the
            // checkmark so it stays visible over the link line.
            return $"text-shadow: -1px 1px 2px {BackgroundColor.ToCssRgba()}," +
                $"1px 1px 2px {BackgroundColor.ToCssRgba()}," +
                $"1px -1px 2px {BackgroundColor.ToCssRgba()}," +
                $"-1px -1px 2px {BackgroundColor.ToCssRgba()};" +
                $"color: {TextCol.ToCssRgba()};";
        }
    }

    private string LinkColorStyle
    {
        get
        {
            // Uses the link's own colour at 0.5 alpha. Otherwise DefaultLinkColorStyle is inserted
            // as given, so it must already be a valid CSS colour value.
            if (Link.Color.HasValue)
                return $"border-color: {Link.Color.Value.ToCssRgba(0.5)}; ";

            return $"border-color: {DefaultLinkColorStyle}; ";
        }
    }

    private string LabelColorStyle
    {
        get
        {
            var colorStyle = TextColorStyle;
            // Gives the label a background at 0.7 alpha behind the thought text colour, so the
            // label stands out from the line beneath it.
            return colorStyle + $"background-color: {BackgroundColor.ToCssRgba(0.7)}; ";
        }
    }


    /// <summary>
    /// Awaits the name lookup and then each thought lookup in turn. The thought names are not
    /// cleared when ShowThoughtNames is off.
    /// </summary>
    protected override async Task OnParametersSetAsync()
    {
        _linkName = await GetLinkNameAsync();

        if (ShowThoughtNames)
        {
            var thoughtA = (await BrainContext.GetThoughtAsync(Link.ThoughtIdA, false)).Thought;
            var thoughtB = (await BrainContext.GetThoughtAsync(Link.ThoughtIdB, false)).Thought;

            _thoughtNameA = thoughtA?.CleanedUpName ?? "";
            _thoughtNameB = thoughtB?.CleanedUpName ?? "";
        }
    }

    /// <summary>
    /// If Link.Name is "causes", that is returned. If the name is empty and TypeId holds a
    /// non-empty Guid, the link with that Guid is fetched and its Name is used, or an empty string
    /// if none comes back. A null or empty TypeId gives an empty string.
    /// </summary>
    private async Task<string> GetLinkNameAsync()
    {
        if (!string.IsNullOrEmpty(Link.Name))
            return Link.Name;

        if (Link.TypeId.HasValue && Link.TypeId != Guid.Empty)
        {
            var linkType = await BrainContext.GetLinkAsync(Link.TypeId.Value, true);

            return linkType.Link?.Name ?? string.Empty;
        }

        return string.Empty;
    }


    /// <summary>
    /// Wraps the row's click with this link's Id for the parent's callback.
    /// </summary>
    private async Task HandleLinkClickedAsync(MouseEventArgs arg)
    {
        await OnLinkClickedCallback.InvokeAsync(new LinkClickedEventArgs() { LinkId = Link.Id, MouseEventArgs = arg});
    }

    public class LinkClickedEventArgs
    {
        public Guid LinkId { get; set; }
        public MouseEventArgs MouseEventArgs { get; set; }
    }
}
