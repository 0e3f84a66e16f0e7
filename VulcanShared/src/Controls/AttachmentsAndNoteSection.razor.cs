using Keza.View;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.Extensions.DependencyInjection;
using Plugin.StoreReview;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using WelreLio;
using WelreLio.Core;
using WelreLio.Core.Model;
using WelreLio.Sys;
using WelreLio.Sys.Logging;
using VulcanShared.Control;
using VulcanShared.Model;
using Venus;
using Venus.Controls;
using Venus.Services;
using VulcanShared.Pages.BrainView;
using Theme = Ixlerio.View.Theme;

namespace VulcanShared.Controls;

/// <summary>
/// This section shows attachments, calendar events, an optional single-attachment preview card and
/// the note editor, all inside a wrapper that can be scaled.
/// </summary>
public class AttachmentsAndNoteSection : VenusComponentBase, IDisposable
{
    private static readonly ILogger logger = LogManager.GetLogger("VulcanShared.Controls.AttachmentsAndNoteSection");

    [CascadingParameter]
    public IInteractionContext InteractionContext { get; set; }

    [CascadingParameter(Name=nameof(IsInContentArea))]
    public bool IsInContentArea { get; set; }

    [Parameter]
    public bool IsEditing { get; set; }

    [Parameter]
    public Guid BrainId { get; set; }

    [Parameter]
    public ContentEntityContext EntityContext { get; set; }

    [Parameter]
    public Theme ContentAreaTheme { get; set; }

    [Parameter]
    public EventCallback<DropEventData> OnFilesOrTextDropped { get; set; }

    [Parameter]
    public Func<double?, Task> OnNavigateUpFromNoteRequested { get; set; }

    [Parameter]
    public Func<Task> OnNavigateLeftFromNoteRequested { get; set; }

    [Parameter]
    public Func<Task> OnNavigateUpFromAttachmentsRequested { get; set; }

    [Inject]
    VulcanJS VulcanJS { get; set; }

    [Inject]
    AttachmentCapabilities AttachmentCapabilities { get; set; }

    [Inject]
    VenusSession VenusSession { get; set; }

    [Inject]
    VulcanClientInfo ClientInfo { get; set; }

    [Inject]
    ImageRequestManager ImageRequestManager { get; set; }

    [Inject]
    BackendPlatformInfo BackendPlatformInfo { get; set; }

    public NoteEditControl NoteEditControl { get; private set; }

    bool IsShowingAttachmentPreviewCard { get; set; }

    List<CalendarEvent> CalendarEvents { get; set; }

    /// <summary>
    /// Editing needs both the parameter and welrelio's permission to edit.
    /// </summary>
    bool IsReallyEditing => IsEditing && InteractionContext.BrainContext.CanEditBrain();

    bool AlwaysShowEditControls =>
		VenusSession.IsPhoneUser ||						//on a phone always show controls
	    ClientInfo.UserSettings.AlwaysShowEditControls ||   //always show edit controls override is enbaled, controls are always visible
        !IsInContentArea                                    // not in the content area so only ever have focus in our own component and the control should always be visible
    ;

    /// <summary>
    /// When collapse buttons are hidden on a phone, the horizontal padding shrinks to match.
    /// </summary>
    bool _collapseButtonsHiddenOnPhone =>
	    VenusSession.IsPhoneUser &&							//only for phone users
	    ClientInfo.UserSettings.TouchCollapseButtonVisibility
		    == OutlineCollapseButtonVisibility.Never;

    Guid _evictorId;
    Guid EvictorIdForNoteEditControl => _evictorId;

