using WelreLio.Core.Response;
using WelreLio.Sys;

namespace VulcanShared.Pages.BrainView;

/// <summary>
/// Members the other BrainPage pieces use that none of them declares.
/// </summary>
public partial class BrainPage
{
    /// <summary>How many loads have finished (HideSplashScreen counts them; Index shows the splash on the first).</summary>
    private int _completedLoadCount;

    /// <summary>When the global messages of the day were last fetched.</summary>
    private DateTime _globalMotdFetchedUtc;

    /// <summary>
    /// Shows the reminders dialog when the brain has reminders that are past due.
    /// </summary>
    public async Task CheckForPastDueRemindersAsync()
    {
        var remindersDialog = GeneralBrainDialogs?._remindersDialog;
        if (_brainContext == null || remindersDialog == null)
            return;

        var response = await _brainContext.GetCalendarEventsPastDueAsync(DateTime.UtcNow);
        if (response.IsSuccess() && response.CalendarEvents?.Count > 0)
            await remindersDialog.ShowAsync();
    }

    /// <summary>
    /// Called by the page's minute timer: fetches the global messages again once the last fetch is
    /// an hour old.
    /// </summary>
    private async Task RefreshMotdIfStaleAsync()
    {
        if (_isDisposed || DateTime.UtcNow - _globalMotdFetchedUtc < TimeSpan.FromHours(1))
            return;

        await FetchGlobalMotdMessagesAsync();
    }

    /// <summary>
    /// Told by BrainProvider when the brain's data folder is locked by another program.
    /// </summary>
    private void ShowLockedBrainPrompt(string brainName, string brainDataDirectory)
    {
        InvokeAsync(() => VenusSession.DisplayAlert(
            Localizer.Format("UserAlert.DirectoryLockedMessage", 1, brainDataDirectory),
            Localizer["UserAlert.DirectoryLocked"])).EnableExceptionLogging("BrainPage.ShowLockedBrainPrompt");
    }

    /// <summary>Answer "Leave unlisted" to the discoverable prompt: the brain stays as it is.</summary>
    private Task LeaveBrainUnlisted() => Task.CompletedTask;

    /// <summary>Answer "Make discoverable": opens the brain's access settings, where visibility is set.</summary>
    private Task MakeDiscoverable() =>
        Brain != null && PageContainerLocator.Current != null
            ? PageContainerLocator.Current.ShowBrainAccessDialogAsync(Brain)
            : Task.CompletedTask;

    /// <summary>Closes the search of the brain toolbar.</summary>
    private Task CloseWebSearchAsync() =>
        BrainToolbar?.SearchInputControl?.ResetAsync(true) ?? Task.CompletedTask;

    /// <summary>
    /// The CSS font-family of the plex: the brain's local font, else its web font (loaded by the
    /// page's stylesheet link); the default font name keeps the app's font.
    /// </summary>
    private string BuildPlexFontFamily()
    {
        var settings = BrainSettings;
        var name = !string.IsNullOrEmpty(settings.LocalFontName) ? settings.LocalFontName : settings.FontName;
        return string.IsNullOrEmpty(name) || name == WelreLio.Core.BrainSettings.DefaultFontName
            ? "inherit"
            : $"'{name}', sans-serif";
    }

    /// <summary>Stand-in: there is no ad service here, so no ad content is fetched.</summary>
    private Task FetchDekuAppAdContentForTableRowAsync() => Task.CompletedTask;
}
