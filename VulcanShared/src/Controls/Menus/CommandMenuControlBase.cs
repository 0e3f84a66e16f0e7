using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Venus;
using Venus.Controls.Menu;
using VulcanShared.Commands;
using VulcanShared.Pages;

namespace VulcanShared.Controls.Menus;

/// <summary>
/// A context menu listing the commands of one menu definition, with the interaction manager bound
/// by the subclass to what the menu acts on.
/// </summary>
public abstract class CommandMenuControlBase : VenusComponentBase, IDisposable
{
    [Inject] private VulcanCommandManager VulcanCommandManager { get; set; } = null!;
    [Inject] protected VulcanInteractionManager InteractionManager { get; set; } = null!;

    [CascadingParameter] public IInteractionContext InteractionContext { get; set; } = null!;

    private MenuData? _menuData;

    protected abstract string MenuId { get; }

    protected abstract Func<string, Task>? MenuItemClickedAsync { get; }

    /// <summary>Binds InteractionManager to what the menu acts on, before the menu is built.</summary>
    protected abstract void InitializeInteraction();

    protected override void Initialize()
    {
        InitializeInteraction();
        _menuData = VulcanCommandManager.GetMenuData(MenuId, InteractionManager);
    }

    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        builder.OpenComponent<MenuListControl>(0);
        builder.AddComponentParameter(1, "MenuData", _menuData);
        builder.AddComponentParameter(2, "OnMenuItemClickedAsync", MenuItemClickedAsync);
        builder.CloseComponent();
    }

    public void Dispose() => _menuData?.Dispose();
}
