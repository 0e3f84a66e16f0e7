/*
 * Declares the integer-backed enumerations the model uses for entity kinds, brain setting keys,
 * visibility and access levels, attachment and database states, import steps, calendar event
 * fields, filters, field data types and runtime environments. No member carries logic, so each
 * constant's meaning lies in its number. Most members fix that number explicitly: reordering
 * declarations leaves values unchanged, while editing a number changes what every cast, comparison
 * and switch sees. In several enums, 0, the default of any enum field, is either unnamed or a
 * member marked as never stored.
 */
using System;
using System.Reflection;

namespace WelreLio.Core.Model;

/// <summary>
/// Unknown is -1 and no member is 0, so default(EntityType), like any field never assigned, holds 0
/// and matches no name: Enum.IsDefined returns false for it and ToString gives "0".
/// </summary>
public enum EntityType
{
    [Obfuscation (Exclude = true)]
    Unknown = -1,

    [Obfuscation (Exclude = true)]
    Brain = 1,

    [Obfuscation (Exclude = true)]
    Thought = 2,

    [Obfuscation (Exclude = true)]
    Link = 3,

    [Obfuscation (Exclude = true)]
    Attachment = 4,

    [Obfuscation (Exclude = true)]
    BrainSetting = 5,

    [Obfuscation (Exclude = true)]
    BrainAccessEntry = 6,

    [Obfuscation (Exclude = true)]
    CalendarEvent = 7,

    [Obfuscation (Exclude = true)]
    FieldInstance = 8,

    [Obfuscation (Exclude = true)]
    FieldDefinition = 9,

    // Search result kinds of other editions (not made by this code base; declared so code that tests for them compiles).
    VirtualCalendarEvent = 10,

    CalendarEventAttachment = 11,
}

/// <summary>
/// Keys start at 0x1 and have gaps: 0x18, 0x19, 0x35, 0x3F, 0x41, 0x44, 0x45, 0x54, 0x57, 0x63 and
/// 0x75 to 0x78 have no member. Casting one of those integers gives an unnamed value that
/// Enum.IsDefined rejects.
/// </summary>
[Obfuscation (Exclude = true)]
public enum BrainSettingKey
{
    [Obfuscation (Exclude = true)]
    Plex_Color_BackgroundCenter = 0x1,

    [Obfuscation (Exclude = true)]
    Plex_Color_BackgroundTopBottom = 0x2,

    [Obfuscation (Exclude = true)]
    Plex_Color_ThoughtText = 0x3,

    [Obfuscation (Exclude = true)]
    Plex_Color_ThoughtActiveOutline = 0x4,

    [Obfuscation (Exclude = true)]
    Plex_Color_ThoughtHighlightOutline = 0x5,

    [Obfuscation (Exclude = true)]
    Plex_Color_GateNormal = 0x6,

    [Obfuscation (Exclude = true)]
    Plex_Color_GateHighlighted = 0x7,

    [Obfuscation (Exclude = true)]
    Plex_Color_LinkNormal = 0x8,

    [Obfuscation (Exclude = true)]
    Plex_Color_LinkHighlighted = 0x9,

    [Obfuscation (Exclude = true)]
    Plex_Color_ThoughtActiveRotatingIndicator = 0xA,

    [Obfuscation (Exclude = true)]
    Plex_Color_ThoughtFocusedResizeCircle = 0xB,

    [Obfuscation (Exclude = true)]
    Plex_Color_ScrollBarFill = 0xC,

    [Obfuscation (Exclude = true)]
    Plex_Color_ScrollBarOutline = 0xD,

    [Obfuscation (Exclude = true)]
    Plex_Color_ScrollBarHighlighted = 0xE,

    [Obfuscation (Exclude = true)]
    Plex_Color_ThoughtSelectionOutline = 0xF,

    [Obfuscation (Exclude = true)]
    Plex_Color_ThoughtTextShadow = 0x10,

    [Obfuscation (Exclude = true)]
    Plex_Color_ThoughtBackground = 0x11,

    /// <summary>
    /// Plex_Font_Name comes right after the seventeen Plex_Color_ keys (0x1 to 0x11). The other
    /// Plex_Font_ keys (Size 0x30, Scale 0x4F, Weight 0x6E, Local_Name 0x73) lie far apart, so
    /// grouping by prefix does not follow numeric order.
    /// </summary>
    [Obfuscation (Exclude = true)]
    Plex_Font_Name = 0x12,