	protected override void BuildRenderTree(RenderTreeBuilder builder)
	{
		builder.AddMarkupContent(0, "<style>\n\t.attachments-and-note-section-scale-wrapper {\n\t\tposition: relative;\n\t\twidth: 100%;\n\t}\n\n\t.attachments-and-note-section-scale-content {\n\t\ttransform-origin: top left;\n\t\twill-change: transform;\n\t}\n\n\t/* Layout-only sibling that reserves the extra vertical space the CSS transform on\n\t   .attachments-and-note-section-scale-content visually occupies but does not contribute\n\t   to layout. JS sizes it to (scale - 1) * content.scrollHeight whenever content grows.\n\t   This keeps the wrapper at auto height so its pb-[calc(...)] padding-bottom (with the\n\t   live --keyboard-height variable) sits naturally below the scaled visual content. */\n\t.attachments-and-note-section-scale-spacer {\n\t\twidth: 100%;\n\t\tflex-shrink: 0;\n\t}\n</style>\n\n");

		// The phone check comes first, so a phone user who is also a mobile user gets the 14rem
		// padding. The keyboard height variable keeps the note above the on-screen keyboard.
		var bottomPaddingClass = VenusSession.IsPhoneUser
			? "pb-[calc(14rem+var(--keyboard-height,0px))]"
			: VenusSession.IsMobileUser
				? "pb-[calc(4rem+var(--keyboard-height,0px))]"
				: "pb-12";

		builder.OpenElement(1, "div");
		builder.AddAttribute(2, "class", "attachments-and-note-section-scale-wrapper " + bottomPaddingClass);
		builder.AddElementReferenceCapture(3, elementRef => _scaleWrapperRef = elementRef);

		builder.OpenElement(4, "div");
		builder.AddAttribute(5, "class", "attachments-and-note-section-scale-content");

		builder.OpenElement(6, "div");
		builder.AddAttribute(7, "id", "attachments-and-note-section");
		builder.AddAttribute(8, "data-notes-editor-margin");
		builder.AddAttribute(9, "class", "flex flex-col gap-4 pl-1 " + (_collapseButtonsHiddenOnPhone ? "pr-2" : "pr-8"));

		builder.OpenElement(10, "div");
		builder.AddAttribute(11, "data-notes-editor-margin-exempt");
		builder.AddAttribute(12, "class", (_collapseButtonsHiddenOnPhone ? "pl-2" : "pl-7") + " py-1");

		builder.OpenComponent<EntityContextAttachmentsControl>(13);
		builder.AddComponentParameter(14, "EntityContext", EntityContext);
		builder.AddComponentParameter(15, "OnFilesOrTextDropped", EventCallback.Factory.Create<DropEventData>(this, OnFilesOrTextDropped));
		builder.AddComponentParameter(16, "OnFolderClicked", new Func<Attachment, Task>(HandleFolderClicked));
		builder.AddComponentParameter(17, "UseUserThemeColors", true);
		builder.AddComponentParameter(18, "OnNavigateUpFromAttachmentsRequested", OnNavigateUpFromAttachmentsRequested);
		builder.AddComponentParameter(19, "OnNavigateDownFromAttachmentsRequested", new Func<Task>(HandleNavigateDownFromAttachments));
		// Keying on the source id makes a different entity get a new attachments control instead
		// of reusing the old one's state.
		builder.SetKey(EntityContext.Source.Id);
		builder.CloseComponent();

		if (CalendarEvents != null && CalendarEvents.Count > 0)
		{
			builder.OpenElement(20, "div");
			// The top margin is added only when attachments are rendered above the events.
			builder.AddAttribute(21, "class", "calendar-events-section flex flex-col border border-vapp-border rounded-lg overflow-hidden " + (EntityContext.Attachments.Count > 0 ? "mt-4" : ""));
			for (var index = 0; index < CalendarEvents.Count; index++)
			{
				var calendarEvent = CalendarEvents[index];
				// The last event gets no bottom border, since the container already has one.
				var isLastEvent = index == CalendarEvents.Count - 1;

				builder.OpenElement(22, "div");
				builder.AddAttribute(23, "class", isLastEvent ? "" : "border-b border-vapp-border");
				builder.OpenComponent<EventWidget>(24);
				builder.AddComponentParameter(25, "Event", calendarEvent);
				builder.AddComponentParameter(26, "OnEventClicked", EventCallback.Factory.Create<Guid>(this, new Func<Guid, Task>(OnEventClicked)));
				builder.AddComponentParameter(27, "CurrentDate", DateTime.Today);
				builder.AddComponentParameter(28, "HideThoughtControl", true);
				builder.AddComponentParameter(29, "ShowEventDate", true);
				builder.CloseComponent();
				builder.CloseElement();
			}
			builder.CloseElement();
		}

		// The card previews only the first attachment and never while real editing is active.
		if (IsShowingAttachmentPreviewCard && !IsReallyEditing && EntityContext.Attachments.Count > 0)
		{
			var firstAttachment = EntityContext.Attachments[0];
			builder.OpenComponent<AttachmentPreviewCard>(30);
			builder.AddComponentParameter(31, "Name", firstAttachment.Name);
			builder.AddComponentParameter(32, "Address", firstAttachment.Location);
			builder.AddComponentParameter(33, "Type", AttachmentControl.GetAttachmentControlType(firstAttachment));
			builder.AddComponentParameter(34, "ImageIconPath", AttachmentControl.GetImageIconPath(firstAttachment, ImageRequestManager, null, null, null, null));
			builder.AddComponentParameter(35, "OpenInSameTarget", InteractionContext.BrainSettings.OpenUrlsInSameTarget);
			builder.AddComponentParameter(36, "HideIcon", true);
			builder.CloseComponent();
		}

		builder.CloseElement();

		builder.OpenComponent<NoteEditControl>(38);
		builder.AddComponentParameter(39, "EntityContext", EntityContext);
		builder.AddComponentParameter(40, "IsEditing", IsReallyEditing);
		builder.AddComponentParameter(41, "BrainId", BrainId);
		builder.AddComponentParameter(42, "EvictorId", EvictorIdForNoteEditControl);
		builder.AddComponentParameter(43, "ContentAreaTheme", ContentAreaTheme);
		builder.AddComponentParameter(44, "OnNavigateUpFromNoteRequested", new Func<double?, Task>(HandleNavigateUpFromNote));
		builder.AddComponentParameter(45, "OnNavigateLeftFromNoteRequested", new Func<Task>(HandleNavigateLeftFromNote));
		builder.AddComponentParameter(46, "ThoughtGraph", InteractionContext.FocusedThoughtGraph);
		builder.AddComponentParameter(47, "ShowPlaceholderOnlyOnHover", !AlwaysShowEditControls);
		builder.AddComponentReferenceCapture(48, component => NoteEditControl = (NoteEditControl)component);
		builder.CloseComponent();

		if (ClientInfo.IsSharedPage)
		{
			// Shared pages get extra space at the bottom.
			builder.AddMarkupContent(49, "<div class=\"pb-12\"></div>");
		}

		builder.CloseElement();
		builder.CloseElement();

		// The spacer sits outside the transformed content so layout sees the scaled height. At
		// 150% with content 400px tall, JS sizes it to (1.5 - 1) * 400 = 200px.
		builder.AddMarkupContent(50, "<div class=\"attachments-and-note-section-scale-spacer\"></div>");
		builder.CloseElement();
	}

