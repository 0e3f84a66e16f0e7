using WelreLio.Sys.Logging;
using Microsoft.AspNetCore.Components;
using Microsoft.JSInterop;
using System.Diagnostics;
using WelreLio.Core.Model;
using WelreLio.Core.Model.Transient;
using WelreLio.Search;
using WelreLio.Sys;
using Venus;
using Venus.Model;
using static VulcanShared.Controls.PlexControl;

namespace VulcanShared.Controls;

public partial class PlexControl : IAsyncDisposable
{
#if PLEXCONTROL_ONAFTERRENDER_COPY // repeats OnAfterRenderAsync of PlexControl.razor.cs; one copy is built
	protected override async Task OnAfterRenderAsync(bool firstRender)
	{
#pragma warning disable S4144 // Methods should not have identical implementations
		if (BrainContext is not null &&
		InteractionContext?.Brain is not null &&
		InteractionContext.BrainSettings is not null &&
		ShadowPlexLayout is not null &&
		ShouldRender())
		{
			// The first matching condition names the cause, so a first render wins over every
			// pending flag, and "reactivation" is used only when nothing else applies.
			var cause =
				firstRender ? "firstRender" :
				_isEvictionRenderPending ? "eviction" :
				_isForcedRenderPending ? "forcedRender" :
				_isTabSwitchRenderPending ? "tabSwitch" :
				LayoutType != _renderedLayout ? "layoutChanged" :
				Height != _renderedHeight ? "heightChanged" :
				"reactivation";
			RenderDateTime = DateTime.UtcNow;
			// The eviction and forced flags are cleared before any await so that a render
			// requested during the awaits below is not lost. The tab-switch flag stays set until
			// the end because it still drives the animation speed.
			_isEvictionRenderPending = false;
			_isForcedRenderPending = false;

			if (firstRender)
			{
				_objRef = DotNetObjectReference.Create(this);

				try
				{
					var fieldExists = await VulcanJS.WaitForElementAsync("field", 10, 100);
					var deckExists = await VulcanJS.WaitForElementAsync("deck", 10, 100);

					if (!fieldExists || !deckExists)
					{
						logger.Warn(LogMessage.Create($"Plex elements not found after waiting (field: {fieldExists}, deck: {deckExists}). Skipping initialization."));
						// Returning here also skips the start call and OnPlexRenderComplete.
						// _objRef has already been created, so a later render does not repeat this
						// initialization.
						return;
					}
					else
					{
						// The animator is initialized before the setters below, which all target
						// it. Each _last* field records what was sent, so later changes can be
						// compared against it.
						await (VulcanJS).PlexAnimatorInvokeVoidAsync("init", _objRef, BackimatorSettings);

						if (BackendPlatformInfo.IsDeku)
						{
							await JSRuntime.InvokeVoidAsync("window.blazorNativeDropHandler.registerPlexControl", _objRef);
						}

						await (VulcanJS).PlexAnimatorInvokeVoidAsync("setIsStraightLinksEnabled", IsStraightLinksEnabled);
						_lastIsStraightLinksEnabled = IsStraightLinksEnabled;
						await (VulcanJS).PlexAnimatorInvokeVoidAsync("setIsTouchDevice", VenusSession.IsTouchDevice);
						await (VulcanJS).PlexAnimatorInvokeVoidAsync("setIsBackimatorEnabled", IsBackimatorEnabled);
						_lastIsBackimatorEnabled = IsBackimatorEnabled;
						await (VulcanJS).PlexAnimatorInvokeVoidAsync("setIsForceLayoutGatherEnabled", IsForceLayoutGatherEnabled);
						_lastIsForceLayoutGatherEnabled = IsForceLayoutGatherEnabled;
						await (VulcanJS).PlexAnimatorInvokeVoidAsync("setTagTextVisibility", InteractionContext.BrainSettings.TagTextVisibility.ToString());
						await (VulcanJS).PlexAnimatorInvokeVoidAsync("setTagIconVisibility", InteractionContext.BrainSettings.TagIconVisibility.ToString());
						// The column width is scaled by the font percentage. For example, a width
						// of 200 at 150 percent gives 300.
						var plexColumnWidth = InteractionContext.BrainSettings.PlexColumnWidth * InteractionContext.BrainSettings.PlexFontScalePercent / 100.0;
						await (VulcanJS).PlexAnimatorInvokeVoidAsync("setMinColumnWidth", plexColumnWidth);
						_lastPlexColumnWidth = (int)plexColumnWidth;
						await (VulcanJS).PlexAnimatorInvokeVoidAsync("setThoughtSpacing", InteractionContext.BrainSettings.PlexThoughtSpacing);
						_lastPlexThoughtSpacing = (int)InteractionContext.BrainSettings.PlexThoughtSpacing;
						var expandVertical = InteractionContext.BrainSettings.ExpandTruncatedThoughtDirection ==
								ExpandTruncatedThoughtsDirection.Vertical;
						await (VulcanJS).PlexAnimatorInvokeVoidAsync("setListOverlayExpandsVertically", expandVertical);
						_lastExpandTruncatedVertically = expandVertical;
					}
				}
				catch (Exception ex)
				{
					logger.Error(LogMessage.Create("Plex rendering failed: " + ex.Message));
				}
			}

			try
			{
				var jsColors = new JSBrainColors();
				jsColors.Set(BrainColors);
				jsColors.fillOpacity = InteractionContext.BrainSettings.PlexFillOpacity;
				jsColors.linkThickness = InteractionContext.BrainSettings.PlexLinkThickness;
				jsColors.linkOpacity = InteractionContext.BrainSettings.PlexLinkOpacity;

				// Only the Plex and Forest layouts get real zone ranges. Other layouts send the
				// empty ranges for the active thought.
				var zoneRanges = ZoneRanges.Empty(Graph.ActiveThought.Id);
				if (LayoutType is PlexLayout.Plex or PlexLayout.Forest)
				{
					zoneRanges = NavState.GetZoneRanges(Graph);
				}
				var jsZoneRanges = zoneRanges is not null ? new JSZoneRanges(zoneRanges) : null;

				if (LayoutType == PlexLayout.List)
				{
					NavState.ActivateThoughtAsync(Graph.ActiveThought.Id, true).EnableExceptionLogging();
				}

				var jsLinks = GetJSLinks(ShadowPlexLayout.Links);

				_renderedLayout = LayoutType;
				_renderedHeight = Height;
				// A tab switch animates instantly. Otherwise the setting, in milliseconds, becomes
				// seconds, so 500 becomes 0.5, and startNow is 500 unless keyboard navigation
				// moved the focus.
				var animationSpeed = _isTabSwitchRenderPending
					? 0
					: InteractionContext.BrainSettings.AnimationSpeed / 1000f;
				var startNow = NavState.ItemFocusedUsingKeyboardNav ? 0 : (int)(animationSpeed * 1000);
				NavState.BeginPlexAnimation(startNow);

				// When the server sends a full NavState replacement (pin, visibility
				// count, filter/sort config change), the batched patch may arrive
				// slightly after the NavState replacement. If Plex.start() runs
				// before the .tht DOM elements have been created by Blazor, it sees
				// 0 items (or a partial set) and animates them in to an empty deck.
				// Wait here until all expected .tht elements are actually present,
				// then trigger one follow-up render to get a clean 0ms start.
				var expectedThoughtCount = NavState.VisibleThoughts.Count;
				if (expectedThoughtCount > 0)
				{
					var foundCount = await VulcanJS.WaitForChildElementsAsync("#deck", ".tht", expectedThoughtCount, 40, 50);
					if (foundCount < expectedThoughtCount)
					{
						// At most five follow-up renders are tried for missing elements. The
						// return leaves the tab-switch flag set, so a retry keeps the zero speed.
						// After the fifth attempt, start runs with whatever elements are present.
						_thoughtDomRetryCount++;
						if (_thoughtDomRetryCount <= 5)
						{
							logger.Warn(LogMessage.Create($"Only found {foundCount} of {expectedThoughtCount} thoughts before rendering animation. Retrying plex start (attempt {_thoughtDomRetryCount}/{5})."));
							await Task.Delay(100);
							ForceRender();
							return;
						}
						else
						{
							logger.Warn(LogMessage.Create($"Exceeded max retries waiting for {expectedThoughtCount} thoughts (found {foundCount}). Continuing to avoid blocking plex render."));
						}
					}
					else
					{
						// The counter resets whenever all expected elements are found or none are
						// expected, so each shortfall gets a fresh five attempts.
						_thoughtDomRetryCount = 0;
					}
				}
				else
				{
					_thoughtDomRetryCount = 0;
				}

				var (justClearedZoneRanges, isScrollEvent) = NavState.ConsumeRenderFlags();
				var requestedOrderedJobId = NavState.RequestedOrderedJobId;

				// An eviction render skips start when start has already run after the latest
				// eviction activation.
				var shouldSkipStart = cause == "eviction" &&
					_lastStartUtc > _lastEvictionActivateUtc;
				if (cause != "eviction")
				{
					// Reading and zeroing the count in one step keeps evictions counted by another
					// thread between the read and the reset from being dropped.
					var evicted = Interlocked.Exchange(ref _dataEvictedCount, 0);
					logger.Info(LogMessage.Create($"[PERF] PlexControl start() reason={cause} activeId={ThoughtId} (evictions since last start: {evicted})"));
				}

				// before start()
				try
				{
					List<string> newHighlightIds = new List<string>();
					// Only thoughts created within the last five seconds qualify. The set Add
					// returns false for an id already marked, so each thought is highlighted at
					// most once across renders.
					var cutoff = DateTime.UtcNow.AddSeconds(-5);

					// only mark the thoughts that are new
					foreach (var thtView in NavState.VisibleThoughts)
					{
						if (thtView.CreationDateTime > cutoff && _highlightedThoughtIds.Add(thtView.Id))
						{
							newHighlightIds.Add(thtView.Id.ToString());
						}
					}

					if (newHighlightIds.Count > 0)
					{
						logger.Info(LogMessage.Create($"OnAfterRenderAsync: highlighting {newHighlightIds.Count} new thoughts: [{string.Join(", ", newHighlightIds)}]"));
						// The call goes through SafeJsAsync without being awaited, so highlighting
						// does not delay the start call.
						SafeJsAsync(async () => await VulcanJS.PlexAnimatorInvokeVoidAsync("markThoughtsNewIfTheyExist", newHighlightIds), nameof(OnAfterRenderAsync));
					}
				}
				catch (Exception ex)
				{
					logger.Error(LogMessage.Create("Error in new thought highlight detection: " + ex.Message));
				}

				if (shouldSkipStart)
				{
					logger.Debug(LogMessage.Create($"start() SKIPPED (already ran after latest eviction activate) reason={cause} activeId={ThoughtId}"));
				}
				else
				{
					SafeJsAsync(async () =>
					{
					await VulcanJS.PlexAnimatorInvokeVoidAsync(
						"start",
						_objRef,
						jsZoneRanges,
						requestedOrderedJobId,
						LayoutType.ToString().ToLower(),
						animationSpeed,
						jsColors,
						jsLinks,
						justClearedZoneRanges,
						isScrollEvent);
					}, nameof(OnAfterRenderAsync));

					// This timestamp records when start was requested, not when it finished,
					// because SafeJsAsync is not awaited.
					_lastStartUtc = DateTime.UtcNow;
				}

				// pick up the post-render state, captures next-render activities.
				_selectedThoughtsPanel.Update();

				// The null check allows only one revert warning at a time. It is shown only to
				// non-Pro users who can edit welrelio, while the List layout is rendered.
				if (_renderedLayout == PlexLayout.List && !InteractionContext.ClientInfo.AllowPro && BrainContext.CanEditBrain() && revertLayoutNotification is null)
				{
					// The countdown task reverts the layout about 60 seconds from now.
					revertTime = DateTime.UtcNow + TimeSpan.FromSeconds(60);
					revertLayoutNotification = new VenusNotification(NotificationType.Warning)
					{
						Title = Localizer["ProServicesRequired.Title"],
						Description = GetRevertLayoutDescription()
					};
					InteractionContext.ClientInfo.AddNotification(revertLayoutNotification);
					Task.Run(StartRevertLayoutCountdownAsync).EnableExceptionLogging();
				}
			}
			catch (Exception e)
			{
				logger.Error(LogMessage.Create($"PlexControl OnAfterRenderAsync exception caught:\n{e.ToString()}"));
			}

			if (_objRef is not null && BrainContext is not null)
			{
				try
				{
					// This runs after every render, even when the try block above has logged an
					// error.
					await VulcanJS.DragAndDropHelperJSInvokeVoidAsync("initThoughtControlDragDetection", _objRef, InputFileId);
				}
				catch (ObjectDisposedException)
				{
					// The DotNetObjectReference was disposed while waiting; the failure is not propagated.
				}
			}

			_isTabSwitchRenderPending = false;

			OnPlexRenderComplete?.Invoke();
		}
#pragma warning restore S4144 // Methods should not have identical implementations
	}
#endif

