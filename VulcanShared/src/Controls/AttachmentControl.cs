using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using Venus;
using Venus.Controls;
using VulcanShared.Controls.Menus;
using VulcanShared.Model;
using WelreLio.Client;
using WelreLio.Core;
using WelreLio.Core.Model;
using WelreLio.Core.FileSystem;
using static Venus.Controls.VenusAttachmentControl;
using Theme = Ixlerio.View.Theme;

namespace VulcanShared.Controls;

/// <summary>
/// One attachment as a tile (grid) or row (list): its icon and name. A click goes to
/// OnAttachmentClicked first (ctrl, shift); when that does not report it handled, the attachment
/// is viewed, opened or downloaded through the interaction context.
/// </summary>
public class AttachmentControl : VenusComponentBase
{
    [Parameter] public Attachment Attachment { get; set; } = null!;
    [Parameter] public BrainContext? BrainContext { get; set; }
    [Parameter] public Theme? ContentAreaTheme { get; set; }
    [Parameter] public bool ShowDragHandle { get; set; }
    [Parameter] public Func<Attachment, bool, bool, Task<bool>>? OnAttachmentClicked { get; set; }
    [Parameter] public bool UseUserThemeColors { get; set; }
    [Parameter] public bool Truncate { get; set; }
    [Parameter] public bool? UseCompactLayoutOverride { get; set; }
    [Parameter] public AttachmentsViewMode? AttachmentsViewModeOverride { get; set; }
    [Parameter] public bool DisableContextMenu { get; set; }

    [CascadingParameter] public IInteractionContext? InteractionContext { get; set; }

    [Inject] private ImageRequestManager ImageRequestManager { get; set; } = null!;
    [Inject] private VulcanClientInfo ClientInfo { get; set; } = null!;
    [Inject] private VulcanConfiguration VC { get; set; } = null!;

    private BrainContext? EffectiveBrainContext => BrainContext ?? InteractionContext?.BrainContext;

    private AttachmentsViewMode ViewMode => AttachmentsViewModeOverride
        ?? InteractionContext?.BrainSettings?.AttachmentsViewMode ?? AttachmentsViewMode.Grid;

    private bool IsCompact => UseCompactLayoutOverride ?? ViewMode == AttachmentsViewMode.List;

    public static AttachmentControlType GetAttachmentControlType(Attachment attachment) => attachment.Type switch
    {
        AttachmentType.ExternalUrl => AttachmentControlType.Url,
        AttachmentType.Unknown => AttachmentControlType.Unknown,
        _ => AttachmentControlType.File,
    };

    /// <summary>
    /// Images of the brain are served through an image request when the brain, client and
    /// configuration are known; folders and web addresses get their resource icon, other files
    /// the icon of their file type.
    /// </summary>
    public static string GetImageIconPath(Attachment attachment, ImageRequestManager imageRequestManager, BrainContext? brainContext = null,
        IBrainFilePathResolverFactory? brainFilePathResolverFactory = null, VulcanClientInfo? clientInfo = null, VulcanConfiguration? vc = null)
    {
        if (brainContext?.Brain != null && clientInfo != null && vc != null
            && attachment.Type == AttachmentType.InternalFile && AttachmentPreviewHelper.UrlOrPathLooksLikeImage(attachment.Location))
        {
            var request = ImageRequest.ForAttachment(attachment, brainContext.Brain.UserId);
            return $"{vc.ResourcePrefix}/image-request/{imageRequestManager.GetImageRequestId(clientInfo.ClientId, request, brainContext.Brain.BrainVisibility)}";
        }

        string? iconKey = attachment.Type switch
        {
            AttachmentType.InternalDirectory or AttachmentType.ExternalDirectory or AttachmentType.SubDirectory => "Folder",
            AttachmentType.ExternalUrl => "Url",
            _ => null,
        };
        return imageRequestManager.GetRedirectTarget(iconKey != null
            ? new ImageRequest { RequestType = ImageRequestType.Icon, Path = iconKey }
            : new ImageRequest { RequestType = ImageRequestType.Previewable, Path = "/" + (attachment.Name ?? attachment.Location ?? "") });
    }

    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        if (Attachment == null)
            return;

        // A right-click or long press on the tile opens the attachment's menu (open, rename, delete, ...).
        builder.OpenComponent<ContextPopover>(0);
        builder.AddComponentParameter(1, "Class", "contents");
        builder.AddComponentParameter(2, "Disabled", DisableContextMenu);
        builder.AddComponentParameter(3, "ChildContent", (RenderFragment)BuildTile);
        builder.AddComponentParameter(4, "PopoverContent", (RenderFragment)(menu =>
        {
            menu.OpenComponent<AttachmentContextMenuControl>(0);
            menu.AddComponentParameter(1, "Attachment", Attachment);
            menu.AddComponentParameter(2, "BrainContext", EffectiveBrainContext);
            menu.AddComponentParameter(3, "OnCommandClickedAsync", (Func<string, Task>)(_ => { _contextPopover?.HidePopover(); return Task.CompletedTask; }));
            menu.CloseComponent();
        }));
        builder.AddComponentReferenceCapture(5, value => _contextPopover = (ContextPopover)value);
        builder.CloseComponent();
    }

    private ContextPopover? _contextPopover;

    private void BuildTile(RenderTreeBuilder builder)
    {
        bool isGrid = ViewMode == AttachmentsViewMode.Grid && !IsCompact;
        builder.OpenElement(0, "div");
        builder.AddAttribute(1, "class", (isGrid ? "flex flex-col items-center w-24 gap-1 p-1" : "flex items-center gap-2 py-1")
            + " cursor-pointer rounded hover:bg-vapp-hover attachment-item");
        builder.AddAttribute(2, "data-attachment-id", Attachment.Id.ToString());
        builder.AddAttribute(3, "title", Attachment.Location);
        if (UseUserThemeColors && ContentAreaTheme != null)
            builder.AddAttribute(4, "style", "color: " + ContentAreaTheme.TextColorString);
        builder.AddAttribute(5, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, HandleClickAsync));
        if (DisableContextMenu)
            builder.AddEventPreventDefaultAttribute(6, "oncontextmenu", true);

        if (ShowDragHandle)
        {
            builder.OpenElement(7, "span");
            builder.AddAttribute(8, "class", "attachment-drag-handle cursor-grab opacity-50");
            builder.AddContent(9, "⠿");
            builder.CloseElement();
        }

        builder.OpenElement(10, "img");
        builder.AddAttribute(11, "class", isGrid ? "w-12 h-12 object-contain" : "w-5 h-5 object-contain");
        builder.AddAttribute(12, "src", GetImageIconPath(Attachment, ImageRequestManager, EffectiveBrainContext, null, ClientInfo, VC));
        builder.AddAttribute(13, "alt", "");
        builder.CloseElement();

        builder.OpenElement(14, "span");
        builder.AddAttribute(15, "class", (Truncate ? "truncate max-w-full " : "break-all ") + (isGrid ? "text-xs text-center" : "text-sm"));
        builder.AddContent(16, Attachment.Name);
        builder.CloseElement();

        builder.CloseElement();
    }

    private async Task HandleClickAsync(MouseEventArgs e)
    {
        if (OnAttachmentClicked != null && await OnAttachmentClicked(Attachment, e.CtrlKey || e.MetaKey, e.ShiftKey))
            return;
        if (InteractionContext != null)
            await InteractionContext.ViewOpenOrDownloadAttachmentAsync(Attachment);
    }
}