    [Obfuscation (Exclude = true)]
    BrainName = 0x13,

    [Obfuscation (Exclude = true)]
    HomeThoughtId = 0x14,

    [Obfuscation (Exclude = true)]
    ThumbnailDate = 0x15,

    [Obfuscation (Exclude = true)]
    Notes_Style = 0x16,

    [Obfuscation (Exclude = true)]
    ThoughtSortMethod = 0x17,

    /// <summary>
    /// 0x18 and 0x19 are skipped before Wallpaper; WallpaperImageLocation is a separate key at
    /// 0x25.
    /// </summary>
    [Obfuscation (Exclude = true)]
    Wallpaper = 0x1A,

    [Obfuscation (Exclude = true)]
    Visibility = 0x1B,

    [Obfuscation (Exclude = true)]
    Notes_Color_Background = 0x1C,

    [Obfuscation (Exclude = true)]
    Notes_Color_Foreground = 0x1D,

    [Obfuscation (Exclude = true)]
    Notes_Custom_Font_Name = 0x1E,

    [Obfuscation (Exclude = true)]
    Notes_CustomStyle = 0x1F,

    [Obfuscation (Exclude = true)]
    EmbedLinkedWebPages = 0x20,

    [Obfuscation (Exclude = true)]
    HideTagsInPlex = 0x21,

    [Obfuscation (Exclude = true)]
    Markdown_Notes_Style = 0x22,

    [Obfuscation (Exclude = true)]
    MinimumVersionRecommended = 0x23,

    [Obfuscation (Exclude = true)]
    MinimumVersionRequired = 0x24,

    [Obfuscation (Exclude = true)]
    WallpaperImageLocation = 0x25,

    [Obfuscation (Exclude = true)]
    Web_OpenUrlsInSameTarget = 0x26,

    [Obfuscation (Exclude = true)]
    Show_Plex = 0x27,

    [Obfuscation (Exclude = true)]
    Plex_Location = 0x28,

    [Obfuscation (Exclude = true)]
    Plex_Size = 0x29,

    [Obfuscation (Exclude = true)]
    Force_Layout = 0x2A,

    [Obfuscation (Exclude = true)]
    Straight_Links = 0x2B,

    [Obfuscation (Exclude = true)]
    Gather_Thoughts = 0x2C,

    [Obfuscation (Exclude = true)]
    Animation_Speed = 0x2D,

    [Obfuscation (Exclude = true)]
    Hero_Images = 0x2E,

    [Obfuscation (Exclude = true)]
    Wander_Delay = 0x2F,

    [Obfuscation (Exclude = true)]
    Plex_Font_Size = 0x30,

    [Obfuscation (Exclude = true)]
    Backimator = 0x31,

    [Obfuscation (Exclude = true)]
    Public_Search = 0x32,

    [Obfuscation (Exclude = true)]
    Other_Brains_Search = 0x33,

    [Obfuscation (Exclude = true)]
    Backimator_Settings = 0x34,

    /// <summary>
    /// 0x35 is skipped between Backimator_Settings and AttachmentsViewMode.
    /// </summary>
    [Obfuscation (Exclude = true)]
    AttachmentsViewMode = 0x36,

    [Obfuscation (Exclude = true)]
    HideNoteIconsInPlex = 0x37,

    [Obfuscation (Exclude = true)]
    Show_Past_Thoughts_List = 0x38,

    [Obfuscation (Exclude = true)]
    Show_Pins_List = 0x39,

    /// <summary>
    /// These four are offsets from Show_Pins_List's 0x39 and come out as 0x3A, 0x3B, 0x3C and 0x3D
    /// (58 to 61), ending one below Plex_Layout at 0x3E. C# accepts two members with the same
    /// number without error, so a collision here would only show as two names sharing one value.
    /// </summary>
    [Obfuscation (Exclude = true)]
    Show_Mapped_Links = 0x39 + 1,

    [Obfuscation (Exclude = true)]
    Show_Backlinks = 0x39 + 2,

    [Obfuscation (Exclude = true)]
    Show_Unlinked_Mentions = 0x39 + 3,

