using WelreLio.Client;
using System.Net.Http;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.WebUtilities;
using Microsoft.JSInterop;
using WelreLio.Cloud.Core;
using WelreLio.Core;
using WelreLio.Core.Model;
using WelreLio.Core.Response;
using WelreLio.Sys;
using Venus;
using Venus.Controls;
using Venus.Controls.Dialogs;
using VulcanShared.Model;
using WelreLio.Sys.Logging;
using Microsoft.AspNetCore.Components.Rendering;

namespace VulcanShared.Controls.Dialogs;

/// <summary>
/// Shows the modification history of one Thought or a whole brain. Bursts of repeated same-user
/// edits are merged into one row, and user IDs are shown as display names.
/// </summary>
public class ThoughtHistoryDialog : ComponentBase
{
    #region Private Static Fields

    private static readonly ILogger logger = LogManager.GetLogger( $"VulcanShared.Controls.Dialogs.ThoughtHistoryDialog" );

    #endregion


    #region Private Constants

    /// <summary>
    /// The maximum number of history logs to display.
    /// </summary>
    private const int MAX_HISTORY_LOGS = int.MaxValue;

    #endregion

    #region Fields

    /// <summary>
    /// The base dialog control for the thought history dialog.
    /// </summary>
    private BaseDialog _thoughtHistoryDialog;

    /// <summary>
    /// The title of the dialog, dynamically set based on context.
    /// </summary>
    private string _dialogTitle;

    /// <summary>
    /// Modification logs of brain or thought.
    /// </summary>
    private List<ModificationLog> _modificationLogs = new();

    /// <summary>
    /// The cache lives as long as the dialog instance and is filled by the async prefetch and
    /// lazily while rendering. Only non-blank names are stored.
    /// </summary>
    private readonly Dictionary<Guid, string> _userDisplayNamesById = new();
    /// <summary>
    /// Consecutive matching entries merge while each is within five minutes of the previous merged
    /// one. For example, 10:00, 9:57 and 9:53 form one row, because the gaps are 3 and 4 minutes.
    /// </summary>
    private static readonly TimeSpan LogCollapseWindow = TimeSpan.FromMinutes( 5 );

    #endregion

    #region Private Properties

    /// <summary>
    /// The venus session containing the application context and theme settings.
    /// </summary>
    [Inject]
    private VenusSession VenusSession { get; set; }

    /// <summary>
    /// Gets or sets the user manager instance, automatically injected by the DI framework.
    /// </summary>
    [Inject]
    private IUserManager UserManager { get; set; }

    /// <summary>
    /// Gets or sets welrelio provider instance, automatically injected by the DI framework.
    /// </summary>
    [Inject]
    private BrainProvider BrainProvider { get; set; }

    /// <summary>
    /// The navigation manager instance, used to manage application navigation.
    /// </summary>
    [Inject]
    private NavigationManager NavigationManager { get; set; }

    /// <summary>
    /// The JavaScript runtime instance, used for JS-based operations.
    /// </summary>
    [Inject]
    private IJSRuntime JS { get; set; }

    /// <summary>
    /// The localization service used to retrieve culture-specific strings.
    /// </summary>
    [Inject]
    private ILocalizer Localizer { get; set; }

    /// <summary>
    /// Stores the candidate client information, including network status and brain details.
    /// </summary>
    [Inject]
    private VulcanClientInfo ClientInfo { get; set; }

    /// <summary>
    /// Indicates whether the dialog is currently loading data.
    /// </summary>
    private bool _isLoading = true;

    /// <summary>
    /// Gets welrelio context to perform operations on the thought history.
    /// </summary>
    private BrainContext BrainContext
        => InteractionContext.BrainContext;

    /// <summary>
    /// The interaction context providing access to various services and state.
    /// </summary>
    [CascadingParameter]
    public IInteractionContext InteractionContext { get; set; }

    #endregion

    #region Rendering

