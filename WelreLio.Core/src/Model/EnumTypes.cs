using System;
using System.Text.Json.Serialization;

namespace WelreLio.Core.Model;

/// <summary>
/// Members take implicit values by position. Inserting or reordering one changes the value of every
/// later member.
/// </summary>
public enum BrainChangeType : int {

    Unknown,

    AccessChanged,

    Renamed,

    IconNeedsUpdate,

    IconUpdated,

    VisibilityChanged,

    HomeThoughtChanged,

    StateChanged,

    RemoteStateChanged,

    Deleted,

    /// <summary>A brain's data changed as a whole (for example after an import).</summary>
    BrainDataChanged,

    /// <summary>A brain went back to an earlier state (a sync was reverted).</summary>
    Revert,

}

/// <summary>
/// Values are implicit, so Unspecified is 0 and is the default.
/// </summary>
public enum DataChangeReason : int {

    Unspecified,

    ForgetThoughts,

    TestEventBus,

}

/// <summary>
/// Values are implicit, so NotABrainLink is 0 and is the default for an unset target.
/// </summary>
public enum BrainLinkTarget : int {

    NotABrainLink,

    SameBrain,

    DifferentBrain,

}

/// <summary>
/// Values start at 1, so default(FindAndReplaceType), which is 0, names no member.
/// </summary>
public enum FindAndReplaceType : int {

    ThoughtName = 1,

    ThoughtLabel = 2,

    LinkName = 3,

    ExternalAttachmentLocation = 4,

    URLAttachmentLocation = 5,

}

/// <summary>
/// Values start at 1, so a zero status matches none of these results.
/// </summary>
public enum FindAndReplaceResultStatus : int {

    Normal = 1,

    ExceedsMaximumLength = 2,

    CannotBeEmpty = 3,

}

/// <summary>
/// Values start at 1, so 0 is not a valid filter.
/// </summary>
public enum AttachmentFilterType : int {

    /// <summary>No attachment filter (a report that is not about attachments).</summary>
    None = 0,

    Internal = 1,

    External = 2,

    ExternalUrl = 3,

    Notes = 4,

    InternalFolder = 5,

    ExternalFolder = 6,

    PathsToTrim = 7,

}

/// <summary>
/// Unknown is 0, so an uninitialized attachment reads as Unknown.
/// </summary>
public enum AttachmentType : int {

    Unknown = 0,

    InternalFile = 1,

    ExternalFile = 2,

    ExternalUrl = 3,

    NotesV9 = 4,

    Icon = 5,

    NotesAsset = 6,

    InternalDirectory = 7,

    ExternalDirectory = 8,

    SubFile = 9,

    SubDirectory = 10,

    SavedReport = 11,

    MarkdownImage = 12,

    DynamicWallpaperImage = 13,

    VulcanSavedReport = 14,

    HiddenAttachmentsText = 15,

    // 16 to 40: kinds of other editions of the app (not made by this code base; declared so code that tests for it compiles).
    Picture = 16,
    Image = 17,
    Moment = 18,
    Markdown = 19,
    BinaryJson = 20,
    InternalFolderLink = 21,
    Screenshot = 22,
    Audio = 23,
    Video = 24,
    InternalArticle = 25,
    FileAccess = 26,
    Archive = 27,
    Book = 28,
    BrainResourceForCurrentPlatform = 29,
    FileDeleted = 30,
    FolderDeleted = 31,
    FileThatOpensInline = 32,
    FolderThatOpensInline = 33,
    FolderContainer = 34,
    Keza = 35,
    Media = 36,
    Object = 37,
    Sys = 38,
    Link = 39,
    PathLink = 40,

    /// <summary>
    /// CalendarEvents is fixed at 100, apart from the sequential run 0 to 15. Any new value must
    /// avoid both.
    /// </summary>
    CalendarEvents = 100,

}

public enum BasicAttachmentType : int {

    File = 0,

    Directory = 1,

    Url = 2,

}

public enum AttachmentDisposition : int {

    External = 0,

    InternalAndLeaveSource = 1,

    InternalAndRemoveSource = 2,

}

public enum AttachmentsViewMode : int {

    Grid = 0,

    List = 1,
}

/// <summary>
/// Values are implicit by position, so reordering changes any stored choice.
/// </summary>
public enum BrainsListGroupOptions : int {

    Favorites,

    AccessType,

    BrainStatus,

}

/// <summary>
/// Values are implicit, so Name is 0 and is the default sort.
/// </summary>
public enum BrainsListSortOptions : int {

    Name,

    LastAccessed,

}

/// <summary>
/// Values are implicit, so Grid is 0 and is the default view.
/// </summary>
public enum BrainsListViewOptions : int {

    Grid,

    List,

}

