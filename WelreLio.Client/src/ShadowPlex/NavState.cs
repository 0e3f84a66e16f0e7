using Microsoft.VisualStudio.Threading;
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using WelreLio.Client.Model.ActivityLogging;
using WelreLio.Core;
using WelreLio.Core.Model;
using WelreLio.Core.Model.Transient;
using WelreLio.Core.Response;
using WelreLio.Sys;
using WelreLio.Sys.Logging;
using System.Collections.Concurrent;

namespace WelreLio.Client.ShadowPlex
{
  public class NavState : IDisposable
  {
    const string CLASS_STRING = "NavState";
    private volatile TaskCompletionSource? _zoneRangesReady;
    private BrainContext _brainContext;
    private TabState _tabState;
    private IActivityLogger _activityLogger;
    private Guid _clientId;
    private Timer? _persistDebounceTimer;
    private bool _persistDirty;
    private const int PersistDebounceMs = 1000;
    private ThoughtSorter? _thoughtSorter;
    private long _focusedItemVersion;
    private long _activateVersion;

    public bool IsWandering { get; set; }
    public Func<Task>? OnProvisionalLayoutReady { get; set; }
    public event Action? FullLayoutReady;
    public bool IsProvisionalLayout => _navSnapshot.IsProvisionalLayout;
    public bool ItemFocusedUsingKeyboardNav => _navSnapshot.ItemFocusedUsingKeyboardNav;
    public IAttachmentSource? HoverItem => _navSnapshot.HoverItem;
    public ThoughtGraph? FocusedThoughtGraph => _navSnapshot.FocusedThoughtGraph;
    public ThoughtGraph? Graph => _navSnapshot.Graph;
    public DateTime ActivatedDateTime => _navSnapshot.ActivatedDateTime;

    public IAttachmentSource? FocusedItem
    {
      get
      {
        var snap = _navSnapshot;
        return snap.FocusedItem ?? snap.Graph?.ActiveThought;
      }
    }
    public IAttachmentSource? KeyboardNavItem => _navSnapshot.KeyboardNavItem;

    HashSet<Guid> ExpandedThoughts => _navSnapshot.ExpandedThoughts;
    public JSPlexGraph? ShadowPlexNode => _navSnapshot.ShadowPlexNode;
    public Layout? ShadowPlexLayout => _navSnapshot.ShadowPlexLayout;

    public string Summary()
      => $"NavState: Graph.ActThtId = {Graph.ActiveThought.Id}, ShadowPlexLayout.ActThtId = {ShadowPlexLayout.ActiveThoughtId}";

    private TaskCompletionSource? _plexAnimationTcs;

    /// <summary>
    /// Returns the most recently started plex animation task, or completed if none.
    /// Awaiting this instead of Task.Delay ensures that rapid double-clicks don't
    /// return early — the second ActivateThoughtAsync gets back the first animation's
    /// Task, which hasn't completed yet.
    /// </summary>
    public Task PlexAnimationTask => _plexAnimationTcs?.Task ?? Task.CompletedTask;

    /// <summary>
    /// Called at the start of the main-thread animation phase to mark a
    /// plex animation as in-flight. The TCS completes after durationMs +
    /// 1 frame padding via a delayed continuation — no Task is spawned.
    /// </summary>
    public void BeginPlexAnimation(int durationMs)
    {
      // An earlier in-flight animation is completed first so anything awaiting PlexAnimationTask
      // is released before the new one replaces it.
      _plexAnimationTcs?.TrySetResult();
      if (durationMs <= 0)
      {
        // A zero or negative duration leaves no in-flight animation, so PlexAnimationTask reports
        // Task.CompletedTask at once.
        _plexAnimationTcs = null;
        return;
      }
      var tcs = new TaskCompletionSource();
      _plexAnimationTcs = tcs;
      // The extra 33 ms is about one frame at 30 fps, so awaiters resume only after the last
      // animation frame has painted. For durationMs = 300 the task completes after roughly 333 ms.
      Task.Delay(durationMs + 33).ContinueWith(_ => tcs.TrySetResult());
    }

    WelreLio.Core.BrainSettings BrainSettings => _brainContext.GetCurrentBrainSettings(_tabState.TabId);

    public bool IsContextSensitiveThoughtNames => BrainSettings?.ContextSensitiveThoughtNames ?? false;

    private HashSet<Guid> _expandedPlusOneGuids = new();
    private readonly object _persistLock = new();

    // Single lock guarding the entire NavSnapshot. Reads see a coherent
    // snapshot; writes apply a new snapshot atomically. Never hold while
    // awaiting. See docs/ShadowPlex.md.
    private NavSnapshot _navSnapshot = new NavSnapshot();
    private readonly object _snapshotLock = new object();

    public NavState(BrainContext brainContext, TabState tabState, IActivityLogger activityLogger, Guid clientId,
      Func<bool>? showSiblingsGetter = null, IExpandedThoughtsStore? expandedThoughtsStore = null)
    {
      _brainContext = brainContext;
      _tabState = tabState;
      _activityLogger = activityLogger;
      _clientId = clientId;
      _showSiblingsGetter = showSiblingsGetter;
      _expandedThoughtsStore = expandedThoughtsStore;

      _tabState.OnTabEvicting += SaveTabState;

      SetupFromTabState();
    }

    // Synchronously reads tab state and populates _navSnapshot's per-thought
    // UI fields (ExpandedThoughts, ItemFocusedUsingKeyboardNav) before any
    // subsequent reader gets a chance to run.
    private void SetupFromTabState()
    {
      if (_tabState == null) return;

      var itemFocusedUsingKeyboardNav = _tabState.GetProperty(CLASS_STRING, "ItemFocusedUsingKeyboardNav", false);

      // Hydrate the authoritative expanded-thoughts set from the SQLite-backed
      // slot store. The slot id is persisted in TabState; the expanded set
      // lives entirely in the store.
      var expandedThoughts = new HashSet<Guid>();
      if (_expandedThoughtsStore != null)
      {
        var brainId = _brainContext?.Brain?.Id ?? Guid.Empty;
        if (brainId != Guid.Empty)
        {
          // When TabState.InitialExpandedThoughts holds a pre-staged set,
          // create a new slot from it so that set is what populates
          // _navSnapshot.ExpandedThoughts. Falls back to plain ClaimAsync
          // when there's nothing pending.
          var initial = _tabState.InitialExpandedThoughts;
          try
          {
            ExpandedThoughtsClaim claim;
            if (initial != null)
            {
              // The staged set is consumed once: the slot is created from it and the staged value
              // cleared so later setups claim the saved slot. These blocking waits run on the
              // constructor thread.
              claim = _expandedThoughtsStore.CreateSlotAsync(brainId, initial).GetAwaiter().GetResult().Value;
              _tabState.InitialExpandedThoughts = null;
            }
            else
            {
              claim = _expandedThoughtsStore.ClaimAsync(brainId, _tabState.ExpandedThoughtsSlotId).GetAwaiter().GetResult().Value;
            }
            _tabState.ExpandedThoughtsSlotId = claim.SlotId;
            expandedThoughts = claim.ExpandedThoughtIds ?? new HashSet<Guid>();
          }
          catch (Exception ex)
          {
            _logger.Error(LogMessage.Create($"Failed to claim expanded-thoughts slot for brain {brainId}: {ex.Message}"));
          }
        }
      }

      lock (_snapshotLock)
      {
        _navSnapshot = _navSnapshot with
        {
          ExpandedThoughts = expandedThoughts,
          ItemFocusedUsingKeyboardNav = itemFocusedUsingKeyboardNav
        };
      }
    }

