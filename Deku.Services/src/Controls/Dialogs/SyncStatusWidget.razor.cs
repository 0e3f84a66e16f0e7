/*
 * A Blazor component that lists sync jobs in three sections. Active jobs show progress and a
 * cancel button. Pending jobs show a cancel button. Recent and cancelled jobs show how long ago
 * each last updated. The lists are read from IRecentSyncsInfo in Initialize and again whenever
 * that service raises RecentSyncsChanged; each refresh then schedules a render through
 * InvokeAsync. A 250 ms timer also refreshes the pending list while it is non-empty. Dispose
 * unsubscribes from the event and stops the timer.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Data;
using System.Diagnostics.CodeAnalysis;
using System.Linq;
using System.Runtime.InteropServices;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using Venus;
using Venus.Controls;
using WelreLio.Cloud.Core.Model;
using WelreLio.Client;
using WelreLio.Client.Sync;
using WelreLio.Core;
using WelreLio.Core.Model;
using WelreLio.Cloud.Core;
using WelreLio.Sys;
using VulcanShared;
using VulcanShared.Controls.Dialogs;
using VulcanShared.Model;
using Convert = System.Convert;
using DateTime = System.DateTime;

namespace Deku.Services.Controls.Dialogs;

public class SyncStatusWidget: VenusComponentBase, IDisposable
{
	[Inject]
	private IClientLogic ClientLogic { get; set; } = null!;

	[Inject]
	private BackendPlatformInfo BackendPlatformInfo { get; set; } = null!;

	[Inject] 
	private BrainProvider BrainProvider { get; set; } = null!;

	[Inject] 
	private IClientSyncOrchestrator ClientSyncOrchestrator { get; set; } = null!;

	[Inject] 
	private BrainIconManager BrainIconManager { get; set; } = null!;

	[Inject] 
	private VulcanClientInfo ClientInfo { get; set; } = null!;

	[Inject] 
	private ILocalizer Localizer { get; set; } = null!;

	[Inject]
	private IRecentSyncsInfo RecentSyncsInfo { get; set; } = null!;

	/// <summary>
	/// Merges recent and cancelled syncs, newest UpdateDateTime first. A new list is built on every
	/// access, so one render computes it twice: once for the empty check and once for the loop.
	/// </summary>
	private List<SyncInfo> RecentAndCancelledSyncs =>
		_recentSyncInfos.Concat(_cancelledSyncInfos).OrderByDescending(s => s.UpdateDateTime).ToList();


	private List<SyncInfo> _pendingSyncInfos = [];
	private List<SyncInfo> _activeSyncInfos = [];
	private List<SyncInfo> _recentSyncInfos = [];
	private List<SyncInfo> _cancelledSyncInfos = [];
	/// <summary>
	/// SyncIds the user clicked cancel on. Ids are only ever added here, so a clicked sync keeps
	/// its aborting look for as long as this component lives.
	/// </summary>
	private HashSet<Guid> _abortingSyncIds = [];

	/// <summary>
	/// Created in Initialize and disposed in Dispose.
	/// </summary>
	private Timer? _timer;

	/// <summary>
	/// The sequence numbers are fixed per source position, so every item in a loop reuses the same
	/// numbers.
	/// </summary>
	protected override void BuildRenderTree(RenderTreeBuilder builder)
	{
		builder.OpenElement(0, "div");
		builder.AddAttribute(1, "class", "h2 pb-4");
		builder.AddContent(2, Localizer["SyncStatusDialog.Active"]);
		builder.CloseElement();

		// The empty message is added above the list container; the container itself is still
		// rendered, with no rows.
		if (_activeSyncInfos.Count == 0)
		{
			builder.OpenElement(3, "div");
			builder.AddAttribute(4, "class", "text-center");
			builder.AddContent(5, Localizer["SyncStatusDialog.NoActiveSyncs"]);
			builder.CloseElement();
		}

		builder.OpenElement(6, "div");
		builder.AddAttribute(7, "class", "flex flex-col gap-4 sm:min-w-[500px]");
		foreach (var info in _activeSyncInfos)
		{
			// An aborting row shows Sync.Aborting instead of its status text and gets a spinner.
			// Its close button is dimmed and ignores pointer events.
			var isAborting = _abortingSyncIds.Contains(info.SyncId);

			builder.OpenElement(8, "div");
			builder.AddAttribute(9, "class", "flex flex-row place-items-top gap-2");

			builder.OpenElement(10, "div");
			builder.AddAttribute(11, "class", "flex-shrink-0");
			builder.OpenElement(12, "img");
			builder.AddAttribute(13, "class", "w-14 rounded-lg");
			builder.AddAttribute(14, "src", BrainIconManager.GetBrainThumbnailPath(info.BrainId, ClientInfo.UserId));
			builder.CloseElement();
			builder.CloseElement();

			builder.OpenElement(16, "div");
			builder.AddAttribute(17, "class", "flex-grow flex flex-col gap-1");
			builder.OpenElement(18, "div");
			builder.AddContent(19, info.Name);
			builder.CloseElement();

			builder.OpenComponent<LinearProgressBar>(21);
			builder.AddComponentParameter(22, "Progress", info.Status.OverallProgress);
			builder.CloseComponent();

			builder.OpenElement(24, "div");
			builder.AddAttribute(25, "class", "flex flex-row place-items-center gap-2");
			builder.OpenElement(26, "div");
			builder.AddAttribute(27, "class", "text-sm text-vapp-text-muted");
			if (isAborting)
			{
				builder.AddContent(28, Localizer["Sync.Aborting"]);
			}
			else
			{
				// A non-null StatusMessage wins; otherwise a generic message is derived from the
				// job status.
				builder.AddContent(29, info.Status.StatusMessage ?? ClientSyncJob.GetUserNotificationMessage(info.Status.Status));
				// Only a determinate sub progress appends its value. With N2 in an English
				// culture, 42.5 is shown as "42.50%".
				if (info.Status.SubProgressIndicator == NotificationProgressIndicator.Determinate)
				{
					builder.AddContent(30, $"{info.Status.SubProgress:N2}");
					builder.AddContent(31, "%");
				}
			}
			builder.CloseElement();
			// A spinner is shown for indeterminate sub progress or while aborting, and can appear
			// next to determinate text when aborting.
			if (info.Status.SubProgressIndicator == NotificationProgressIndicator.Indeterminate || isAborting)
			{
				builder.OpenComponent<Spinner>(32);
				builder.CloseComponent();
			}
			builder.CloseElement();
			builder.CloseElement();

			builder.OpenElement(34, "div");
			builder.AddAttribute(35, "class", (isAborting ? "opacity-30 pointer-events-none" : "cursor-pointer") + " flex place-items-center px-2 my-2 text-vapp-text-primary");
			// The lambda captures this iteration's info, so each close button cancels its own row.
			builder.AddAttribute(36, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => CancelSync(info)));
			builder.AddMarkupContent(37, "<i class=\"fas fa-fw fa-close\"></i>");
			builder.CloseElement();

			builder.CloseElement();
		}
		builder.CloseElement();

		// Unlike the other two sections, the pending section, heading included, is left out
		// entirely when nothing is pending.
		if (_pendingSyncInfos.Count > 0)
		{
			builder.OpenElement(38, "div");
			builder.AddAttribute(39, "class", "h2 py-4");
			builder.AddContent(40, Localizer["SyncStatusDialog.Pending"]);
			builder.CloseElement();

			builder.OpenElement(41, "div");
			builder.AddAttribute(42, "class", "flex flex-col gap-4 sm:min-w-[500px]");
			foreach (var info in _pendingSyncInfos)
			{
				builder.OpenElement(43, "div");
				builder.AddAttribute(44, "class", "flex flex-row place-items-top gap-2");

				builder.OpenElement(45, "div");
				builder.AddAttribute(46, "class", "flex-shrink-0");
				builder.OpenElement(47, "img");
				builder.AddAttribute(48, "class", "w-14 rounded-lg");
				builder.AddAttribute(49, "src", BrainIconManager.GetBrainThumbnailPath(info.BrainId, ClientInfo.UserId));
				builder.CloseElement();
				builder.CloseElement();

				builder.OpenElement(51, "div");
				builder.AddAttribute(52, "class", "flex-grow flex flex-col gap-1");
				builder.OpenElement(53, "div");
				builder.AddContent(54, info.Name);
				builder.CloseElement();
				builder.OpenElement(56, "div");
				builder.AddAttribute(57, "class", "text-sm text-vapp-text-muted");
				builder.OpenElement(58, "span");
				builder.AddContent(59, Localizer["Sync.Pending"]);
				builder.CloseElement();
				builder.CloseElement();
				builder.CloseElement();

				builder.OpenElement(61, "div");
				builder.AddAttribute(62, "class", "cursor-pointer flex place-items-center px-2 my-2 text-vapp-text-primary");
				builder.AddAttribute(63, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => CancelSync(info)));
				builder.AddMarkupContent(64, "<i class=\"fas fa-fw fa-close\"></i>");
				builder.CloseElement();

				builder.CloseElement();
			}
			builder.CloseElement();
		}

		builder.OpenElement(65, "div");
		builder.AddAttribute(66, "class", "h2 py-4");
		builder.AddContent(67, Localizer["SyncStatusDialog.Recent"]);
		builder.CloseElement();

		if (RecentAndCancelledSyncs.Count == 0)
		{
			builder.OpenElement(68, "div");
			builder.AddAttribute(69, "class", "text-center");
			builder.AddContent(70, Localizer["SyncStatusDialog.NoRecentSyncs"]);
			builder.CloseElement();
		}

		builder.OpenElement(71, "div");
		builder.AddAttribute(72, "class", "flex flex-col gap-4 sm:min-w-[500px]");
		foreach (var info in RecentAndCancelledSyncs)
		{
			// Age is measured against UtcNow. For example, 45 seconds shows less than a minute, 90
			// seconds shows one minute, and 160 seconds gives TotalMinutes 2.67, which N0 formats
			// as "3".
			var elapsed = DateTime.UtcNow - info.UpdateDateTime;
			// Membership in the cancelled list decides both the pointer cursor and the Cancelled
			// label.
			var isCancelled = _cancelledSyncInfos.Contains(info);

			builder.OpenElement(73, "div");
			builder.AddAttribute(74, "class", "flex flex-row place-items-top gap-2 " + (isCancelled ? "cursor-pointer" : ""));
			// Every recent row gets the click handler, but the handler acts only on entries in the
			// cancelled list.
			builder.AddAttribute(75, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => HandleCancelledSyncClicked(info)));

			builder.OpenElement(76, "div");
			builder.AddAttribute(77, "class", "flex-shrink-0");
			builder.OpenElement(78, "img");
			builder.AddAttribute(79, "class", "w-14 rounded-lg");
			builder.AddAttribute(80, "src", BrainIconManager.GetBrainThumbnailPath(info.BrainId, ClientInfo.UserId));
			builder.CloseElement();
			builder.CloseElement();

			builder.OpenElement(82, "div");
			builder.AddAttribute(83, "class", "flex-grow flex flex-col gap-1");
			builder.OpenElement(84, "div");
			builder.AddContent(85, info.Name);
			builder.CloseElement();

			builder.OpenElement(87, "div");
			builder.AddAttribute(88, "class", "text-sm text-vapp-text-muted");
			// A Failed status takes precedence, so a failed sync never shows the Cancelled label.
			if (info.Status.Status == ClientSyncJobStatus.Failed)
			{
				builder.OpenElement(89, "span");
				builder.AddAttribute(90, "class", "text-vapp-accent-warning");
				builder.AddContent(91, Localizer["Sync.Failed"]);
				// A non-breaking space follows the period, so the label and the time text stay on
				// one line.
				builder.AddContent(92, ".\u00A0");
				builder.CloseElement();
			}
			else if (isCancelled)
			{
				builder.OpenElement(93, "span");
				builder.AddAttribute(94, "class", "text-vapp-accent-warning");
				builder.AddContent(95, Localizer["Sync.Cancelled"]);
				builder.AddContent(96, ".\u00A0");
				builder.CloseElement();
			}

			if (elapsed.TotalMinutes < 1)
			{
				builder.OpenElement(97, "span");
				builder.AddContent(98, Localizer["SyncStatusDialog.LessThanAMinuteAgo"]);
				builder.CloseElement();
			}
			else if (elapsed.TotalMinutes < 2)
			{
				builder.OpenElement(99, "span");
				builder.AddContent(100, Localizer["SyncStatusDialog.OneMinuteAgo"]);
				builder.CloseElement();
			}
			else
			{
				builder.OpenElement(101, "span");
				builder.AddContent(102, Localizer.Format("SyncStatusDialog.MinutesAgo", $"{elapsed.TotalMinutes:N0}"));
				builder.CloseElement();
			}
			builder.CloseElement();
			builder.CloseElement();

			builder.CloseElement();
		}
		builder.CloseElement();
	}

	/// <summary>
	/// The timer's due time of 0 makes the first tick run at once; later ticks come every 250 ms on
	/// a timer thread.
	/// </summary>
	protected override void Initialize()
	{
		_pendingSyncInfos = RecentSyncsInfo.PendingSyncs;
		_activeSyncInfos = RecentSyncsInfo.ActiveSyncs;
		_recentSyncInfos = RecentSyncsInfo.RecentSyncs;
		_cancelledSyncInfos = RecentSyncsInfo.CancelledSyncs;

		RecentSyncsInfo.RecentSyncsChanged += RecentSyncsChangedHandler;
		_timer = new Timer(OnTimer, null, 0, 250);
	}

	private void OnTimer(object? state)
	{
		// Polling happens only while pending entries exist. Once the pending list is empty, the
		// timer does nothing until the event handler fills it again.
		if (_pendingSyncInfos.Count > 0)
		{
			_pendingSyncInfos = RecentSyncsInfo.PendingSyncs;
			// The timer runs off the renderer's context, so the re-render is marshalled through
			// InvokeAsync.
			InvokeAsync(StateHasChanged);
		}
	}

	/// <summary>
	/// Replaces all four lists with the service's current ones. The event may come from any thread,
	/// hence InvokeAsync.
	/// </summary>
	private void RecentSyncsChangedHandler(object? sender, EventArgs e)
	{
		_pendingSyncInfos = RecentSyncsInfo.PendingSyncs;
		_activeSyncInfos = RecentSyncsInfo.ActiveSyncs;
		_recentSyncInfos = RecentSyncsInfo.RecentSyncs;
		_cancelledSyncInfos = RecentSyncsInfo.CancelledSyncs;
		InvokeAsync(StateHasChanged);
	}

	private void CancelSync(SyncInfo syncInfo)
	{
		// The id is marked locally first, so the next render shows the row as aborting. The cancel
		// itself is passed to the service by SyncId.
		_abortingSyncIds.Add(syncInfo.SyncId);
		RecentSyncsInfo.CancelSync(syncInfo.SyncId);
	}

	/// <summary>
	/// Requests a new sync only for an entry still in the cancelled list, and only if its brain can
	/// be loaded for the current user.
	/// </summary>
	private async Task HandleCancelledSyncClicked(SyncInfo info)
	{
		if (_cancelledSyncInfos.Contains(info))
		{
			var brain = await BrainProvider.TryGetBrainAsync(ClientInfo.UserId, info.BrainId);
			if (brain != null)
			{
				// Holds the negation of IsAttachmentsFullSyncBrain, and that negated value is
				// passed as RequestSyncAsync's third argument.
				var isAttachmentsFullSyncBrain = !ClientLogic.IsAttachmentsFullSyncBrain(brain);
				await ClientSyncOrchestrator.RequestSyncAsync(brain, false, isAttachmentsFullSyncBrain);
			}
		}
	}

	/// <summary>
	/// Unsubscribing drops the service's reference to this component, and disposing the timer stops
	/// further callbacks.
	/// </summary>
	public void Dispose()
	{
		RecentSyncsInfo.RecentSyncsChanged -= RecentSyncsChangedHandler;
		_timer?.Dispose();
	}
}
