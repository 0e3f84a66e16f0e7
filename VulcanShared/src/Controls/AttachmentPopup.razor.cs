/*
 * Shows a single attachment in a draggable popup dialog. Whenever parameters are set,
 * UpdatePropertiesAsync loads a folder's child entries and computes the request ids that the
 * image, icon and PDF URLs are built from. BuildRenderTree wraps BuildDialogContent in a
 * BaseDialog, and AttachmentDisplayType picks the body: an image, a PDF object, a web embed, a
 * folder listing or an attachment card. The backend platform and display type then decide whether
 * an Open, Copy or Download button is added. Those buttons only raise the parent's callbacks.
 */
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.JSInterop;
using System;
using System.Collections.Generic;
using System.IO;
using System.Threading.Tasks;
using WelreLio.Client;
using WelreLio.Core;
using WelreLio.Core.Model;
using WelreLio.Sys;
using Venus.Controls;
using Venus.Controls.Dialogs;
using VulcanShared.Model;
using VulcanShared.Services;

namespace VulcanShared.Controls;

public class AttachmentPopup : Venus.VenusComponentBase
{
	#region Parameters
	[Parameter] public Attachment Attachment { get; set; }
	[Parameter] public Guid SourceId { get; set; }
	[Parameter] public Attachment.EntityType SourceType { get; set; }
	[Parameter] public AttachmentDisplayType AttachmentDisplayType { get; set; }
	[Parameter] public Action OnHidePopup { get; set; }
	[Parameter] public Action OnDownload { get; set; }
	[Parameter] public EventCallback OpenCallback { get; set; }
	[Parameter] public EventCallback CopyCallback { get; set; }
	#endregion

	#region Cascading Parameters
	[CascadingParameter] public IInteractionContext InteractionContext { get; set; }
	#endregion

	#region Properties
	/// <summary>
	/// Reads through the cascaded InteractionContext, so using this without a cascading
	/// IInteractionContext throws a NullReferenceException.
	/// </summary>
	private BrainContext BrainContext => InteractionContext.BrainContext;
	/// <summary>
	/// Falls back to an empty string, so the dialog title is blank rather than null when no
	/// attachment is set.
	/// </summary>
	private string Title => Attachment?.Name ?? "";
	#endregion

	#region State
	/// <summary>
	/// The three ids below stay Guid.Empty until UpdatePropertiesAsync finishes. A render that
	/// happens while OnParametersSetAsync is still awaiting builds URLs from the empty Guid.
	/// </summary>
	private Guid FileRequestId { get; set; }
	private Guid ImageRequestId { get; set; }
	private Guid IconRequestId { get; set; }
	#endregion

	#region Injections
	[Inject] private IServiceProvider ServiceProvider { get; set; }
	[Inject] private BackendPlatformInfo BackendPlatformInfo { get; set; }
	[Inject] private VulcanConfiguration VC { get; set; }
	[Inject] private ILocalizer Localizer { get; set; }
	[Inject] private IJSRuntime JS { get; set; }
	[Inject] private FileDownloadManager FileDownloadManager { get; set; }
	[Inject] private ImageRequestManager ImageRequestManager { get; set; }
	[Inject] private VulcanClientInfo ClientInfo { get; set; }
	#endregion

	#region Fields
	/// <summary>
	/// Stays null unless Initialize ran on a Deku backend. BuildDialogContent checks for null
	/// before embedding.
	/// </summary>
	private IWebEmbedRenderer _webEmbedRenderer;
	private RenderFragment _webEmbedRenderFragment;
	private BaseDialog _baseDialog;
	/// <summary>
	/// Null means the attachment is not a directory or archive, or its entries are not loaded yet.
	/// An empty list means the folder was read and holds nothing.
	/// </summary>
	private List<Attachment> _subAttachments;
	#endregion

	private const string EmbedClass = "w-[90vw] max-w-[950px] h-[70vh] sm:w-[70vw] sm:h-[70vh] mx-auto";
	private const string ImageClass = "my-auto mx-auto";
	private const string ImageStyle = "width: auto; height: auto; object-fit: contain;";
	private const string ButtonClass = "btn-quiet w-fit mx-auto";