    private void SaveTabState(object? sender, EventArgs e)
    {
      if (_tabState == null) return;

      // Only ItemFocusedUsingKeyboardNav persists via TabState here. The
      // expanded-thoughts set persists separately to SQLite-backed slots —
      // flush it synchronously on tab-eviction so a tab close right after a
      // change doesn't lose the latest state.
      var snap = _navSnapshot;
      // Runs on tab eviction; the flush afterwards writes only if a debounced save is still
      // pending.
      _tabState.SetProperty(CLASS_STRING, "ItemFocusedUsingKeyboardNav", snap.ItemFocusedUsingKeyboardNav);

      FlushPersistentExpandedThoughts();
    }

    /// <summary>
    /// Debounced save of the current expanded-thoughts set to the per-brain
    /// slot. Cheap to call on every mutation — many rapid clicks coalesce into
    /// a single SQLite write.
    /// </summary>
    private void SchedulePersistentExpandedThoughtsSave()
    {
      if (_expandedThoughtsStore == null) return;

      // Every mutation restarts the 1000 ms timer, so a burst of clicks ends in a single save one
      // second after the last one.
      lock (_persistLock)
      {
        _persistDirty = true;
        if (_persistDebounceTimer == null)
        {
          _persistDebounceTimer = new Timer(_ => FlushPersistentExpandedThoughts(), null, PersistDebounceMs, Timeout.Infinite);
        }
        else
        {
          _persistDebounceTimer.Change(PersistDebounceMs, Timeout.Infinite);
        }
      }
    }

    /// <summary>
    /// Synchronously write the current expanded-thoughts set to the persistent
    /// slot (if dirty). Called from the debounce timer and tab eviction.
    /// Idempotent — extra calls with no changes are no-ops.
    /// </summary>
    private void FlushPersistentExpandedThoughts()
    {
      if (_expandedThoughtsStore == null) return;
      var slotId = _tabState?.ExpandedThoughtsSlotId;
      if (slotId == null) return;

      HashSet<Guid> snapshot;
      Guid brainId;
      lock (_persistLock)
      {
        // The dirty flag is cleared before the copy and save; a change made during the save sets
        // it again and triggers another flush.
        if (!_persistDirty) return;
        _persistDirty = false;
      }
      // Copy the HashSet under the snapshot lock so we don't race with
      // mutations happening on other threads while the SQLite save runs.
      lock (_snapshotLock)
      {
        snapshot = new HashSet<Guid>(_navSnapshot.ExpandedThoughts);
      }

      brainId = _brainContext?.Brain?.Id ?? Guid.Empty;
      // With no loaded brain the dirty flag is already cleared, so this change is not saved on a
      // later flush.
      if (brainId == Guid.Empty) return;

      try
      {
        _expandedThoughtsStore.SaveAsync(brainId, slotId.Value, snapshot).GetAwaiter().GetResult();
      }
      catch (Exception ex)
      {
        _logger.Error(LogMessage.Create($"Failed to persist expanded-thoughts slot {slotId} for brain {brainId}: {ex.Message}"));
      }
    }

    public async Task SetFocusedItemByIdAsync(Guid? itemId)
    {
      // Each call takes a new version; after every await a result is dropped if a later call has
      // bumped the version, so only the newest request writes FocusedItem.
      var version = Interlocked.Increment(ref _focusedItemVersion);
      // A null id and the active thought both clear the focus, because FocusedItem falls back to
      // Graph.ActiveThought when it is null.
      if (itemId == null || itemId == _brainContext.ActiveThought?.Id)
      {
        lock (_snapshotLock)
        {
          _navSnapshot = _navSnapshot with { FocusedItem = null, FocusedThoughtGraph = null };
        }
        return;
      }

      var thoughtResponse = await _brainContext.GetThoughtAsync((Guid)itemId);
      // Checked again after each await, because a newer call may have started while this one was
      // waiting.
      if (version != Interlocked.Read(ref _focusedItemVersion)) return;
      if (thoughtResponse.IsSuccess() && thoughtResponse.Thought != null)
      {
        _brainContext.BrainGraph.ThoughtTypeTree.ApplyInheritance(thoughtResponse.Thought);
        var inheritedThought = thoughtResponse.Thought;
        var graphResponse = await _brainContext.GetThoughtGraphAsync((Guid)itemId, true, null);
        if (version != Interlocked.Read(ref _focusedItemVersion)) return;
        if (!graphResponse.IsSuccess())
        {
          throw new Exception($"Failed to get thought graph");
        }
        var newFocusedThoughtGraph = graphResponse.Data;
        lock (_snapshotLock)
        {
          _navSnapshot = _navSnapshot with { FocusedItem = inheritedThought, FocusedThoughtGraph = newFocusedThoughtGraph };
        }
      }
      else
      {
        // An id that does not resolve to a thought is retried as a link before it is treated as
        // unknown.
        var linkResponse = await _brainContext.GetLinkAsync((Guid)itemId);
        if (version != Interlocked.Read(ref _focusedItemVersion)) return;
        if (linkResponse.IsSuccess())
        {
          lock (_snapshotLock)
          {
            _navSnapshot = _navSnapshot with { FocusedItem = linkResponse.Link };
          }
          return;
        }
        lock (_snapshotLock)
        {
          // The stale focus is cleared before the throw, so a failed lookup never leaves the
          // previous item focused.
          _navSnapshot = _navSnapshot with { FocusedItem = null };
        }
        throw new Exception($"Could not find item with ID: {itemId}");
      }
    }

    public Task ClearFocusedItemAsync()
    {
      return SetFocusedItemByIdAsync(null);
    }

