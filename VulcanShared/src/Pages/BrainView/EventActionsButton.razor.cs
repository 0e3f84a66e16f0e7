/*
 * Renders an icon-only ellipsis button whose dropdown holds actions for one calendar event.
 * Initialize loads the interaction manager with the cascaded context and the event, then has the
 * command manager build the named menu from that manager; rendering passes the resulting menu data
 * to a MenuButton.
 */
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using WelreLio.Core.Model;
using WelreLio.Sys;
using Venus;
using Venus.Controls;
using Venus.Controls.Menu;
using VulcanShared.Commands;

namespace VulcanShared.Pages.BrainView;

public class EventActionsButton : VenusComponentBase
{
    [CascadingParameter] public IInteractionContext InteractionContext { get; set; }
    [Parameter, EditorRequired] public CalendarEvent CalendarEvent { get; set; }
    [Inject] private VulcanCommandManager VulcanCommandManager { get; set; }
    [Inject] private VulcanInteractionManager InteractionManager { get; set; }
    [Inject] private ILocalizer Localizer { get; set; }

    private MenuControl _menuControl;

    /// <summary>
    /// Assigned only in SetupMenu, so it reflects the event and context present when that ran.
    /// </summary>
    private MenuData _menuData;
    
    protected override void Initialize()
    {
        SetupMenu();
    }

    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        // The sequence numbers 0 to 6 stay fixed so the renderer can match the button and its
        // parameters between renders.
        builder.OpenComponent<MenuButton>(0);
        builder.AddComponentParameter(1, "MenuData", _menuData);
        builder.AddComponentParameter(2, "FAIcon", "ellipsis");
        builder.AddComponentParameter(3, "Label", Localizer["Button.Actions", 0]);
        builder.AddComponentParameter(4, "ShowLabel", false);
        builder.AddComponentParameter(5, "HideLabelAtSize", "");
        builder.AddComponentParameter(6, "DisableDropdownIndicator", true);
        builder.CloseComponent();
    }

    private void SetupMenu()
    {
        // InteractionContext and CalendarEvent must already be set here, since both are handed to
        // the manager before it is passed to GetMenuData.
        InteractionManager.Initialize(InteractionContext, null, null, null, null,
            null, null, null, null, CalendarEvent, null, null, null);

        _menuData = VulcanCommandManager.GetMenuData("CalendarEventActionsMenu", InteractionManager);
    }

}
