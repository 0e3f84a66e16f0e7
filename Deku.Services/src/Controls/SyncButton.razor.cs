/*
 * Shows and controls the sync state of one brain in two components. BrainSyncStatusWidget
 * subscribes to the orchestrator's SyncEnded event, then loads the status. A synced brain gets a
 * pre-sync check from the orchestrator, and any other brain gets a message chosen from its
 * BrainStatus. Each load also reads the last sync date from ClientLogic and rebuilds the auto-sync
 * and light-attachment-sync commands that its checkboxes toggle. Sync-end events and toggles
 * reload the status in the background, and Dispose removes the handler. SyncButton finds a brain
 * from its parameter, the cascaded page or the page locator, and runs SyncCommand for it,
 * optionally after a confirmation alert.
 */
using System.Linq;
using Deku.Services.Commands.Brain;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using WelreLio.Client;
using WelreLio.Client.Sync;
using WelreLio.Core.Model;
using Venus;
using Venus.Controls;
using VulcanShared.Model;
using VulcanShared.Pages;
using VulcanShared.Pages.BrainView;

namespace Deku.Services.Controls;

public class BrainSyncStatusWidget : 
    VenusComponentBase,
    IDisposable
{
    // injections
    [Inject]
    private VulcanInteractionManager InteractionManager { get; set; }

    [Inject]
    private IClientSyncOrchestrator ClientSyncOrchestrator { get; set; }

    [Inject]
    private VulcanClientInfo ClientInfo { get; set; }

    [Inject]
    private WelreLio.Sys.ILocalizer Localizer { get; set; }

    [Inject]
    private IClientLogic ClientLogic { get; set; }


    /// <summary>
    /// Both ids are used to pick this brain's entry out of ClientLogic.ClientBrains.
    /// </summary>
    private Guid UserId => this.ClientInfo.UserId;
    /// <summary>
    /// Null while Brain is unset, which makes both toggle handlers return without acting.
    /// </summary>
    private Guid? BrainId => this.Brain?.Id;

    // welreLio for which to show the sync status
    [Parameter]
    public ExtendedBrainInfo Brain { get; set; }

    // the parent component needs to know when we are closing the drop down menu
    [Parameter]
    public EventCallback OnCloseMenu { get; set; }

    [Parameter]
    public bool ShowSyncNowButton { get; set; }

    // the current container component
    [CascadingParameter]
    public IDekuContainer DekuContainer { get; set; }

    // state
    string _lastSuccessfullSync = "...";
    /// <summary>
    /// Status text and Font Awesome icon name, set together on each load and read only by
    /// BuildRenderTree.
    /// </summary>
    string _brainSyncStatus;
    string _brainSyncStatusIcon;
    /// <summary>
    /// Both commands stay null until the first load finishes, so the checked properties below read
    /// false before then.
    /// </summary>
    AutoSyncCommand _autoSyncCommand;
    AttachmentsLightSyncCommand _attachmentsLightSyncCommand;
    /// <summary>
    /// Starts true so the checkboxes render disabled until the first load has built the commands.
    /// </summary>
    bool _isLoading = true;

    private bool IsAutoSyncBrain => this._autoSyncCommand?.IsChecked() == true;
    private bool IsLightSyncAttachments => this._attachmentsLightSyncCommand?.IsChecked() == true;

    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        builder.OpenElement(0, "div");
        builder.AddAttribute(1, "class", "text-sm");
        builder.OpenElement(2, "div");
        builder.AddAttribute(3, "class", "flex flex-row place-items-start mb-2");
        // The icon spins only while the status text equals the localized checking message, that
        // is, while the pre-sync request is pending.
        var spinClass = this._brainSyncStatus == Localizer["SyncMenu.CheckingForChanges"] ? "fa-spin" : "";
        builder.OpenElement(4, "i");
        builder.AddAttribute(5, "class", $"w-4 text-center mr-2 mt-1 fas fa-{this._brainSyncStatusIcon} {spinClass}");
        builder.CloseElement();
        builder.AddMarkupContent(6, "\n        ");
        builder.OpenElement(7, "div");
        builder.AddContent(8, this._brainSyncStatus);
        builder.CloseElement();
        builder.CloseElement();
        builder.AddMarkupContent(9, "\n    ");
        builder.OpenElement(10, "div");
        builder.AddAttribute(11, "class", "flex flex-col gap-4 ml-6");
        builder.OpenElement(12, "div");
        builder.AddAttribute(13, "class", "text-xs");
        builder.AddContent(14, this._lastSuccessfullSync);
        builder.CloseElement();
        // Both checkboxes appear only for a brain with Synced status, the same case in which the
        // commands act on a synced brain.
        if (this.Brain?.BrainStatus == WelreLio.Client.BrainStatus.Synced)
        {
            builder.OpenElement(15, "label");
            builder.AddAttribute(16, "class", "radio-check-label " + (this._isLoading ? "disabled" : ""));
            builder.OpenElement(17, "input");
            builder.AddAttribute(18, "type", "checkbox");
            builder.AddAttribute(19, "disabled", this._isLoading);
            builder.AddAttribute(20, "class", "checkbox");
            builder.AddAttribute(21, "checked", this.IsAutoSyncBrain);
            // The checked attribute shows the command's state at render time, and a click runs the
            // command rather than changing local state.
            builder.AddAttribute(22, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, ToggleAutoSyncBrain));
            builder.CloseElement();
            builder.AddContent(23, Localizer["SyncMenu.SyncAutomatically"]);
            builder.CloseElement();
            builder.AddMarkupContent(24, "\n            ");
            builder.OpenElement(25, "label");
            builder.AddAttribute(26, "class", "radio-check-label " + (this._isLoading ? "disabled" : ""));
            builder.OpenElement(27, "input");
            builder.AddAttribute(28, "type", "checkbox");
            builder.AddAttribute(29, "disabled", this._isLoading);
            builder.AddAttribute(30, "class", "checkbox");
            builder.AddAttribute(31, "checked", this.IsLightSyncAttachments);
            builder.AddAttribute(32, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, ToggleAttachmentsFullSync));
            builder.CloseElement();
            builder.AddContent(33, Localizer["Commands.Brain.AttachmentsLightSync"]);
            builder.CloseElement();
        }
        builder.OpenElement(34, "div");
        builder.AddAttribute(35, "class", "w-fit");
        builder.OpenComponent<CompactButton>(36);
        builder.AddComponentParameter(37, "ShowLabel", true);
        builder.AddComponentParameter(38, "Label", Localizer["SyncMenu.SyncStatusDetails"]);
        builder.AddComponentParameter(39, "FAIcon", "info-circle");
        builder.AddComponentParameter(40, "ShowOutline", true);
        // Opens the container's sync status dialog, then tells the parent to close the menu.
        builder.AddComponentParameter(41, "OnClickCallback", EventCallback.Factory.Create(this, HandleDetailsClick));
        builder.AddComponentParameter(42, "HighlightBackgroundHoverColors", "hover:bg-vapp-btn-hover");
        builder.CloseComponent();
        builder.CloseElement();
        if (this.ShowSyncNowButton)
        {
            builder.OpenElement(43, "div");
            builder.AddAttribute(44, "class", "w-fit");
            // No BrainInfo is passed, so the inner SyncButton takes its brain from the cascaded
            // page or the page locator, and it syncs without the upload or download prompt.
            builder.OpenComponent<SyncButton>(45);
            builder.AddComponentParameter(46, "ShowLabel", true);
            builder.AddComponentParameter(47, "HideLabelAtSize", "");
            builder.AddComponentParameter(48, "ShowOutline", true);
            builder.AddComponentParameter(49, "PromptForUploadAndDownlod", false);
            builder.CloseComponent();
            builder.CloseElement();
        }
        builder.CloseElement();
        builder.CloseElement();
    }

    /// <summary>
    /// Starts as unknown before loading. The SyncEnded handler is attached before the first load,
    /// so Dispose detaches it even when the component goes while that load is still running.
    /// </summary>
    protected override async Task InitializeAsync()
    {
        this._brainSyncStatus = Localizer["SyncMenu.Unknown"];
        this._brainSyncStatusIcon = "circle-question";
        this.ClientSyncOrchestrator.SyncEnded += HandleSyncEnded;

        await this.LoadSyncStatusAsync();
    }

    /// <summary>
    /// Does nothing when Brain is null; otherwise it keeps the checkboxes disabled for as long as
    /// the fetch runs.
    /// </summary>
    public async Task LoadSyncStatusAsync()
    {
        if (this.Brain != null)
        {
            this._isLoading = true;
            await this.GetBrainSyncStatusAndSettingsAsync(this.Brain);
            this._isLoading = false;
        }
    }

    private async Task GetBrainSyncStatusAndSettingsAsync(ExtendedBrainInfo brain)
    {
        // Only synced brains are checked with the orchestrator; all other statuses are mapped
        // locally without a request.
        if (brain.BrainStatus == WelreLio.Client.BrainStatus.Synced)
        {
            // Set before the await so a render during the request shows the spinner and the
            // checking text.
            this._brainSyncStatus = Localizer["SyncMenu.CheckingForChanges"];
            this._brainSyncStatusIcon = "spinner";
            var preSyncStatus = await this.ClientSyncOrchestrator.GetClientPreSyncStatusAsync(brain);
            // The order of the branches matters: a failed request wins over CanSync, and
            // both-sides changes are tested before one side. For example, LocalHasChanges and
            // RemoteHasChanges both true give LocalAndRemoteChanges, not LocalChanges.
            if (preSyncStatus.RequestFailed)
            {
                if (preSyncStatus.LocalizedFailReason is not null)
                {
                    this._brainSyncStatus = preSyncStatus.LocalizedFailReason;
                }
                else
                {
                    this._brainSyncStatus = Localizer["SyncMenu.ErrorCheckingForChanges"];
                }
                this._brainSyncStatusIcon = "triangle-exclamation";
            }
            else if (!preSyncStatus.CanSync)
            {
                // When syncing is not possible, the fail reason is shown as given, with no
                // fallback text.
                this._brainSyncStatus = preSyncStatus.LocalizedFailReason;
                this._brainSyncStatusIcon = "triangle-exclamation";
            }
            else if (preSyncStatus.LocalHasChanges && preSyncStatus.RemoteHasChanges)
            {
                this._brainSyncStatus = Localizer["SyncMenu.LocalAndRemoteChanges"];
                this._brainSyncStatusIcon = "arrow-down-arrow-up";
            }
            else if (preSyncStatus.LocalHasChanges)
            {
                this._brainSyncStatus = Localizer["SyncMenu.LocalChanges"];
                this._brainSyncStatusIcon = "cloud-arrow-up";
            }
            else if (preSyncStatus.RemoteHasChanges)
            {
                this._brainSyncStatus = Localizer["SyncMenu.RemoteChanges"];
                this._brainSyncStatusIcon = "cloud-arrow-down";
            }
            else
            {
                this._brainSyncStatus = Localizer["SyncMenu.UpToDate"];
                this._brainSyncStatusIcon = "cloud-check";
            }
        }
        else
        {
            // Only Local maps to LocalOnly, so a status such as LocalWithFullCache falls through
            // to Unknown.
            if (brain.BrainStatus == WelreLio.Client.BrainStatus.Local)
            {
                this._brainSyncStatus = Localizer["SyncMenu.LocalOnly"];
                this._brainSyncStatusIcon = "computer-classic";
            }
            else if (brain.BrainStatus == WelreLio.Client.BrainStatus.Remote)
            {
                this._brainSyncStatus = Localizer["SyncMenu.RemoteOnly"];
                this._brainSyncStatusIcon = "download";
            }
            else
            {
                this._brainSyncStatus = Localizer["SyncMenu.Unknown"];
                this._brainSyncStatusIcon = "circle-question";
            }
        }

        // Runs after the status is set and reads the same Brain, so the last-sync line matches the
        // current status.
        this.GetLastSuccessfulSync();

        // The commands are rebuilt on every load against the interaction manager initialized for
        // the current Brain, so the toggles act on welrelio being shown.
        this.InteractionManager.Initialize(null, null, this.Brain, null);
        this._autoSyncCommand = new AutoSyncCommand(this.InteractionManager);
        this._attachmentsLightSyncCommand = new AttachmentsLightSyncCommand(this.InteractionManager);
        // Called through InvokeAsync because this method also runs from Task.Run in the event and
        // toggle handlers.
        await InvokeAsync(StateHasChanged);
    }

    private void GetLastSuccessfulSync()
    {
        // Prefers the entry owned by welrelio's own user and falls back to the signed-in user.
        // SingleOrDefault throws if more than one entry matches either query.
        var brain =
            Enumerable.SingleOrDefault(ClientLogic.ClientBrains, b => b.BrainId == BrainId && b.UserId == this.Brain.UserId) ??
            Enumerable.SingleOrDefault(ClientLogic.ClientBrains, b => b.BrainId == BrainId && b.UserId == UserId);

        if (brain is null)
        {
            this._lastSuccessfullSync = Localizer["SyncMenu.Unknown"];
        }
        else if (brain.LastSyncDate != DateTime.MinValue && this.Brain.BrainStatus == WelreLio.Client.BrainStatus.Synced)
        {
            // The stored date is converted to local time before it is formatted as a relative
            // string.
            this._lastSuccessfullSync = Localizer["SyncMenu.LastSynced"] + ": " + WelreLio.Core.CoreUtilities.GetRelativeDateTimeString(brain.LastSyncDate.ToLocalTime(), true);
        }
        else
        {
            if (this.Brain.BrainStatus == WelreLio.Client.BrainStatus.Synced)
            {
                this._lastSuccessfullSync = Localizer["SyncMenu.Never"];
            }
            else
            {
                this._lastSuccessfullSync = Localizer["SyncMenu.NotSynced"];
            }
        }
    }

    private void HandleDetailsClick()
    {
        this.DekuContainer?.ShowSyncStatusDialog();
        // The callback's task is not awaited, so the dialog opens even while the parent is still
        // closing the menu.
        this.OnCloseMenu.InvokeAsync();
    }

    private void ToggleAutoSyncBrain()
    {
        // Ignores clicks before a brain is set or before the first load has built the command.
        if (this.BrainId is null || this._autoSyncCommand is null)
        {
            return;
        }
        this._autoSyncCommand.VerifyAndExecute();
    }

    private void ToggleAttachmentsFullSync()
    {
        if (this.BrainId is null || this._attachmentsLightSyncCommand is null)
        {
            return;
        }
        this._attachmentsLightSyncCommand.VerifyAndExecute();
        // The reload runs in the background so the click handler returns at once, and the render
        // is requested through InvokeAsync.
        Task.Run(async () =>
        {
            await this.LoadSyncStatusAsync();
            _ = InvokeAsync(StateHasChanged);
        });
    }

    private void HandleSyncEnded(object sender, SyncJobStartingOrEndingEventArgs e)
    {
        // Reacts only to syncs of welrelio shown here. The reload runs on a thread-pool thread,
        // so rendering is requested through InvokeAsync.
        if (e.ClientSyncJob.BrainId == this.BrainId)
        {
            Task.Run(async () =>
            {
                await this.LoadSyncStatusAsync();
                await InvokeAsync(StateHasChanged);
            });
        }
    }

    public void Dispose()
    {
        // Removes the handler attached in InitializeAsync, so a disposed widget no longer reloads
        // on sync events.
        this.ClientSyncOrchestrator.SyncEnded -= HandleSyncEnded;
    }
}

