/*
 * Renders an attach button with a dropdown menu, and only when the interaction context allows
 * writing. Each time parameters are set, the interaction manager is initialized with the page
 * context and the entity's source, and the "AddAttachmentMenu" menu data is then built from the
 * command manager. The menu list asks for custom fragments by id. For the templates id, the
 * template list is reloaded and rendered as clickable rows. Clicking a template hides the menu and
 * opens the add-from-template dialog for that source. Menu data is disposed when it is rebuilt and
 * when the component is disposed.
 */
using System.IO;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.Extensions.DependencyInjection;
using Venus;
using Venus.Controls.Menu;
using Venus.Model;
using WelreLio.Sys;
using VulcanShared.Commands;
using VulcanShared.Models;
using VulcanShared.Pages.BrainView;
using WelreLio.Core;
using WelreLio.Core.Model;
using VulcanShared.Pages;
using VulcanShared.Services;
using Venus.Controls;
using WelreLio.Client;

namespace VulcanShared.Controls;

public class AddAttachmentButton: VenusComponentBase, IDisposable
{
    #region Injected Properties
    [Inject] private BackendPlatformInfo BackendPlatformInfo { get; set; } = null!;
    [Inject] private IServiceProvider ServiceProvider { get; set; } = null!;
    [Inject] private VulcanCommandManager VulcanCommandManager { get; set; } = null!;
    [Inject] private VulcanInteractionManager InteractionManager { get; set; } = null!;
    [Inject] private ILocalizer Localizer { get; set; } = null!;
    #endregion
        
    #region Cascade Parameters
    [CascadingParameter] public IInteractionContext InteractionContext { get; set; } = null!;
    [CascadingParameter] public IPageContext? PageContext { get; set; }
    [CascadingParameter(Name="HideToolbarButtonLabels")] public bool HideToolbarButtonLabels { get; set; }
    /// <summary>
    /// When these override parameters are null, rendering falls back to BottomRight for the button,
    /// TopRight for the menu and small buttons.
    /// </summary>
    [CascadingParameter(Name="OverrideButtonAnchorPoint")] public AnchorPoint? _overrideButtonAnchorPoint { get; set; } = null;
    [CascadingParameter(Name="OverrideMenuAnchorPoint")] public AnchorPoint? _overrideMenuAnchorPoint { get; set; } = null;
    [CascadingParameter(Name = "OverrideUseSmallButtons")] public bool? _useSmallButtons { get; set; }
    #endregion
    
    #region Parameters
    [Parameter] public ContentEntityContext? EntityContext { get; set; }
    [Parameter] public EventCallback<bool> OnMenuToggledCallback { get; set; }
    #endregion
    
    #region Private Fields
    /// <summary>
    /// Set by the reference capture in BuildRenderTree, so it is only assigned once a render has
    /// happened while writing is allowed. HideMenu and OnTemplateSelectedAsync call it.
    /// </summary>
    private MenuControl _menuControl = null!;
    private MenuData? _menuData;
    /// <summary>
    /// Stays null unless the backend reports IsDeku. In that case the template fragment renders
    /// nothing.
    /// </summary>
    private TemplateService? _templateService;
    private List<FileTypeInfo> _templates = [];
    /// <summary>
    /// Read again on every access, so the label uses the localizer's current value.
    /// </summary>
    private string _menuButtonLabel => Localizer["PropertiesDisplay.Attach"];
    #endregion

    #region Rendering
    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        // When writing is not allowed, nothing is rendered and _menuControl is never captured.
        if (!InteractionContext.CanWrite)
            return;

