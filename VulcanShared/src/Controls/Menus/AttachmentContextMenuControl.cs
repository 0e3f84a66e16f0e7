using Microsoft.AspNetCore.Components;
using WelreLio.Client;
using WelreLio.Core.Model;

namespace VulcanShared.Controls.Menus;

/// <summary>
/// Context menu of one attachment (plex attachment indicators): the attachment action commands of
/// "AttachmentPreviewMoreActionsMenu", bound to Attachment in BrainContext.
/// </summary>
public class AttachmentContextMenuControl : CommandMenuControlBase
{
    [Parameter] public Attachment Attachment { get; set; } = null!;
    [Parameter] public BrainContext? BrainContext { get; set; }
    [Parameter] public Func<string, Task>? OnCommandClickedAsync { get; set; }

    protected override string MenuId => "AttachmentPreviewMoreActionsMenu";

    protected override Func<string, Task>? MenuItemClickedAsync => OnCommandClickedAsync;

    protected override void InitializeInteraction() =>
        InteractionManager.Initialize(InteractionContext, attachment: Attachment, brainContextOverride: BrainContext);
}
