using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Venus.Controls;
using WelreLio.Core.Model;
using WelreLio.Sys;

namespace VulcanShared.Controls.Toolbars;

/// <summary>
/// One toolbar button per navigation view (Plex, Tree, Cards, Canvas); the current view shows
/// selected and a click switches the page to that view.
/// </summary>
public class NavigationModeButtons : ComponentBase
{
    private static readonly (NavigationType Type, string FAIcon, string LabelKey)[] Modes =
    [
        (NavigationType.Plex, "fak plex", "View.ShowPlexNavigation"),
        (NavigationType.Tree, "list-tree", "View.ShowTree"),
        (NavigationType.Cards, "credit-card", "View.ShowCards"),
        (NavigationType.Canvas, "object-group", "View.ShowCanvas"),
    ];

    [Inject] private ILocalizer Localizer { get; set; } = null!;

    [Parameter] public string? Class { get; set; }

    [CascadingParameter] public IInteractionContext? InteractionContext { get; set; }

    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        if (InteractionContext?.BrainContext == null)
            return;

        builder.OpenElement(0, "div");
        builder.AddAttribute(1, "class", "flex flex-row items-center " + Class);
        foreach (var (type, faIcon, labelKey) in Modes)
        {
            builder.OpenComponent<CompactButton>(2);
            builder.SetKey(type);
            builder.AddComponentParameter(3, "FAIcon", faIcon);
            builder.AddComponentParameter(4, "Tooltip", Localizer[labelKey]);
            builder.AddComponentParameter(5, "IsSelected", InteractionContext.NavigationType == type);
            builder.AddComponentParameter(6, "OnClickCallback", EventCallback.Factory.Create(this, () => InteractionContext.SetNavigationType(type)));
            builder.CloseComponent();
        }
        builder.CloseElement();
    }
}
