/*
 * Drives a JavaScript plex animator from a Blazor component. After each render it gathers layout,
 * links, colors, zone ranges and focus from the shared navigation state and passes them to the
 * animator's start call. It pushes display settings to JS only when they differ from the last
 * values sent. JS calls back through the JSInvokable methods to report zone ranges, size and
 * diagnostics; these update NavState and request a forced re-render, which leads back into
 * OnAfterRenderAsync. Pending-render flags set by other code pick the render reason and are
 * cleared in a set order within OnAfterRenderAsync. Many JS calls go through SafeJsAsync without
 * being awaited, so teardown and disconnects are swallowed rather than failing the render.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Threading;
using System.Threading.Tasks;
using System.Web;
using Microsoft.AspNetCore.Components;
using Microsoft.JSInterop;
using WelreLio.Client;
using WelreLio.Client.ShadowPlex;
using WelreLio.Core;
using WelreLio.Core.Model;
using WelreLio.Core.Model.Transient;
using WelreLio.Graphics;
using WelreLio.Sys;
using WelreLio.Sys.Logging;
using Venus;
using Venus.Model;
using VulcanShared.Control;
using VulcanShared.Model;
using static WelreLio.Core.BrainSettings;

namespace VulcanShared.Controls
{
   public partial class PlexControl : VenusComponentBase, IAsyncDisposable
   {
      /// <summary>
      /// Yields null when InteractionContext or its NavState is null, which OnAfterRenderAsync
      /// treats as not ready to render.
      /// </summary>
      Layout ShadowPlexLayout => InteractionContext?.NavState?.ShadowPlexLayout;

      JSPlexGraph ShadowPlexNode => NavState.ShadowPlexNode;
      /// <summary>
      /// Picks the id to highlight as focused, in priority order: the keyboard-nav item when focus
      /// came from the keyboard and its id is non-empty, then the focused item when it has a
      /// non-empty id, else the active ThoughtId. For example, with mouse focus and no focused
      /// item, the active thought's id is returned.
      /// </summary>
      Guid FocusedItemId
      {
         get
         {
            if (NavState.ItemFocusedUsingKeyboardNav && NavState.KeyboardNavItem != null &&
                NavState.KeyboardNavItem.Id != Guid.Empty)
            {
               return NavState.KeyboardNavItem.Id;
            }

            if (NavState.FocusedItem == null || NavState.FocusedItem.Id == Guid.Empty)
            {
               return ThoughtId;
            }

            return NavState.FocusedItem.Id;
         }
      }

      /// <summary>
      /// Runs the JS side of every render. It initializes the animator once, waits for thought DOM
      /// elements, consumes NavState render flags, then queues start() with the full layout
      /// payload. Early returns skip start() and OnPlexRenderComplete for that pass.
      /// </summary>
      protected override async Task OnAfterRenderAsync(bool firstRender)
      {
         if (BrainContext == null || InteractionContext?.Brain == null ||
             InteractionContext.BrainSettings == null || ShadowPlexLayout == null)
         {
            return;
         }

         // Returns without touching JS when ShouldRender reports false.
         if (!ShouldRender())
         {
            return;
         }

         // The first matching condition wins, so the order sets priority. With both a forced
         // render and a tab switch pending, the reason is "forcedRender". The value feeds the perf
         // log and the eviction skip check.
         var renderReason =
               firstRender ? "firstRender" :
               _isEvictionRenderPending ? "eviction" :
               _isForcedRenderPending ? "forcedRender" :
               _isTabSwitchRenderPending ? "tabSwitch" :
               LayoutType != _renderedLayout ? "layoutChanged" :
               Height != _renderedHeight ? "heightChanged" :
               "reactivation";

         RenderDateTime = DateTime.UtcNow;
         _isEvictionRenderPending = false;
         _isForcedRenderPending = false;
         // Don't clear _isTabSwitchRenderPending here: OnAfterRenderAsync may run multiple times
         // (e.g. firstRender + tabSwitch) and we need the tabSwitch render to set animationSpeed=0.

         if (firstRender)
         {
            // Created once and reused as the JS-side handle for init, the native drop handler and
            // drag detection. The null check near the end of this method depends on it.
            _objRef = DotNetObjectReference.Create(this);
            try
            {
               // Wait for the required DOM elements to be available before initializing JS
               // This prevents "Could not find element with id 'field'" errors
               bool fieldExists = await VulcanJS.WaitForElementAsync("field", maxRetries: 10, retryDelayMs: 100);
               bool deckExists = await VulcanJS.WaitForElementAsync("deck", maxRetries: 10, retryDelayMs: 100);

               // Leaves the whole method, so no start() happens on this pass when either container
               // is missing.
               if (!fieldExists || !deckExists)
               {
                  logger.Warn(LogMessage.Create($"Plex elements not found after waiting (field: {fieldExists}, deck: {deckExists}). Skipping initialization."));
                  return;
               }

               // init must come before the setter calls below, which configure the animator it
               // creates.
               await VulcanJS.PlexAnimatorInvokeVoidAsync("init", _objRef, BackimatorSettings);

               if (BackendPlatformInfo.IsDeku)
               {
                  // There's a Blazor webview security feature that prevents C# code from reading a user-dragged file.
                  // This is a bit of an ugly hack to work around it. We register a handler in VulcanBlazorActions.js
                  // to be called when a file has been dropped.
                  // This must be done in OnAfterRenderAsync, or there won't be a circuit ID yet.
                  await JSRuntime.InvokeVoidAsync("window.blazorNativeDropHandler.registerPlexControl", _objRef);
               }

               // Each setting sent here is recorded in its _last field, so
               // RecalcSiblingsAndSettings only resends values that later change.
               await VulcanJS.PlexAnimatorInvokeVoidAsync("setIsStraightLinksEnabled", IsStraightLinksEnabled);
               _lastIsStraightLinksEnabled = IsStraightLinksEnabled;
               await VulcanJS.PlexAnimatorInvokeVoidAsync("setIsTouchDevice", VenusSession.IsTouchDevice);
               await VulcanJS.PlexAnimatorInvokeVoidAsync("setIsBackimatorEnabled", IsBackimatorEnabled);
               _lastIsBackimatorEnabled = IsBackimatorEnabled;
               await VulcanJS.PlexAnimatorInvokeVoidAsync("setIsForceLayoutGatherEnabled", IsForceLayoutGatherEnabled);
               _lastIsForceLayoutGatherEnabled = IsForceLayoutGatherEnabled;

               await VulcanJS.PlexAnimatorInvokeVoidAsync(
                  "setTagTextVisibility", InteractionContext.BrainSettings.TagTextVisibility.ToString());
               await VulcanJS.PlexAnimatorInvokeVoidAsync(
                  "setTagIconVisibility", InteractionContext.BrainSettings.TagIconVisibility.ToString());
               // Column width scaled by the font percentage. For example, 200 at 150% gives 300.0,
               // stored truncated to int to match the int comparison in RecalcSiblingsAndSettings.
               double initialScaledColWidth = InteractionContext.BrainSettings.PlexColumnWidth * InteractionContext.BrainSettings.PlexFontScalePercent / 100.0;
               await VulcanJS.PlexAnimatorInvokeVoidAsync("setMinColumnWidth", initialScaledColWidth);
               _lastPlexColumnWidth = (int)initialScaledColWidth;
               await VulcanJS.PlexAnimatorInvokeVoidAsync("setThoughtSpacing", InteractionContext.BrainSettings.PlexThoughtSpacing);
               _lastPlexThoughtSpacing = (int)InteractionContext.BrainSettings.PlexThoughtSpacing;
               bool expandTruncatedVertically =
                  InteractionContext.BrainSettings.ExpandTruncatedThoughtDirection ==
                  ExpandTruncatedThoughtsDirection.Vertically;
               await VulcanJS.PlexAnimatorInvokeVoidAsync("setListOverlayExpandsVertically", expandTruncatedVertically);
               _lastExpandTruncatedVertically = expandTruncatedVertically;
            }
            catch (ObjectDisposedException) when (_disposed) { /* The plex was replaced while it started. */ }
            catch (Exception ex)
            {
               // Init failures are logged but do not stop the start() block below from running.
               logger.Error(LogMessage.Create($"Plex rendering failed: {ex.Message}"));
            }
         }

         try
         {
            JSBrainColors jsColors = new JSBrainColors();
            jsColors.Set(BrainColors);
            jsColors.fillOpacity = InteractionContext.BrainSettings.PlexFillOpacity;
            jsColors.linkThickness = InteractionContext.BrainSettings.PlexLinkThickness;
            jsColors.linkOpacity = InteractionContext.BrainSettings.PlexLinkOpacity;
            // Defaults to empty ranges for the active thought; only the Outline layout uses
            // NavState's ranges, and a null result is sent to JS as null.
            ZoneRanges zr = ZoneRanges.Empty(Graph.ActiveThought.Id);
            if(LayoutType == PlexLayout.Outline)
            {
               zr = NavState.GetZoneRanges(Graph);
            }
            JSZoneRanges? jsZoneRanges = zr == null ? null: new JSZoneRanges(zr);
            if (LayoutType == PlexLayout.Force)
            {
               // Not awaited; exceptions are only logged, so the render goes on while activation
               // runs.
               NavState.ActivateThoughtAsync(Graph.ActiveThought.Id, newThoughtHasNoChildren: true).EnableExceptionLogging();
            }

            // Links are converted into plain JS link objects before the layout and height snapshot
            // is recorded.
            var jsLinks = GetJSLinks(ShadowPlexLayout.Links);
            // Recorded so the next pass can report "layoutChanged" or "heightChanged" as its
            // reason.
            this._renderedLayout = LayoutType;
            _renderedHeight = Height;

            // On a tab switch (back/forward), position instantly to avoid confusing animation.
            float animationSpeed = _isTabSwitchRenderPending ? 0f :
                InteractionContext.BrainSettings.AnimationSpeed / 1000.0f;
            // Hack: use the absolute approach when the user is navigating with the keyboard to stop simultaneous
            // focus animation and screen. It looks better. When using a mouse, it makes more sense to animate the shift.
            int stabilityDelayMilliseconds = NavState.ItemFocusedUsingKeyboardNav ? 0 : (int)(animationSpeed * 1000f);
            // AnimationSpeed is in milliseconds. For example, 400 becomes 0.4 for JS and a 400 ms
            // stability delay, or 0 ms when focus came from the keyboard.
            NavState.BeginPlexAnimation(stabilityDelayMilliseconds);

            // Wait for thought DOM elements to exist before calling start().
            // Root thoughts are rendered in Razor (VisibleThoughts), but child thoughts are
            // rendered via JS Document.createElement (mountDeckChildren). With virtualization,
            // the child rendering requires a JS-to-Blazor roundtrip that may not complete before
            // OnAfterRenderAsync fires. Without this wait, positionDeckChildren runs on an empty
            // deck, storedData is populated from empty DOM, then later overwritten — causing
            // thoughts to spin to a random angle.
            int expectedThoughtCount = NavState.VisibleThoughts.Count;
            // The wait polls up to 40 times at 50 ms, about two seconds. A shortfall triggers up
            // to five retries, each a delayed ForceRender(false) and return; the sixth shortfall
            // in a row logs and proceeds anyway.
            if (expectedThoughtCount > 0)
            {
               var foundCount = await VulcanJS.WaitForChildElementsAsync(
                  "#deck", ".tht", expectedThoughtCount, maxRetries: 40, retryDelayMs: 50);
               if (foundCount < expectedThoughtCount)
               {
                  // Counts consecutive shortfalls; it is reset when all thoughts are found or none
                  // are expected.
                  _thoughtDomRetryCount++;
                  if (_thoughtDomRetryCount <= 5)
                  {
                     logger.Warn(LogMessage.Create($"Only found {foundCount} of {expectedThoughtCount} thoughts before rendering animation. Retrying plex start (attempt {_thoughtDomRetryCount}/{5})."));
                     await Task.Delay(100);
                     ForceRender(false);
                     return;
                  }
                  else
                  {
                     logger.Warn(LogMessage.Create($"Exceeded max retries waiting for {expectedThoughtCount} thoughts (found {foundCount}). Continuing to avoid blocking plex render."));
                  }
               }
               else
               {
                  _thoughtDomRetryCount = 0;
               }
            }
            else
            {
               _thoughtDomRetryCount = 0;
            }

            // The page let its brain go (another brain opened in it) while the thoughts were awaited.
            if (NavState is null)
               return;

            // Consume render flags BEFORE the skip check, so the flags are always reset
            // even when start() is skipped (e.g. during eviction re-render).
            var (justClearedZoneRanges, isScrollEvent) = NavState.ConsumeRenderFlags();
            // Passed to start() unless zone ranges were just cleared, in which case 0 is sent
            // instead.
            long requestedOrderedJobId = NavState.RequestedOrderedJobId;

            // Avoid a redundant second render.
            bool skipRedundantEvictionStart =
                renderReason == "eviction" &&
                _lastStartUtc > _lastEvictionActivateUtc;
            // Interlocked.Exchange reads and zeroes the eviction counter in one step, so an
            // increment from another thread is reported either now or at the next start. Eviction
            // renders neither log nor reset it.
            if (renderReason != "eviction")
            {
               var evictionsSinceLastStart = Interlocked.Exchange(ref _dataEvictedCount, 0);
               logger.Info(LogMessage.Create($"[PERF] PlexControl start() reason={renderReason} activeId={ThoughtId} (evictions since last start: {evictionsSinceLastStart})"));
            }

            // Detect recently created thoughts that haven't been highlighted yet
            // and highlight them to draw attention.
            try
            {
               // Thoughts created in the last five seconds are highlighted. The Add result gates
               // each one, so an id already in _highlightedThoughtIds is never sent again during
               // this component's life.
               var newHighlightIds = new System.Collections.Generic.List<string>();
               var highlightAgeLimit = System.DateTime.UtcNow.AddSeconds(-5);
               foreach (var t in NavState.VisibleThoughts)
               {
                  if (t.CreationDateTime > highlightAgeLimit && _highlightedThoughtIds.Add(t.Id))
                  {
                     newHighlightIds.Add(t.Id.ToString());
                  }
               }
               if (newHighlightIds.Count > 0)
               {
                  logger.Info(LogMessage.Create($"OnAfterRenderAsync: highlighting {newHighlightIds.Count} new thoughts: [{string.Join(", ", newHighlightIds)}]"));
                  // The list is copied to an array before the call is queued.
                  _ = SafeJsAsync(() => VulcanJS.PlexAnimatorInvokeVoidAsync("highlightNewThoughts", newHighlightIds.ToArray()));
               }
            }
            catch (Exception ex)
            {
               logger.Error(LogMessage.Create($"Error in new thought highlight detection: {ex.Message}"));
            }

            // An eviction render is skipped when start() already ran after the latest eviction
            // activation. The flags consumed above stay reset either way.
            if (skipRedundantEvictionStart)
            {
               logger.Debug(LogMessage.Create($"start() SKIPPED (already ran after latest eviction activate) reason={renderReason} activeId={ThoughtId}"));
            }
            else
            {
               // Fire-and-forget: start() triggers animations that must not block the Blazor
               // renderer from processing interop responses.
               _ = SafeJsAsync(() => VulcanJS.PlexAnimatorInvokeVoidAsync(
                  "start",
                  justClearedZoneRanges ? 0 : requestedOrderedJobId,
                  ShadowPlexNode,
                  isScrollEvent,
                  jsZoneRanges,
                  $"{ThoughtId}",
                  $"{FocusedItemId}",
                  NavState.ItemFocusedUsingKeyboardNav,
                  jsLinks,
                  (int)_renderedLayout,
                  animationSpeed,
                  jsColors,
                  IsReadOnly,
                  RowHeightPixels,
                  InteractionContext.PlexThoughtFontSize));
               // Stamped when start() is queued, not when JS finishes; the eviction skip check
               // compares against this time.
               _lastStartUtc = DateTime.UtcNow;
            }

            _selectedThoughtsPanel.Update();
            // Starts a one-minute countdown for the Force layout when pro features are not allowed
            // and the brain is editable. The non-null notification check keeps a second countdown
            // from starting.
            if(_renderedLayout == PlexLayout.Force && !InteractionContext.ClientInfo.AllowPro && BrainContext.CanEditBrain() && revertLayoutNotification == null)
            {
               revertTime = DateTime.UtcNow + TimeSpan.FromSeconds(60);
               revertLayoutNotification = new Venus.Model.VenusNotification(NotificationType.Error)
               {
                  Title = Localizer["ProServicesRequired.Title"],
                  Description = GetRevertLayoutDescription()
               };
               InteractionContext.ClientInfo.AddNotification(revertLayoutNotification);

               // Polls once a second, refreshing the countdown text. After revertTime it reverts
               // the layout. It stops early when the component is disposed or the notification is
               // cleared.
               Task.Run(async () =>
               {
                  try
                  {
                     while (true)
                     {
                        await Task.Delay(1000);
                        // Component torn down or notification got cleared (e.g. user revert button).
                        if (_disposed || revertLayoutNotification == null)
                        {
                           break;
                        }
                        if(DateTime.UtcNow > revertTime)
                        {
                           await RevertLayoutAsync();
                           return;
                        }
                        revertLayoutNotification.Description = GetRevertLayoutDescription();
                        InteractionContext.ClientInfo.UpdateNotifications();
                     }
                  }
                  catch (ObjectDisposedException) { /* Component or UI resource gone. */ }
                  catch (JSDisconnectedException) { /* Blazor circuit disconnected; expected on rapid context reset. */ }
               }).EnableExceptionLogging();
            }
         }
         catch (Exception ex)
         {
            logger.Error(LogMessage.Create($"PlexControl OnAfterRenderAsync exception caught:\n{ex}"));
         }

         // Drag detection is set up again after every completed pass, but only once _objRef
         // exists.
         if (_objRef is not null && BrainContext is not null)
         {
            try
            {
               await VulcanJS.DragAndDropHelperJSInvokeVoidAsync("initThoughtControlDragDetection",
                  _objRef, InputFileId);
            }
            catch (ObjectDisposedException) { /* Blazor component or context disposed during render. */ }
         }

         // Only clear the tab-switch flag AFTER start() has run on the tab-switch
         // render (so speed=0 was actually applied). OnAfterRenderAsync can fire
         // multiple times — e.g. firstRender then tabSwitch — and clearing it too
         // early would make the tab-switch render animate.
         _isTabSwitchRenderPending = false;
         // Raised only at the end of a full pass, never on the early returns above.
         OnPlexRenderComplete?.Invoke();
      }
      
      /// <summary>
      /// Marks the next render as forced and schedules StateHasChanged on the renderer's
      /// dispatcher, so it can be called from any thread. resizePlex also asks JS to re-measure;
      /// internal retries and zone-range callbacks pass false.
      /// </summary>
      public void ForceRender(bool resizePlex = true)
      {
         _isForcedRenderPending = true;
         InvokeAsync(StateHasChanged);
         if (resizePlex)
         {
            _ = SafeJsAsync(() => VulcanJS.PlexAnimatorInvokeVoidAsync("onResize"));
         }
      }

      /// <summary>
      /// Awaits the JS call, but errors are still absorbed by SafeJsAsync.
      /// </summary>
      public async Task EndDragLinkPreviewAsync()
      {
         await SafeJsAsync(() => VulcanJS.PlexAnimatorInvokeVoidAsync("endDragLinkPreview"));
      }

      /// <summary>
      /// Chooses the background: a wallpaper attachment, as an image-request URL keyed by the
      /// request id, or a gradient. It updates WallpaperVal and crossfades when the value changes.
      /// </summary>
      async Task UpdatePropertiesAsync()
      {
         string wallpaperUrl = "";
         (Attachment bestWallpaper, bool isDynamic) = await BrainContext.GetWallpaperAttachmentAsync(getBestAttOnly: true);
         if (bestWallpaper != null)
         {
            ImageRequest imgReq = isDynamic ?
               ImageRequest.ForDynamicWallpaperImage(bestWallpaper, BrainContext.Brain.UserId) :
               ImageRequest.ForAttachment(bestWallpaper, BrainContext.Brain.UserId);
            Guid imgReqId = ImageRequestManager.GetImageRequestId(InteractionContext.ClientInfo.ClientId, imgReq, BrainContext.Brain.BrainVisibility);

            wallpaperUrl = $"{VC.ResourcePrefix}/image-request/{imgReqId}";
         }

         // With no wallpaper, the background is a CSS gradient built from welrelio colors: a
         // vertical linear gradient for the Horizontal style, otherwise a radial one. When a
         // wallpaper exists, its image-request URL is used instead.
         string newWallpaperVal = string.IsNullOrEmpty(wallpaperUrl) ? 
            InteractionContext.BrainSettings.PlexBackgroundGradientStyle == PlexBackgroundGradientStyle.Horizontal ?
            $"linear-gradient(0deg, {BrainColors.PlexBackgroundTopBottom.ToCssRgba(1)} 0%, {BrainColors.PlexBackgroundCenter.ToCssRgba(1)} 50%, {BrainColors.PlexBackgroundTopBottom.ToCssRgba(1)} 100%)"
            :
            $"radial-gradient(circle at center, {BrainColors.PlexBackgroundCenter.ToCssRgba(1)} 0%, {BrainColors.PlexBackgroundTopBottom.ToCssRgba(1)} 100%)" :
            $"url({wallpaperUrl})";

         // When the wallpaper changes, animate the crossfade smoothly via JS.
         // On first load _previousWallpaperVal is empty, so skip (no animation).
         if (!string.IsNullOrEmpty(_previousWallpaperVal) && _previousWallpaperVal != newWallpaperVal)
         {
            _ = SafeJsAsync(() => VulcanJS.PlexAnimatorInvokeVoidAsync("crossfadeWallpaper", newWallpaperVal, 500));
         }

         // Recorded after the comparison so the next call can detect a change against this value.
         _previousWallpaperVal = newWallpaperVal;
         WallpaperVal = newWallpaperVal;
      }

      /// <summary>
      /// Resends animator settings. Straight links, backimator, gather, column width, spacing and
      /// overlay direction go only when they differ from the last sent value. Tag visibility and
      /// requestExtraLinks are sent on every call. For example, width 205 at 110% gives 225.5,
      /// truncated to 225.
      /// </summary>
      private void RecalcSiblingsAndSettings()
      {
         _ = RenderDateTime;
         {
            if (IsStraightLinksEnabled != _lastIsStraightLinksEnabled)
            {
               _ = SafeJsAsync(() => VulcanJS.PlexAnimatorInvokeVoidAsync("setIsStraightLinksEnabled", IsStraightLinksEnabled));
               _lastIsStraightLinksEnabled = IsStraightLinksEnabled;
            }

            if (IsBackimatorEnabled != _lastIsBackimatorEnabled)
            {
               _ = SafeJsAsync(() => VulcanJS.PlexAnimatorInvokeVoidAsync("setIsBackimatorEnabled", IsBackimatorEnabled));
               _lastIsBackimatorEnabled = IsBackimatorEnabled;
            }

            _ = SafeJsAsync(() => VulcanJS.PlexAnimatorInvokeVoidAsync(
               "setTagTextVisibility", InteractionContext.BrainSettings.TagTextVisibility.ToString()));
            _ = SafeJsAsync(() => VulcanJS.PlexAnimatorInvokeVoidAsync(
               "setTagIconVisibility", InteractionContext.BrainSettings.TagIconVisibility.ToString()));

            _ = SafeJsAsync(() => VulcanJS.PlexAnimatorInvokeVoidAsync("requestExtraLinks"));

            if (IsForceLayoutGatherEnabled != _lastIsForceLayoutGatherEnabled)
            {
               _ = SafeJsAsync(() => VulcanJS.PlexAnimatorInvokeVoidAsync("setIsForceLayoutGatherEnabled", IsForceLayoutGatherEnabled));
               _lastIsForceLayoutGatherEnabled = IsForceLayoutGatherEnabled;
            }

            int plexColWidth = (int)(InteractionContext.BrainSettings.PlexColumnWidth * InteractionContext.BrainSettings.PlexFontScalePercent / 100.0);
            if (plexColWidth != _lastPlexColumnWidth)
            {
               _ = SafeJsAsync(() => VulcanJS.PlexAnimatorInvokeVoidAsync("setMinColumnWidth", plexColWidth));
               _lastPlexColumnWidth = plexColWidth;
            }

            int plexThoughtSpacing = (int)InteractionContext.BrainSettings.PlexThoughtSpacing;
            if (plexThoughtSpacing != _lastPlexThoughtSpacing)
            {
               _ = SafeJsAsync(() => VulcanJS.PlexAnimatorInvokeVoidAsync("setThoughtSpacing", plexThoughtSpacing));
               _lastPlexThoughtSpacing = plexThoughtSpacing;
            }

            bool expandTruncatedVertically =
               InteractionContext.BrainSettings.ExpandTruncatedThoughtDirection ==
               ExpandTruncatedThoughtsDirection.Vertically;
            if (expandTruncatedVertically != _lastExpandTruncatedVertically)
            {
               _ = SafeJsAsync(() => VulcanJS.PlexAnimatorInvokeVoidAsync("setListOverlayExpandsVertically", expandTruncatedVertically));
               _lastExpandTruncatedVertically = expandTruncatedVertically;
            }
         }
      }

      /// <summary>
      /// Rerenders this component whenever a cascading state source raises its event.
      /// </summary>
      void CascadingStateChangeHandler(object source, EventArgs args)
      {
         StateHasChanged();
      }

      async Task SearchUIShowingChangedHandler(bool isShowing)
      {
         await VulcanJS.PlexAnimatorInvokeVoidAsync("setIsSearchUIShowing", isShowing);
      }

      async Task DialogShowingChangedHandler(bool isShowing)
      {
         await VulcanJS.PlexAnimatorInvokeVoidAsync("setIsDialogShowing", isShowing);
      }

      /// <summary>
      /// Cancels in-progress work when the brain context is uninitialized.
      /// </summary>
      void BrainContextUninitializedHandler(object sender, EventArgs e)
      {
         CancelOngoingProcess();
      }

      /// <summary>
      /// Returns an empty list rather than null when no layout exists yet.
      /// </summary>
      public IEnumerable<Link> GetVisibleLinks()
      {
         return ShadowPlexLayout?.GetLinks() ?? new List<Link>();
      }

      /// <summary>
      /// Unlike most calls here, this awaits JS directly, so failures reach the caller.
      /// </summary>
      public async Task EnsureProperResizeAsync()
      {
         await VulcanJS.PlexAnimatorInvokeVoidAsync("onResize");
         return;
      }

      /// <summary>
      /// Stores the size with the invariant culture, so 0.75 is saved as "0.75" in any locale, then
      /// asks JS to re-measure.
      /// </summary>
      [JSInvokable]
      [System.Reflection.Obfuscation(Exclude = true)]
      // Called from JS.
      public async Task SetPlexSize(double size)
      {
         await this.InteractionContext.SetBrainSettingAsync(BrainSettingKey.Plex_Size, size.ToString(CultureInfo.InvariantCulture), false);
         _ = SafeJsAsync(() => VulcanJS.PlexAnimatorInvokeVoidAsync("onResize"));
      }

      /// <summary>
      /// Converts the JS-reported ranges into a ZoneRanges and always applies them to NavState. The
      /// redundancy check below only decides whether to re-render. A scroll may then expand content
      /// and force one more render.
      /// </summary>
      [JSInvokable]
      [System.Reflection.Obfuscation(Exclude = true)]
      // Called from JS.
      public async Task SetNormalViewZoneRangesAndRelayout(JSZoneRanges jsZoneRanges, bool isScroll, long orderedJobId)
      {
         Range r0 = new Range(jsZoneRanges.parentStart, jsZoneRanges.parentEnd);
         Range r1 = new Range(jsZoneRanges.childStart, jsZoneRanges.childEnd);
         Range r2 = new Range(jsZoneRanges.jumpStart, jsZoneRanges.jumpEnd);
         Range r3 = new Range(jsZoneRanges.siblingStart, jsZoneRanges.siblingEnd);

         ZoneRanges zrLog = new ZoneRanges(jsZoneRanges.activeThoughtId, 0)
         {
            Parents = r0, ParentsCount = jsZoneRanges.parentCount, Children = r1, ChildrenCount = jsZoneRanges.childCount,
            Jumps = r2, JumpsCount = jsZoneRanges.jumpCount, Siblings = r3, SiblingsCount = jsZoneRanges.siblingCount
         };
         NavState.SetZoneRangesAndRecomputeVisibleThoughts(zrLog, isScroll, orderedJobId);

         // Skip the relayout when JS reports the same ranges again outside of a scroll.
         if (!isScroll && jsZoneRanges.ValueEquals(_lastAppliedJsZoneRanges))
         {
            // Counts repeats of the same ranges. The first repeat logs info and every hundredth
            // logs a warning; 250 repeats log at 1, 100 and 200. Any change or scroll resets the
            // count.
            _consecutiveSkippedJsZoneRangeRelayouts++;
            if (_consecutiveSkippedJsZoneRangeRelayouts == 1)
            {
               logger.Info(LogMessage.Create($"SetNormalViewZoneRangesAndRelayout: skipping redundant ForceRender (zr unchanged) for {jsZoneRanges.activeThoughtId}: {jsZoneRanges}"));
            }
            else if (_consecutiveSkippedJsZoneRangeRelayouts % 100 == 0)
            {
               logger.Warn(LogMessage.Create($"SetNormalViewZoneRangesAndRelayout: skipped {_consecutiveSkippedJsZoneRangeRelayouts} redundant ForceRenders in a row for {jsZoneRanges.activeThoughtId} — JS animator is stuck reporting the same ranges"));
            }
         }
         else
         {
            _consecutiveSkippedJsZoneRangeRelayouts = 0;
            _lastAppliedJsZoneRanges = jsZoneRanges;
            ForceRender(false);
         }

         bool didDeferMaybeExpand = isScroll;
         if (didDeferMaybeExpand)
         {
            didDeferMaybeExpand = await NavState.MaybeExpandOnScrollAsync();
         }
         if (didDeferMaybeExpand)
         {
            ForceRender(false);
         }
      }

      
      /// <summary>
      /// Writes JS diagnostics to the server log at warning level with a fixed prefix.
      /// </summary>
      [JSInvokable]
      [System.Reflection.Obfuscation(Exclude = true)]
      // Called from JS to log plex diagnostics server-side.
      public void LogPlexDiagnostic(string message)
      {
         logger.Warn(LogMessage.Create("[PLEX-DIAG] " + message));
      }

      /// <summary>
      /// ForceRender(true) also sends onResize, unlike the zone-range callback.
      /// </summary>
      [JSInvokable]
      [System.Reflection.Obfuscation(Exclude = true)]
      // Called from JS: drops the current zone ranges and re-renders the plex.
      public void InvalidateZoneRangesAndRefresh()
      {
         NavState.InvalidateZoneRangesAndRecompute();
         ForceRender(true);
      }

      /// <summary>
      /// Returns without invoking the call once disposed. CallerMemberName fills memberName with
      /// the calling method's name, so logged errors show which method's JS call failed. Disposal,
      /// disconnect and cancellation are swallowed silently.
      /// </summary>
      private async Task SafeJsAsync(Func<Task> call, [CallerMemberName] string memberName = "")
      {
         if (_disposed) return;
         try
         {
            await call();
         }
         catch (ObjectDisposedException) { /* Component or JS object reference already disposed. */ }
         catch (JSDisconnectedException) { /* Blazor circuit disconnected. */ }
         catch (TaskCanceledException) { /* Blazor cancelled pending render (navigation) */ }
         catch (Exception ex) { logger.Error(LogMessage.Create($"SafeJsAsync ({memberName}) threw: {ex.Message}")); }
      }

      /// <summary>
      /// Passes new backimator settings to JS without awaiting.
      /// </summary>
      public void ReinitializeBackimator(BackimatorSettings backimatorSettings)
      {
         _ = SafeJsAsync(() => VulcanJS.PlexAnimatorInvokeVoidAsync("reinitializeBackimator", backimatorSettings));
      }

      /// <summary>
      /// Sets Force_Layout to "false", since ToLower turns "False" into the lowercase form. Nulling
      /// the notification also ends the countdown loop.
      /// </summary>
      private async Task RevertLayoutAsync()
      {
         await InteractionContext.SetBrainSettingAsync(BrainSettingKey.Force_Layout, false.ToString().ToLower(), false);
         InteractionContext.ClientInfo.RemoveNotification(revertLayoutNotification.Id);
         revertLayoutNotification = null;
      }

      /// <summary>
      /// Builds the countdown text with whole seconds remaining, rounded; for example, 59.6 seconds
      /// left shows 60.
      /// </summary>
      private string GetRevertLayoutDescription()
      {
         return Localizer["ProServicesRequired." + ProUpgradeReason.AdvancedLayouts] + " " +
            Localizer["ProServicesRequired.AreNotAvailable"] + " " +
            Localizer.Format("ProServicesRequired.RevertingIn", Math.Round((revertTime - DateTime.UtcNow).TotalSeconds));
      }

      /// <summary>
      /// Maps each link to the JS shape. The relation is sent as its int value, and the color as
      /// 24-bit RGB or 0 when no color is cached.
      /// </summary>
      private List<JSLink> GetJSLinks(IEnumerable<Link> links)
      {
         List<JSLink> retVal = new List<JSLink>();
         foreach (Link link in links)
         {
            retVal.Add(new JSLink
            {
               id = link.Id, idA = link.ThoughtIdA, idB = link.ThoughtIdB, relation = (int)link.Relation,
               color = link.CachedColor.HasValue ? link.CachedColor.Value.To24BitRgb() : 0,
               label = link.CachedLabel,
               thickness = link.CachedThickness,
               direction = link.CachedDir
            });
         }
         return retVal;
      }
   }
}
