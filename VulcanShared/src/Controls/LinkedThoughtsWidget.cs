using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Venus;
using WelreLio.Core.Model;

namespace VulcanShared.Controls;

/// <summary>
/// The link shown in the properties area: its two thoughts with the relation between them, and,
/// with ShowControls and write access, its thickness and direction (as in LinkEditControl).
/// </summary>
public class LinkedThoughtsWidget : VenusComponentBase
{
    [Parameter] public Guid LinkId { get; set; }
    [Parameter] public bool ShowControls { get; set; }
    [Parameter] public EventCallback OnPropertiesChanged { get; set; }
    [Parameter] public EventCallback<bool> OnMenuToggledCallback { get; set; }

    [CascadingParameter] public IInteractionContext InteractionContext { get; set; } = null!;

    private Link? _link;

    protected override async Task OnParametersSetAsync()
    {
        var response = await InteractionContext.BrainContext.GetLinkAsync(LinkId);
        _link = response.IsSuccess() ? response.Link : null;
    }

    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        if (_link == null)
            return;

        builder.OpenElement(0, "div");
        builder.AddAttribute(1, "class", "flex flex-col gap-2");
        builder.OpenComponent<LinkControl>(2);
        builder.AddComponentParameter(3, "Link", _link);
        builder.AddComponentParameter(4, "ShowThoughtNames", true);
        builder.CloseComponent();

        if (ShowControls && InteractionContext.CanWrite)
        {
            var direction = Link.IsDirected(_link.Direction)
                ? (Link.IsDirectionBA(_link.Direction) ? LinkThicknessAndDirectionWidget.DirectionBtnStatus.BToA : LinkThicknessAndDirectionWidget.DirectionBtnStatus.AToB)
                : LinkThicknessAndDirectionWidget.DirectionBtnStatus.Equal;
            builder.OpenComponent<LinkThicknessAndDirectionWidget>(5);
            builder.AddComponentParameter(6, "Links", new List<Link> { _link });
            // Thickness -1 stays the "default" marker; stored values are hundredths.
            builder.AddComponentParameter(7, "Thickness", _link.Thickness == -1 ? -1 : _link.Thickness / 100.0);
            builder.AddComponentParameter(8, "Direction", direction);
            builder.AddComponentParameter(9, "IsOneWayLink", Link.IsOneWay(_link.Direction));
            builder.AddComponentParameter(10, "OnPropertiesChanged", OnPropertiesChanged);
            builder.CloseComponent();
        }
        builder.CloseElement();
    }
}