    protected override void BuildRenderTree( RenderTreeBuilder builder )
    {
        builder.OpenComponent<BaseDialog>( 0 );
        builder.AddComponentParameter( 1, "Title", _dialogTitle ?? "" );
        builder.AddComponentParameter( 2, "Settings", new BaseDialog.DialogSettings { IsDraggable = true, IsFullPageWidthWhenNarrow = true } );
        builder.AddComponentParameter( 3, "ChildContent", new RenderFragment( RenderContent ) );
        builder.AddComponentReferenceCapture( 4, value => _thoughtHistoryDialog = (BaseDialog)value );
        builder.CloseComponent();
    }

    /// <summary>
    /// Renders either the loading spinner or the list of modification logs.
    /// </summary>
    private void RenderContent( RenderTreeBuilder builder )
    {
        builder.OpenElement( 0, "div" );
        builder.AddAttribute( 1, "class", "min-w-[25vh] min-h-[125px]" );

        if ( _isLoading )
        {
            builder.OpenElement( 2, "div" );
            builder.AddAttribute( 3, "class", "grid w-full h-full min-h-32 place-items-center" );
            builder.OpenComponent<Spinner>( 4 );
            builder.AddComponentParameter( 5, "ContainerSize", "5rem" );
            builder.AddComponentParameter( 6, "Size", "5rem" );
            builder.CloseComponent();
            builder.CloseElement();
        }
        else
        {
            builder.OpenElement( 7, "div" );
            builder.AddAttribute( 8, "class", "divide-y divide-vapp-border-subtle" );

            // A null list can come from CollapseModificationLogs when the fetch returned no list.
            // That case renders an empty container instead of throwing.
            if ( _modificationLogs != null && _modificationLogs.Count > 0 )
            {
                foreach ( var log in _modificationLogs )
                {
                    // Each row is wrapped in a region so the fixed sequence numbers inside
                    // RenderLogRow stay unique per iteration.
                    builder.OpenRegion( 9 );
                    RenderLogRow( builder, log );
                    builder.CloseRegion();
                }
            }

            builder.CloseElement();
        }

        builder.CloseElement();
    }

    /// <summary>
    /// Renders a single row with user, modification type, changes and date.
    /// </summary>
    private void RenderLogRow( RenderTreeBuilder builder, ModificationLog log )
    {
        const string cellClasses = "text-sm text-center md:text-left overflow-hidden overflow-ellipsis whitespace-nowrap";

        builder.OpenElement( 0, "div" );
        builder.AddAttribute( 1, "class", "thought-history-row grid gap-2 p-2 md:p-0 md:grid-cols-[1fr,1fr,2fr,1fr] md:gap-4" );

        var userName = GetUserDisplayName( log.UserId );
        builder.OpenElement( 2, "div" );
        builder.AddAttribute( 3, "class", cellClasses );
        // Falls back to the raw user ID when no display name resolves, for example for Guid.Empty,
        // which the prefetch skips.
        if ( string.IsNullOrWhiteSpace( userName ) )
        {
            builder.AddAttribute( 4, "title", log.UserId );
            builder.AddContent( 5, log.UserId );
        }
        else
        {
            builder.AddAttribute( 6, "title", userName );
            builder.AddContent( 7, userName );
        }
        builder.CloseElement();

        var modificationText = log.GetModificationTypeText();
        builder.OpenElement( 8, "div" );
        builder.AddAttribute( 9, "class", cellClasses );
        builder.AddAttribute( 10, "title", modificationText );
        builder.OpenElement( 11, "i" );
        builder.AddAttribute( 12, "class", "fa-regular " + GetImageStringForActionType( log ) + " mr-2" );
        builder.CloseElement();
        builder.AddContent( 13, modificationText );
        builder.CloseElement();

        var changesText = log.GetChangesText();
        builder.OpenElement( 14, "div" );
        builder.AddAttribute( 15, "class", cellClasses );
        builder.AddAttribute( 16, "title", changesText );
        builder.AddContent( 17, changesText );
        builder.CloseElement();

        var localTime = VenusSession.GetLocalDateTime( log.CreationDateTime );
        builder.OpenElement( 18, "div" );
        builder.AddAttribute( 19, "class", "text-sm text-center md:text-right overflow-hidden overflow-ellipsis whitespace-nowrap" );
        builder.AddAttribute( 20, "title", localTime );
        builder.AddContent( 21, localTime );
        builder.CloseElement();

        builder.CloseElement();
    }

    #endregion