    public async Task SetKeyboardNavItemByIdAsync(Guid? itemId)
    {
      // A null id ends keyboard navigation; the active thought and unresolved ids still count as
      // keyboard-focused, with no separate item.
      if (itemId == null)
      {
        lock (_snapshotLock)
        {
          _navSnapshot = _navSnapshot with { KeyboardNavItem = null, ItemFocusedUsingKeyboardNav = false };
        }
      }
      else if (itemId == _brainContext.ActiveThought?.Id)
      {
        lock (_snapshotLock)
        {
          _navSnapshot = _navSnapshot with { KeyboardNavItem = null, ItemFocusedUsingKeyboardNav = true };
        }
      }
      else
      {
        var thoughtResponse = await _brainContext.GetThoughtAsync((Guid)itemId);
        if (thoughtResponse.IsSuccess() && thoughtResponse.Thought != null)
        {
          lock (_snapshotLock)
          {
            _navSnapshot = _navSnapshot with { KeyboardNavItem = thoughtResponse.Thought, ItemFocusedUsingKeyboardNav = true };
          }
        }
        else
        {
          var linkResponse = await _brainContext.GetLinkAsync((Guid)itemId);

          if (linkResponse.IsSuccess())
          {
            lock (_snapshotLock)
            {
              _navSnapshot = _navSnapshot with { KeyboardNavItem = linkResponse.Link, ItemFocusedUsingKeyboardNav = true };
            }
          }
          else
          {
            lock (_snapshotLock)
            {
              _navSnapshot = _navSnapshot with { KeyboardNavItem = null, ItemFocusedUsingKeyboardNav = true };
            }
          }
        }
      }
    }

    /// <summary>
    /// Unlike SetFocusedItemByIdAsync there is no version check, so a slow lookup can overwrite a
    /// later hover.
    /// </summary>
    public async Task SetHoverItemByIdAsync(Guid? itemId, EntityType entityType = EntityType.Unknown)
    {
      if (itemId == null)
      {
        lock (_snapshotLock)
        {
          _navSnapshot = _navSnapshot with { HoverItem = null };
        }
      }
      else if (entityType == EntityType.Thought)
      {
        var thoughtResponse = await _brainContext.GetThoughtAsync((Guid)itemId);
        if (thoughtResponse.IsSuccess() && thoughtResponse.Thought != null)
        {
          lock (_snapshotLock)
          {
            _navSnapshot = _navSnapshot with { HoverItem = thoughtResponse.Thought };
          }
        }
      }
      else if (entityType == EntityType.Link)
      {
        var linkResponse = await _brainContext.GetLinkAsync((Guid)itemId);
        if (linkResponse.IsSuccess())
        {
          lock (_snapshotLock)
          {
            _navSnapshot = _navSnapshot with { HoverItem = linkResponse.Link };
          }
        }
      }
      else // Should not happen
      {
        lock (_snapshotLock)
        {
          _navSnapshot = _navSnapshot with { HoverItem = null };
        }
      }
    }

    public async Task ForceActivateThoughtAsync(Guid thoughtId)
    {
      await ActivateThoughtAsync(thoughtId, true);
    }

