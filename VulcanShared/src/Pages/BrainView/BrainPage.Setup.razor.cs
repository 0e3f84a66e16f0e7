/*
 * Sets up the brain page for the current route and handles a few page actions: sharing a thought
 * link, a timed wandering step and width-driven tools panel changes. Setup reads the last URL
 * segment to flag the new-note and brainbox routes and resolves the brain id for wrapper pages. It
 * then finishes editing, closes popups and optionally requests edit mode before refreshing data.
 * An access exception clears the brain context and marks access denied. When wandering is on and a
 * context exists, a background task is started that can move to another thought.
 */
using System.Diagnostics;
using Microsoft.Maui.ApplicationModel.DataTransfer;
using WelreLio.Core.Model;
using WelreLio.Core.Response;
using WelreLio.Sys;
using WelreLio.Sys.Logging;
using Venus;
using VulcanShared.Model;

namespace VulcanShared.Pages.BrainView;

public partial class BrainPage : VenusComponentBase, IAsyncDisposable, IInteractionContext, IPageContext
{
    private async Task SetupBrainPageAsync(bool rerender)
    {
        // Takes the text after the last '/', so ".../new-note" gives "new-note"; nothing is
        // stripped, so a trailing query string matches neither flag.
        string param = this.NavigationManager.Uri.Substring(this.NavigationManager.Uri.LastIndexOf('/') + 1);
        this._isNewNotePage = param == "new-note";
        this._isBrainBoxPage  = param == "brainbox";

        if (this.IsBrainPageWrapper && this.ClientInfo.Account != null)
        {
            this.BrainIdString = await MetaBrainManager.GetBrainIdStringAsync(this.ClientInfo.UserId);
        }

        // The first setup starts the stopwatch; it is not reset here, so later setups log once
        // more than 100 ms have passed since that start.
        if (this.loadStopwatch == null)
            this.loadStopwatch = Stopwatch.StartNew();
        else if (this.loadStopwatch.ElapsedMilliseconds > 100)
            logger.Debug(LogMessage.Create($"Setup BrainPage BrainId[{this.BrainId}] ThoughtId[{this._thoughtId}] in {this.loadStopwatch.ElapsedMilliseconds}"));

        await DoneEditingAsync();

        this.ClosePopups();

        if (this.EnterEditMode)
            await this.RequestEditMode();

        try{
            await this.RefreshDataAndRerenderAsync(rerender);
        }
        catch (BrainAccessException e)
        {
            logger.Info(LogMessage.Create($"RefreshDataAndRerenderAsync exception: {e}"));
            // With the context cleared, the wandering check below does not start a background
            // step.
            this._brainContext = null;
            this._accessDenied = true;
            await InvokeAsync(this.StateHasChanged);
        }

        // The task is not awaited; exceptions are logged under the given tag.
        if (this._brainContext != null && this._navState.IsWandering)
            Task.Run(this.WanderInBackgroundAsync).EnableExceptionLogging("BrainPage.SetupBrainPageAsync");
    }

    protected async Task CopyToClipboard()
    {
        // Needs a loaded brain context and content thought, since both are read without null
        // checks.
        var resp = await this.BrainProvider.GetShortWebLinkAsync(this.ClientInfo.UserId, this._brainContext.BrainId, this.ContentThought.Id, ShortUrlEntityType.Thought);

        if (resp.HasErrors())
        {
            this.VenusSession.DisplayAlert(this.Localizer["BrainPage.ErrorGettingThoughtWebLink"]);
            return;
        }

        // Deku builds other than Electron open the system share sheet and return, skipping the
        // clipboard and the dialog.
        var deku = this.BackendPlatformInfo.IsDeku && !this.BackendPlatformInfo.IsElectron;
        var link = resp.Item;
        if(deku){
            await Microsoft.Maui.ApplicationModel.DataTransfer.Share.Default.RequestAsync(new ShareTextRequest{
                Uri = link,
                Title = this.Localizer["BrainPage.ShareThought"]
            });
            return;
        }
        var ok = await this.ClipboardService.SetTextAsync(link);

        // The dialog gets whether the clipboard write succeeded along with the link.
        this.ActiveBrainDialogs.ShareDialog.Show(this.ContentThought.CleanedUpName, link, ok);

        await this.InvokeAsync(this.StateHasChanged);
    }

    /// <summary>
    /// While wandering is on, moves on to a random linked thought after a pause; activating it
    /// sets the page up again, which schedules the next step.
    /// </summary>
    private async Task WanderInBackgroundAsync()
    {
        await Task.Delay(3000);
        // Checked after the 3 s delay, since the page may have been disposed, wandering stopped or
        // the wanderer cleared in the meantime.
        if (!_isDisposed && _navState?.IsWandering == true && _vulcanWanderer != null)
        {
            // Runs on the component's dispatcher because this method is started through Task.Run.
            await InvokeAsync(_vulcanWanderer.ActivateRandomThoughtAsync);
        }
    }

    private async Task UpdateToolsPanelForWidthAsync()
    {
        if (!this.VenusSession.IsPhoneUser)
        {
            // State changes only when the width crosses ToolsPanelDrawerThresholdPx. Phone users
            // skip this step, but the plex layout is still checked.
            var narrow = this.VenusSession.Width < ToolsPanelDrawerThresholdPx;
            if (narrow != this._wasToolsPanelHiddenByWidth)
            {
                this._wasToolsPanelHiddenByWidth = narrow;
                await this.InvokeAsync(this.StateHasChanged);
            }
        }

        this.MaybeAdjustPlexLayout();
    }
}
