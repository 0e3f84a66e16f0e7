using Microsoft.AspNetCore.Components;
using WelreLio.Core.Model;

namespace VulcanShared.Controls.Menus;

/// <summary>
/// Context menu of one thought (plex, cards, lists): the "ThoughtActionsMenu" commands, bound to
/// ActionThought and, in the plex, to the zone it was clicked in (TopologicalRootId, RelationType).
/// </summary>
public class ThoughtContextMenuControl : CommandMenuControlBase
{
    [Parameter] public Thought ActionThought { get; set; } = null!;
    [Parameter] public Guid? TopologicalRootId { get; set; }
    [Parameter] public string? RelationType { get; set; }
    [Parameter] public Func<string, Task>? OnCommandExecutedAsync { get; set; }

    protected override string MenuId => "ThoughtActionsMenu";

    protected override Func<string, Task>? MenuItemClickedAsync => OnCommandExecutedAsync;

    protected override void InitializeInteraction() =>
        InteractionManager.Initialize(InteractionContext, ActionThought, actionTopologicalRootId: TopologicalRootId, actionZoneRelation: RelationType);
}
