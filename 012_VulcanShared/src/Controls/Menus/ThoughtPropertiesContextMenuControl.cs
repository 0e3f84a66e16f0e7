using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Venus;
using Venus.Controls.Menu;
using VulcanShared.Commands;
using VulcanShared.Pages;

namespace VulcanShared.Controls.Menus;

/// <summary>
/// Context menu of the properties area of the content area: the "ThoughtPropertiesOverflowMenu"
/// commands for the page's active entity.
/// </summary>
public class ThoughtPropertiesContextMenuControl : VenusComponentBase, IDisposable
{
    [Inject] private VulcanCommandManager VulcanCommandManager { get; set; } = null!;
    [Inject] private VulcanInteractionManager InteractionManager { get; set; } = null!;

    [Parameter] public Func<string, Task>? OnCommandClickedAsync { get; set; }

    [CascadingParameter] public IInteractionContext InteractionContext { get; set; } = null!;

    private MenuData? _menuData;

    protected override void Initialize()
    {
        InteractionManager.Initialize(InteractionContext);
        _menuData = VulcanCommandManager.GetMenuData("ThoughtPropertiesOverflowMenu", InteractionManager);
    }

    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        builder.OpenComponent<MenuListControl>(0);
        builder.AddComponentParameter(1, "MenuData", _menuData);
        builder.AddComponentParameter(2, "OnMenuItemClickedAsync", OnCommandClickedAsync);
        builder.CloseComponent();
    }

    public void Dispose() => _menuData?.Dispose();
}
