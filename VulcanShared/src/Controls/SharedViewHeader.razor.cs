/*
 * On shared pages only, renders a logo button that opens a small menu. The menu holds an optional
 * "created by" heading for the sharing user, followed by an item that leaves for an external page.
 * The item list is built once in OnInitialized. The captured MenuControl lets the item's handler
 * hide the menu before navigating.
 */
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Venus.Controls;
using Venus.Controls.Menu;
using Venus.Model;
using WelreLio.Sys;

namespace VulcanShared.Controls;

public class SharedViewHeader : ComponentBase
{
    [Inject]
    private NavigationManager NavigationManager { get; set; }
    [Inject]
    private ILocalizer Localizer { get; set; }
    [Inject]
    private Model.VulcanClientInfo ClientInfo { get; set; }

    /// <summary>
    /// When true, the header is placed on top of a hero image.
    /// The logo icon is then drawn larger and more opaque in its resting state.
    /// </summary>
    [Parameter]
    public bool HasHeroImage { get; set; }

    private MenuControl _menuControl;
    private List<MenuItem> _menuItems;

    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        // Outside shared pages the header renders nothing at all.
        if (!ClientInfo.IsSharedPage)
            return;

        builder.OpenElement(0, "div");
        builder.OpenComponent<MenuControl>(1);
        builder.AddComponentParameter(2, "ButtonAnchorPoint", AnchorPoint.BottomRight);
        builder.AddComponentParameter(3, "MenuAnchorPoint", AnchorPoint.TopRight);
        builder.AddAttribute(4, "ButtonFragment", (RenderFragment)(buttonBuilder =>
        {
            buttonBuilder.OpenElement(5, "div");
            // Over a hero image the logo is larger and starts at higher opacity; both states go
            // fully opaque on hover.
            buttonBuilder.AddAttribute(6, "class", "cursor-pointer " + (HasHeroImage ? "opacity-80 hover:opacity-100" : "opacity-60 hover:opacity-100") + " transition-opacity duration-150");
            buttonBuilder.OpenComponent<WelreLioLogoIcon>(7);
            buttonBuilder.AddComponentParameter(8, "ExtraClasses", HasHeroImage ? "w-8 h-8" : "w-6 h-6");
            buttonBuilder.AddComponentParameter(9, "Monotone", true);
            buttonBuilder.CloseComponent();
            buttonBuilder.CloseElement();
        }));
        builder.AddAttribute(10, "MenuFragment", (RenderFragment)(menuBuilder =>
        {
            menuBuilder.OpenComponent<MenuListControl>(11);
            menuBuilder.AddComponentParameter(12, "MenuItems", _menuItems);
            menuBuilder.CloseComponent();
        }));
        // The captured reference lets OnMenuItemClicked hide the menu.
        builder.AddComponentReferenceCapture(13, value => _menuControl = (MenuControl)value);
        builder.CloseComponent();
        builder.CloseElement();
    }

    protected override void OnInitialized()
    {
        // Items are built once, so later changes to the username are not reflected.
        _menuItems = [];

        // username heading
        if (!string.IsNullOrEmpty(ClientInfo.SharedPageUsername))
        {
            // The heading and its separator appear only when a username is present.
            _menuItems.Add(MenuItem.Heading(Localizer.Format("SharedViewHeader.CreatedBy", ClientInfo.SharedPageUsername)));
            _menuItems.Add(MenuItem.Separator);
        }

        // link to the product site
        _menuItems.Add(new MenuItem(Localizer["SharedViewHeader.MadeWithWelreLio"], "fak welrelio-logo", OnMenuItemClicked));
    }

    private Task OnMenuItemClicked(string id)
    {
        _menuControl.HideMenu();
        // forceLoad true performs a full browser load instead of client-side routing.
        NavigationManager.NavigateTo("https://mindapp.example/made-with-mindapp", true);
        return Task.CompletedTask;
    }
}
