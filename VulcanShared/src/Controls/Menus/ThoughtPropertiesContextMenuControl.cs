using Microsoft.AspNetCore.Components;

namespace VulcanShared.Controls.Menus;

/// <summary>
/// Context menu of the properties area of the content area: the "ThoughtPropertiesOverflowMenu"
/// commands for the page's active entity.
/// </summary>
public class ThoughtPropertiesContextMenuControl : CommandMenuControlBase
{
    [Parameter] public Func<string, Task>? OnCommandClickedAsync { get; set; }

    protected override string MenuId => "ThoughtPropertiesOverflowMenu";

    protected override Func<string, Task>? MenuItemClickedAsync => OnCommandClickedAsync;

    protected override void InitializeInteraction() => InteractionManager.Initialize(InteractionContext);
}