    protected override async Task OnParametersSetAsync()
    {
	    // This clears a card left over from the previous entity right away. The debounced check
	    // after render decides again whether to show it.
	    IsShowingAttachmentPreviewCard = false;
		await LoadCalendarEventsAsync();
	}

	protected override async Task OnAfterRenderAsync(bool firstRender)
	{
		if (firstRender)
		{
			// NoteEditControl is assigned only by the reference capture during rendering, so the
			// editor's event bus can't be reached before the first render.
			SubscribeToTextScaleEvents();
		}
		if (firstRender || _scaleNeedsUpdate)
		{
			await ApplyScaleAsync();
		}
		DebounceAfterRender(CheckForAttachmentPreviewAsync);
	}

	ElementReference _scaleWrapperRef;

	double _currentScalePercent = 100;
	bool _scaleNeedsUpdate;
	bool _textScaleEventSubscribed;

	/// <summary>
	/// Each render swaps in a new token source and cancels the previous one, so only the last
	/// render in a 300 ms burst runs the task. The task is marshalled back onto the renderer with
	/// InvokeAsync because the delay runs on the thread pool.
	/// </summary>
	void DebounceAfterRender(Func<Task> renderTask)
	{
		var previousCts = Interlocked.Exchange(ref _debounceCts, new CancellationTokenSource());
		previousCts?.Cancel();
		previousCts?.Dispose();
		var token = _debounceCts.Token;
		Task.Run(async () =>
		{
			try
			{
				await Task.Delay(_debounceDelay, token);
				// Dispose sets _isDisposed but does not cancel this token, so a check still
				// waiting exits here after its delay.
				if (_isDisposed || token.IsCancellationRequested) return;
				await InvokeAsync(renderTask);
			}
			catch (OperationCanceledException) { }
			catch (Exception ex) { logger.Error("Error in DebounceAfterRender. \nException:", ex); }
		}, token).EnableExceptionLogging(nameof(AttachmentsAndNoteSection) + "." + nameof(DebounceAfterRender));
	}