        builder.OpenComponent<MenuControl>(0);
        builder.AddComponentParameter(1, "OnMenuToggledCallback", EventCallback.Factory.Create<bool>(this, OnMenuToggledCallback));
        builder.AddComponentParameter(2, "ButtonAnchorPoint", _overrideButtonAnchorPoint ?? AnchorPoint.BottomRight);
        builder.AddComponentParameter(3, "MenuAnchorPoint", _overrideMenuAnchorPoint ?? AnchorPoint.TopRight);
        builder.AddAttribute(4, "ButtonFragment", (RenderFragment)(buttonBuilder =>
        {
            buttonBuilder.OpenComponent<CompactButton>(5);
            buttonBuilder.AddComponentParameter(6, "Label", _menuButtonLabel);
            buttonBuilder.AddComponentParameter(7, "ShowLabel", !HideToolbarButtonLabels);
            buttonBuilder.AddComponentParameter(8, "HideLabelAtSize", "");
            buttonBuilder.AddComponentParameter(9, "FAIcon", "paperclip");
            buttonBuilder.AddComponentParameter(10, "LabelTextClasses", "text-xs");
            buttonBuilder.AddComponentParameter(11, "UseSmallButtons", _useSmallButtons ?? true);
            buttonBuilder.AddComponentParameter(12, "IsMenuButton", true);
            buttonBuilder.AddComponentParameter(13, "ShowOutline", false);
            buttonBuilder.AddComponentParameter(14, "ShowDropdownIndicator", true);
            buttonBuilder.CloseComponent();
        }));
        builder.AddAttribute(15, "MenuFragment", (RenderFragment)(menuBuilder =>
        {
            menuBuilder.OpenComponent<MenuListControl>(16);
            menuBuilder.AddComponentParameter(17, "MenuData", _menuData);
            // Menu entries that need custom markup are resolved by id through
            // GetCustomRenderFragment.
            menuBuilder.AddComponentParameter(18, "GetCustomRenderFragmentFunc", new Func<string, RenderFragment?>(GetCustomRenderFragment));
            // Every menu item click closes the menu, whatever its command id.
            menuBuilder.AddComponentParameter(19, "OnMenuItemClickedAsync", new Func<string, Task>(HideMenu));
            menuBuilder.CloseComponent();
        }));
        builder.AddComponentReferenceCapture(20, value => _menuControl = (MenuControl)value);
        builder.CloseComponent();
    }
    #endregion

    protected override void Initialize()
    {
        if (BackendPlatformInfo.IsDeku)
            _templateService = ServiceProvider.GetRequiredService<TemplateService>();
    }
    
    /// <summary>
    /// The menu is rebuilt on every parameter update, not only on the first one.
    /// </summary>
    protected override void OnParametersSet() => SetupMenu();

    private void SetupMenu()
    {
        var source = EntityContext?.Source;
        // Without a source, the existing menu data is kept unchanged, and it may still be null.
        if (source is null)
            return;
        
        // The manager must be initialized before GetMenuData so that the commands see the current
        // page and source.
        InteractionManager.Initialize(PageContext, source);

        // The previous menu data is disposed before it is replaced, so that no instance is left
        // undisposed across rebuilds.
        _menuData?.Dispose();

        _menuData = VulcanCommandManager.GetMenuData("AddAttachmentMenu", InteractionManager);
    }

    public void Dispose() => _menuData?.Dispose();
    
    #region Templates
    private void LoadTemplates()
    {
        _templates.Clear();
        // A null template service gives an empty list. The Clear call empties the old list
        // instance before the field points to the new one.
        _templates = _templateService?.GetTemplates() ?? [];
    }
    #endregion

    /// <summary>
    /// Hide the menu when a command in it is clicked.
    /// </summary>
    private Task HideMenu(string commandId)
    {
        _menuControl.HideMenu();
        return Task.CompletedTask;
    }
    
    private RenderFragment? GetCustomRenderFragment(string id)
    {
        if (id == "AddFromTemplatesCustomRenderFragment")
        {
            // Templates are reloaded every time the menu list requests this fragment, so the rows
            // reflect the service's current templates.
            LoadTemplates();
            return AddFromTemplatesCustomRenderFragment;
        }
        
        return null;
    }
    
    private RenderFragment? AddFromTemplatesCustomRenderFragment => 
    #region AddFromTemplatesCustomRenderFragment
    builder =>
    {
        // Guards the calls to GetIconPath below, which need the service.
        if (_templateService is null)
            return;
                            
        foreach (var template in _templates)
        {
            // this is how we create a separator in the menu
            if (template.Extension is null)
            {
                builder.AddMarkupContent(0, "<div class=\"border-t border-vapp-border\"></div>");
                continue;
            }
            
            // opacity is a "hack" to allow us to disable a button, even though we're using a 'div'
            builder.OpenElement(0, "div");
            // The interpolated opacity value is always 100, so the class always comes out as
            // opacity-100.
            builder.AddAttribute(1, "class", $"flex items-center pr-2 py-1 opacity-{100} cursor-pointer hover:bg-vapp-btn-hover transition ease-out");
            builder.AddAttribute(2, "role", "menuitem");
            builder.AddAttribute(3, "tabindex", "-1");
            // Each row's handler captures its own loop variable, so a click passes the template of
            // that row.
            builder.AddAttribute(4, "onclick", EventCallback.Factory.Create<Microsoft.AspNetCore.Components.Web.MouseEventArgs>(this, async () =>
            {
                await OnTemplateSelectedAsync(template);
            }));
            
            builder.OpenElement(5, "div");
            builder.AddAttribute(6, "class", $"w-6 mr-0.5 ml-1 flex justify-center");
            builder.OpenElement(7, "img");
            builder.AddAttribute(8, "src", _templateService.GetIconPath(template));
            builder.AddAttribute(9, "class", $"w-4 h-4");
            builder.AddAttribute(10, "alt");
            builder.CloseElement();
            builder.CloseElement();
            
            builder.AddMarkupContent(11, @"
                    ");
            builder.OpenElement(12, "div");
            builder.AddContent(13, template.Description);
            builder.CloseElement();
            
            builder.CloseElement();
        }
    };
    #endregion
    
    private async Task OnTemplateSelectedAsync(FileTypeInfo template)
    {
        // The menu is hidden first, so it closes even when the method returns early below.
        _menuControl.HideMenu();
        
        var source = EntityContext?.Source;
        // A missing source or an empty extension ends the method without opening a dialog.
        if (source is null || string.IsNullOrEmpty(template.Extension)) 
            return;

        // The dialog is given the chosen template directly, so the user does not pick it again.
        InteractionContext.ActiveBrainDialogs.ShowAddFromTemplateDialogForSpecificTemplate(source, template);
    }
}
