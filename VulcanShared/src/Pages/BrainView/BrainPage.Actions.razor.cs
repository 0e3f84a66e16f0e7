using WelreLio.Sys.Logging;
using System.Collections.Concurrent;
using System.Collections.Frozen;
using System.ComponentModel;
using System.Diagnostics;
using System.Globalization;
using System.IO.Compression;
using System.Reflection;
using System.Runtime.CompilerServices;
using ICSharpCode.SharpZipLib.Zip;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Http.Features;
using Microsoft.AspNetCore.WebUtilities;
using Microsoft.Extensions.Options;
using Microsoft.JSInterop;
using WelreLio.Cloud.UserManagement.Vulcan;
using WelreLio.Core;
using WelreLio.Core.Model;
using WelreLio.Core.Model.Transient;
using WelreLio.Core.Response;
using WelreLio.Search;
using WelreLio.Sys;
using TwoFactorAuthNet;
using Venus;
using Venus.Model;
using VulcanShared.Model;
using VulcanShared.Services;
using static System.Net.Mime.MediaTypeNames;
using WelreLio.Client;
using static WelreLio.Sys.Extensions;

namespace VulcanShared.Pages.BrainView;

public partial class BrainPage : VenusComponentBase, IAsyncDisposable, IInteractionContext, IPageContext {
	public async Task DoneEditingAsync() {
		if (!IsEditing)
			return;

		// The review prompt is considered only on this mobile platform. Android users get the
		// in-app dialog; other users get the platform review request, fire-and-forget.
		if (BackendPlatformInfo.IsDekuMobile) {
			var appRatingService = DependencyResolver.Resolve<AppRatingService>();
			if (appRatingService.ShouldRequestReview) {
				if (VenusSession.IsAndroidUser) {
					this.GeneralBrainDialogs?.ShowRequestReviewDialog();
				} else {
					_ = appRatingService.RequestReviewAsync();
				}
			}
		}
	}

	void SetupBrainSettingsOverrides() {
		// Settings are cached only for this page's own tab. Other tab ids are recomputed on every
		// call, and the cache is refilled only when the requested tab is this one.
		_brainContext.OverrideBrainSettings = (brainSettings, brainTabId) => {
			// Use cache if available
			if (brainTabId == TabState.TabId && TabState.CachedBrainSettings != null)
				return TabState.CachedBrainSettings;

			// This check comes after the cache lookup, so a cached result is still returned even
			// when the incoming settings are null.
			if (brainSettings == null || _brainContext == null)
				return null;

			// Only apply client overrides which are not tab-specific
			var resolvedSettings = brainSettings.ApplyOverrides(ClientInfo.BrainSettingOverrides, _brainContext.BrainId);

			// If the tab had overrides, apply them now
			if (brainTabId != Guid.Empty) {
				// Tab overrides are applied after the client overrides, so on a shared key the tab
				// value wins.
				var tabOverrides = TabState.TabBrainSettingsOverrides;
				if (tabOverrides != null)
					resolvedSettings = resolvedSettings.ApplyOverrides(tabOverrides, _brainContext.BrainId);
			}

			// Cache the computed settings for the current tab
			if (brainTabId == TabState.TabId)
				TabState.CachedBrainSettings = resolvedSettings;

			return resolvedSettings;
		};
	}

	private void BrainContextOnActivatingThought(object sender, ActivatingEventArgs e) {
		// Activating the thought already shown does nothing. For link navigation the content panel
		// is opened first: maximized on phones, expanded on other devices when it is collapsed.
		if (e.Id != _thoughtId) {
			if (NavigationType is NavigationType.OutLinks or NavigationType.InLinks) {
				if (VenusSession.IsPhoneUser) {
					_ = UpdateContentViewModeAsync(ContentViewMode.Plex);
				} else if (ViewMode == ContentViewMode.Plex) {
					_ = UpdateContentViewModeAsync(ContentViewMode.Split);
				}
			}
			try {
				// Navigation is marshalled onto the renderer's context. The returned task is
				// discarded, so this handler does not wait for it.
				_ = InvokeAsync(() => {
					NavigationManager.NavigateTo(Utils.GetBrainRoute(_brainContext.BrainId, e.Id));
				});
			} catch (Exception ex) {
				logger.Error(LogMessage.Create(ex.Message));
			}
		}
	}