	CancellationTokenSource _debounceCts;
	readonly TimeSpan _debounceDelay = TimeSpan.FromMilliseconds(300);
	bool _isDisposed;

	/// <summary>
	/// Determines whether the first attachment should be automatically previewed in the content area.
	/// This check is only performed when the component is in preview view mode.
	/// Other conditions are validated by the AttachmentCapabilities service.
	/// </summary>
	/// <param name="entityChanged">True if the entity has changed since the last render</param>
	/// <param name="attachmentCount">Total number of attachments including calendar events</param>
	/// <param name="hasNotes">True if the entity has notes</param>
	/// <returns>True if the attachment preview should be triggered</returns>
	bool ShouldPreviewInContentArea(bool entityChanged, int attachmentCount, bool hasNotes)
		=> AttachmentCapabilities.ShouldAutoPreviewAttachment(
			ClientInfo.UserSettings,
			EntityContext.Attachments,
			attachmentCount,
			hasNotes,
			entityChanged,
			VenusSession.IsMobileUser,
			ClientInfo.UserId);

	/// <summary>
	/// Updates the attachment preview card state based on whether there's exactly one attachment
	/// that can be previewed and the note editor is empty.
	/// </summary>
	void UpdateAttachmentPreviewCardState()
	{
		if (EntityContext == null)
			return;

		// The card state changes and StateHasChanged is called only when the value flips. Every
		// render schedules this check again through DebounceAfterRender, so re-rendering each time
		// would repeat the check every 300 ms.
		var shouldShowCard = NoteEditControl.IsEmpty
		                     && EntityContext.Attachments.Count == 1
		                     && AttachmentPreviewCard.IsPreviewable(EntityContext.Attachments[0].Location);

		if (shouldShowCard != IsShowingAttachmentPreviewCard)
		{
			IsShowingAttachmentPreviewCard = shouldShowCard;
			StateHasChanged();
		}
	}

	/// <summary>
	/// Checks if the content area should automatically preview the first attachment,
	/// otherwise updates the attachment preview card state.
	/// </summary>
	async Task CheckForAttachmentPreviewAsync()
	{
		// Only check for preview in "Preview" view mode
		if (EntityContext is not null && InteractionContext?.BrainSettings.ContentViewMode == ContentViewMode.Content)
		{
			// Calculate total attachment count including Calendar Events (Important, even for attachment parents that dont use them yet)
			var entityChanged = EntityContext.PreviousSourceId != EntityContext.EntityId;
			var totalAttachmentCount = await GetTotalAttachmentCountAsync();
			var hasNotes = EntityContext.HasNotes;

			// Determine if the attachment should be displayed in the content area
			if (ShouldPreviewInContentArea(entityChanged, totalAttachmentCount, hasNotes))
			{
				// When the content area takes the preview, the card state is left as it is.
				await InteractionContext.PreviewAttachmentInContentArea(EntityContext.Attachments[0]);
				return;
			}
			else
			{
				// Update attachment preview card state
				UpdateAttachmentPreviewCardState();
			}
		}
	}

	async Task<int> GetTotalAttachmentCountAsync()
	{
		var totalCount = EntityContext.Attachments.Count;
		// The calendar events attachment counts as one, however many events it holds. For example,
		// one file plus calendar events gives 2.
		var calendarEventsAttachment = await InteractionContext.BrainContext.GetCalendarEventsAttachmentAsync(EntityContext.EntityId);
		if (calendarEventsAttachment != null)
		{
			totalCount += 1; // Add calendar events attachment
		}
		return totalCount;
	}