    /// <param name="newThoughtHasNoChildren">The thought has no children, so it is not marked
    /// expanded.</param>
    /// <param name="publish">False publishes no provisional layout first (a re-activation of the
    /// same thought after its data changed keeps its zone ranges and needs no zone-range report).</param>
    public async Task ActivateThoughtAsync(Guid thoughtId, bool setFocusedItem = true, bool newThoughtHasNoChildren = false, bool publish = true)
    {
      // Convention: this method does ONLY async work — no DOM interaction.
      // Callers hold the calling-thread contract (main thread for hover/click/
      // expand handlers; bg worker for keyboard nav per
      // BrainPageLayout.SetKeyboardNavItemByIdAsync). See
      // docs/ShadowPlex.md.
      var myVersion = Interlocked.Increment(ref _activateVersion);
      // Reset on every activation; only the ShadowPlex branch fills it again, with the thoughts
      // allowed inside the zone ranges.
      _expandedPlusOneGuids = new HashSet<Guid>();

      if (setFocusedItem)
        await SetFocusedItemByIdAsync(thoughtId);

      var newPlexLayout = BrainSettings.PlexLayout;

      // If user chose PlexLayout.ShadowPlex but also turned ShowNav OFF,
      // then we fallback to PlexLayout.Normal
      if (BrainSettings.ShowNav == false)
        newPlexLayout = PlexLayout.Normal;

      var currentSnapshot = _navSnapshot;
      // The activity log gets one entry per change of active thought, so re-activating after an
      // expand or collapse is not logged again.
      if (currentSnapshot.LastActivatedId != thoughtId)
        _activityLogger.ThoughtActivatedAsync(_brainContext.BrainId, thoughtId, _brainContext.Brain.AccessContext.UserId, _clientId)
          .EnableExceptionLogging("BrainPageLayout.ActivateThoughtAsync");

      // New design doctrine: auto expand'd thought is the one with a click
      if (!newThoughtHasNoChildren)
        currentSnapshot.ExpandedThoughts.Add(thoughtId);

      // Capture per-thought UI state (hover / focus / keyboard) BEFORE the
      // await. These are the authoritative values (set by hover/focus/keyboard
      // handlers); _navSnapshot may have been superseded by the time we get back.
      var hoverItem = currentSnapshot.HoverItem;
      // These are read from the pre-await snapshot and are re-bound below to the matching
      // instances in the new graph, so later reference comparisons hit the objects the layout
      // holds.
      var focusedItem = currentSnapshot.FocusedItem;
      var keyboardNavItem = currentSnapshot.KeyboardNavItem;
      var sortMethod = BrainSettings.ThoughtSortMethod;
      ThoughtTypeTree? thoughtTypeTree = null;

      ThoughtGraph? newGraph = null;
      Layout? newLayout = null;
      JSPlexGraph? newNode = null;
      try
      {
        // Step 1: Fetch the graph. Both normal and ShadowPlex need this graph;
        // the expensive part is the layout computation below.
        var showSiblings = _showSiblingsGetter?.Invoke() ?? true;
        var graphResponse = await _brainContext.GetThoughtGraphAsync(thoughtId, showSiblings, null);
        if (!graphResponse.IsSuccess())
        {
          // Errors[0] assumes a failed response always carries at least one error.
          throw new Exception($"Failed to get thought graph for thoughtId: {thoughtId}. Error: {graphResponse.Errors[0]}");
        }

        newGraph = graphResponse.Data;

        // If an item is missing from the new graph, the old instance is kept rather than cleared.
        if (hoverItem is Thought hoverThought)
        {
          var matchedThought = newGraph.AllThoughts.FirstOrDefault(t => t.Id == hoverThought.Id);
          if (matchedThought != null) hoverItem = matchedThought;
        }
        else if (hoverItem is Link hoverLink)
        {
          var matchedLink = newGraph.Links.FirstOrDefault(l => l.Id == hoverLink.Id);
          if (matchedLink != null) hoverItem = matchedLink;
        }

        if (focusedItem is Thought focusedThought)
        {
          var matchedThought = newGraph.AllThoughts.FirstOrDefault(t => t.Id == focusedThought.Id);
          if (matchedThought != null) focusedItem = matchedThought;
        }
        else if (focusedItem is Link focusedLink)
        {
          var matchedLink = newGraph.Links.FirstOrDefault(l => l.Id == focusedLink.Id);
          if (matchedLink != null) focusedItem = matchedLink;
        }

        if (keyboardNavItem is Thought keyboardNavThought)
        {
          var matchedThought = newGraph.AllThoughts.FirstOrDefault(t => t.Id == keyboardNavThought.Id);
          if (matchedThought != null) keyboardNavItem = matchedThought;
        }
        else if (keyboardNavItem is Link keyboardNavLink)
        {
          var matchedLink = newGraph.Links.FirstOrDefault(l => l.Id == keyboardNavLink.Id);
          if (matchedLink != null) keyboardNavItem = matchedLink;
        }

        thoughtTypeTree = await _brainContext.GetThoughtTypeTreeAsync();

        var finalSnapshot = currentSnapshot with
        {
          Graph = newGraph,
          HoverItem = hoverItem,
          FocusedItem = focusedItem,
          KeyboardNavItem = keyboardNavItem,
        };

        // Step 2a: when the chosen layout is normal AND a provisional-ready
        // callback is set, publish a basic layout first so the renderer can
        // paint something immediately, then wait briefly (capped at 2 s) for
        // the JS zone-range report before computing the final layout.
        if (newPlexLayout == PlexLayout.Normal && OnProvisionalLayoutReady != null && publish)
        {
          // The provisional pass runs only for the Normal layout when a renderer callback is
          // registered; ShadowPlex goes straight to the final layout.
          finalSnapshot = finalSnapshot with { IsProvisionalLayout = true };

          var provisionalLayoutContext = new LayoutContext(
            finalSnapshot, _brainContext, BrainSettings, null);

          newLayout = await Layout.FromThoughtGraphAsync(
            PlexLayout.Normal, provisionalLayoutContext,
            newGraph, 1, sortMethod, thoughtTypeTree);

          // Superseded runs return before publishing anything, so a stale provisional layout never
          // reaches the renderer.
          if (myVersion != Interlocked.Read(ref _activateVersion))
            return; // superseded — don't touch _navSnapshot

          if (newLayout != null)
          {
            newNode = newLayout.ToNode();

            var provisionalVisible = ComputeVisibleThoughts(newGraph, newLayout, newPlexLayout);
            // Created before the snapshot swap and the render callback, so a zone-range report
            // triggered by that render is not missed. RunContinuationsAsynchronously keeps this
            // method from resuming inside the caller of SetZoneRangesAndRecomputeVisibleThoughts
            // while it holds the lock.
            _zoneRangesReady = new(TaskCreationOptions.RunContinuationsAsynchronously);
            lock (_snapshotLock)
            {
              _navSnapshot = _navSnapshot with
              {
                Graph = newGraph,
                HoverItem = hoverItem,
                FocusedItem = focusedItem,
                KeyboardNavItem = keyboardNavItem,
                ActivatedDateTime = DateTime.UtcNow,
                LastActivatedId = thoughtId,
                ShadowPlexLayout = newLayout,
                ShadowPlexNode = newNode,
                VisibleThoughts = provisionalVisible,
                IsProvisionalLayout = true,
              };
            }

            await OnProvisionalLayoutReady();

            // Short wait so any JS scroll report triggered by the renderer's
            // scrollTo has a chance to land via
            // SetZoneRangesAndRecomputeVisibleThoughts → _zoneRangesReady.
            // If the JS doesn't call back (errors, async, etc.) we proceed
            // with the basic normal layout after 2 s anyway.
            if (myVersion != Interlocked.Read(ref _activateVersion))
              return; // superseded by a newer activation during the render callback

            // The render is waited on for at most 2 s; if no zone-range report arrives, the final
            // layout is built from the cached or clamped ranges.
            await Task.WhenAny(_zoneRangesReady.Task, Task.Delay(2000));
            _zoneRangesReady = null;

            // A newer ActivateThoughtAsync may have started during the wait.
            if (myVersion != Interlocked.Read(ref _activateVersion))
              return; // superseded — skip swap
          }
        }

        // Step 2b: Compute the final layout. For shadow plex the layout is
        // constrained to the thoughts inside the current zone ranges.
        if (newPlexLayout == PlexLayout.ShadowPlex)
        {
          // ShadowPlex builds its layout only from the thoughts inside the current zone ranges, so
          // the provisional wait above sets what it will contain.
          var allowedGuids = ComputeAllowedGuids(newGraph);
          _expandedPlusOneGuids = allowedGuids;

          var layoutContext = new LayoutContext(
            finalSnapshot, _brainContext, BrainSettings, allowedGuids);

          newLayout = await Layout.FromThoughtGraphAsync(
            PlexLayout.ShadowPlex, layoutContext,
            newGraph, 1, sortMethod, thoughtTypeTree);
        }
        else
        {
          var layoutContext = new LayoutContext(
            finalSnapshot, _brainContext, BrainSettings, null);

          newLayout = await Layout.FromThoughtGraphAsync(
            newPlexLayout, layoutContext,
            newGraph, 1, sortMethod, thoughtTypeTree);
        }

        newNode = newLayout?.ToNode();
      }
      catch (Exception e)
      {
        // Errors are logged and swallowed; the null checks below then keep the prior snapshot
        // instead of publishing a partial one.
        _logger.Error(LogMessage.Create(e.Message));
      }

      // Superseded by a newer call: don't publish, don't clear. The newer
      // call owns the snapshot swap and the render/UI callbacks.
      if (myVersion != Interlocked.Read(ref _activateVersion))
        return;

      // All three must be set before publishing; a null ShadowPlexNode would blank the renderer.
      if (newGraph != null && newLayout != null && newNode != null)
      {
        var visible = ComputeVisibleThoughts(newGraph, newLayout, newPlexLayout);
        lock (_snapshotLock)
        {
          _navSnapshot = _navSnapshot with
          {
            Graph = newGraph,
            HoverItem = hoverItem,
            FocusedItem = focusedItem,
            KeyboardNavItem = keyboardNavItem,
            ActivatedDateTime = DateTime.UtcNow,
            LastActivatedId = thoughtId,
            ShadowPlexLayout = newLayout,
            ShadowPlexNode = newNode,
            VisibleThoughts = visible,
            IsProvisionalLayout = false,
          };
        }
        // Raised outside the lock so handlers can read NavState without deadlocking on
        // _snapshotLock.
        FullLayoutReady?.Invoke();
      }
      else if (newGraph != null)
      {
        _logger.Warn(LogMessage.Create($"ActivateThoughtAsync: skipping final snapshot write for {thoughtId} because layout build failed (newLayout={(newLayout == null ? "null" : "set")}, newNode={(newNode == null ? "null" : "set")}). Preserving prior snapshot to avoid nulling ShadowPlexNode."));
      }

      if (thoughtTypeTree == null)
      {
        thoughtTypeTree = await _brainContext.GetThoughtTypeTreeAsync();
      }
      // The sorter is rebuilt from whatever layout is now published, even if this run failed and
      // the prior one was kept.
      var newNavLayout = _navSnapshot.ShadowPlexLayout;
      _thoughtSorter = new ThoughtSorter(sortMethod, thoughtTypeTree, newNavLayout);

    }