	protected override void BuildRenderTree(RenderTreeBuilder builder)
	{
		builder.OpenComponent<BaseDialog>(0);
		builder.AddComponentParameter(1, "Title", Title);
		builder.AddComponentParameter(2, "StartVisible", true);
		// Closing or cancelling the dialog invokes the parent's OnHidePopup.
		builder.AddComponentParameter(3, "OnCancel", OnHidePopup);
		builder.AddComponentParameter(4, "Settings", new BaseDialog.DialogSettings
		{
			IsFullPageWidthWhenNarrow = true,
			IsDraggable = true
		});
		builder.AddAttribute(5, "ChildContent", (RenderFragment)BuildDialogContent);
		builder.AddComponentReferenceCapture(50, value => _baseDialog = (BaseDialog)value);
		builder.CloseComponent();
	}

	private void BuildDialogContent(RenderTreeBuilder builder)
	{
		builder.OpenElement(6, "div");
		builder.AddAttribute(7, "class", "flex flex-col gap-2");

		switch (AttachmentDisplayType)
		{
			case AttachmentDisplayType.Icon:
				builder.OpenElement(8, "img");
				builder.AddAttribute(9, "class", ImageClass);
				builder.AddAttribute(10, "style", ImageStyle);
				// The Icon case shows the icon of the source thought, not of the attachment. Its
				// id is derived from SourceId in UpdatePropertiesAsync.
				builder.AddAttribute(11, "src", $"{VC.ResourcePrefix}/image-request/{IconRequestId}");
				builder.CloseElement();
				break;

			case AttachmentDisplayType.Image:
				builder.OpenElement(12, "img");
				builder.AddAttribute(13, "class", ImageClass);
				builder.AddAttribute(14, "style", ImageStyle);
				builder.AddAttribute(15, "src", $"{VC.ResourcePrefix}/image-request/{ImageRequestId}");
				builder.CloseElement();
				break;

			case AttachmentDisplayType.Pdf:
				builder.OpenElement(16, "object");
				builder.AddAttribute(17, "data", $"{VC.ResourcePrefix}/file-display/{FileRequestId}");
				builder.AddAttribute(18, "type", "application/pdf");
				builder.AddAttribute(19, "class", EmbedClass);
				builder.CloseElement();
				break;

			case AttachmentDisplayType.ExternalUrl:
				// _webEmbedRenderer is only resolved on Deku backends in Initialize, so on other
				// backends no embed is rendered and only the Download button is offered.
				if (_webEmbedRenderer != null)
				{
					builder.AddContent(20, _webEmbedRenderer.Render(Attachment.Location, EmbedClass, null, false));
				}
				break;

			case AttachmentDisplayType.Folder:
				// Null reaches this branch when the attachment type is neither InternalDirectory
				// nor Archive, or before the entries finish loading. In both cases the
				// loading-issue text is shown.
				if (_subAttachments == null)
				{
					builder.OpenElement(21, "label");
					builder.AddContent(22, Localizer["AttachmentPopup.FolderContentLoadingIssue", 0]);
					builder.CloseElement();
				}
				else if (_subAttachments.Count == 0)
				{
					builder.OpenElement(23, "label");
					builder.AddContent(24, Localizer["AttachmentPopup.EmptyFolder", 0]);
					builder.CloseElement();
				}
				else
				{
					foreach (var subAttachment in _subAttachments)
					{
						// The service may return nested entries, so only direct children are
						// listed. An entry's parent path must equal the folder's own location with
						// normalized separators. Entries one level deeper have a longer parent
						// path and are skipped.
						if (Path.GetDirectoryName(subAttachment.Location) == Utils.NormalizeDirectorySeparators(Attachment.Location))
						{
							builder.OpenComponent<AttachmentControl>(25);
							builder.AddComponentParameter(26, "Attachment", subAttachment);
							builder.CloseComponent();
						}
					}
				}
				break;

			default:
				// Any other display type falls back to a plain attachment card with clicking
				// disabled.
				builder.OpenComponent<VenusAttachmentControl>(27);
				builder.AddComponentParameter(28, "Name", Attachment.Name);
				builder.AddComponentParameter(29, "Address", Attachment.Location);
				builder.AddComponentParameter(30, "Type", AttachmentControl.GetAttachmentControlType(Attachment));
				builder.AddComponentParameter(31, "ImageIconPath", AttachmentControl.GetImageIconPath(Attachment, ImageRequestManager, null, null, null, null));
				builder.AddComponentParameter(32, "DisableClick", true);
				builder.CloseComponent();
				break;
		}

		builder.CloseElement();

		// Button choice, traced: on Deku, Image, Pdf and ExternalUrl get Open and
		// ExternalAttachment gets none. Elsewhere, ExternalAttachment gets Copy and the viewable
		// types get Download. The mt-4 wrapper is still emitted even when it ends up empty.
		var isViewable = AttachmentDisplayType is AttachmentDisplayType.Image or AttachmentDisplayType.Pdf or AttachmentDisplayType.ExternalUrl;
		if (isViewable || AttachmentDisplayType == AttachmentDisplayType.ExternalAttachment)
		{
			builder.OpenElement(33, "div");
			builder.AddAttribute(34, "class", "mt-4");

			if (BackendPlatformInfo.IsDeku)
			{
				if (isViewable)
				{
					builder.OpenElement(35, "div");
					builder.AddAttribute(36, "class", ButtonClass);
					// Creating the callback with this as receiver makes Blazor re-render this
					// component after the parent's handler runs.
					builder.AddAttribute(37, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, OpenCallback));
					builder.AddMarkupContent(38, "<i class=\"fas fa-fw fa-arrow-up-right-from-square pr-1\"></i>");
					builder.AddContent(39, Localizer["AttachmentPopup.Open", 0]);
					builder.CloseElement();
				}
			}
			else if (AttachmentDisplayType == AttachmentDisplayType.ExternalAttachment)
			{
				builder.OpenElement(40, "div");
				builder.AddAttribute(41, "class", ButtonClass);
				builder.AddAttribute(42, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, CopyCallback));
				builder.AddMarkupContent(43, "<i class=\"fas fa-fw fa-copy pr-1\"></i>");
				builder.AddContent(44, Localizer["AttachmentPopup.Copy", 0]);
				builder.CloseElement();
			}
			else if (isViewable)
			{
				builder.OpenElement(45, "div");
				builder.AddAttribute(46, "class", ButtonClass);
				// OnDownload is a plain Action, wrapped here so that it can serve as a click
				// handler.
				builder.AddAttribute(47, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, OnDownload));
				builder.AddMarkupContent(48, "<i class=\"fas fa-fw fa-download pr-1\"></i>");
				builder.AddContent(49, Localizer["AttachmentPopup.Download", 0]);
				builder.CloseElement();
			}

			builder.CloseElement();
		}
	}

	protected override void Initialize()
	{
		// GetRequiredService throws if IWebEmbedRenderer is not registered, so it is only resolved
		// on Deku backends.
		if (BackendPlatformInfo.IsDeku)
		{
			_webEmbedRenderer = ServiceProvider.GetRequiredService<IWebEmbedRenderer>();
		}
	}

	/// <summary>
	/// Runs on every parameter change, so a new Attachment or SourceId also refreshes the
	/// sub-entries and request ids.
	/// </summary>
	protected override async Task OnParametersSetAsync()
	{
		await UpdatePropertiesAsync();
	}

	private async Task UpdatePropertiesAsync()
	{
		// Any non-folder type resets _subAttachments to null, so a list from a previously shown
		// folder is not kept.
		switch (Attachment.Type)
		{
			case WelreLio.Core.Model.AttachmentType.InternalDirectory:
			case WelreLio.Core.Model.AttachmentType.Archive:
				_subAttachments = await GetSubAttachmentsInDirectoryAsync(Attachment.Location);
				break;

			default:
				_subAttachments = null;
				break;
		}

		// All three ids are computed whatever the display type is. The image ids also take the
		// brain's visibility into account.
		FileRequestId = FileDownloadManager.GetFileRequestId(ClientInfo.ClientId, Attachment, ClientInfo.UserId);
		ImageRequestId = ImageRequestManager.GetImageRequestId(ClientInfo.ClientId, ImageRequest.ForAttachment(Attachment, ClientInfo.UserId), BrainContext.Brain.BrainVisibility);
		// This awaits a lookup of the thought identified by SourceId, then takes its Thought to
		// build the icon request.
		IconRequestId = ImageRequestManager.GetImageRequestId(ClientInfo.ClientId, ImageRequest.ForThoughtIcon((await BrainContext.GetThoughtAsync(SourceId, false)).Thought, ClientInfo.UserId), BrainContext.Brain.BrainVisibility);
	}

	private Task<List<Attachment>> GetSubAttachmentsInDirectoryAsync(string path)
	{
		// Passes the popup's SourceId and SourceType through, so the entries are looked up
		// relative to the owning source.
		return BrainContext.GetSubAttachmentsInInternalDirectoryAsync(SourceId, SourceType, path);
	}
}