	protected override void Initialize()
    {
		InteractionContext.CascadingStateChange += CascadingStateChangeHandler;
		InteractionContext.DataEvicted += DataEvictedHandlerAsync;
		// The scale is held between 50 and 200 wherever it enters, for example 250 becomes 200.
		// _scaleNeedsUpdate makes the first after-render push it to JS.
		_currentScalePercent = Math.Clamp(InteractionContext?.BrainSettings?.NotesTextScalePercent ?? 100d, 50d, 200d);
		_scaleNeedsUpdate = true;
    }

	void SubscribeToTextScaleEvents()
	{
		if (_textScaleEventSubscribed) return;

		var bus = NoteEditControl?.NotesEditor?.GetEventBus();
		if (bus != null)
		{
			_currentScalePercent = Math.Clamp(bus.CurrentTextScale, 50d, 200d);
			bus.TextScaleChanged += EditorEventBus_TextScaleChanged;
			_textScaleEventSubscribed = true;
		}
	}

	void EditorEventBus_TextScaleChanged(double newScalePercent)
	{
		_currentScalePercent = Math.Clamp(newScalePercent, 50d, 200d);
		_scaleNeedsUpdate = true;
		// The editor raises this outside the render flow, so the JS call goes through InvokeAsync.
		// _scaleNeedsUpdate also lets a later render retry if the wrapper isn't ready yet.
		_ = InvokeAsync(ApplyScaleAsync);
	}

	async Task ApplyScaleAsync()
	{
		// The wrapper reference stays default until the wrapper div has rendered. Returning here
		// leaves _scaleNeedsUpdate set, so the next render applies the scale.
		if (_scaleWrapperRef.Equals(default(ElementReference))) return;
		var scalePercent = Math.Clamp(_currentScalePercent, 50d, 200d);
		await VulcanJS.VulcanUtilsInvokeVoidAsync("setAttachmentsScale", _scaleWrapperRef, scalePercent);
		_scaleNeedsUpdate = false;
	}

	private void CascadingStateChangeHandler(object source, EventArgs args)
	{
		IsShowingAttachmentPreviewCard = false;
		StateHasChanged();
	}

	async Task LoadCalendarEventsAsync(bool skipEventCountCheck = false)
	{
		if (EntityContext == null)
			return;

		// This resets the list before loading so events from the previous entity are not rendered.
		// It stays empty when the entity is not a thought with an id.
		CalendarEvents = new List<CalendarEvent>();

		var isThoughtWithId =
			EntityContext.IsThought  && EntityContext.EntityId != default;

		// A null EventCount makes this comparison false, so no search runs.
		var shouldSearchForEvents = EntityContext.Thought?.ThoughtIconInfo?.EventCount > 0;

		// skipEventCountCheck lets an eviction reload events even when the thought's icon count is
		// zero or missing.
		if (isThoughtWithId && (skipEventCountCheck || shouldSearchForEvents))
		{
			var response = await InteractionContext.BrainContext.GetCalendarEventsForSourceAsync(EntityContext.EntityId);

			if (response?.CalendarEvents != null)
			{
				// Events are shown in order of start time.
				CalendarEvents = response.CalendarEvents.OrderBy(e => e.StartDateTime).ToList();
				await InvokeAsync(StateHasChanged);
			}
		}
	}

	async Task DataEvictedHandlerAsync(object sender, DataChangedEventArgs e)
    {
	    // An eviction that carries calendar events reloads them whatever the icon count says.
	    if (e.Evictor.CalendarEvents.Count > 0)
	    {
			//The below needed to be done because of a reload of brain race condition bug
		    await LoadCalendarEventsAsync(true);
	    }

	    if(e.Evictor.NeedsAnyContentRefresh)
		{
			// Passing the new id to NoteEditControl as EvictorId changes its parameters on the
			// next render.
			_evictorId = e.Evictor.Id;  //we set this in here becasue we only care about 
										//the evictor on data changed events. 
			await InvokeAsync(StateHasChanged);
		}
	}
	async Task OnEventClicked(Guid eventId)
	{
		if (InteractionContext.GeneralBrainDialogs != null)
		{
			await InteractionContext.GeneralBrainDialogs.ShowEventPropertiesDialog(eventId);
		}
	}