    /// <summary>
    /// After a scroll in the ShadowPlex layout: when thoughts not laid out yet have come into the
    /// zone ranges, lays the graph out again with them (plus one) and publishes it; true when the
    /// layout changed.
    /// </summary>
    public async Task<bool> MaybeExpandOnScrollAsync()
    {
      var snap = _navSnapshot;
      if (BrainSettings.PlexLayout != PlexLayout.ShadowPlex || !BrainSettings.ShowNav || snap.Graph == null)
        return false;
      var allowedGuids = ComputeAllowedGuids(snap.Graph);
      if (allowedGuids.IsSubsetOf(_expandedPlusOneGuids))
        return false;
      var myVersion = Interlocked.Read(ref _activateVersion);
      var thoughtTypeTree = await _brainContext.GetThoughtTypeTreeAsync();
      var layout = await Layout.FromThoughtGraphAsync(PlexLayout.ShadowPlex, new LayoutContext(snap, _brainContext, BrainSettings, allowedGuids),
        snap.Graph, 1, BrainSettings.ThoughtSortMethod, thoughtTypeTree);
      var node = layout?.ToNode();
      // A newer activation owns the snapshot.
      if (layout == null || node == null || myVersion != Interlocked.Read(ref _activateVersion))
        return false;
      _expandedPlusOneGuids = allowedGuids;
      var visible = ComputeVisibleThoughts(snap.Graph, layout, PlexLayout.ShadowPlex);
      lock (_snapshotLock)
        _navSnapshot = _navSnapshot with { ShadowPlexLayout = layout, ShadowPlexNode = node, VisibleThoughts = visible };
      return true;
    }

    public async Task SortThoughtsAsync(List<Thought> thoughts)
    {
      // The sorter is created lazily when sorting is requested before any activation has finished.
      if (_thoughtSorter == null)
      {
        var sort = BrainSettings.ThoughtSortMethod;
        var thoughtTypeTree = await _brainContext.GetThoughtTypeTreeAsync();
        _thoughtSorter = new ThoughtSorter(sort, thoughtTypeTree, ShadowPlexLayout);
      }
      thoughts.Sort(_thoughtSorter.GetThoughtSorter());
    }

    /// <summary>
    /// Check if thought is expanded, regardless of its current visibility
    /// </summary>
    /// <param name="thoughtId"></param>
    public bool IsThoughtExpanded(Guid thoughtId)
    {
      return ExpandedThoughts.Contains(thoughtId);
    }

    /// <summary>
    /// True iff a thought that the user just created (or is about to create) with
    /// the given source/relation would be expanded by the desktop's auto-expand
    /// algorithm AND would still be in the rendered layout's V-set. Used by the
    /// mobile new-thought modal to predict whether the post-create fast-refresh
    /// will surface the new thought in the visible plex — if the answer is NO,
    /// the render would be redundant and Vulcan skips it.
    ///
    /// Conservative: any uncertainty falls through to "false" so we may
    /// over-render on rare cases (harmless) but never wrongly skip.
    ///
    /// Relations that auto-expand: Parent, Child, Sibling. Jump links are not
    /// auto-expanded. For layouts that don't chain-expand V beyond ring 1
    /// (Jump layout / Normal layout), Child is also not auto-expanded — a new
    /// child is only V-visible if it's literally the active thought.
    /// </summary>
    public bool WillNewThoughtBeVisibleAfterRefresh(Guid sourceThoughtId, LinkRelation relation)
    {
      // Only parent, child and sibling relations are predicted; anything uncertain returns false.
      if (sourceThoughtId == Guid.Empty) return false;
      if (relation != LinkRelation.Parent && relation != LinkRelation.Child && relation != LinkRelation.Sibling)
      {
        return false;
      }

      var activeId = Graph?.ActiveThought?.Id ?? Guid.Empty;
      if (activeId == Guid.Empty) return false;

      var isActive = sourceThoughtId == activeId;
      // Jump is the default when there are no settings, and it always predicts false.
      var layout = BrainSettings?.PlexLayout ?? PlexLayout.Normal;

      if (layout == PlexLayout.ShadowPlex)
      {
        if (isActive) return true;
        if (ShadowPlexLayout == null) return false;
        if (!ShadowPlexLayout.HasThoughtRep(sourceThoughtId)) return false;
        var chainDir = ShadowPlexLayout.GetChainDirection(sourceThoughtId);
        // A ShadowPlex chain grows in one direction, so a new thought stays visible only if it
        // extends that same direction.
        if (chainDir == LinkRelation.Parent) return relation == LinkRelation.Parent;
        if (chainDir == LinkRelation.Child) return relation == LinkRelation.Child;
        return false;
      }

      if (layout == PlexLayout.Normal)
      {
        if (isActive) return true;
        // Normal layout: only the active thought's Siblings are V.
        if (relation != LinkRelation.Sibling) return false;
        if (ShadowPlexLayout == null) return false;
        if (!ShadowPlexLayout.HasThoughtRep(sourceThoughtId)) return false;
        return true;
      }

      return false;
    }

    public HashSet<Guid> GetExpandedThoughtsSnapshot()
    {
      lock (_snapshotLock)
      {
        return new HashSet<Guid>(_navSnapshot.ExpandedThoughts);
      }
    }