	/// <summary>
	/// Any later settings request recomputes and re-caches, so reloaded values replace stale ones.
	/// </summary>
	private void HandleBrainSettingsReloaded(object sender, EventArgs e) {
		// Clear settings cache to get fresh settings
		TabState.InvalidateBrainSettingsCache();
		// The phrase cache is dropped together with the settings cache so both are rebuilt from
		// the reloaded settings.
		_phraseCache = null;
	}

	private void HandleAddToRecentThoughts(object sender, Thought thought) {
		try {
			var info = new RecentThoughtInfo() { Id = thought.Id, BrainId = thought.BrainId };
			ClientInfo.AddRecentThought(info);
		} catch (Exception ex) {
			logger.Error(LogMessage.Create(ex.Message));
		}
	}

	private void UpdateLastActivatedThoughtsSetting(Guid brainId, Guid thoughtId) {
		// Works on a copy and then saves the whole map, so the stored setting is replaced in one
		// call rather than changed in place.
		var lastActivatedThoughtsSetting = new ConcurrentDictionary<Guid, Guid>(ClientInfo.UserSettings.LastActivatedThoughts);
		if (lastActivatedThoughtsSetting.ContainsKey(brainId)) {
			lastActivatedThoughtsSetting[brainId] = thoughtId;
		} else {
			lastActivatedThoughtsSetting.TryAdd(brainId, thoughtId);
		}
		ClientInfo.SetUserSettingAndSave(UserSettingType.LastActivatedThoughts, lastActivatedThoughtsSetting);
	}

	private void UpdateBrainLastAccessedSetting(Guid brainId) {
		// Same copy-then-save pattern, keyed by brain. The time stored is local time, not UTC.
		var brainsDateLastAccessedSetting = new ConcurrentDictionary<Guid, DateTime>(ClientInfo.UserSettings.BrainsLastAccessed);
		if (brainsDateLastAccessedSetting.ContainsKey(brainId)) {
			brainsDateLastAccessedSetting[brainId] = DateTime.Now;
		} else {
			brainsDateLastAccessedSetting.TryAdd(brainId, DateTime.Now);
		}
		ClientInfo.SetUserSettingAndSave(UserSettingType.BrainsLastAccessed, brainsDateLastAccessedSetting);
	}

	void HandleContainerActivated(object sender, Guid containerId) {
		if (containerId != ParentContainerId)
			return;

		// refresh whenever a tab in the parent container is activated so welrelio page that's active always has the most current information
		BrainPageLocator.SetCurrent(this);
		// Runs each time the parent container is activated, not only on the first load.
		CheckForPastDueRemindersAsync().EnableExceptionLogging();
	}

	void HandleTabSwitched(object sender, Guid tabId) {
		if (tabId != TabState.TabId)
			return;

		// focus search box after loading
		if (!VenusSession.IsMobileUser)
			VenusJS.DomUtilsInvokeVoidAsync("focusElementByIdWithRetry", "searchInputControl").EnableExceptionLogging();
	}

	async Task HandleFocusChanged(FocusedArea focusedArea, bool autoFocusEditor, bool scrollIntoView) {
		if (focusedArea is FocusedArea.Plex) {
			await DoneEditingAsync();

			await InvokeAsync(async () => {
				// Focus the search box BEFORE clearing the keyboard selections because the keyboard selections will cause the search box to close and handle focus on its own
				if (_isPresentationMode || BrainToolbar?.SearchInputControl == null) {
					_pendingFocusPlexContainer = true;
					StateHasChanged();
				} else if (!VenusSession.IsMobileUser) {
					await BrainToolbar.SearchInputControl.FocusSearchBarAsync();
				}
			});

			// Runs after focus handling, so the search box has already taken focus when the
			// selections are cleared.
			await VulcanJS.VulcanUtilsInvokeVoidAsync("clearMentionsKeyboardSelection");
		}
	}

	async Task WindowResizedHandlerAsync(object sender, EventArgs e) {
		// The tools panel follows the new width (BrainPage.Setup.razor.cs).
		await UpdateToolsPanelForWidthAsync();
	}