    [Obfuscation (Exclude = true)]
    Show_Unlinked_Mentions_In_Note = 0x39 + 4,

    [Obfuscation (Exclude = true)]
    Plex_Layout = 0x3E,

    /// <summary>
    /// 0x3F is unassigned before Compact_Attachments. The next two keys are 0x40 + 2 = 0x42 (66)
    /// and 0x40 + 3 = 0x43 (67), which leaves 0x41 unassigned too.
    /// </summary>
    [Obfuscation (Exclude = true)]
    Compact_Attachments = 0x40,

    [Obfuscation (Exclude = true)]
    Disable_To_Do_List = 0x40 + 2,

    [Obfuscation (Exclude = true)]
    Content_View_Mode = 0x40 + 3,

    /// <summary>
    /// 0x44 and 0x45 are unassigned before Reverse_Plex_Content.
    /// </summary>
    [Obfuscation (Exclude = true)]
    Reverse_Plex_Content = 0x46,

    [Obfuscation (Exclude = true)]
    Plex_Column_Width = 0x47,

    [Obfuscation (Exclude = true)]
    Plex_Thought_Spacing = 0x48,

    [Obfuscation (Exclude = true)]
    Expand_Truncated_Thought_Direction = 0x49,

    [Obfuscation (Exclude = true)]
    Notes_Text_Scale = 0x4A,

    [Obfuscation (Exclude = true)]
    Pinned_Past_Thoughts_List_Font_Size = 0x4B,

    [Obfuscation (Exclude = true)]
    Tag_Text_Visibility = 0x4C,

    [Obfuscation (Exclude = true)]
    Tag_Icon_Visibility = 0x4D,

    [Obfuscation (Exclude = true)]
    Notes_Line_Height = 0x4E,

    [Obfuscation (Exclude = true)]
    Plex_Font_Scale = 0x4F,

    [Obfuscation (Exclude = true)]
    Pinned_Past_Thoughts_List_Font_Scale = 0x50,

    [Obfuscation (Exclude = true)]
    Context_Sensitive_Thought_Names = 0x51,

    [Obfuscation (Exclude = true)]
    Pinned_Thoughts_List_Max_Width = 0x52,

    [Obfuscation (Exclude = true)]
    Past_Thoughts_List_Max_Width = 0x53,

    /// <summary>
    /// 0x54 is unassigned before Navigation_Type, and 0x57 is unassigned between ToolsPanel_Type
    /// and ToolsPanel_Position.
    /// </summary>
    [Obfuscation (Exclude = true)]
    Navigation_Type = 0x55,

    [Obfuscation (Exclude = true)]
    ToolsPanel_Type = 0x56,

    [Obfuscation (Exclude = true)]
    ToolsPanel_Position = 0x58,

    [Obfuscation (Exclude = true)]
    ToolsPanel_Hidden = 0x59,

    [Obfuscation (Exclude = true)]
    Nav_Background_Opacity = 0x5A,

    [Obfuscation (Exclude = true)]
    Nav_Background_Source = 0x5B,

    /// <summary>
    /// The Navigation_ keys come in per-mode sets. Tree, Canvas, Plex and Cards each get
    /// ContentViewMode, PlexLocation and PlexSize keys between 0x5C and 0x68, then a
    /// ReversePlexContent key each from 0x69 to 0x6C in the same mode order. 0x63 is skipped inside
    /// the Plex set.
    /// </summary>
    [Obfuscation (Exclude = true)]
    Navigation_Tree_ContentViewMode = 0x5C,

    [Obfuscation (Exclude = true)]
    Navigation_Tree_PlexLocation = 0x5D,

    [Obfuscation (Exclude = true)]
    Navigation_Tree_PlexSize = 0x5E,

    [Obfuscation (Exclude = true)]
    Navigation_Canvas_ContentViewMode = 0x5F,

    [Obfuscation (Exclude = true)]
    Navigation_Canvas_PlexLocation = 0x60,

    [Obfuscation (Exclude = true)]
    Navigation_Canvas_PlexSize = 0x61,

    [Obfuscation (Exclude = true)]
    Navigation_Plex_ContentViewMode = 0x62,

    [Obfuscation (Exclude = true)]
    Navigation_Plex_PlexLocation = 0x64,

