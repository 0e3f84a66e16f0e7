/*
 * Shows a toolbar for active manual syncs, limited to the brain whose page sits in this container.
 * RecentSyncsInfo supplies the sync list and raises the events that refresh it. Hiding the toolbar
 * marks the current manual syncs as dismissed, and a manual sync start reopens it if any sync then
 * passes the filter. Subscriptions made in Initialize are removed in Dispose.
 */
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Web;
using WelreLio.Core;
using Venus;
using VulcanShared.Control;
using VulcanShared.Model;
using VulcanShared.Pages.BrainView;


namespace Deku.Services.Controls;

public partial class SyncStatusToolbar : VenusComponentBase, IDisposable
{
	private List<SyncInfo> _activeSyncInfos = [];
	/// <summary>
	/// Sync ids the user has hidden; trimmed to the active ids on every change.
	/// </summary>
	private HashSet<Guid> _dismissedSyncIds = [];
	private bool _isShowing = true;

	[Inject] private BackendPlatformInfo BackendPlatformInfo { get; set; } = null!;
	[Inject] private Venus.VenusSession VenusSession { get; set; } = null!;
	[Inject] private BrainPageLocator BrainPageLocator { get; set; } = null!;
	[Inject] private IDekuContainerLocator DekuContainerLocator { get; set; } = null!;
	[Inject] private BrainIconManager BrainIconManager { get; set; } = null!;
	[Inject] private VulcanClientInfo ClientInfo { get; set; } = null!;
	[Inject] private IRecentSyncsInfo RecentSyncsInfo { get; set; } = null!;
	[Parameter] public Guid ContainerId { get; set; }

	/// <summary>
	/// Requires the toolbar not to be hidden and at least one sync that passes ShouldShowSync.
	/// </summary>
	private bool ShouldDisplay =>
		_isShowing && _activeSyncInfos.Count > 0 &&
		_activeSyncInfos.Any(ShouldShowSync);

	private bool ShouldShowSync(SyncInfo info)
	{
		if (info.IsAutoSync || _dismissedSyncIds.Contains(info.SyncId))
		{
			return false;
		}

		// Welrelio is looked up through the page whose parent container is this one; with no such
		// page, syncs for every brain are shown.
		var brainId = BrainPageLocator.GetBrainPages()
						.FirstOrDefault(bp => bp.ParentContainerId == ContainerId)
						?.BrainId
					?? Guid.Empty;

		if (brainId != Guid.Empty)
		{
			// The user's meta brain never shows syncs here, whatever brain a sync targets.
			if (UserMetaBrainHelper.IsUserMetaBrainId(brainId, ClientInfo.UserId))
			{
				return false;
			}

			// Example: with brain A on the container's page, a sync for brain B is filtered out.
			if (info.BrainId != brainId)
			{
				return false;
			}
		}

		return true;
	}

	protected override void Initialize()
	{
		_activeSyncInfos = RecentSyncsInfo.ActiveSyncs;
		RecentSyncsInfo.RecentSyncsChanged += RecentSyncsChangedHandler;
		RecentSyncsInfo.ManualSyncStarted += ManualSyncStartedHandler;
	}

	private void ManualSyncStartedHandler(object? sender, EventArgs e)
	{
		// Dismissed ids stay dismissed, so only a sync that was not hidden can reopen the toolbar.
		if (_activeSyncInfos.Any(ShouldShowSync))
		{
			_isShowing = true;
			_ = InvokeAsync(StateHasChanged);
		}
	}

	private void RecentSyncsChangedHandler(object? sender, EventArgs e)
	{
		_activeSyncInfos = RecentSyncsInfo.ActiveSyncs;
		var activeIds = _activeSyncInfos.Select(s => s.SyncId).ToHashSet();
		// Example: dismissed {1, 2} with active {2, 3} leaves dismissed as {2}.
		_dismissedSyncIds.IntersectWith(activeIds);
		_ = InvokeAsync(StateHasChanged);
	}

	private Task Hide()
	{
		// Auto syncs are skipped because ShouldShowSync already excludes them.
		foreach (var info in _activeSyncInfos.Where(info => !info.IsAutoSync))
		{
			_dismissedSyncIds.Add(info.SyncId);
		}

		_isShowing = false;
		StateHasChanged();
		return Task.CompletedTask;
	}

	private void ShowSyncStatusDialog()
	{
		DekuContainerLocator.Current?.ShowSyncStatusDialog();
	}

	public void Dispose()
	{
		RecentSyncsInfo.RecentSyncsChanged -= RecentSyncsChangedHandler;
		RecentSyncsInfo.ManualSyncStarted -= ManualSyncStartedHandler;
	}
}