    #region Private Methods

    /// <summary>
    /// Fetches all modification logs related to the specified brain. 
    /// Updates the state upon completion.
    /// </summary>
    private async Task GetBrainModificationLogsAsync()
    {
        // The old list is cleared before the await, so a render during loading does not show stale
        // rows from a previous item.
        _isLoading = true;
        _modificationLogs?.Clear();

        // The full date range is used, so the result covers the whole brain history.
        _modificationLogs = CollapseModificationLogs(
            ( await BrainContext.GetModificationLogsAsync( DateTime.MinValue, DateTime.MaxValue, MAX_HISTORY_LOGS ) ).Item );

        await PopulateModificationLogUsersAsync( _modificationLogs );

        _isLoading = false;

        await InvokeAsync( StateHasChanged );
    }

    /// <summary>
    /// Fetches all modification logs related to a specified thought.
    /// Optionally collects logs from child entities, depending on recursion.
    /// Updates the state upon completion.
    /// </summary>
    private async Task GetThoughtModificationLogsAsync( Guid thoughtId )
    {
        _isLoading = true;
        _modificationLogs?.Clear(); // Ensure previous data doesn't leak
        _modificationLogs = CollapseModificationLogs(
            ( await BrainContext.GetModificationLogsAsync( thoughtId, MAX_HISTORY_LOGS, true ) ).Item );

        await PopulateModificationLogUsersAsync( _modificationLogs );

        _isLoading = false;

        // Ensure UI refreshes with the new data
        await InvokeAsync( StateHasChanged );
    }
    

    /// <summary>
    /// Retrieves the thought name for the given thought ID and sets the dialog title accordingly.
    /// </summary>
    private async Task GetThoughtNameAsync( Guid thoughtId )
    {
        ThoughtResponse response = await BrainContext.GetThoughtAsync( thoughtId );

        // On failure, the title keeps its previous value, which can be null or a title from an
        // earlier Show call.
        if ( !response.IsSuccess() )
        {
            logger.Error( LogMessage.Create( $"Could not get thought name for ID {thoughtId}: {response.Errors.FirstOrDefault()}" ) );
            return;
        }

        _dialogTitle = Localizer[ "ThoughtHistoryDialog.ThoughtTitle" ] + " | " + response.Thought.CleanedUpName;
        
        await InvokeAsync( StateHasChanged );
    }

    /// <summary>
    /// Retrieves the Font Awesome icon class for a specific log.
    /// </summary>
    private string GetImageStringForActionType( ModificationLog log )
    {
        // For attachment-sourced entries, only the note modification types get the note icon.
        // Every other modification type on an attachment is shown as a file attachment.
        if ( log.SourceType == EntityType.Attachment )
        {
            var modType = (int)log.ModType;
            if ( modType == (int)ModificationLog.ModificationType.CreatedNote ||
                modType == (int)ModificationLog.ModificationType.DeletedNote ||
                modType == (int)ModificationLog.ModificationType.ChangedNote ||
                modType == (int)ModificationLog.ModificationType.CreatedNoteAsset ||
                modType == (int)ModificationLog.ModificationType.DeletedNoteAsset ||
                modType == (int)ModificationLog.ModificationType.ChangedNoteAsset )
            {
                return "fa-note-sticky";
            }
            else // Files
                return "fa-paperclip";
        }

        if ( log.SourceType == EntityType.Link )
            return "fa-link";

        // Now on remaining modtypes
        switch ( log.ModType )
        {
            case ModificationLog.ModificationType.Deleted:
                return "fa-trash";

            case ModificationLog.ModificationType.GhostCreated:
                return "fa-ghost";

            case ModificationLog.ModificationType.PadlockClaimed:
                return "fa-sparkles";

            case ModificationLog.ModificationType.Created:
                return "fa-lightbulb";

            case ModificationLog.ModificationType.ShapeChanged:
                return "fa-shapes";

            case ModificationLog.ModificationType.CreatedIcon:
            case ModificationLog.ModificationType.ChangedIcon:
                return "fa-palette";

            default:
                return "fa-pen-to-square";
        }
    }

    #endregion

    #region Public Methods