    [Obfuscation (Exclude = true)]
    Navigation_Plex_PlexSize = 0x65,

    [Obfuscation (Exclude = true)]
    Navigation_Cards_ContentViewMode = 0x66,

    [Obfuscation (Exclude = true)]
    Navigation_Cards_PlexLocation = 0x67,

    [Obfuscation (Exclude = true)]
    Navigation_Cards_PlexSize = 0x68,

    [Obfuscation (Exclude = true)]
    Navigation_Tree_ReversePlexContent = 0x69,

    [Obfuscation (Exclude = true)]
    Navigation_Canvas_ReversePlexContent = 0x6A,

    [Obfuscation (Exclude = true)]
    Navigation_Plex_ReversePlexContent = 0x6B,

    [Obfuscation (Exclude = true)]
    Navigation_Cards_ReversePlexContent = 0x6C,

    [Obfuscation (Exclude = true)]
    HideAttachmentCountInPlex = 0x6D,

    [Obfuscation (Exclude = true)]
    Plex_Font_Weight = 0x6E,

    [Obfuscation (Exclude = true)]
    Show_Text_Line_Numbers = 0x6F,
    [Obfuscation (Exclude = true)]
    Plex_Fill_Opacity = 0x70,
    [Obfuscation (Exclude = true)]
    Plex_Link_Thickness = 0x71,
    [Obfuscation (Exclude = true)]
    Plex_Link_Opacity = 0x72,
    [Obfuscation (Exclude = true)]
    Plex_Font_Local_Name = 0x73,
    [Obfuscation (Exclude = true)]
    Plex_Background_Gradient_Style = 0x74,

    /// <summary>
    /// 0x75 to 0x78 are unassigned. Invalid below has no explicit number, so it takes 0x79 + 1 =
    /// 0x7A (122), and any key inserted between this one and Invalid shifts Invalid's value.
    /// </summary>
    [Obfuscation (Exclude = true)]
    Ignore_Common_Words_In_Mentions = 0x79,

    /// <summary>Invalid (never stored)</summary>
    [Obfuscation (Exclude = true)]
    Invalid
}

/// <summary>
/// Values 1 to 6 are consecutive, so a range test such as &gt;= Public also matches MembersOnly (5)
/// and UnlistedProtectedMetadata (6); checks against this enum need exact values.
/// </summary>
public enum BrainVisibility
{
    /// <summary>Application-level.  Not applicable.  This is never stored in the database.</summary>
    [Obfuscation (Exclude = true)]
    Undefined = 0,

    [Obfuscation (Exclude = true)]
    Private = 1,

    [Obfuscation (Exclude = true)]
    Unlisted = 2,

    [Obfuscation (Exclude = true)]
    Public = 3,

    [Obfuscation (Exclude = true)]
    Discoverable = 4,

    /// <summary>Visible to the brain's members only.</summary>
    [Obfuscation (Exclude = true)]
    MembersOnly = 5,

    /// <summary>Unlisted, and its metadata protected too.</summary>
    [Obfuscation (Exclude = true)]
    UnlistedProtectedMetadata = 6
}

/// <summary>
/// Reader, Writer and Admin are 1 to 3 in rising order, and PublicReader follows at 4. A test such
/// as &gt;= Reader therefore also admits PublicReader, while NoValue (0) and the negative kinds
/// below fail it.
/// </summary>
public enum AccessType
{
    /// <summary>Application-level.  Not applicable.  This is never stored in the database.</summary>
    [Obfuscation (Exclude = true)]
    NoValue = 0,

    [Obfuscation (Exclude = true)]
    Reader = 1,

    [Obfuscation (Exclude = true)]
    Writer = 2,

    [Obfuscation (Exclude = true)]
    Admin = 3,

    /// <summary>Application-level.  This is never stored in the database.</summary>
    [Obfuscation (Exclude = true)]
    PublicReader = 4,

    // Application-level kinds of access some callers test for; never stored. Negative, so no
    // numeric comparison with the levels above (such as "&gt;= Admin") ever matches them, and
    // CanRead/CanWrite grant them nothing.

    /// <summary>A brain shown in preview before the user has an account (clipboard import).</summary>
    Preview = -1,