	#region Attachment-Embedded-Notes Methods And Properties To Make This Section look like Its an Editor
	/// <summary>
	/// Gets whether this AttachmentsAndNoteSection has attachments
	/// Used by ThoughtEditControl to determine if it should delegate keyboard navigation
	/// Combined with IsShowingAttachmentPreviewCard to provide complete attachment visibility state
	/// </summary>
	public bool HasAttachments => EntityContext?.Attachments?.Count > 0;

	/// <summary>
	/// Focuses the first attachment in the attachments section.
	/// Used when navigating down from the title editor when attachments exist.
	/// </summary>
	public async Task FocusAttachmentsFirst()
	{
		await VulcanJS.VulcanUtilsInvokeVoidAsync("focusAttachmentsSection", "#attachments-section");
	}

	/// <summary>
	/// Focuses the last attachment in the attachments section.
	/// Used when navigating up from the notes editor when attachments exist.
	/// </summary>
	public async Task FocusAttachmentsLast()
	{
		await VulcanJS.VulcanUtilsInvokeVoidAsync("focusAttachmentsSectionLast", "#attachments-section");
	}

	/// <summary>
	/// Handles navigation up from the note control.
	/// If attachments exist, focuses the last attachment.
	/// Otherwise, delegates to the parent.
	/// </summary>
	/// <param name="xPosition">The X position in viewport coordinates from the source (caret or mouse click)</param>
	async Task HandleNavigateUpFromNote(double? xPosition)
	{
		// Moving up goes to the last attachment when there is one. Otherwise the parent handles
		// it, and nothing happens if no handler is set.
		if (HasAttachments)
		{
			await FocusAttachmentsLast();
		}
		else if (OnNavigateUpFromNoteRequested != null)
		{
			await OnNavigateUpFromNoteRequested(xPosition);
		}
	}

	/// <summary>
	/// Handles navigation left from the note control (when at start of text).
	/// If attachments exist, focuses the last attachment.
	/// Otherwise, delegates to the parent.
	/// </summary>
	async Task HandleNavigateLeftFromNote()
	{
		// This uses the same priority as moving up: the last attachment first, then the parent.
		if (HasAttachments)
		{
			await FocusAttachmentsLast();
		}
		else if (OnNavigateLeftFromNoteRequested != null)
		{
			await OnNavigateLeftFromNoteRequested();
		}
	}

	/// <summary>
	/// Handles navigation down from attachments.
	/// Focuses the note editor.
	/// </summary>
	async Task HandleNavigateDownFromAttachments()
	{
		// The editor may not exist yet, so nothing is focused until it does.
		if (NoteEditControl?.NotesEditor != null)
		{
			await NoteEditControl.NotesEditor.FocusEditor(null, false, true, false);
		}
	}

	/// <summary>
	/// Handles a click on a folder attachment.
	/// Previews the folder in the content area.
	/// </summary>
	async Task HandleFolderClicked(Attachment folderAttachment)
	{
		await InteractionContext.PreviewAttachmentInContentArea(folderAttachment);
	}

	#endregion

	public void Dispose()
	{
		// Dispose is synchronous, so the JS reset to 100% is started and not awaited. The bus is
		// unsubscribed only if the subscription succeeded.
		InteractionContext.CascadingStateChange -= CascadingStateChangeHandler;
		InteractionContext.DataEvicted -= DataEvictedHandlerAsync;
		if (_textScaleEventSubscribed)
		{
			var bus = NoteEditControl?.NotesEditor?.GetEventBus();
			if (bus != null)
				bus.TextScaleChanged -= EditorEventBus_TextScaleChanged;
		}
		// The scale is reset only if the wrapper was rendered.
		if (!_scaleWrapperRef.Equals(default(ElementReference)))
			_ = VulcanJS.VulcanUtilsInvokeVoidAsync("setAttachmentsScale", _scaleWrapperRef, 100.0);
		_isDisposed = true;
	}
}