    public async Task ExpandThoughtAsync(Guid thoughtId)
    {
      Guid? lastActivatedId;
      lock (_snapshotLock)
      {
        lastActivatedId = _navSnapshot.LastActivatedId;
        // Expand, collapse and expand-all do nothing until a thought has been activated, because
        // the rebuild re-activates LastActivatedId.
        if (lastActivatedId == null) return;
        if (_navSnapshot.ExpandedThoughts.Contains(thoughtId)) return;
        // Changed under the lock, then saved on the debounce and re-laid out by re-activating the
        // same thought without changing focus.
        _navSnapshot.ExpandedThoughts.Add(thoughtId);
      }
      SchedulePersistentExpandedThoughtsSave();
      await ActivateThoughtAsync(lastActivatedId.Value, false);
    }

    public async Task CollapseThoughtAsync(Guid thoughtId)
    {
      Guid? lastActivatedId;
      lock (_snapshotLock)
      {
        lastActivatedId = _navSnapshot.LastActivatedId;
        if (lastActivatedId == null) return;
        if (!_navSnapshot.ExpandedThoughts.Contains(thoughtId)) return;

        _navSnapshot.ExpandedThoughts.Remove(thoughtId);
      }
      SchedulePersistentExpandedThoughtsSave();
      await ActivateThoughtAsync(lastActivatedId.Value, false);
    }

    public async Task CollapseAllAsync()
    {
      Guid? lastActivatedId;
      lock (_snapshotLock)
      {
        lastActivatedId = _navSnapshot.LastActivatedId;
        if (lastActivatedId == null) return;

        _navSnapshot.ExpandedThoughts.Clear();
      }
      SchedulePersistentExpandedThoughtsSave();
      await ActivateThoughtAsync(lastActivatedId.Value, false);
    }

    /// <summary>
    /// Check if thought has a track override
    /// </summary>
    /// <param name="thoughtId"></param>
    public bool IsNaturalOrdering(Guid thoughtId)
    {
      return _navSnapshot.NaturalOrderingThoughts.Contains(thoughtId);
    }

    public void AddNaturalOrdering(Guid thoughtId)
    {
      lock (_snapshotLock)
      {
        _navSnapshot.NaturalOrderingThoughts.Add(thoughtId);
      }
    }

    public void RemoveNaturalOrdering(Guid thoughtId)
    {
      lock (_snapshotLock)
      {
        _navSnapshot.NaturalOrderingThoughts.Remove(thoughtId);
      }
    }

    public async Task ExpandAllAsync()
    {
      Guid? lastActivatedId;
      lock (_snapshotLock)
      {
        lastActivatedId = _navSnapshot.LastActivatedId;
        if (lastActivatedId == null) return;

        if (_navSnapshot.ShadowPlexLayout is { } layout)
        {
          foreach (var rep in layout.ThoughtReps)
          {
            _navSnapshot.ExpandedThoughts.Add(rep.Thought.Id);
          }
        }
      }
      SchedulePersistentExpandedThoughtsSave();
      await ActivateThoughtAsync(lastActivatedId.Value, false);
    }

    public async Task<ThoughtGraph?> GetExpandedThoughtGraphAsync(Thought thought)
    {
      // Des must reconstruct the full ShadowPlex view — including siblings and
      // children of every expanded thought. If we only return the thought
      // itself, Des drops the expanded rings and the layout collapses to
      // a single panel with just the active thought.
      // Short-circuit: if the thought is neither the active thought nor
      // expanded, the layout is identical to `thought` alone. Returning null
      // lets Des use the received thought as the panel.
      if (Graph.ActiveThought.Id != thought.Id && !ExpandedThoughts.Contains(thought.Id))
      {
        return null;
      }
      return await GetThoughtGraphAsync(thought.Id);
    }

    public async Task<ThoughtGraph?> GetExpandedThoughtGraphNormalPlusOneAsync(Thought thought)
    {
      return await GetThoughtGraphAsync(thought.Id);
    }

    public async Task<ThoughtGraph?> GetThoughtGraphAsync(Guid thoughtId)
    {
      var graphResponse = await _brainContext.GetThoughtGraphAsync(thoughtId, false, null);
      return graphResponse.IsSuccess() ? graphResponse.Data : null;
    }

    /// <summary>
    /// Safe one-way sources: the focused item (link) and the instance
    /// </summary>
    public HashSet<Guid> SafeOneWayLinkSources
    {
      get
      {
        var ret = new HashSet<Guid>();

        if (FocusedItem is Link focusedLink)
        {
          ret.Add(focusedLink.ThoughtIdA);
          ret.Add(focusedLink.ThoughtIdB);
        }

        // Optional instance
        if (_brainContext.InstancePtl != null)
        {
          // Index 1 of the instance chain is taken as the one-way source; a null there adds
          // nothing.
          var instSource = _brainContext.InstancePtl.ThoughtIdAtIndex(1);
          if (instSource.HasValue)
          {
            ret.Add(instSource.Value);
          }
        }

        return ret;
      }
    }

    public async Task<List<Thought>> GetSiblingsIncludingActiveThoughtAsync()
    {
      var siblings = new List<Thought>(Graph.Siblings);
      siblings.Add(Graph.ActiveThought);
      await SortThoughtsAsync(siblings);
      return siblings;
    }

    public string? DisplayNameForThoughtId(Guid thoughtId)
    {
      return ShadowPlexLayout?.DisplayNameForThoughtId(thoughtId);
    }

    /// <summary>
    /// The visible thoughts published together with the current ShadowPlexLayout. Read directly
    /// by Des (read-only); see docs/ShadowPlex.md.
    /// </summary>
    public IReadOnlyList<Thought> VisibleThoughts => _navSnapshot.VisibleThoughts;

    /// <summary>
    /// Render request state. JS calls ConsumeRenderFlags before each render to
    /// read what the server has asked Des to do this tick (Blank fade etc.).
    /// </summary>
    public bool JustClearedZoneRanges => _navSnapshot.JustClearedZoneRanges;
    public bool IsScrollEvent => _navSnapshot.IsScrollEvent;
    public long RequestedOrderedJobId => _navSnapshot.RequestedOrderedJobId;

    /// <summary>
    /// Sibling ranges are cached per parent set; an empty parent list maps to 0, and any two parent
    /// lists with the same ids in the same order share one cache entry.
    /// </summary>
    private static int ParentsToHashedIdString(List<Thought> parents)
    {
      if (parents.Count == 0)
        return 0;

      var hashCode = new HashCode();
      foreach (var parent in parents)
      {
        hashCode.Add(parent.Id);
      }

      return hashCode.ToHashCode();
    }