	public async Task BeginTabSwitchAsync(bool willUrlChange) {
		_isTabLoading = true;
		if (PlexControl != null) {
			PlexControl.PrepareForTabSwitch();
		}
		// Setup runs here only when the URL stays the same.
		if (!willUrlChange) {
			// perform this right away because breadcrumbs/parents and ractionary must be cleared when a tab is switched
			await SetupBrainPageAsync(true);
		}
	}

	void ShowSplashScreen() {
		_showSplashScreen = true;
		_brainsListSplashScreen?.Update();

		InvokeAsync(StateHasChanged);
	}

	void HideSplashScreen() {
		_showSplashScreen = false;
		_brainsListSplashScreen?.Update();
		// Counts finished loads. It is incremented only when the splash screen is hidden.
		_completedLoadCount++;

		InvokeAsync(StateHasChanged);
	}

	/// <summary>
	/// The pending cascade is flushed only when the base class declines to render, so listeners are
	/// still told about the change on a pass that skips rendering.
	/// </summary>
	protected override bool ShouldRender() {
		var result = base.ShouldRender();
		if (!result) {
			// Avoid deadlock between App._cascadingStateChangeLock and BrainPage._cascadingStateChangeLock when we are referring to...App._cascadingStateChangeLock
			// Expensive block should not lock both locks! Keep first lock of this lock order and release app.cs's lock before locking our _cascading StateChangeLock.
			lock (_cascadingStateChangeLock) {
				if (_isCascadingStateChangedPending) {
					RefreshContentEntityContext();
					CascadingStateChange?.Invoke(this, EventArgs.Empty);
					// Reset inside the lock so that a change raised while the handlers run is not
					// lost or run twice.
					_isCascadingStateChangedPending = false;
				}
			}
		}
		return result;
	}

	// use StartNoteGenerationPreview/StopNoteGenerationPreview instead
	public void StartNoteGenerationPreviewScrolling() {
		VulcanJS.VulcanUtilsInvokeVoidAsync("startScrolling").EnableExceptionLogging();
	}

	// use StartNoteGenerationPreview/StopNoteGenerationPreview instead
	public void StopNoteGenerationPreviewScrolling() {
		VulcanJS.VulcanUtilsInvokeVoidAsync("stopScrolling").EnableExceptionLogging();
	}

	[JSInvokable]
	[Obfuscation(Exclude = true)]
	public void PokeThought(string thtIdString) {
		// Throws if the string from script is not a valid Guid.
		var thtId = Guid.Parse(thtIdString);
		PokeThought(thtId);
	}

	[JSInvokable]
	[Obfuscation(Exclude = true)]
	public async Task RequestEditMode(string clickedElementId = null) {
		// Always focus entity name label on mobile devices, but only activate entity name label on desktop devices if the user can write to this brain.
		if (VenusSession.IsPhoneUser) {
			await UpdateContentViewModeAsync(ContentViewMode.Plex);
			if (Brain.AccessContext.CanWrite) {
				// let animation start then we can activate the entity name, so the user can start typing the name of the entity already. No requirement to tap
				await Task.Delay(400);
				if (EntityIconNameAndLabel != null)
					await EntityIconNameAndLabel.FocusEntityNameAsync(allowHtml: true);
			}
		} else if (Brain.AccessContext.CanWrite && EntityIconNameAndLabel != null) {
			await EntityIconNameAndLabel.FocusEntityNameAsync(allowHtml: true);
			await FocusManager.ChangeFocusAsync(FocusedArea.ContentAreaProperties);
		}
	}

	public void PokeThought(Guid thtId) {
		// user clicked on an item in the related panel
		loadStopwatch = Stopwatch.StartNew();
		// The stopwatch always restarts, but navigation happens only when the nav panel is hidden.
		if (!ShowNav) {
			NavigationManager.NavigateTo(Utils.GetBrainRoute(_brainContext.BrainId, thtId));
		}
	}

	public async Task ToggleWanderAsync() {
		_navState.IsWandering = !_navState.IsWandering;
		if (_navState.IsWandering) {
			await _vulcanWanderer.ActivateRandomThoughtAsync();
		}
	}