    /// <summary>A read-only template brain.</summary>
    Template = -2,

    /// <summary>Reading a brain as anyone (public brains).</summary>
    Everyone = -3,

    /// <summary>A temporary brain of the app's own.</summary>
    Temp = -4,

    /// <summary>The user's meta brain.</summary>
    UserMeta = -5
}

/// <summary>
/// Numbered 1 to 4 with no 0 member, so an unassigned field holds an unnamed value rather than
/// Included.
/// </summary>
public enum AttachmentFileState
{
    [Obfuscation (Exclude = true)]
    Included = 1,

    [Obfuscation (Exclude = true)]
    ExcludedLight = 2,

    [Obfuscation (Exclude = true)]
    ExcludedMissing = 3,

    [Obfuscation (Exclude = true)]
    Excluded = 4
}

/// <summary>
/// None is 0, so it is also the value of an unassigned field; the values rise from None through
/// NotesOnly to All.
/// </summary>
public enum AttachmentIndexing
{
    [Obfuscation (Exclude = true)]
    None = 0,

    [Obfuscation (Exclude = true)]
    NotesOnly = 1,

    [Obfuscation (Exclude = true)]

    All = 2
}

/// <summary>
/// Missing, Empty and Corrupt are negative and Valid is 1, so a sign test separates those three
/// from Valid and the later states. No member is 0, the default of an unassigned field.
/// </summary>
public enum BrainDatabaseState
{
    [Obfuscation (Exclude = true)]
    Missing = -3,

    [Obfuscation (Exclude = true)]
    Empty = -2,

    [Obfuscation (Exclude = true)]
    Corrupt = -1,

    [Obfuscation (Exclude = true)]
    Valid = 0x1,

    // States of migrating databases of other editions (not made by this code base; declared so code that tests for it compiles).
    [Obfuscation (Exclude = true)]
    PlannedMigrationsToApply = 2,

    [Obfuscation (Exclude = true)]
    InconsistantMigrationHistory = 3,

    [Obfuscation (Exclude = true)]
    Encryptable = 4
}

/// <summary>
/// Undefined is 0 and so the default. Group (3) and Invited (4) follow ReadWrite (2), so a test
/// such as &gt;= ReadWrite also matches them.
/// </summary>
public enum BrainAccessorUserType
{
    [Obfuscation (Exclude = true)]
    Undefined = 0,

    [Obfuscation (Exclude = true)]
    ReadOnly = 1,

    [Obfuscation (Exclude = true)]
    ReadWrite = 2,

    /// <summary>An accessor that is a group of users.</summary>
    [Obfuscation (Exclude = true)]
    Group = 3,

    /// <summary>Someone invited who has not joined yet.</summary>
    [Obfuscation (Exclude = true)]
    Invited = 4
}

/// <summary>
/// Numbered 1 to 4 from Stable to Internal; no member is 0.
/// </summary>
public enum DistributionChannel
{
    [Obfuscation (Exclude = true)]
    Stable = 1,

    [Obfuscation (Exclude = true)]
    Beta = 2,

    [Obfuscation (Exclude = true)]
    Alpha = 3,

    [Obfuscation (Exclude = true)]
    Internal = 4
}

/// <summary>
/// Public is 0, so an ACType field left unassigned reads as Public rather than as an unset value.
/// </summary>
public enum ACType
{
    [Obfuscation (Exclude = true)]
    Public = 0,

    [Obfuscation (Exclude = true)]
    Private = 1,

    [Obfuscation (Exclude = true)]
    Specified = 2
}

/// <summary>
/// Only 1 and 2 are named; 0, the default, is not. This type shares its name with the
/// BrainSettingKey member at 0x20, but the two are unrelated values of different types.
/// </summary>
public enum EmbedLinkedWebPages
{
    /// <summary>Only typed URLs.</summary>
    [Obfuscation (Exclude = true)]
    Never = 1,

    /// <summary>Both typed and linked URLs.</summary>
    [Obfuscation (Exclude = true)]
    Always = 2,
}

/// <summary>
/// Steps are numbered consecutively from 0, so a step's integer value is its position in the
/// declared order, 0 to 8.
/// </summary>
public enum ImportStatusStep
{
    [Obfuscation (Exclude = true)]
    InsertingAttachments = 0,

