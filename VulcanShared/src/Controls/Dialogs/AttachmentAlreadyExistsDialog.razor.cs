/*
 * Offers choices after attaching an external URL path reports a conflict with an existing
 * attachment. ShowAsync stores the conflict data and both brain contexts, shows the dialog, and
 * returns a task. That task completes when the user cancels, adds, navigates or replaces, or when
 * a later ShowAsync call supersedes it. If the path exists on the source, only the description and
 * cancel are shown; otherwise three action buttons appear. Add and Replace both re-attach the URL
 * to the destination thought in the page brain and then remove the original attachment from the
 * attachment brain if that context is still alive. Replace also removes older attachments that
 * point to the conflicting entity.
 */
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using Microsoft.JSInterop;
using WelreLio.Cloud.Core;
using WelreLio.Core;
using WelreLio.Core.Model;
using WelreLio.Core.Response;
using WelreLio.Client;
using WelreLio.Sys;
using WelreLio.Sys.Logging;
using Venus.Controls.Dialogs;
using VulcanShared.Model;

namespace VulcanShared.Controls.Dialogs;

public class AttachmentAlreadyExistsDialog : ComponentBase
{
	[Inject]
	private BackendPlatformInfo BackendPlatformInfo { get; set; }

	[Inject]
	private VulcanConfiguration VC { get; set; }

	[Inject]
	private NotificationManager NotificationManager { get; set; }

	[Inject]
	private FileDownloadManager FileDownloadManager { get; set; }

	[Inject]
	private IJSRuntime JS { get; set; }

	[Inject]
	private VulcanConfiguration VulcanConfiguration { get; set; }

	[Inject]
	private BrainProvider BrainProvider { get; set; }

	[Inject]
	private IDependencyResolver DependencyResolver { get; set; }

	[Inject]
	private ILocalizer Localizer { get; set; }

	[Inject]
	private NavigationManager NavigationManager { get; set; }

	[Inject]
	private IUserManager UserManager { get; set; }

	[Inject]
	private VulcanClientInfo ClientInfo { get; set; }

	/// <summary>
	/// Destination entity id set by Setup. It is passed as a Thought target to
	/// AttachExternalUrlPathAndGetAttachPathResponseAsync by both Add and Replace.
	/// </summary>
	private Guid _destId = Guid.Empty;

	[Parameter]
	public Action OnCancel { get; set; }

	[Parameter]
	public Action OnAdd { get; set; }

	[Parameter]
	public Action OnNavigateToAttachment { get; set; }

	[Parameter]
	public Action OnReplace { get; set; }

	[Parameter]
	public ExtendedBrainInfo ActionBrain { get; set; }

	private BaseDialog _baseDialog;
	private BrainContext _pageBrainContext;
	private BrainContext _attachmentBrainContext;
	private Guid? _conflictingAttachmentEntityId;
	private WelreLio.Core.Model.Attachment.EntityType? _conflictingAttachmentEntityType;
	private WelreLio.Core.Model.Attachment _attachment;
	/// <summary>
	/// When true, the action buttons are not rendered and Description uses the exists-on-source
	/// message.
	/// </summary>
	private bool _attachmentPathExistsOnSource;
	private bool _attachmentPathExistsInBrain;