	/// <summary>
	/// Starts thought linking mode
	/// </summary>
	public async Task StartLinkingAsync(Guid sourceThtId, LinkRelation linkRelation, double? x = null, double? y = null) {
		// Without a page container there is nowhere to pick a target, so the drag preview is ended
		// and linking stops.
		if (PageContainerLocator.Current == null) {
			if (PlexControl != null) {
				await PlexControl.EndDragLinkPreviewAsync();
			}
			return;
		}

		if (PageContainerLocator.Current.ShouldRenderDesktopUI) {
			// on desktop the user must now select the target thought to create the new link from suggestions (prompted by the create dialog launched just below)
			await GeneralBrainDialogs.ShowCreateThoughtDialog(sourceThtId, linkRelation, x, y, async () => {
				// On desktop the preview ends when the dialog finishes. On mobile it ends before
				// the drawer opens.
				if (PlexControl != null) {
					await PlexControl.EndDragLinkPreviewAsync();
				}
			});
		} else {
			if (PlexControl != null) {
				await PlexControl.EndDragLinkPreviewAsync();
			}
			// on mobile the user must now select the target thought to create the new link in the top drawer thoughts list
			await PageContainerLocator.Current.ShowTopDrawerForLinkingThoughtAsync(sourceThtId, linkRelation);
		}
	}

	public List<Thought> GetSelectedThoughts() {
		// Returns a copy, so callers can change the list without affecting the selection.
		return new List<Thought>(_selectionList);
	}

	public List<Link> GetSelectedLinks() {
		return new List<Link>(_selectedLinksList);
	}

	async Task AccountChangedHandlerAsync(object sender, AccountChangedEventArgs e) {
		// Forces a full reload of the current address so that everything reloads for the new
		// account.
		NavigationManager.NavigateTo(NavigationManager.Uri, true);
	}

	/// <summary>
	/// Returns only the success count. Empty paths are skipped and counted as neither success nor
	/// failure. Missing paths and failed attaches are counted as failures but not returned.
	/// </summary>
	public async Task<int> AddInternalAttachmentsAsync(List<string> uploadPaths, bool isFolderUpload, Guid targetEntityId, EntityType targetEntityType, DropOperation dropOperation = DropOperation.Copy) {
		var successCount = 0;
		var failureCount = 0;
		foreach (var uploadPath in uploadPaths) {
			if (isFolderUpload) {
				if (uploadPath.Length == 0)
					continue;
				if (!Directory.Exists(uploadPath)) {
					logger.Error(LogMessage.Create($"Folder does not exist: {uploadPath}"));
					failureCount++;
					continue;
				}
			} else {
				if (uploadPath.Length == 0)
					continue;
				if (!File.Exists(uploadPath)) {
					logger.Error(LogMessage.Create($"File does not exist: {uploadPath}"));
					failureCount++;
					continue;
				}
			}
			if (await AddInternalAttachmentAsync(uploadPath, isFolderUpload, targetEntityId, targetEntityType, dropOperation)) {
				successCount++;
			} else {
				failureCount++;
			}
		}

		// Popups close once after the whole batch, not per file.
		ClosePopups();
		return successCount;
	}

	public async Task<bool> AddInternalAttachmentAsync(string uploadPath, bool isFolderUpload, Guid targetEntityId, EntityType targetEntityType, DropOperation dropOperation = DropOperation.Copy) {
		IAttachmentSource targetEntity;
		if (targetEntityType == EntityType.Thought) {
			targetEntity = (await _brainContext.GetThoughtAsync(targetEntityId)).Thought;
		} else {
			targetEntity = (await _brainContext.GetLinkAsync(targetEntityId)).Link;
		}

		var disposition = dropOperation switch {
			DropOperation.Copy => AttachmentDisposition.InternalAndLeaveSource,
			DropOperation.Move => AttachmentDisposition.InternalAndRemoveSource,
			DropOperation.Link => AttachmentDisposition.External,
			_ => AttachmentDisposition.InternalAndLeaveSource,
		};
		var activateThought = ClientInfo.UserSettings.ActivateLastCreatedThought;
		// The source is kept only for reference-only drops. Independent and moving drops remove
		// it.
		var deleteSource = dropOperation != DropOperation.Link;
		var attachmentResponse = await _brainContext.AttachPathToExistingEntityWithProposedNameAsync(Path.GetFileNameWithoutExtension(uploadPath), targetEntity, disposition, AttachmentConflictResolution.KeepBoth, deleteSource, activateThought, uploadPath);
		if (!attachmentResponse.IsSuccess()) {
			logger.Error(LogMessage.Create($"Failed to add attachment: {attachmentResponse.Errors[0]}"));
			return false;
		}
		// A successful response that produced no attachment is still reported as a failure.
		if (attachmentResponse.Data.Attachments.Count == 0)
			return false;
		return true;
	}