/// <summary>
/// Values are implicit, so BrainBox is 0 and is the default target.
/// </summary>
public enum CaptureExtensionTarget : int {

    BrainBox,

    CreateChildOf,

    AppendTo,

}

/// <summary>
/// Values start at 1, so a zero mode matches no member.
/// </summary>
public enum ContentViewMode : int {

    Plex = 1,

    Split = 2,

    Content = 3,

}

/// <summary>
/// Values are implicit: Move is 0 and Copy is 1.
/// </summary>
public enum InOutBrainOperation : int {

    [System.Reflection.Obfuscation(Exclude = true)]
    Move,

    [System.Reflection.Obfuscation(Exclude = true)]
    Copy,

}

/// <summary>
/// Undefined is 0, so an unset export type reads as Undefined.
/// </summary>
public enum ExportType : int {

    Undefined = 0,

    BrainArchive = 1,

    Folders = 2,

    MarkdownFiles = 3,

    TextOutline = 4,

    JsonFiles = 5,
}

/// <summary>
/// Undefined is 0. The other values are explicit, so new formats go after 12.
/// </summary>
public enum ImportType : int {

    Undefined = 0,

    BrainArchive = 1,

    UsersCsv = 2,

    TextFile = 3,

    FreeMind = 4,

    MindManager = 5,

    WelreLio8Brain = 6,

    WelreLio8XML = 7,

    Folders = 8,

    MarkdownFiles = 9,

    ObsidianVault = 10,

    XMind = 11,

    Opml = 12,
}

/// <summary>
/// Values start at 1 and Unknown is 5, so a zero default is neither Free nor Unknown.
/// </summary>
public enum AccountType : int {

    Free = 1,

    /// <summary>
    /// Legacy 2017 "Pro" SKU. Old enum labels retained for persisted data compatibility.
    /// </summary>
    Pro = 2,

    /// <summary>
    /// Legacy 2017 "TeamBrain" SKU. Old enum labels retained for persisted data compatibility.
    /// </summary>
    TeamBrain = 3,

    ReadOnly = 4,

    Unknown = 5,

    /// <summary>
    /// A team-brain account for testing an enterprise set-up.
    /// </summary>
    TestTeamBrainPro = 6,

    // Roles of the account a session acts for (not SKUs): the brain's owner, another signed-in
    // user, or nobody signed in (capped at reading).
    Owner = 7,

    User = 8,

    Anonymous = 9,

}

/// <summary>
/// Unknown is 0, so an unset state reads as Unknown rather than Available.
/// </summary>
public enum BrainState : int {

    Unknown = 0,

    Available = 1,

    /// <summary>
    /// not currently used
    /// </summary>
    Restoring = 2,

    /// <summary>
    /// not currently used
    /// </summary>
    BackingUp = 3,

    /// <summary>
    /// not currently used
    /// </summary>
    Deleting = 4,

    /// <summary>
    /// not currently used
    /// </summary>
    AssigningNewId = 5,

    /// <summary>Waiting for a job (sync, backup) to start.</summary>
    Queued = 7,

    /// <summary>Usable, but a maintenance step failed (see the log).</summary>
    Warning = 8,

}

public enum ImageLocation : int {

    /// <summary>
    /// CenterCenter is 0, so the default location is centered.
    /// </summary>
    CenterCenter = 0,

    TopLeft = 1,

    TopCenter = 2,

    TopRight = 3,

    CenterLeft = 4,

    CenterRight = 5,

    BottomLeft = 6,

    BottomCenter = 7,

    BottomRight = 8,

}

public enum ImageRequestType : int {

    Empty = 0,

    EmbededResource = 1,

    File = 2,

    FileTypeIcon = 3,

    Attachment = 4,

    ThoughtIcon = 5,

    DynamicWallpaperImage = 6,

    Web = 7,

    WebIcon = 8,

    WebIconAttachment = 9,

    Icon = 10,

    Internal = 11,

    Thought = 12,

    ThoughtIconAttachment = 13,

    NoteAttachment = 14,

    NoteFlowAttachment = 15,

    Previewable = 16,

    Smiley = 17,

    LocalFileOrWebIfMissing = 18,

}

/// <summary>
/// Modeled on macOS's <c>NSFont.TextStyle</c> scale.
/// </summary>
public enum MacTextStyle : int {

    /// <summary>
    /// Values rise with point size, from 10pt at 0 to 26pt at 10.
    /// </summary>
    Caption2 = 0,  // 10pt

    Caption1 = 1,  // 11pt

    Footnote = 2,  // 11.5pt

    Body = 3,  // 13pt

    Callout = 4,  // 13.5pt

    Subhead = 5,  // 14pt

    Title3 = 6,  // 15pt

    Headline = 7,  // 16pt

    Title2 = 8,  // 19pt