    [Obfuscation (Exclude = true)]
    InsertingThoughts = 1,

    [Obfuscation (Exclude = true)]
    InsertingLinks = 2,

    [Obfuscation (Exclude = true)]
    InsertingCalendarEvents = 3,

    [Obfuscation (Exclude = true)]
    InsertingInternalItems = 4,

    [Obfuscation (Exclude = true)]
    MovingAttachments = 5,

    [Obfuscation (Exclude = true)]
    InsertingSyncPoints = 6,

    // Steps of other editions' importers (not made by this code base; declared so code that tests for it compiles).
    BrainSettings = 7,

    Icons = 8
}

/// <summary>
/// Only 1 and 2 are named; an unassigned field holds 0, which matches neither direction.
/// </summary>
public enum ExpandTruncatedThoughtsDirection
{
    [Obfuscation (Exclude = true)]
    Vertically = 1,

    [Obfuscation (Exclude = true)]
    Horizontally = 2
}

/// <summary>
/// Fifteen fields are numbered 0 to 14 without gaps, so LocalStartDateTime, at 0, is also the
/// default value.
/// </summary>
public enum CalendarEventField
{
    [Obfuscation (Exclude = true)]
    LocalStartDateTime = 0,

    [Obfuscation (Exclude = true)]
    LocalEndDateTime = 1,

    [Obfuscation (Exclude = true)]
    LocalStartTime = 2,

    [Obfuscation (Exclude = true)]
    LocalEndTime = 3,

    [Obfuscation (Exclude = true)]
    IsAllDay = 4,

    [Obfuscation (Exclude = true)]
    Summary = 5,

    [Obfuscation (Exclude = true)]
    Description = 6,

    [Obfuscation (Exclude = true)]
    Location = 7,

    [Obfuscation (Exclude = true)]
    Color = 8,

    [Obfuscation (Exclude = true)]
    ReminderMinutes = 9,

    [Obfuscation (Exclude = true)]
    ReminderDismissDateTime = 10,

    [Obfuscation (Exclude = true)]
    RecurrenceData = 11,

    [Obfuscation (Exclude = true)]
    Status = 12,

    [Obfuscation (Exclude = true)]
    SourceId = 13,

    [Obfuscation (Exclude = true)]
    SourceType = 14
}

/// <summary>
/// OnlyForgotten is 0 and so the default. The enum has no [Flags] attribute and its values are not
/// powers of two, so OR-ing options gives another member's number: OnlyNotForgotten |
/// BothForgottenAndNotForgotten is 1 | 2 = 3, which reads as Tags.
/// </summary>
public enum FilterOption
{
    [Obfuscation (Exclude = true)]
    OnlyForgotten = 0,

    [Obfuscation (Exclude = true)]
    OnlyNotForgotten = 1,

    [Obfuscation (Exclude = true)]
    BothForgottenAndNotForgotten = 2,

    [Obfuscation (Exclude = true)]
    Tags = 3,

    [Obfuscation (Exclude = true)]
    Types = 4
}

/// <summary>
/// Numbered 1 to 5; 0 names no type.
/// </summary>
public enum FieldDataType
{
    [Obfuscation (Exclude = true)]
    Text = 1,

    [Obfuscation (Exclude = true)]
    Integer = 2,

    [Obfuscation (Exclude = true)]
    Decimal = 3,

    [Obfuscation (Exclude = true)]
    Date = 4,

    [Obfuscation (Exclude = true)]
    Boolean = 5
}

/// <summary>
/// LegacyClient is 0 and therefore the default; values run without gaps to MobileDevelopment at 7.
/// </summary>
public enum EnvironmentType
{
    [Obfuscation (Exclude = true)]
    LegacyClient = 0,

    [Obfuscation (Exclude = true)]
    Server = 1,

    [Obfuscation (Exclude = true)]
    VulcanClient = 2,

    [Obfuscation (Exclude = true)]
    VulcanApi = 3,

    [Obfuscation (Exclude = true)]
    DekuClient = 4,

    [Obfuscation (Exclude = true)]
    Cerebro = 5,

    // Development set-ups (not made by this code base; declared so code that tests for it compiles).
    DesktopDevelopment = 6,

    MobileDevelopment = 7
}