    /// <summary>
    /// Displays the thought history dialog and fetches modification logs for the given thought ID.
    /// </summary>
    public void Show( Guid thoughtId )
    {
        // The dialog opens immediately with the spinner. The title and logs load on a background
        // task and are marshalled back through InvokeAsync.
        _thoughtHistoryDialog.Show();

        // Exceptions from the detached task are routed to logging instead of being unobserved. The
        // name is fetched before the logs, so the title usually appears first.
        WelreLio.Sys.Extensions.EnableExceptionLogging(
            Task.Run( async () =>
            {
                await GetThoughtNameAsync( thoughtId );
                await GetThoughtModificationLogsAsync( thoughtId );
                await InvokeAsync( StateHasChanged );
            } ),
            origin: "ThoughtHistoryDialog.Show" );
    }

    /// <summary>
    /// Displays the thought history dialog for the entire brain and fetches all modification logs.
    /// </summary>
    public void ShowForBrain()
    {
        // Welrelio title is set synchronously, unlike the per-Thought title, which needs a fetch.
        _dialogTitle = Localizer[ "ThoughtHistoryDialog.BrainTitle" ];

        StateHasChanged();
        _thoughtHistoryDialog.Show();

        WelreLio.Sys.Extensions.EnableExceptionLogging(
            Task.Run( async () =>
            {
                await GetBrainModificationLogsAsync();
            } ),
            origin: "ThoughtHistoryDialog.ShowForBrain" );
    }

    /// <summary>
    /// Hides the thought history dialog.
    /// </summary>
    public void Hide()
    {
        _thoughtHistoryDialog.Hide();
    }

    #endregion

    #region Private Helpers

    /// <summary>
    /// Expects logs ordered newest first, and keeps the newest entry of each burst as the visible
    /// row. Null entries are dropped. A null list is returned as null, and lists of zero or one
    /// entry are returned unchanged.
    /// </summary>
    private List<ModificationLog> CollapseModificationLogs( List<ModificationLog> logs )
    {
        if ( logs == null )
        {
            return null;
        }

        if ( logs.Count <= 1 )
        {
            return logs;
        }

        var collapsed = new List<ModificationLog>( logs.Count );
        // Runs in parallel with collapsed. Each slot holds the timestamp of the oldest entry
        // merged into that row, so the window slides backward with each merge.
        var lastChangeTimes = new List<DateTime>( logs.Count );

        foreach ( var log in logs )
        {
            if ( log == null )
            {
                continue;
            }

            var currentTimestamp = GetLogTimestamp( log );

            if ( collapsed.Count > 0 )
            {
                var lastIndex = collapsed.Count - 1;
                var latestLog = collapsed[ lastIndex ];
                var lastChangeTime = lastChangeTimes[ lastIndex ];

                if ( CanCollapseLogs( latestLog, log, lastChangeTime, currentTimestamp ) )
                {
                    MergeCollapsedLogs( latestLog, log );
                    // Advancing the time to the merged entry's timestamp is what lets a long chain
                    // of close edits collapse even if its total span exceeds five minutes.
                    lastChangeTimes[ lastIndex ] = currentTimestamp;
                    continue;
                }
            }

            collapsed.Add( log );
            lastChangeTimes.Add( currentTimestamp );
        }

        return collapsed;
    }

    /// <summary>
    /// Entries merge only if they share the same source, source type, modification type and user,
    /// and the candidate is at most five minutes older than the row's last change.
    /// </summary>
    private static bool CanCollapseLogs( ModificationLog latestLog, ModificationLog candidateLog, DateTime lastChangeTime, DateTime candidateTimestamp )
    {
        if ( latestLog == null || candidateLog == null )
        {
            return false;
        }

        if ( latestLog.SourceId != candidateLog.SourceId ||
             latestLog.SourceType != candidateLog.SourceType )
        {
            return false;
        }

        if ( latestLog.ModType != candidateLog.ModType )
        {
            return false;
        }

        if ( latestLog.UserId != candidateLog.UserId )
        {
            return false;
        }

        // Entries without any usable timestamp never merge, since their distance cannot be
        // measured.
        if ( lastChangeTime == DateTime.MinValue || candidateTimestamp == DateTime.MinValue )
        {
            return false;
        }

        // A candidate newer than the row breaks the newest-first order, so it starts a new row
        // instead.
        if ( candidateTimestamp > lastChangeTime )
        {
            return false;
        }

        return ( lastChangeTime - candidateTimestamp ) <= LogCollapseWindow;
    }