    Title1 = 9,  // 23pt

    LargeTitle = 10,  // 26pt

}

/// <summary>
/// Members combine by bitwise OR, for example Ctrl | Shift is 3. New members need their own unused
/// bit.
/// </summary>
[Flags]
public enum DropModifierKeys : int {

    None = 0,

    Ctrl = 1,

    Shift = 2,

    Alt = 4,

    Command = 8,

}

public enum InputBindingType : int {

    Unknown = 0,

    Keyboard = 1,

    MouseAction = 2,

    TouchGesture = 3,

}

/// <summary>
/// Where and how the AI chat is displayed.
/// </summary>
public enum AiChatDisplayMode : int {

    /// <summary>Right-side docked chat panel that resizes the main area.</summary>
    Sidebar,

    /// <summary>The Q&amp;A dialog.</summary>
    Dialog,

    /// <summary>Collapsed edge strip (desktop) — expands back to the sidebar.</summary>
    Minimized,

    /// <summary>Dialog at phone/mobile size.</summary>
    PhoneDialog,

}

/// <summary>
/// Install/packaging flavor of the running desktop app, classified from its install location on
/// non-Windows platforms (Windows classifies by the registered MSI ProductCode instead). Reported by
/// the desktop shells — which already know their own install location — to
/// <c>DataInterfaceRemote.RecordUpdateCheckAsync</c> so the bus VersionHistory tables can be filtered by
/// flavor.
/// </summary>
public enum InstallerType : int {

    [System.Reflection.Obfuscation(Exclude = true)]
    Unknown = 0,

    [System.Reflection.Obfuscation(Exclude = true)]
    Nsis = 1,

    [System.Reflection.Obfuscation(Exclude = true)]
    Msi = 2,

    [System.Reflection.Obfuscation(Exclude = true)]
    Dmg = 3,

    [System.Reflection.Obfuscation(Exclude = true)]
    Pkg = 4,

    [System.Reflection.Obfuscation(Exclude = true)]
    Maui = 5,

    [System.Reflection.Obfuscation(Exclude = true)]
    AppImage = 6,

    [System.Reflection.Obfuscation(Exclude = true)]
    Deb = 7,

    [System.Reflection.Obfuscation(Exclude = true)]
    Rpm = 8,

}

/// <summary>
/// User preference for when the desktop app fetches new-version metadata. Always is the
/// default so existing installs are not silently disabled.
/// </summary>
public enum AutoUpdateCheck : int {

    /// <summary>
    /// Never is 0, so a zero-initialized setting means Never, not the Always default named above.
    /// </summary>
    Never = 0,

    Always = 1,

    FreeUpdatesOnly = 2,

}

/// <summary>
/// Values start at 1, so a zero status matches none of these.
/// </summary>
public enum CalendarEventStatus : int {

    Confirmed = 1,

    Tentative = 2,

    Cancelled = 3,
}

public enum CalendarEventUpdateRequestType : int {

    Eviction = 0,

    EvictionWithDelete = 1,

}

/// <summary>
/// Auto is 0, so an unset week start falls back to Auto.
/// </summary>
public enum CalendarWeekStart : int {

    Auto = 0,

    Monday = 1,

    Sunday = 2,
}

/// <summary>
/// Values start at 1, so 0 is not a drop operation.
/// </summary>
public enum DropOperation : int {

    /// <summary>
    /// No drop operation.
    /// </summary>
    None = 0,

    Copy = 1,

    Move = 2,

    Link = 3,
}

/// <summary>
/// The calendar repeat cadence (Never / Daily / Weekly / Monthly / Yearly).
/// </summary>
public enum CalendarEventFrequency : int {

    /// <summary>No repetition — the event is a single VEVENT.</summary>
    Never = 0,

    Daily = 1,

    Weekly = 2,

    Monthly = 3,

    Yearly = 4,

}

/// <summary>
/// Monthly repeat sub-type: "on day X of every Y months" vs "on the Nth weekday of every Y months".
/// Only consulted when <see cref="CalendarEventFrequency.Monthly"/> is set.
/// </summary>
public enum CalendarEventMonthlyRecurrenceType : int {

    /// <summary>
    /// Unspecified is 0, so an unset monthly sub-type names neither rule.
    /// </summary>
    Unspecified = 0,

    DayOfTheMonth = 1,

    DayOfTheWeek = 2,

}

/// <summary>
/// When a repeat series stops.
/// </summary>
public enum CalendarEventRecurrenceEndType : int {

    /// <summary>
    /// Unspecified is 0, so an unset end type is distinct from NeverEnds.
    /// </summary>
    Unspecified = 0,

    NeverEnds = 1,

    EndsAfterNumberOfOccurrences = 2,

    EndsOnDate = 3,

}
