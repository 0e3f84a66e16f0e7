using Keza.View;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using SkiaSharp;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using WelreLio.Core;
using WelreLio.Core.Model;
using WelreLio.Core.Model.Transient;
using WelreLio.Sys;
using WelreLio.Sys.Logging;
using Venus;
using Venus.Controls;
using Venus.Controls.Dialogs;
using Venus.Model;
using VulcanShared.Control;
using VulcanShared.Model;
using VulcanShared.Pages.BrainView;

namespace VulcanShared.Controls.Dialogs
{
	/// <summary>
	/// A dialog that displays simple note content for a thought or link.
	/// </summary>
	public partial class NotesDialog : ComponentBase, IDisposable
	{
		private static readonly ILogger logger = LogManager.GetLogger("VulcanShared.Controls.Dialogs.NotesDialog");

		[CascadingParameter]
		public IInteractionContext InteractionContext { get; set; }

		[Parameter]
		public Action<IAttachmentSource> OnEntitySet { get; set; }

		/// <summary>
		/// Callback invoked when the dialog is closed, allowing the caller
		/// to schedule a resort (e.g. when a note's content has changed).
		/// </summary>
		[Parameter]
		public Action OnDialogClosed { get; set; }

		[Inject]
		private VenusSession VenusSession { get; set; }

		[Inject]
		private VenusJS VenusJS { get; set; }

		[Inject]
		private VulcanJS VulcanJS { get; set; }

		[Inject]
		private ImageRequestManager ImageRequestManager { get; set; }

		private BaseDialog _baseDialog;
		private NoteEditControl _noteEditControl;
		private ContentEntityContext _entityContext;
		private ThoughtGraph _thoughtGraph;
		private bool _isSubscribedToDataEvicted;
		private bool _isTriggeredByHover;

		private Guid _noteEvictorId = Guid.NewGuid();

		public string DialogElementId => _baseDialog?.DialogElementId;

		protected override void BuildRenderTree(RenderTreeBuilder builder)
		{
			builder.OpenComponent<BaseDialog>(0);
			builder.AddComponentParameter(1, "Settings", new BaseDialog.DialogSettings
			{
				IsDraggable = true,
				IsFullyTransparent = true,
				BlurBackground = false,
				RemoveDefaultPadding = true,
				DisableScrolling = true,
				DismissOnHoverBackground = _isTriggeredByHover
			});
			builder.AddComponentParameter(2, "OnCancel", new Action(HandleDialogClosed));
			builder.AddAttribute(3, "ChildContent", (RenderFragment)(content =>
			{
				content.OpenElement(4, "div");
				// The outer div fixes the dialog size; the inner 70vh column below can exceed it,
				// and overflow-auto makes that excess scroll here rather than stretch the dialog.
				content.AddAttribute(5, "class", "p-2 w-[40rem] max-w-[80vw] h-[30rem] max-h-[50vh] overflow-auto");
				content.AddAttribute(6, "style", GetBackgroundStyle());
				if (_entityContext != null)
				{
					content.OpenElement(7, "div");
					content.AddAttribute(8, "class", "flex flex-col h-[70vh] max-h-[70vh]");
					content.OpenComponent<CascadingValue<bool>>(9);
					content.AddComponentParameter(10, "Name", "IsInContentArea");
					content.AddComponentParameter(11, "Value", false);
					content.AddComponentParameter(12, "IsFixed", true);
					content.AddComponentParameter(13, "ChildContent", (RenderFragment)(inner =>
					{
						inner.OpenElement(14, "div");
						inner.AddAttribute(15, "class", "flex-1 min-h-0");
						inner.OpenComponent<NoteEditControl>(16);
						inner.AddComponentParameter(17, "EntityContext", _entityContext);
						inner.AddComponentParameter(18, "BrainId", _entityContext.BrainId);
						inner.AddComponentParameter(19, "ContentAreaTheme", InteractionContext.ContentAreaTheme);
						inner.AddComponentParameter(20, "EvictorId", _noteEvictorId);
						// Evaluated on every render, so a change in the user's brain role takes
						// effect on the next render.
						inner.AddComponentParameter(21, "IsEditing", CanEditNotes);
						inner.AddComponentParameter(22, "ThoughtGraph", _thoughtGraph);
						inner.AddComponentReferenceCapture(23, value => _noteEditControl = (NoteEditControl)value);
						inner.CloseComponent();
						inner.CloseElement();
					}));
					content.CloseComponent();
					content.CloseElement();
				}
				else
				{
					content.OpenComponent<Spinner>(24);
					content.CloseComponent();
				}
				content.CloseElement();
			}));
			builder.AddComponentReferenceCapture(25, value => _baseDialog = (BaseDialog)value);
			builder.CloseComponent();
		}