	private async Task<bool> HandleDrop(Guid thoughtId, Guid targetParentId, string relationType, int dropIndex)
	{
		// A negative drop index is rejected without any change.
		if (dropIndex < 0)
		{
			return false;
		}
		// A drop into the active thought's own zone is a reorder within that zone rather than a
		// move to another zone.
		var isSameZone = targetParentId == Graph.ActiveThought.Id;
		if (isSameZone)
		{
			return await HandleSameZoneReorder(thoughtId, relationType, dropIndex);
		}

		var moved = await BrainContext.ReorderThoughtInZoneAsync(
			thoughtId,
			targetParentId,
			relationType,
			dropIndex,
			InteractionContext.BrainSettings.ThoughtSortMethod,
			NavState.IsNaturalOrdering(targetParentId));
		// When the move fails, the natural-ordering exemption and the view are left unchanged.
		if (!moved)
		{
			return false;
		}

		// Clear the target zone's natural-ordering exemption.
		NavState.RemoveNaturalOrdering(targetParentId);

		// Re-fetch the active thought so the visible order reflects the new
		// zone membership and position.
		await NavState.ActivateThoughtAsync(ThoughtId, true);
		await InvokeAsync(StateHasChanged);
		return true;
	}

	/// <summary>
	/// Collapses a thought by ID.
	/// </summary>
	private async Task CollapseThoughtById(Guid thtId)
	{
		await NavState.CollapseThoughtAsync(thtId);
		await InvokeAsync(StateHasChanged);
	}
}
