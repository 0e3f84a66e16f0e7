using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Venus;
using Venus.Controls.Menu;
using VulcanShared.Commands;
using VulcanShared.Pages;
using WelreLio.Core.Model;

namespace VulcanShared.Controls.Menus;

/// <summary>
/// Context menu of one thought (plex, cards, lists): the "ThoughtActionsMenu" commands, bound to
/// ActionThought and, in the plex, to the zone it was clicked in (TopologicalRootId, RelationType).
/// </summary>
public class ThoughtContextMenuControl : VenusComponentBase, IDisposable
{
    [Inject] private VulcanCommandManager VulcanCommandManager { get; set; } = null!;
    [Inject] private VulcanInteractionManager InteractionManager { get; set; } = null!;

    [Parameter] public Thought ActionThought { get; set; } = null!;
    [Parameter] public Guid? TopologicalRootId { get; set; }
    [Parameter] public string? RelationType { get; set; }
    [Parameter] public Func<string, Task>? OnCommandExecutedAsync { get; set; }

    [CascadingParameter] public IInteractionContext InteractionContext { get; set; } = null!;

    private MenuData? _menuData;

    protected override void Initialize()
    {
        InteractionManager.Initialize(InteractionContext, ActionThought, actionTopologicalRootId: TopologicalRootId, actionZoneRelation: RelationType);
        _menuData = VulcanCommandManager.GetMenuData("ThoughtActionsMenu", InteractionManager);
    }

    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        builder.OpenComponent<MenuListControl>(0);
        builder.AddComponentParameter(1, "MenuData", _menuData);
        builder.AddComponentParameter(2, "OnMenuItemClickedAsync", OnCommandExecutedAsync);
        builder.CloseComponent();
    }

    public void Dispose() => _menuData?.Dispose();
}