		public void Show(Guid entityId, global::WelreLio.Core.Model.EntityType entityType, bool isTriggeredByHover)
		{
			_isTriggeredByHover = isTriggeredByHover;

			EnsureDataEvictedSubscription();

			// For thought nodes on non-phones, hide the dialog until positioning is complete to
			// prevent a one-frame flash. This must happen before the dialog is rendered (open),
			// so that the hidden class is present on the very first paint.
			bool needsPositioning = entityType == EntityType.Thought && VenusSession?.IsPhoneUser != true;
			if (needsPositioning)
			{
				// Must run before Show so the hidden class is on the first paint; otherwise the
				// dialog flashes once at its default place before being moved beside the thought.
				_baseDialog.SetHiddenForPositioning(true);
			}

			_baseDialog.Show();

			// Queue positioning to run after the first render when the dialog element is in the DOM.
			if (needsPositioning)
			{
				// Positioning needs the dialog element in the DOM, so it is queued for the next
				// render rather than run here.
				QueuePositioning(entityId);
			}

			// Loading runs without being awaited; the spinner shows until _entityContext is set
			// and a render is requested.
			LoadEntityContextAsync(entityId, entityType).EnableExceptionLogging();
		}

		/// <summary>
		/// Subscribes to data evicted events if we haven't already.
		/// </summary>
		private void EnsureDataEvictedSubscription()
		{
			if (!_isSubscribedToDataEvicted && InteractionContext != null)
			{
				// Subscribed at most once across repeated Show calls; the flag prevents the
				// handler running twice per eviction.
				InteractionContext.DataEvicted += DataEvictedHandlerAsync;
				_isSubscribedToDataEvicted = true;
			}
		}

		/// <summary>
		/// Unsubscribes from data evicted events.
		/// </summary>
		private void UnsubscribeFromDataEvicted()
		{
			if (_isSubscribedToDataEvicted && InteractionContext != null)
			{
				InteractionContext.DataEvicted -= DataEvictedHandlerAsync;
				_isSubscribedToDataEvicted = false;
			}
		}

		/// <summary>
		/// Handler for data evicted events. Refreshes the entity context when our entity is evicted.
		/// </summary>
		private async Task DataEvictedHandlerAsync(object sender, DataChangedEventArgs e)
		{
			// Events arriving before the first load finishes are ignored, since there is no entity
			// to compare yet.
			if (_entityContext == null)
			{
				return;
			}

			// Check if our entity was evicted (for icon updates like emoji changes)
			bool entityEvicted =
				e.Evictor.Thoughts.Any(t => t.Id == _entityContext.EntityId) ||
				e.Evictor.Links.Any(l => l.Id == _entityContext.EntityId);

			// Check if our entity needs content refresh (for notes, attachments, link URLs, etc.)
			bool contentNeedsRefresh = e.Evictor.SourceIdsNeedingContentRefresh.Any(id => id == _entityContext.EntityId);

			if (entityEvicted || contentNeedsRefresh)
			{
				// Avoid a loop by only accepting refresh if the evictor isn't us.
				Guid? newEvictorId = contentNeedsRefresh ? e.Evictor.Id : null;

				// Reload the entity context to get fresh data
				await LoadEntityContextAsync(_entityContext.EntityId, _entityContext.EntityType, newEvictorId);
			}
		}

