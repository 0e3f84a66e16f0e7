using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Venus;
using Venus.Controls.Menu;
using VulcanShared.Commands;
using VulcanShared.Pages;
using WelreLio.Client;
using WelreLio.Core.Model;

namespace VulcanShared.Controls.Menus;

/// <summary>
/// Context menu of one attachment (plex attachment indicators): the attachment action commands of
/// "AttachmentPreviewMoreActionsMenu", bound to Attachment in BrainContext.
/// </summary>
public class AttachmentContextMenuControl : VenusComponentBase, IDisposable
{
    [Inject] private VulcanCommandManager VulcanCommandManager { get; set; } = null!;
    [Inject] private VulcanInteractionManager InteractionManager { get; set; } = null!;

    [Parameter] public Attachment Attachment { get; set; } = null!;
    [Parameter] public BrainContext? BrainContext { get; set; }
    [Parameter] public Func<string, Task>? OnCommandClickedAsync { get; set; }

    [CascadingParameter] public IInteractionContext InteractionContext { get; set; } = null!;

    private MenuData? _menuData;

    protected override void Initialize()
    {
        InteractionManager.Initialize(InteractionContext, attachment: Attachment, brainContextOverride: BrainContext);
        _menuData = VulcanCommandManager.GetMenuData("AttachmentPreviewMoreActionsMenu", InteractionManager);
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
