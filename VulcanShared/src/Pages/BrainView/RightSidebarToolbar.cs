using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Venus;
using Venus.Controls.Menu;
using VulcanShared.Commands;
using VulcanShared.Control;
using VulcanShared.Model;

namespace VulcanShared.Pages.BrainView;

/// <summary>
/// The vertical strip at the right edge of the brain page. It shows the tools panel's toolbar
/// (ToolsPanelToolbar: AI chat, to-do list, report, timeline, tutorials), whose commands open and
/// switch the tools panel; BrainToolsPanel loads the same menu but does not show it. The menu is
/// reloaded when the user's toolbar configuration changes.
/// </summary>
public class RightSidebarToolbar : VenusComponentBase, IDisposable
{
    [CascadingParameter] public IInteractionContext InteractionContext { get; set; } = default!;

    [Inject] private PageContainerLocator PageContainerLocator { get; set; } = default!;
    [Inject] private VulcanClientInfo ClientInfo { get; set; } = default!;
    [Inject] private VulcanCommandManager VulcanCommandManager { get; set; } = default!;
    [Inject] private VulcanInteractionManager InteractionManager { get; set; } = default!;

    private MenuData? _menuData;

    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        if (_menuData?.MenuItems?.Count > 0)
        {
            builder.OpenElement(0, "div");
            builder.AddAttribute(1, "class", "flex flex-col items-center h-full py-1 px-0.5 border-l border-vapp-border");
            builder.OpenComponent<MenuToolbar>(2);
            builder.AddAttribute(3, "MenuData", _menuData);
            builder.AddAttribute(4, "Id", "right-sidebar-toolbar");
            builder.AddAttribute(5, "ShowLabels", false);
            builder.AddAttribute(6, "GroupButtons", false);
            builder.AddAttribute(7, "AllowWrap", false);
            builder.AddAttribute(8, "Vertical", true);
            builder.CloseComponent();
            builder.CloseElement();
        }
    }

    protected override async Task InitializeAsync()
    {
        // Without a cascading context there is no brain page to act on, so nothing is shown.
        if (InteractionContext == null)
            return;

        InteractionManager.Initialize(InteractionContext, null, null, PageContainerLocator.Current, null, null);
        InteractionContext.CascadingStateChange += CascadingStateChangeHandler;
        ClientInfo.ToolbarConfigChanged += OnToolbarConfigChanged;
        await LoadToolbarMenuDataAsync();
    }

    private async Task LoadToolbarMenuDataAsync()
    {
        var customConfig = await ClientInfo.GetToolbarConfigAsync();
        _menuData?.Dispose();
        _menuData = VulcanCommandManager.GetMenuDataWithCustomConfig("ToolsPanelToolbar", InteractionManager, customConfig);
    }

    private async void OnToolbarConfigChanged(object? sender, EventArgs e)
    {
        await LoadToolbarMenuDataAsync();
        await InvokeAsync(StateHasChanged);
    }

    // Checked states (which panel is open) follow the page's state changes.
    private void CascadingStateChangeHandler(object source, EventArgs args) => InvokeAsync(StateHasChanged);

    public void Dispose()
    {
        if (InteractionContext != null)
            InteractionContext.CascadingStateChange -= CascadingStateChangeHandler;
        ClientInfo.ToolbarConfigChanged -= OnToolbarConfigChanged;
        _menuData?.Dispose();
    }
}