		/// <summary>
		/// Loads the entity context for the given entity ID and type.
		/// </summary>
		private async Task LoadEntityContextAsync(Guid entityId, global::WelreLio.Core.Model.EntityType entityType, Guid? evictorId = null)
		{
			if (InteractionContext?.BrainContext == null)
			{
				return;
			}

			var brainContext = InteractionContext.BrainContext;
			Thought thought = null;
			Link link = null;

			if (entityType == EntityType.Thought)
			{
				var response = await brainContext.GetThoughtAsync(entityId);
				thought = response?.Thought;
				if (thought == null)
				{
					logger.Error(LogMessage.Create($"Failed to load thought with ID {entityId} for notes dialog."));
					// A render is still requested on failure; _entityContext keeps its previous
					// value, which is null on first open and leaves the spinner showing.
					await InvokeAsync(StateHasChanged);
					return;
				}
			}
			else if (entityType == EntityType.Link)
			{
				var response = await brainContext.GetLinkAsync(entityId, true);
				link = response?.Link;
				if (link == null)
				{
					logger.Error(LogMessage.Create($"Failed to load link with ID {entityId} for notes dialog."));
					await InvokeAsync(StateHasChanged);
					return;
				}
			}
			else
			{
				// Only thoughts and links carry notes here; any other type throws, and from Show
				// that exception is only logged.
				throw new ArgumentOutOfRangeException(nameof(entityType), $"Unsupported entity type: {entityType}");
			}

			// Get attachments and icon attachment
			var attachments = await brainContext.GetAttachmentsForDisplayAsync(entityId, (Attachment.EntityType)entityType) ?? new List<Attachment>();
			var iconAttachment = await brainContext.GetThoughtIconAttachmentAsync(entityId);

			// Load the thought graph for hyperlink hover dialogs (only needed for thoughts)
			if (thought != null)
			{
				var graphResponse = await brainContext.GetThoughtGraphAsync(entityId);
				_thoughtGraph = graphResponse?.Data;

				// Get typeThought and tag thoughts if we have them (only for thoughts)
				Thought typeThought = null;
				IReadOnlyList<Thought> tagThoughts = null;
				Guid iconImageRequestId = Guid.Empty;

				// Get the icon image request ID from the image request manager
				// Use the user's visibility so hiding takes effect immediately
				iconImageRequestId = ImageRequestManager.GetImageRequestId(
					InteractionContext.ClientInfo.ClientId,
					thought.IconImageRequest,
					brainContext.Brain.BrainVisibility);

				if (thought.TypeId != null)
				{
					var typeTree = await brainContext.GetThoughtTypeTreeAsync();
					typeThought = typeTree?.GetItem(thought.TypeId.Value);
				}

				// Load tag thoughts
				var tagIds = thought.TagIds?.ToList() ?? new List<Guid>();
				var allTags = await brainContext.GetThoughtTagsAsync(thought.Id);
				// TagIds is copied, so this appends to a local list; the filter below reads the
				// merged IDs and may hold duplicates, which Contains ignores.
				tagIds.AddRange(allTags.Select(t => t.Id));

				// Got to select matching ThoughtTag, as the returned response only contains it's ID,
				if (tagIds.Count > 0)
				{
					var fullTags = await brainContext.GetThoughtTagTreeAsync();
					if (fullTags != null)
						tagThoughts = fullTags.GetItems().Where(x => tagIds.Contains(x.Id)).ToList();
				}

				// Compute whether this thought has meaningful note content via IconInfo.HasNotes
				bool hasNotes = thought.ThoughtIconInfo?.HasNotes ?? false;

				_entityContext = new ContentEntityContext(
					thought,
					// Use CleanedUpName for display in the dialog when available.
					thought.CleanedUpName ?? thought.Name,
					thought.Label,
					null,
					_entityContext?.EntityId ?? Guid.Empty,
					attachments,
					iconAttachment,
					iconImageRequestId,
					typeThought,
					tagThoughts,
					hasNotes);
			}
			else if (link != null)
			{
				// Cleared so a graph from an earlier thought is not passed to the editor of a
				// link.
				_thoughtGraph = null;
				_entityContext = new ContentEntityContext(
					link,
					link.CleanedUpName ?? link.Name,
					null,
					link.Id,
					_entityContext?.EntityId ?? Guid.Empty,
					attachments,
					iconAttachment,
					Guid.Empty,
					null,
					null,
					false);
			}

			// The NotesDialog never shows the hero image
			if (_entityContext != null)
			{
				_entityContext.SetShowHeroImage(false);
			}

			// If we got an evictorId from the caller, replace our old ID, so we can accept future refreshes after
			// this one has been handled.
			if (evictorId != null)
			{
				// Replacing the ID after the reload means the next refresh from another evictor is
				// accepted, while one echoing this dialog's own save is not looped back.
				_noteEvictorId = evictorId.Value;
			}

			await InvokeAsync(StateHasChanged);

			// Reached only after a thought or link loaded, so _entityContext is set here.
			OnEntitySet?.Invoke(_entityContext.Source);
		}