	public async Task<bool> AddInternalAttachmentFromStreamAsync(Stream fileStream, string fileName, long fileSize, DateTime lastWriteTimeUtc, Guid targetEntityId, EntityType targetEntityType) {
		IAttachmentSource targetEntity;
		if (targetEntityType == EntityType.Thought) {
			targetEntity = (await _brainContext.GetThoughtAsync(targetEntityId)).Thought;
		} else {
			targetEntity = (await _brainContext.GetLinkAsync(targetEntityId)).Link;
		}

		var disposition = AttachmentDisposition.InternalAndLeaveSource;
		var activateThought = ClientInfo.UserSettings.ActivateLastCreatedThought;
		// Stream uploads always use an independent copy and the add-new conflict rule. Unlike path
		// uploads, a failure here also shows the user a notification.
		var deleteSource = true;
		var attachmentResponse = await BrainContext.AttachStreamToExistingEntityWithProposedNameAsync(fileName, fileSize, lastWriteTimeUtc, targetEntity, disposition, AttachmentConflictResolution.KeepBoth, deleteSource, activateThought, fileStream);
		if (!attachmentResponse.IsSuccess()) {
			var notification = new VenusNotification(NotificationType.Error) {
				Title = Localizer["BrainPage.AddAttachmentFailedNotifTitle"],
				Description = Localizer["BrainPage.AddAttachmentFailedNotifDesc"],
			};
			ClientInfo.AddNotification(notification);
			logger.Error(LogMessage.Create($"Failed to add attachment: {attachmentResponse.Errors[0]}"));
			return false;
		}
		if (attachmentResponse.Data.Attachments.Count == 0)
			return false;
		return true;
	}

	public async Task<bool> AddUrlAttachmentAsync(string address, Guid targetEntityId, EntityType targetEntityType) {
		// Trimmed first so that whitespace-only input counts as empty and is rejected without
		// logging.
		address = address.Trim();
		if (address.Length == 0)
			return false;

		if (!Utils.IsValidURL(address)) {
			logger.Error(LogMessage.Create($"Attempted to attach invalid URL {address}"));
			return false;
		}

		IAttachmentSource targetEntity;
		if (targetEntityType == EntityType.Thought) {
			targetEntity = (await _brainContext.GetThoughtAsync(targetEntityId)).Thought;
		} else {
			targetEntity = (await _brainContext.GetLinkAsync(targetEntityId)).Link;
		}

		try {
			var activateThought = ClientInfo.UserSettings.ActivateLastCreatedThought;
			// Web addresses are attached as references only and never delete a source; the page title
			// names the attachment, not the thought it is added to.
			var attachmentResponse = await _brainContext.AttachPathToExistingEntityWithProposedNameAsync(Utils.GuessURLTitle(address), targetEntity, AttachmentDisposition.External, AttachmentConflictResolution.KeepBoth, false, activateThought, address);
			if (!attachmentResponse.IsSuccess()) {
				ClosePopups();
				return false;
			}
		} catch (ProUpgradeNoticeException) {
			PageContainerLocator.Current.ShowProRequiredMessage(ProUpgradeReason.ResourceLimitExceeded);
			ClosePopups();
			return false;
		}

		ClosePopups();

		return true;
	}

	public async Task ShowIconImageAsync() {
		// directly added icon?
		if (ThoughtIconAttachment != null) {
			PreviewAttachmentInContentArea(ThoughtIconAttachment);
			return;
		}

		// Walks up the type chain: the thought's type, then that type's parent type, and so on. It
		// stops at the first type with an icon, or when a type has no parent type, showing
		// nothing.
		var thtTypeId = ActionThought.TypeId;
		while (thtTypeId != null) {
			var icoAttachment = await _brainContext.GetThoughtIconAttachmentAsync(thtTypeId.Value);
			if (icoAttachment != null) {
				PreviewAttachmentInContentArea(icoAttachment);
				break;
			}
			var typeTree = await _brainContext.GetThoughtTypeTreeAsync();
			thtTypeId = typeTree.GetItem(thtTypeId.Value).TypeId;
		}
	}

