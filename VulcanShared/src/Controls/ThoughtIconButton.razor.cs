/*
 * Renders a small image-icon button with a localized label that opens a menu of commands for the
 * entity's source, but only when the interaction context allows writing. Each time parameters
 * arrive, the menu data is rebuilt from the "ThoughtIconMenu" command set through the interaction
 * manager, and the previous menu data is disposed first. Choosing a menu item closes the menu
 * through the captured MenuControl reference. Opening the menu notifies the guided module runner,
 * and disposing the component releases the last menu data.
 */
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.Extensions.DependencyInjection;
using VulcanShared.Commands;
using VulcanShared.Models;
using VulcanShared.Pages;
using VulcanShared.Pages.BrainView;
using VulcanShared.Services;
using Venus;
using Venus.Controls;
using Venus.Controls.Menu;
using WelreLio.Core.Model;
using WelreLio.Sys;
using WelreLio.Core;

namespace VulcanShared.Controls;

public class ThoughtIconButton : VenusComponentBase, IDisposable
{
    [CascadingParameter] public IInteractionContext InteractionContext { get; set; }
    [Parameter] public ContentEntityContext EntityContext { get; set; }
    [Parameter] public EventCallback<bool> OnMenuToggledCallback { get; set; }

    private string _menuButtonDivId = Guid.NewGuid().ToString();
    private string _collapseMenuButtonAt = "lg";

    private MenuControl _menuControl;
    private MenuData _menuData;
    private TemplateService _templateService;
    private List<FileTypeInfo> _templates = new();

    private string _menuButtonLabel => Localizer["PropertiesDisplay.Icon"];

    [Inject] private VulcanShared.GuidedExperience.GuidedModuleRunner GuidedModuleRunner { get; set; }
    [Inject] private BackendPlatformInfo BackendPlatformInfo { get; set; }
    [Inject] private IServiceProvider ServiceProvider { get; set; }
    [Inject] private VulcanCommandManager VulcanCommandManager { get; set; }
    [Inject] private VulcanInteractionManager InteractionManager { get; set; }
    [Inject] private ILocalizer Localizer { get; set; }

    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        // In a read-only context nothing is rendered, so no MenuControl reference is ever
        // captured.
        if (!InteractionContext.CanWrite) return;

        builder.OpenElement(0, "div");
        builder.AddAttribute(1, "id", "thought-icon-button");
        builder.AddAttribute(2, "class", "flex flex-row flex-wrap items-center gap-2");
        builder.OpenComponent<MenuControl>(3);
        // Passes the parent's toggle callback on, so the parent learns when the menu opens or
        // closes.
        builder.AddComponentParameter(4, "OnMenuToggledCallback", EventCallback.Factory.Create<bool>(this, OnMenuToggledCallback));
        builder.AddComponentParameter(5, "OnMenuOpenedCallback", EventCallback.Factory.Create<bool>(this, HandleMenuOpened));
        builder.AddAttribute(6, "ButtonFragment", (RenderFragment)(button =>
        {
            button.OpenComponent<HintDecorator>(7);
            button.AddComponentParameter(8, "Text", _menuButtonLabel);
            button.AddComponentParameter(9, "ShowBelow", true);
            button.AddComponentParameter(10, "DynamicHideAt", "lg");
            button.AddComponentParameter(11, "DynamicHideAtDivId", "contentAreaInner");
            button.AddAttribute(12, "ChildContent", (RenderFragment)(content =>
            {
                content.OpenElement(13, "div");
                content.AddAttribute(14, "class", "btn-quiet text-xs flex place-items-center px-1.5 py-0.5");
                content.AddMarkupContent(15, "<i class=\"fas fa-image\"></i>\n\t\t\t\t\t\t");
                content.OpenElement(16, "div");
                // The per-instance GUID gives each label element its own id, so several of these
                // buttons on one page do not share an id.
                content.AddAttribute(17, "id", _menuButtonDivId);
                content.AddAttribute(18, "class", "pl-1.5");
                // With the default "lg" this produces "hidden lg:inline", so the label text only
                // appears from that breakpoint up and the button shows just the icon below it.
                content.AddAttribute(19, "data-sizing", $"hidden {_collapseMenuButtonAt}:inline");
                content.AddContent(20, _menuButtonLabel);
                content.CloseElement();
                content.CloseElement();
            }));
            button.CloseComponent();
        }));
        builder.AddAttribute(21, "MenuFragment", (RenderFragment)(menu =>
        {
            menu.OpenComponent<MenuListControl>(22);
            menu.AddComponentParameter(23, "MenuData", _menuData);
            // Every menu item click goes through HideMenu, so the menu closes whichever command
            // ran.
            menu.AddComponentParameter(24, "OnMenuItemClickedAsync", (Func<string, Task>)HideMenu);
            menu.CloseComponent();
        }));
        // The captured reference is what HideMenu and OnTemplateSelectedAsync call; it stays null
        // until this component has rendered the menu once.
        builder.AddComponentReferenceCapture(25, value => _menuControl = (MenuControl)value);
        builder.CloseComponent();
        builder.CloseElement();
    }

    protected override void Initialize()
    {
        // TemplateService is resolved only when BackendPlatformInfo.IsDeku is true; otherwise
        // _templateService stays null.
        if (BackendPlatformInfo.IsDeku)
        {
            _templateService = ServiceProvider.GetRequiredService<TemplateService>();
        }
    }

    protected override void OnParametersSet()
    {
        // Runs on every parameter update, so the menu data is rebuilt even when EntityContext has
        // not changed.
        SetupMenu();
    }

    private void SetupMenu()
    {
        var menuData = EntityContext?.Source;
        // With no EntityContext or no Source, the previous _menuData is kept unchanged.
        if (menuData == null) return;

        // The interaction manager must be initialized with the source before GetMenuData, because
        // the menu data is built from that manager.
        InteractionManager.Initialize(InteractionContext, menuData);

        // The old menu data is disposed before it is replaced, so only one MenuData instance is
        // live at a time.
        _menuData?.Dispose();
        _menuData = VulcanCommandManager.GetMenuData("ThoughtIconMenu", InteractionManager);
    }

    private void HandleMenuOpened() => GuidedModuleRunner?.NotifyEvent("icon-menu-shown");

    public void Dispose()
    {
        _menuData?.Dispose();
    }

    private Task HideMenu(string commandId)
    {
        _menuControl.HideMenu();
        return Task.CompletedTask;
    }

    private async Task OnTemplateSelectedAsync(FileTypeInfo template)
    {
        // The menu is hidden first, even when the template is then rejected for a missing source
        // or an empty extension.
        _menuControl.HideMenu();

        var menuData = EntityContext?.Source;
        if (menuData == null || string.IsNullOrEmpty(template.Extension))
            return;

        InteractionContext.ActiveBrainDialogs.ShowAddFromTemplateDialogForSpecificTemplate(menuData, template);
    }
}