		/// <summary>
		/// Saves any pending note edits and notifies the caller that the dialog was closed.
		/// </summary>
		private void HandleDialogClosed()
		{
			// If the note was being edited, persist any unsaved edits before dismissal.
			// Fire-and-forget is safe: the dialog is already closing and any exception
			// is logged via EnableExceptionLogging.
			_noteEditControl?.SaveIfDirtyAsync().EnableExceptionLogging();

			OnDialogClosed?.Invoke();
		}

		public void Dispose()
		{
			// Removes the handler so the interaction context no longer holds this disposed
			// component.
			UnsubscribeFromDataEvicted();
		}

		/// <summary>
		/// Queues a JS call to position the dialog relative to its source thought.
		/// The dialog stays hidden until the JS callback has aligned it with the thought
		/// node on the canvas; the hidden class is removed once positioning has finished.
		/// </summary>
		/// <param name="thoughtId">The thought entity ID.</param>
		private void QueuePositioning(Guid thoughtId)
		{
			if (VenusSession?.IsPhoneUser == true)
			{
				return;
			}

			var dialogElementId = DialogElementId;
			if (string.IsNullOrEmpty(dialogElementId))
			{
				// With no element ID the JS step cannot run, so the dialog is unhidden at once
				// instead of staying invisible.
				_baseDialog.SetHiddenForPositioning(false);
				return;
			}

			var thoughtIdString = thoughtId.ToString();
			VenusJS.QueueActionOnNextRender(async () =>
			{
				try
				{
					// Get the element ID (e.g. plx_th_...) for the thought we're attaching near.
					var thoughtElementId = await VulcanJS.PlexAnimatorInvokeAsync<string>(
						"getThoughtElementId",
						thoughtIdString);

					// The early return still passes through finally, so the dialog is shown even
					// when the thought has no element on the canvas.
					if (string.IsNullOrEmpty(thoughtElementId))
						return;

					// Offsets from an earlier drag or alignment are cleared first so the alignment
					// starts from the element's natural position.
					await VenusJS.VenusUtilsInvokeVoidAsync(
						"resetElementOffsets",
						dialogElementId);

					// Position the dialog with its BottomLeft at the Thought's TopCenter corner.
					await VenusJS.VenusUtilsInvokeVoidAsync(
						"alignElementAnchorPoints",
						thoughtElementId,
						dialogElementId,
						AnchorPoint.Top,
						AnchorPoint.BottomLeft,
						0,
						0,
						false,
						false);

					// Nudge the dialog back into the viewport if it overflows.
					await VenusJS.VenusUtilsInvokeVoidAsync(
						"keepOnScreen",
						dialogElementId,
						false);
				}
				catch (Exception ex)
				{
					logger.Error(LogMessage.Create($"Failed to align notes dialog: {ex}"));
				}
				finally
				{
					// Runs on success, failure and early return alike, so the dialog is never left
					// hidden for good.
					_baseDialog.SetHiddenForPositioning(false);
				}
			});

		}

		/// <summary>
		/// Indicates whether the current user is allowed to edit notes, based on
		/// their brain role. Reference (custodian) users and viewers should not
		/// be able to modify note html content.
		/// </summary>
		private bool CanEditNotes => InteractionContext?.BrainContext?.CanEditBrain() ?? false;

		private string GetBackgroundStyle()
			=> InteractionContext?.ContentAreaTheme?.BackgroundColor == null ? ""
				: $"background: #{InteractionContext.ContentAreaTheme.BackgroundColor.ToRGBAString()};";
	}
}
