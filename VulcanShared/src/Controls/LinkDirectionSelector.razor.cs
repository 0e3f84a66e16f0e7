/*
 * Renders a three-way toggle for the Child, Jump and Parent link relations, with localized labels.
 * A highlight element sits behind the segments, and its width and left offset come from
 * GetLinkDirectionBackgroundStyle. A CSS transition slides it when LinkRelation changes. Clicking
 * a segment only reports the chosen relation through LinkRelationChanged. The highlight moves only
 * after the parent passes the new value back in as LinkRelation. IsDisabled fades the control and
 * turns off pointer events.
 */
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using System;
using WelreLio.Core.Model;
using WelreLio.Sys;

namespace VulcanShared.Controls;

public class LinkDirectionSelector : ComponentBase
{
    protected override void BuildRenderTree(RenderTreeBuilder __builder)
    {
        __builder.OpenElement(0, "div");
        // MarginClasses is concatenated as given. Under IsDisabled, pointer-events-none stops the
        // segment clicks from reaching SetLinkRelation.
        __builder.AddAttribute(1, "class", "flex justify-center w-full " + MarginClasses + " transition duration-300 ease-out " + (IsDisabled ? "pointer-events-none opacity-20" : ""));
        __builder.OpenElement(2, "div");
        __builder.AddAttribute(3, "class", "relative flex w-full border border-vapp-border rounded-lg");
        // The sliding highlight. Its transition-all and 300ms duration animate the change in width
        // and left when the selected relation changes.
        __builder.OpenElement(4, "div");
        __builder.AddAttribute(5, "class", "absolute bg-vapp-accent-primary h-full rounded-lg transition-all ease-[cubic-bezier(.17,.67,.18,.94)] duration-300 select-none");
        __builder.AddAttribute(6, "style", GetLinkDirectionBackgroundStyle());
        __builder.CloseElement();
        __builder.AddMarkupContent(7, "\n\n        ");
        __builder.OpenElement(8, "div");
        // The active segment uses the on-accent text colour so it reads against the highlight; the
        // others are muted.
        __builder.AddAttribute(9, "class", "relative flex-1 flex justify-center items-center gap-2 h-8 rounded-l-lg cursor-pointer transition-colors duration-150 select-none " + (LinkRelation == LinkRelation.Child ? "text-vapp-text-on-accent" : "text-vapp-text-muted"));
        __builder.AddAttribute<MouseEventArgs>(10, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => SetLinkRelation(LinkRelation.Child)));
        __builder.AddMarkupContent(11, "<span><i class=\"fa-solid fa-down\"></i></span>\n            ");
        __builder.OpenElement(12, "span");
        __builder.AddContent(13, Localizer["SearchInput.Child"]);
        __builder.CloseElement();
        __builder.CloseElement();
        __builder.AddMarkupContent(14, "\n\n        ");
        // A thin vertical divider between segments.
        __builder.AddMarkupContent(15, "<div class=\"flex flex-col justify-center z-0\"><div class=\"w-px h-5 bg-vapp-border\"></div></div>\n\n        ");
        __builder.OpenElement(16, "div");
        __builder.AddAttribute(17, "class", "relative flex-1 flex justify-center items-center gap-2 h-8 cursor-pointer transition-colors duration-150 select-none " + (LinkRelation == LinkRelation.Jump ? "text-vapp-text-on-accent" : "text-vapp-text-muted"));
        __builder.AddAttribute<MouseEventArgs>(18, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => SetLinkRelation(LinkRelation.Jump)));
        __builder.AddMarkupContent(19, "<span><i class=\"fa-solid fa-left\"></i></span>\n            ");
        __builder.OpenElement(20, "span");
        __builder.AddContent(21, Localizer["SearchInput.Jump"]);
        __builder.CloseElement();
        __builder.CloseElement();
        __builder.AddMarkupContent(22, "\n\n        ");
        __builder.AddMarkupContent(23, "<div class=\"flex flex-col justify-center z-0\"><div class=\"w-px h-5 bg-vapp-border\"></div></div>\n\n        ");
        __builder.OpenElement(24, "div");
        __builder.AddAttribute(25, "class", "relative flex-1 flex justify-center items-center gap-2 h-8 rounded-r-lg cursor-pointer transition-colors duration-150 select-none " + (LinkRelation == LinkRelation.Parent ? "text-vapp-text-on-accent" : "text-vapp-text-muted"));
        __builder.AddAttribute<MouseEventArgs>(26, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => SetLinkRelation(LinkRelation.Parent)));
        __builder.AddMarkupContent(27, "<span><i class=\"fa-solid fa-up\"></i></span>\n            ");
        __builder.OpenElement(28, "span");
        __builder.AddContent(29, Localizer["SearchInput.Parent"]);
        __builder.CloseElement();
        __builder.CloseElement();
        __builder.CloseElement();
        __builder.CloseElement();
    }

    [CascadingParameter]
    public IInteractionContext InteractionContext { get; set; }

    [Parameter]
    public bool IsInsideDrawer { get; set; }

    [Parameter]
    public bool IsLinking { get; set; }

    [Parameter]
    public bool IsDisabled { get; set; }

    [Parameter]
    public LinkRelation LinkRelation { get; set; }

    /// <summary>
    /// A plain Action rather than an EventCallback, so invoking it does not by itself re-render the
    /// receiving component.
    /// </summary>
    [Parameter]
    public Action<LinkRelation> LinkRelationChanged { get; set; }

    [Parameter]
    public string MarginClasses { get; set; }

    [Inject]
    private ILocalizer Localizer
    {
        get; set;
    }

    /// <summary>
    /// Each segment is a third of the width. With a 300px container, Child covers 0 to 96px. Jump
    /// starts at 104px and is 92px wide, 8px narrower so it clears both dividers. Parent starts at
    /// 204px and ends at 300px. Any relation outside the three cases keeps the Child defaults.
    /// </summary>
    private string GetLinkDirectionBackgroundStyle()
    {
        var width = "calc(33.3333% - 4px)";
        var left = "0px";

        switch (LinkRelation)
        {
            case LinkRelation.Child:
                width = "calc(33.3333% - 4px)";
                left = "0px";
                break;

            case LinkRelation.Jump:
                width = "calc(33.3333% - 8px)";
                left = "calc(33.3333% + 4px)";
                break;

            case LinkRelation.Parent:
                width = "calc(33.3333% - 4px)";
                left = "calc(66.6666% + 4px)";
                break;
        }

        return "width: " + width + "; left: " + left + ";";
    }


    /// <summary>
    /// Does not assign LinkRelation. With no callback bound, a click has no effect.
    /// </summary>
    private void SetLinkRelation(LinkRelation relation)
    {
        LinkRelationChanged?.Invoke(relation);
    }
}