	public async Task SetThoughtIconAsync(List<string> uploadPaths, bool isFolderUpload, Guid targetThoughtId) {
		// Only the first path is used, and the folder flag is ignored. An empty list throws here.
		var uploadPath = uploadPaths[0];

		if (uploadPath.Length == 0)
			return;

		if (!File.Exists(uploadPath)) {
			logger.Error(LogMessage.Create($"File does not exist: {uploadPath}"));
			return;
		}

		ThoughtResponse? targetThoughtResponse = await _brainContext.GetThoughtAsync(targetThoughtId, false);
		var targetThought = targetThoughtResponse?.Thought;

		if (targetThought == null) {
			logger.Error(LogMessage.Create($"Unable to load thought {targetThoughtId} for icon upload."));
			return;
		}

		await _brainContext.SetThoughtIconAsync(targetThoughtId, uploadPath);
		// Evicts the cached icon image so the new icon is fetched instead of the old one being
		// shown.
		ImageRequestManager.RemoveFromCache(ClientInfo.ClientId, targetThought.IconImageRequest, BrainContext.Brain.BrainVisibility);

		this.ClosePopups();
	}

	public void DeleteThoughtIcon() {
		// The second option, Delete, runs the removal. Cancel does nothing.
		VenusSession.DisplayAlert($"Delete thought icon for \"{ActionThought.CleanedUpName}\"?", null, buttons: ["Cancel", "Delete"], actions: [null, DeleteIconAsync]);
	}

	async Task DeleteIconAsync() {
		var thoughtIconAttachment = await _brainContext.GetThoughtIconAttachmentAsync(ActionThought.Id);
		if (thoughtIconAttachment != null) {
			await _brainContext.RemoveAttachmentAsync(thoughtIconAttachment.Id, true);
			// Don't remove cache - Vulcan deserialization doesn't copy the ImageRequest and GetThoughtAndNotesAndAttachmentInfoAsync
			// retrieves the thoughts from the Vulcan DB's thought cache. The thought returned has the same object reference.
			// Do not remove from cache and hope the thought has been marked as dirty.
		}
	}

	async Task FallBackToPreviousThoughtAsync() {
		// Asking for int.MaxValue fetches the full history. When there is none, this falls back to
		// welrelio's home thought. The history entry is replaced, so Back does not return to the
		// thought being left.
		var recentThoughts = await _brainContext.GetPastThoughtsAsync(int.MaxValue);
		var fallbackThoughtId = recentThoughts.Count == 0 ? _brainContext.Brain.HomeThoughtId : recentThoughts[0].Id;
		NavigationManager.NavigateTo(Utils.GetBrainRoute(_brainContext.BrainId, fallbackThoughtId), new NavigationOptions() { ReplaceHistoryEntry = true, HistoryEntryState = "replace-history-entry preserve-forward-stack" });
	}

	async Task DataEvictedHandlerAsync(object sender, DataChangedEventArgs e) {
		// The plex activates the thought again for a changed thought or link: as after a navigation,
		// its graph keeps the siblings (NavState asks this flag; it ran before the plex's handler).
		if (e.Evictor.Thoughts.Count > 0 || e.Evictor.Links.Count > 0) _isEnsureResizePending = true;
		// Each change of the brain's data is an undo step, or the undo or redo of one.
		await NotifyUndoRedoCommandsChanged(false);
		if (e.Evictor.Thoughts.Count > 0 || e.Evictor.Links.Count > 0) {
			await InvokeAsync(() => {
				// Only on phones with no tools panel or nav showing and a current thought:
				// the page re-navigates to itself to reload the evicted thought.
				if (VenusSession.IsPhoneUser && _toolsPanelHidden && !ShowNav && _thoughtId != Guid.Empty) {
					// this is a pokeable thought and it needs to be updated as it has become uncached (and thus its / might be showing)
					NavigationManager.NavigateTo(Utils.GetBrainRoute(_brainContext.BrainId, _thoughtId), new NavigationOptions() { ReplaceHistoryEntry = true, HistoryEntryState = "replace-history-entry preserve-forward-stack" });
				}
			});
		}
	}

