using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Venus;
using Venus.Controls.Menu;
using VulcanShared.Commands;
using VulcanShared.Model;
using VulcanShared.Pages;

namespace Deku.Services.Controls;

/// <summary>
/// The items of the Deku main toolbar: the "DekuMainToolbar" menu (with the user's toolbar
/// customisation) shown as a MenuToolbar. Items drawn by a custom fragment (main menu button, AI
/// script buttons, shared toolbar widgets) come from the host's GetCustomRenderFragmentFunc. The
/// items are rebuilt when the toolbar or AI script configuration changes.
/// </summary>
public class DekuToolbarContent : VenusComponentBase, IDisposable
{
    private const string ToolbarId = "DekuMainToolbar";

    [Parameter] public Func<string, RenderFragment> GetCustomRenderFragmentFunc { get; set; } = null!;

    [CascadingParameter] public IPageContext? PageContext { get; set; }

    [Inject] private VulcanClientInfo ClientInfo { get; set; } = null!;
    [Inject] private VulcanCommandManager VulcanCommandManager { get; set; } = null!;
    [Inject] private VulcanInteractionManager InteractionManager { get; set; } = null!;

    private MenuData? _menuData;

    protected override async Task InitializeAsync()
    {
        InteractionManager.Initialize(PageContext);
        ClientInfo.ToolbarConfigChanged += OnConfigChanged;
        ClientInfo.AiScriptsConfigChanged += OnConfigChanged;
        await LoadMenuDataAsync();
    }

    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        if (_menuData == null || _menuData.MenuItems.Count == 0)
            return;
        // The toolbar takes the width of its items, leaving the rest of the row to the tabs; it
        // clips nothing, so the main menu's dropdown shows below it.
        builder.OpenElement(0, "div");
        builder.AddAttribute(1, "class", "min-w-0");
        builder.OpenComponent<MenuToolbar>(2);
        builder.AddComponentParameter(3, "MenuData", _menuData);
        builder.AddComponentParameter(4, "Id", "deku-main-toolbar-menu");
        builder.AddComponentParameter(5, "ShowLabels", false);
        builder.AddComponentParameter(6, "GroupButtons", false);
        builder.AddComponentParameter(7, "GetCustomRenderFragmentFunc", GetCustomRenderFragmentFunc);
        builder.AddComponentParameter(8, "ItemClass", "title-bar-widget");
        builder.CloseComponent();
        builder.CloseElement();
    }

    private async Task LoadMenuDataAsync()
    {
        var customConfig = await ClientInfo.GetToolbarConfigAsync();
        _menuData?.Dispose();
        _menuData = VulcanCommandManager.GetMenuDataWithCustomConfig(ToolbarId, InteractionManager, customConfig);
    }

    private async void OnConfigChanged(object? sender, EventArgs e)
    {
        await LoadMenuDataAsync();
        await InvokeAsync(StateHasChanged);
    }

    public void Dispose()
    {
        ClientInfo.ToolbarConfigChanged -= OnConfigChanged;
        ClientInfo.AiScriptsConfigChanged -= OnConfigChanged;
        _menuData?.Dispose();
    }
}
