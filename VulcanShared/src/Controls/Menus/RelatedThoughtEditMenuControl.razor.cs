/*
 * Code-behind for a related thought's edit menu. Initialize binds the interaction manager to the
 * cascading context and the thought, then loads the "RelatedThoughtEditMenu" menu data, which
 * Dispose releases.
 */
using Microsoft.AspNetCore.Components;
using WelreLio.Core.Model;
using VulcanShared.Commands;
using VulcanShared.Pages;
using Venus;

namespace VulcanShared.Controls.Menus;

public partial class RelatedThoughtEditMenuControl
{
    [Inject]
    private VulcanCommandManager VulcanCommandManager { get; set; } = null!;

    [Inject]
    private VulcanInteractionManager InteractionManager { get; set; } = null!;

    [Parameter]
    public Thought RelatedThought { get; set; } = null!;

    [CascadingParameter]
    public IInteractionContext InteractionContext { get; set; } = null!;

    [Parameter]
    public Func<string, Task>? OnCommandClickedAsync { get; set; } = null!;

    private MenuData _relatedThoughtContextMenuData = null!;

    protected override void Initialize()
    {
        // Must precede GetMenuData so the menu is built for this thought.
        InteractionManager.Initialize(InteractionContext, RelatedThought);

        _relatedThoughtContextMenuData = VulcanCommandManager.GetMenuData("RelatedThoughtEditMenu",
            InteractionManager);
    }

    public void Dispose()
    {
        // Null-conditional in case Initialize never ran.
        _relatedThoughtContextMenuData?.Dispose();
    }
}