/// <summary>
/// Button that runs the Brain.Sync command for BrainInfo, else for the brain of the page it sits
/// in. With PromptForUploadAndDownlod a brain that is only local or only remote is synced after
/// the user confirms the upload or download; DisableUploadDownloadAlerts passes on to the command.
/// </summary>
public class SyncButton : VenusComponentBase
{
    [Inject] private VulcanInteractionManager InteractionManager { get; set; }
    [Inject] private VulcanShared.Control.BrainPageLocator BrainPageLocator { get; set; }
    [Inject] private WelreLio.Sys.ILocalizer Localizer { get; set; }

    [CascadingParameter] public BrainPage? CascadedBrainPage { get; set; }

    [Parameter] public ExtendedBrainInfo? BrainInfo { get; set; }
    [Parameter] public string FAIcon { get; set; } = "arrows-rotate";
    [Parameter] public bool ShowLabel { get; set; }
    [Parameter] public string HideLabelAtSize { get; set; } = "sm";
    [Parameter] public bool ShowOutline { get; set; }
    [Parameter] public bool DisableUploadDownloadAlerts { get; set; }
    [Parameter] public bool PromptForUploadAndDownlod { get; set; }

    /// <summary>
    /// Resolution order: the explicit parameter, then the cascaded BrainPage, then the locator's
    /// current page. The first non-null brain wins.
    /// </summary>
    private ExtendedBrainInfo? Brain => BrainInfo ?? CascadedBrainPage?.Brain ?? BrainPageLocator.Current?.Brain;

    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        builder.OpenComponent<CompactButton>(0);
        builder.AddComponentParameter(2, "FAIcon", FAIcon);
        builder.AddComponentParameter(3, "Label", (string)Localizer["Commands.Brain.Sync"]);
        builder.AddComponentParameter(4, "Tooltip", (string)Localizer["Commands.Brain.Sync"]);
        builder.AddComponentParameter(5, "ShowLabel", ShowLabel);
        builder.AddComponentParameter(6, "HideLabelAtSize", HideLabelAtSize);
        builder.AddComponentParameter(7, "ShowOutline", ShowOutline);
        builder.AddComponentParameter(8, "HighlightBackgroundHoverColors", "hover:bg-vapp-btn-hover");
        // With no brain from any source, the button renders disabled.
        builder.AddComponentParameter(9, "Disabled", Brain == null);
        builder.AddComponentParameter(10, "OnClickCallback", EventCallback.Factory.Create(this, HandleClick));
        builder.CloseComponent();
    }

    private void HandleClick()
    {
        // Read once so the confirmation callback syncs the same brain that was shown in the alert.
        var brain = Brain;
        if (brain == null)
            return;

        // LocalWithFullCache counts as local, so it gets the upload prompt. Remote gets the
        // download prompt, and Synced or any other status syncs straight away.
        var isLocal = brain.BrainStatus is BrainStatus.Local or BrainStatus.LocalWithFullCache;
        if (PromptForUploadAndDownlod && (isLocal || brain.BrainStatus == BrainStatus.Remote))
        {
            ((Venus.InteractionManager)InteractionManager).VenusSession.DisplayAlert(
                Localizer[isLocal ? "Sync.ConfirmUploadLocalBrain" : "Sync.ConfirmDownloadRemoteBrain"],
                Localizer[isLocal ? "Sync.LocalBrain" : "Sync.RemoteBrain"],
                [Localizer[isLocal ? "Button.Upload" : "Button.Download"], Localizer["Button.Cancel"]],
                [() => { RunSync(brain); return Task.CompletedTask; }, null]);
            // The sync runs only from the first alert button's action; the Cancel entry has a null
            // action.
            return;
        }
        RunSync(brain);
    }

    private void RunSync(ExtendedBrainInfo brain)
    {
        // The shared interaction manager is pointed at this brain before SyncCommand is built on
        // it.
        InteractionManager.Initialize(null, null, brain, null);
        new SyncCommand(InteractionManager) { DisableUploadDownloadAlerts = DisableUploadDownloadAlerts }.VerifyAndExecute();
    }
}