    public ZoneRanges GetZoneRanges(ThoughtGraph graph)
    {
      var snap = _navSnapshot;
      var hashedIdString = ParentsToHashedIdString(graph.Parents);

      var zoneRanges = new ZoneRanges(graph.ActiveThought.Id, MAX_RANGE);

      // Note that we only need to rely on ranges of the JS side rendered layout to know
      // what actually JS side shows. ranges of WindowZoneManager are NOT
      // real reflection for actually shown. Because shown layout is distorted, reality is far from C# estimation.
      bool usedCachedOtherZoneRanges = false;
      // JS-reported ranges are preferred because the rendered layout is distorted; an entry whose
      // active id no longer matches is evicted.
      if (snap.CachedOtherZoneRanges.TryGetValue(graph.ActiveThought.Id, out var cachedZoneRanges))
      {
        if (cachedZoneRanges.ActiveThoughtId == graph.ActiveThought.Id)
        {
          // Cache hit but count may differ from current graph when JS
          // cached a different zoom level's ranges (e.g. plus-one on/off)
          // for the same active thought. ClampRanges below will fix it.
          zoneRanges = cachedZoneRanges;
          usedCachedOtherZoneRanges = true;
        }
        else
        {
          // These caches are mutated through a snapshot reference taken without the lock; both
          // snapshot copies share the same dictionaries.
          snap.CachedOtherZoneRanges.Remove(graph.ActiveThought.Id);
        }
      }

      if (snap.CachedSiblingZoneRanges.TryGetValue(hashedIdString, out var cachedSiblingZoneRanges))
      {
        zoneRanges.Siblings = cachedSiblingZoneRanges;
        // Do not handle gapped zone ranges
      }

      // Capture pre-clamp values for the Jumps diagnostic below.
      var jumpsCountBeforeClamp = zoneRanges.JumpsCount;
      var jumpsEndBeforeClamp = zoneRanges.Jumps.End.Value;

      zoneRanges.Parents = ClampRange(zoneRanges.Parents, graph.Parents.Count);
      zoneRanges.ParentsCount = graph.Parents.Count;
      zoneRanges.Children = ClampRange(zoneRanges.Children, graph.Children.Count);
      zoneRanges.ChildrenCount = graph.Children.Count;
      zoneRanges.Jumps = ClampRange(zoneRanges.Jumps, graph.Jumps.Count);
      zoneRanges.JumpsCount = graph.Jumps.Count;
      zoneRanges.Siblings = ClampRange(zoneRanges.Siblings, graph.Siblings.Count);
      zoneRanges.SiblingsCount = graph.Siblings.Count;

      // An empty range over a non-empty list is widened to cover the whole list, so a zone is
      // never hidden just because no range was recorded for it.
      if (zoneRanges.Parents.End.Value == 0 && zoneRanges.ParentsCount > 0)
        zoneRanges.Parents = new Range(0, zoneRanges.ParentsCount);

      if (zoneRanges.Children.End.Value == 0 && zoneRanges.ChildrenCount > 0)
        zoneRanges.Children = new Range(0, zoneRanges.ChildrenCount);

      if (zoneRanges.Jumps.End.Value == 0 && zoneRanges.JumpsCount > 0)
        zoneRanges.Jumps = new Range(0, zoneRanges.JumpsCount);

      if (zoneRanges.Siblings.End.Value == 0 && zoneRanges.SiblingsCount > 0)
        zoneRanges.Siblings = new Range(0, zoneRanges.SiblingsCount);

      // If we used a cached set of Jump ranges that no longer matches the
      // current graph's Jump count, the clamp above will have silently
      // truncated the range to the smaller of the two. Log so the mismatch
      // shows up in ClientLogs rather than just producing a wrong layout.
      if (usedCachedOtherZoneRanges && jumpsCountBeforeClamp != graph.Jumps.Count)
      {
        _logger.Warn(LogMessage.Create($"[PLEX-DIAG] GetZoneRanges: cached JumpsCount={jumpsCountBeforeClamp} (end={jumpsEndBeforeClamp}) != graph.Jumps.Count={graph.Jumps.Count} for {graph.ActiveThought.Id}. IsProvisional={snap.IsProvisionalLayout}"));
      }

      return zoneRanges;
    }

    private void SetZoneRanges(ZoneRanges zoneRanges)
    {
      if (zoneRanges == null)
        throw new System.Exception($"Expected non-null zone ranges from JS side");

      var snap = _navSnapshot;
      // Reports for a thought other than the active one are ignored, so a late JS callback cannot
      // overwrite the current ranges.
      if (zoneRanges.ActiveThoughtId != snap.Graph.ActiveThought.Id)
        return;

      snap.CachedSiblingZoneRanges[ParentsToHashedIdString(snap.Graph.Parents)] = zoneRanges.Siblings;

      snap.CachedOtherZoneRanges[snap.Graph.ActiveThought.Id] = zoneRanges;
    }

    private void InvalidateZoneRanges()
    {
      var snap = _navSnapshot;
      snap.CachedSiblingZoneRanges.Clear();
      snap.CachedOtherZoneRanges.Clear();
      lock (_snapshotLock)
      {
        _navSnapshot = _navSnapshot with { JustClearedZoneRanges = true };
      }
    }

    IReadOnlyList<Thought> ComputeVisibleThoughts()
    {
      var snap = _navSnapshot;
      return ComputeVisibleThoughts(snap.Graph, snap.ShadowPlexLayout, BrainSettings?.PlexLayout ?? PlexLayout.Normal);
    }

    IReadOnlyList<Thought> ComputeVisibleThoughts(ThoughtGraph? graph, Layout? shadowPlexLayout, PlexLayout layoutType)
    {
      if (graph == null) return Array.Empty<Thought>();

      if (layoutType == PlexLayout.Normal)
      {
        // If the ranges don't match the active, we're in a sibling-of-active state and
        // expected to be driven by SetKeyboardNavItemByIdAsync instead.
        var zr = GetZoneRanges(graph);
        // A mismatched active id means a sibling of the active thought is shown; only the active
        // thought counts until keyboard navigation drives it.
        if (zr.ActiveThoughtId != graph.ActiveThought.Id)
          return new List<Thought> { graph.ActiveThought };
        return graph.GetAllThoughts_FromRanges(zr).ToList();
      }
      else if (layoutType == PlexLayout.ShadowPlex)
      {
        var zr = GetZoneRanges(graph);
        if (shadowPlexLayout != null && shadowPlexLayout.ActiveThoughtId != zr.ActiveThoughtId)
          return new List<Thought> { graph.ActiveThought };
        var rangeThoughts = shadowPlexLayout?.GetAllThoughts_FromRanges(2, zr)?.ToList();
        return (IReadOnlyList<Thought>?)rangeThoughts ?? Array.Empty<Thought>();
      }

      // Other layouts use every thought in the layout, falling back to the active thought alone.
      var layoutThoughts = shadowPlexLayout?.GetThoughts()?.ToList();
      if (layoutThoughts != null) return layoutThoughts;
      return graph != null ? new List<Thought> { graph.ActiveThought } : Array.Empty<Thought>();
    }