    private static void MergeCollapsedLogs( ModificationLog latestLog, ModificationLog olderLog )
    {
        if ( latestLog == null || olderLog == null )
        {
            return;
        }
    }

    /// <summary>
    /// Prefers the creation time and falls back to the modification time. DateTime.MinValue marks
    /// "no timestamp" for the collapse checks.
    /// </summary>
    private static DateTime GetLogTimestamp( ModificationLog log )
    {
        if ( log == null )
        {
            return DateTime.MinValue;
        }

        if ( log.CreationDateTime != DateTime.MinValue )
        {
            return log.CreationDateTime;
        }

        if ( log.ModificationDateTime != DateTime.MinValue )
        {
            return log.ModificationDateTime;
        }

        return DateTime.MinValue;
    }

    /// <summary>
    /// Resolves names for distinct users up front so rendering does not wait on brain lookups. The
    /// user manager is tried first, and welrelio user lookup is used only when that yields no name.
    /// </summary>
    private async Task PopulateModificationLogUsersAsync( IEnumerable<ModificationLog> logs )
    {
        if ( logs == null )
        {
            return;
        }

        var brainContext = BrainContext;
        if ( brainContext == null )
        {
            return;
        }

        foreach ( var userId in logs.Select( l => l.UserId ).Distinct() )
        {
            // Guid.Empty and already cached IDs are skipped, so each user is looked up at most
            // once per dialog instance.
            if ( userId == Guid.Empty || _userDisplayNamesById.ContainsKey( userId ) )
            {
                continue;
            }

            var cloudDisplayName = GetDisplayName( UserManager.GetUserById( userId ) );
            if ( !string.IsNullOrWhiteSpace( cloudDisplayName ) )
            {
                _userDisplayNamesById[userId] = cloudDisplayName;
                continue;
            }

            var brainUser = await brainContext.GetBrainUserAsync( userId );
            if ( brainUser == null )
            {
                continue;
            }

            var displayName = GetDisplayName( brainUser );
            if ( !string.IsNullOrWhiteSpace( displayName ) )
            {
                _userDisplayNamesById[userId] = displayName;
            }
        }
    }

    /// <summary>
    /// This render-time path only consults the user manager, never the async brain lookup, because
    /// rendering is synchronous.
    /// </summary>
    private string GetUserDisplayName( Guid userId )
    {
        if ( _userDisplayNamesById.TryGetValue( userId, out var cachedName ) )
        {
            return cachedName;
        }

        var displayName = GetDisplayName( UserManager.GetUserById( userId ) );
        if ( string.IsNullOrWhiteSpace( displayName ) )
        {
            return string.Empty;
        }

        _userDisplayNamesById[userId] = displayName;
        return displayName;
    }

    private static string GetDisplayName( CommonUser user )
    {
        if ( user == null )
        {
            return string.Empty;
        }

        return BuildDisplayName( user.FirstName, user.LastName, user.Username, user.EmailAddress );
    }

    private static string GetDisplayName( BrainUser brainUser )
    {
        if ( brainUser == null )
        {
            return string.Empty;
        }

        return BuildDisplayName( brainUser.FirstName, brainUser.LastName, brainUser.Username, brainUser.EmailAddress );
    }

    /// <summary>
    /// The order is full name, then username, then email address. A missing first or last name
    /// still yields the other, because the joined string is trimmed. An empty result means no name
    /// is known.
    /// </summary>
    private static string BuildDisplayName( string firstName, string lastName, string username, string emailAddress )
    {
        var fullName = ( firstName + " " + lastName ).Trim();
        if ( !string.IsNullOrWhiteSpace( fullName ) )
        {
            return fullName;
        }

        if ( !string.IsNullOrWhiteSpace( username ) )
        {
            return username;
        }

        if ( !string.IsNullOrWhiteSpace( emailAddress ) )
        {
            return emailAddress;
        }

        return string.Empty;
    }

    #endregion
}