	public async Task SetBrainSettingAsync(BrainSettingKey key, string val, bool alwaysOverride = false) {
		var settingsToUpdate = new Dictionary<BrainSettingKey, string> { { key, val } };
		await SetBrainSettingsAsync(settingsToUpdate, alwaysOverride);
	}

	public async Task SetBrainSettingsAsync(Dictionary<BrainSettingKey, string> settingsToUpdate, bool alwaysOverride) {
		// Map Links* BrainSettingKeys to the appropriate thought vs media setting key variant
		settingsToUpdate = MapToNavigationTypeSettingKeys(settingsToUpdate);

		// Local fields are updated and the layout adjusted before the save, so the UI reflects the
		// change even if the save is slow or does not happen.
		if (ApplyLocalBrainSettingChanges(settingsToUpdate, markDirty: true)) {
			MaybeAdjustPlexLayout();
			InitPlexSplitter();
		}
		var wasSaved = await ClientInfo.SetBrainSettingsAsync(BrainContext, settingsToUpdate, TabState, alwaysOverride);
		if (wasSaved) {
			// If we didn't alreeady call InitPlexSplitter, ensure that the plex splitter layout is updated with the new settings.
			await RerenderAsync(true);
		}
		// Runs whether or not the save succeeded. Only the nav location flag is handled here.
		ClearSettingDirtyFlags(settingsToUpdate);
	}

	bool ApplyLocalBrainSettingChanges(Dictionary<BrainSettingKey, string> settingsToUpdate, bool markDirty) {
		bool settingsAffectingPlexLayout = false;
		if (_brainContext == null || settingsToUpdate == null)
			return settingsAffectingPlexLayout;

		// Keys depend on the current navigation type, so the same request can update different
		// settings for thought and media views.
		var keys = GetNavigationTypeSettingKeys(_navigationType);

		// Update navigation placement setting
		if (settingsToUpdate.TryGetValue(keys.NavLocation!, out var navLocationString) && Enum.TryParse<NavLocation>(navLocationString, out var parsedNavLocation)) {
			// Only a change of nav location reports that the plex layout must be redone. Position,
			// view mode and flip are stored but do not trigger a layout pass.
			_navLocationSetting = parsedNavLocation;
			if (markDirty)
				_navLocationDirty = true;
			settingsAffectingPlexLayout = true;
		}

		// Update plex position setting
		if (settingsToUpdate.TryGetValue(keys.PlexPositionPercent!, out var plexPositionPercentString) && double.TryParse(plexPositionPercentString, NumberStyles.Any, CultureInfo.InvariantCulture, out var parsedPlexPositionPercent)) {
			_plexPositionPercent = parsedPlexPositionPercent;
			if (markDirty)
				_plexPositionDirty = true;
		}

		// Update view mode setting
		if (settingsToUpdate.TryGetValue(keys.ViewMode!, out var viewModeString) && Enum.TryParse<ContentViewMode>(viewModeString, out var parsedViewMode)) {
			_viewMode = parsedViewMode;
			if (markDirty)
				_viewModeDirty = true;
		}

		// Update plex flip setting
		if (settingsToUpdate.TryGetValue(keys.PlexFlip!, out var plexFlipString) && bool.TryParse(plexFlipString, out var parsedPlexFlip)) {
			_plexFlip = parsedPlexFlip;
			if (markDirty)
				_plexFlipDirty = true;
		}

		// Cache the current synced settings
		_navigationTypeSettingsCache[_navigationType] = (_viewMode, _plexPositionPercent, _navLocationSetting, _plexFlip);

		return settingsAffectingPlexLayout;
	}

	void ClearSettingDirtyFlags(Dictionary<BrainSettingKey, string> settingsToUpdate) {

		if (settingsToUpdate == null)
			return;
		// Clear dirty flag for nav location setting
		var keys = GetNavigationTypeSettingKeys(_navigationType);
		if (settingsToUpdate.ContainsKey(keys.NavLocation!))
			_navLocationDirty = false;
	}
}
