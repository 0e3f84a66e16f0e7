using Microsoft.AspNetCore.Components;

namespace VulcanShared.Controls.Menus;

/// <summary>
/// Menu of the link last clicked in a note (NoteEditControl's LastLinkTooltipUrl and
/// LastLinkTooltipThought): the link commands of "NoteLinkContextMenu".
/// </summary>
public class NoteLinkContextMenuControl : CommandMenuControlBase
{
    [Parameter] public Func<string, Task>? OnCommandClickedAsync { get; set; }

    protected override string MenuId => "NoteLinkContextMenu";

    protected override Func<string, Task>? MenuItemClickedAsync => OnCommandClickedAsync;

    protected override void InitializeInteraction() => InteractionManager.Initialize(InteractionContext);
}