    HashSet<Guid> ComputeAllowedGuids(ThoughtGraph graph)
    {
      // The same V set the render pipeline uses (parents, children, jumps,
      // siblings). Sourced from the ZoneRanges; Range.End is exclusive so
      // the loop upper bound is End directly.
      var zr = GetZoneRanges(graph);
      var set = new HashSet<Guid>();
      AddZoneGuids(set, graph.Children, zr.Children);
      AddZoneGuids(set, graph.Parents, zr.Parents);
      AddZoneGuids(set, graph.Jumps, zr.Jumps);
      AddZoneGuids(set, graph.Siblings, zr.Siblings);
      return set;
    }

    static void AddZoneGuids(HashSet<Guid> set, List<Thought> thoughts, Range range)
    {
      // End is exclusive and is capped at the list length as a second guard after ClampRange.
      var end = Math.Min(range.End.Value, thoughts.Count);
      for (var i = range.Start.Value; i < end; i++)
        set.Add(thoughts[i].Id);
    }

    /// <summary>
    /// The range length is kept and the start is shifted left to fit. Example: 5..15 with count 12
    /// has length 10 and becomes 2..12; with count 4 it becomes 0..4.
    /// </summary>
    static Range ClampRange(Range range, int count)
    {
      var length = Math.Max(0, range.End.Value - range.Start.Value);
      var start = Math.Clamp(range.Start.Value, 0, Math.Max(0, count));
      if (start + length > count)
        start = Math.Max(0, count - length);

      var end = Math.Min(start + length, count);
      return new Range(start, end);
    }

    public void SetZoneRangesAndRecomputeVisibleThoughts(ZoneRanges zoneRanges, bool isScroll, long orderedJobId)
    {
      lock (_snapshotLock)
      {
        // The cache update, the recompute and the publish happen under one lock, so readers never
        // see visible thoughts computed from stale ranges.
        SetZoneRanges(zoneRanges);
        var newVisible = ComputeVisibleThoughts();
        _navSnapshot = _navSnapshot with
        {
          VisibleThoughts = newVisible,
          IsScrollEvent = isScroll,
          RequestedOrderedJobId = orderedJobId,
        };
      }

      // Releases a pending provisional wait in ActivateThoughtAsync; does nothing when no
      // activation is waiting.
      _zoneRangesReady?.TrySetResult();
    }

    public void InvalidateZoneRangesAndRecompute()
    {
      lock (_snapshotLock)
      {
        // The caches are cleared and the blank fade flagged in the same locked step as the
        // recompute; InvalidateZoneRanges takes the same lock again, which Monitor allows from the
        // same thread.
        InvalidateZoneRanges();
        var newVisible = ComputeVisibleThoughts();
        _navSnapshot = _navSnapshot with
        {
          VisibleThoughts = newVisible,
          JustClearedZoneRanges = true,
        };
      }
    }

    /// <summary>
    /// Recompute VisibleThoughts against the current ShadowPlexLayout + cached
    /// ZoneRanges without invalidating the ranges. Path-of-least-work refresher for
    /// callers with stale VisibleThoughts that don't want the blank-and-zoom-in
    /// transition of <see cref="InvalidateZoneRangesAndRecompute"/>.
    /// </summary>
    public void RecomputeVisibleThoughtsPreservingRanges()
    {
      lock (_snapshotLock)
      {
        var newVisible = ComputeVisibleThoughts();
        _navSnapshot = _navSnapshot with { VisibleThoughts = newVisible };
      }
    }

    /// <summary>
    /// Read-and-clear the JustClearedZoneRanges and IsScrollEvent flags
    /// atomically. JS calls this via LateralShadowPlexTabInterop.ConsumeRenderFlagsAsync
    /// before each render to decide whether the incoming Blank/FlyingZoom should
    /// fade and whether to suppress the zoom. Single op so neither flag can
    /// observably desync.
    /// </summary>
    public (bool JustClearedZoneRanges, bool IsScrollEvent) ConsumeRenderFlags()
    {
      lock (_snapshotLock)
      {
        var snap = _navSnapshot;
        var cleared = snap.JustClearedZoneRanges;
        var scroll = snap.IsScrollEvent;
        // The flags are read and cleared together so a scroll and a clear cannot be consumed by
        // different renders.
        _navSnapshot = _navSnapshot with { JustClearedZoneRanges = false, IsScrollEvent = false };
        return (cleared, scroll);
      }
    }

    #region Dispose

    /// <summary>
    /// Used as the starting range size per centre before clamping to the real list counts.
    /// </summary>
    private const int MAX_RANGE = 100; // meaning: 100 thoughts can be shown per center, technical unlimit. And, the 100 is split to each side of each center

    private static readonly ILogger _logger = LogManager.GetLogger("VulcanShared.Pages.BrainView.BrainPageLayout");

    private readonly Func<bool>? _showSiblingsGetter;
    private readonly IExpandedThoughtsStore? _expandedThoughtsStore;

    // Disposal-subscription pattern: NavState subscribes in Ctor and
    // releases the subscription here.
    // See docs/Coding-patterns/disposal-subscription-pattern.md.
    public void Dispose()
    {
      // Unsubscribing first stops eviction from flushing while disposal is under way.
      _tabState.OnTabEvicting -= SaveTabState;

      // Stop the debounce timer and flush any pending changes — the tab is gone
      // but the slot is kept; the next brain session reattaches via the same slot id.
      Timer? timerToDispose;
      lock (_persistLock)
      {
        // The timer is detached under the lock and disposed outside it, so a callback that needs
        // _persistLock cannot block disposal.
        timerToDispose = _persistDebounceTimer;
        _persistDebounceTimer = null;
      }
      timerToDispose?.Dispose();
      // Pending changes are written before the slot is released; the stored set outlives the tab
      // for the next claim.
      FlushPersistentExpandedThoughts();

      // Release the slot so welrelio can re-claim it. The SQLite row stays
      // for the next session (which claims via SlotId and reads its data back).
      var slotId = _tabState?.ExpandedThoughtsSlotId;
      if (_expandedThoughtsStore != null && slotId != null)
      {
        var brainId = _brainContext?.Brain?.Id ?? Guid.Empty;
        if (brainId != Guid.Empty)
        {
          try
          {
            _expandedThoughtsStore.ReleaseAsync(brainId, slotId.Value).GetAwaiter().GetResult();
          }
          catch (Exception ex)
          {
            _logger.Error(LogMessage.Create($"Failed to release expanded-thoughts slot {slotId} for brain {brainId}: {ex.Message}"));
          }
        }
      }
    }

    #endregion
  }

}