	protected override void BuildRenderTree(RenderTreeBuilder builder)
	{
		builder.OpenComponent<BaseDialog>(0);
		builder.AddComponentParameter(1, "Title", Localizer["AttachmentAlreadyExistsDialog.Title"]);
		builder.AddComponentParameter(2, "ShowSubmitButton", false);
		builder.AddComponentParameter(3, "ShowCancelButton", true);
		builder.AddComponentParameter(4, "Settings", new BaseDialog.DialogSettings { IsFullPageWidthWhenNarrow = true });
		builder.AddComponentParameter(5, "OnCancel", (Action)HandleCancelInternal);
		builder.AddAttribute(6, "ChildContent", (RenderFragment)(content =>
		{
			content.OpenElement(7, "div");
			content.AddAttribute(8, "class", "flex flex-col gap-4 px-2");
			{
				content.OpenElement(9, "div");
				content.AddContent(10, Description);
				content.CloseElement();

				// The Add, Navigate and Move buttons appear only when the path is not on the
				// source. Otherwise the only way out is BaseDialog's cancel button, which runs
				// HandleCancelInternal.
				if (!_attachmentPathExistsOnSource)
				{
					content.OpenElement(11, "div");
					content.AddAttribute(12, "class", "flex flex-col gap-4 px-12 mt-2 mb-8");
					{
						content.OpenElement(13, "div");
						content.AddAttribute(14, "class", "btn-quiet");
						content.AddAttribute(15, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, OnAddSelectedAsync));
						content.AddContent(16, Localizer["AttachmentAlreadyExistsDialog.Add"]);
						content.CloseElement();
						content.AddMarkupContent(17, "\n\t\t\t\t");

						content.OpenElement(18, "div");
						content.AddAttribute(19, "class", "btn-quiet");
						content.AddAttribute(20, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, OnNavigateSelected));
						content.AddContent(21, Localizer["AttachmentAlreadyExistsDialog.Navigate"]);
						content.CloseElement();
						content.AddMarkupContent(22, "\n\t\t\t\t");

						content.OpenElement(23, "div");
						content.AddAttribute(24, "class", "btn-quiet");
						content.AddAttribute(25, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, OnReplaceSelectedAsync));
						content.AddContent(26, Localizer["AttachmentAlreadyExistsDialog.Move"]);
						content.CloseElement();
					}
					content.CloseElement();
				}
			}
			content.CloseElement();
		}));
		builder.AddComponentReferenceCapture(27, value => _baseDialog = (BaseDialog)value);
		builder.CloseComponent();
	}

	/// <summary>
	/// Picks the message by _attachmentPathExistsOnSource and formats the attachment's Location
	/// into it.
	/// </summary>
	private string Description
	{
		get
		{
			if (!_attachmentPathExistsOnSource)
				return Localizer.Format("AttachmentAlreadyExistsDialog.AttachmentExistsInBrain", _attachment.Location);
			else
				return Localizer.Format("AttachmentAlreadyExistsDialog.AttachmentExistsOnSource", _attachment.Location);
		}
	}

	private void Setup(AttachPathResponseData data, WelreLio.Core.Model.Attachment attachment, BrainContext pageBrainContext, BrainContext attachmentBrainContext, Guid destId)
	{
		_conflictingAttachmentEntityId = data.ConflictingAttachmentEntityId;
		_conflictingAttachmentEntityType = data.ConflictingAttachmentEntityType;
		_attachmentPathExistsOnSource = data.AttachmentPathExistsOnSource;
		_attachmentPathExistsInBrain = data.AttachmentPathExistsInBrain;
		_attachment = attachment;
		_pageBrainContext = pageBrainContext;
		_attachmentBrainContext = attachmentBrainContext;
		_destId = destId;
	}

	public void Show(AttachPathResponseData data, WelreLio.Core.Model.Attachment attachment, BrainContext pageBrainContext, BrainContext attachmentBrainContext, Guid destId)
	{
		// Discards the returned task; callers that need to know when the user has chosen should
		// await ShowAsync instead.
		_ = ShowAsync(data, attachment, pageBrainContext, attachmentBrainContext, destId);
	}

	/// <param name="onCancelAsync">Runs when the user cancels this showing (after OnCancel).</param>
	public Task ShowAsync(AttachPathResponseData data, WelreLio.Core.Model.Attachment attachment, BrainContext pageBrainContext, BrainContext attachmentBrainContext, Guid destId, Func<Task> onCancelAsync = null)
	{
		Setup(data, attachment, pageBrainContext, attachmentBrainContext, destId);
		_onCancelAsync = onCancelAsync;

		// Completes any still-pending task from an earlier showing before replacing it, so that
		// earlier awaiter is not left waiting.
		_resolvedTcs?.TrySetResult();
		// RunContinuationsAsynchronously keeps awaiting code from running inline inside the
		// TrySetResult calls made by the click handlers.
		_resolvedTcs = new TaskCompletionSource(TaskCreationOptions.RunContinuationsAsynchronously);

		// Marshals Show onto the component's dispatcher through InvokeAsync. The returned task
		// does not wait for the dialog to appear.
		_ = InvokeAsync(() => _baseDialog.Show());

		return _resolvedTcs.Task;
	}

	public void Hide()
	{
		_baseDialog.Hide();
	}

	private TaskCompletionSource _resolvedTcs;
	private Func<Task> _onCancelAsync;

	/// <summary>
	/// Invokes OnCancel first, then starts the per-showing callback without awaiting it and passes
	/// its task to EnableExceptionLogging. The finally block resolves the pending task even if
	/// OnCancel throws.
	/// </summary>
	private void HandleCancelInternal()
	{
		try
		{
			OnCancel?.Invoke();
			_onCancelAsync?.Invoke().EnableExceptionLogging("AttachmentAlreadyExistsDialog.Cancel");
		}
		finally
		{
			_resolvedTcs?.TrySetResult();
		}
	}

	private async Task OnAddSelectedAsync()
	{
		// Hides before any backend call, so the dialog closes even when the attach fails.
		Hide();
		try
		{
			var response = await _pageBrainContext.AttachExternalUrlPathAndGetAttachPathResponseAsync(_destId, WelreLio.Core.Model.Attachment.EntityType.Thought, _attachment.Name, _attachment.Location, true);

			// On failure, the handler logs and returns. The original attachment is kept, OnAdd is
			// not called, and the finally block still resolves the task.
			if (!response.IsSuccess())
			{
				logger.Error(LogMessage.Create("Failed to attach external URL path", response));
				return;
			}

			// The attachment brain context may have been disposed while the dialog was open. In
			// that case removal is skipped, but OnAdd still fires.
			if (!_attachmentBrainContext.IsDisposedOrDisposing)
				await _attachmentBrainContext.RemoveAttachmentAsync(_attachment.Id, true);

			OnAdd?.Invoke();
		}
		finally
		{
			_resolvedTcs?.TrySetResult();
		}
	}

	private static readonly ILogger logger = LogManager.GetLogger("VulcanShared.Controls.Dialogs.AttachmentAlreadyExistsDialog");

	private void OnNavigateSelected()
	{
		Hide();
		try
		{
			OnNavigateToAttachment?.Invoke();
			// OnNavigateToAttachment runs before navigation. A missing conflicting entity id
			// becomes Guid.Empty in the route built from ActionBrain.Id.
			NavigationManager.NavigateTo(WelreLio.Sys.Utils.GetBrainRoute(ActionBrain.Id, _conflictingAttachmentEntityId ?? Guid.Empty));
		}
		finally
		{
			_resolvedTcs?.TrySetResult();
		}
	}

	private async Task OnReplaceSelectedAsync()
	{
		Hide();
		try
		{
			var response = await _pageBrainContext.AttachExternalUrlPathAndGetAttachPathResponseAsync(_destId, WelreLio.Core.Model.Attachment.EntityType.Thought, _attachment.Name, _attachment.Location, true);
			if (!response.IsSuccess())
			{
				logger.Error(LogMessage.Create("Failed to attach external URL path", response));
				return;
			}

			// This check runs only after the new attach has succeeded, so returning here leaves
			// the new attachment in place and removes nothing.
			if (_conflictingAttachmentEntityId == null)
			{
				logger.Error(LogMessage.Create("Conflicting attachment entity ID is null"));
				return;
			}

			// Fetches every ExternalUrl attachment at this location in the page brain and removes
			// only those whose SourceId equals the conflicting entity. For example, if the
			// location is attached to entities A and B and the conflict is A, only A's attachment
			// is removed.
			var attachmentsResponse = await _pageBrainContext.GetAttachmentsByLocationAsync(WelreLio.Core.Model.AttachmentType.ExternalUrl, _attachment.Location);
			if (attachmentsResponse.IsSuccess())
			{
				foreach (var oldAttachment in attachmentsResponse.Item)
				{
					if (oldAttachment.SourceId == _conflictingAttachmentEntityId)
						await _pageBrainContext.RemoveAttachmentAsync(oldAttachment.Id, true);
				}
			}
			else
			{
				logger.Error(LogMessage.Create("Failed to remove attachments", attachmentsResponse));
				return;
			}

			// Uses the same disposal guard as OnAddSelectedAsync; OnReplace still fires when
			// removal is skipped.
			if (!_attachmentBrainContext.IsDisposedOrDisposing)
				await _attachmentBrainContext.RemoveAttachmentAsync(_attachment.Id, true);

			OnReplace?.Invoke();
		}
		finally
		{
			_resolvedTcs?.TrySetResult();
		}
	}
}
