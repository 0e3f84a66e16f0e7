/*
 * Identifies each user setting by a fixed integer. Values are explicit and consecutive from
 * Unknown 0 to ClosedTutorialReminder 95, 96 members with no gaps or repeats. The number, not the
 * line position, identifies a setting, so members can be reordered without changing meaning.
 * Changing a number, or giving two members the same one, would make an existing value name a
 * different setting.
 */
using System.Text.Json.Serialization;
using WelreLio.Core;
using WelreLio.Core.Model;
using WelreLio.Core.Response;
using Thought = WelreLio.Core.Model.Thought;

namespace WelreLio.Core.Model
{
    public enum UserSettingType
    {
        /// <summary>
        /// Unknown is 0, so default(UserSettingType) and an unset field read as Unknown rather than
        /// a real setting.
        /// </summary>
        Unknown                                     = 0,
        ActivateLastCreatedThought                  = 1,
        AiGenerationLanguage                        = 2,
        AlwaysShowEditControls                      = 3,
        AutoCapitalizeThoughtNameOnCreation         = 4,
        AutoDetectLanguage                          = 5,
        BrainsLastAccessed                          = 6,
        BrainsListGroupOption                       = 7,
        BrainsListSortOption                        = 8,
        BrainsListViewOption                        = 9,
        ShowHiddenBrains                            = 10,
        CaptureExtensionUiSettings                  = 11,
        CustomDateTimeFormat                        = 12,
        CustomContentAreaThemes                     = 13,
        DekuWindowTheme                             = 14,
        DefaultEditMode                             = 15,
        EnableSpellcheck                            = 16,
        ExcludeColorInformationWhenPasting          = 17,
        ExcludeFontInformationWhenPasting           = 18,
        FavoriteBrainsIdsList                       = 19,
        HideFavPublicBrainsSearchResults            = 20,
        HidePublicBrainsSearchResults               = 21,
        HideSharedBrainsSearchResults               = 22,
        HideUserBrainsSearchResults                 = 23,
        LanguageSelection                           = 24,
        LastActivatedThoughts                       = 25,
        LastShowThoughtDetailsSectionState          = 26,
        MaximizePlexAndContentOnDoubleClick         = 27,
        /// <summary>
        /// Notes export settings take the contiguous range 28 to 43; NotesPrintForceWhitePage at 44
        /// follows them.
        /// </summary>
        NotesExportAfterCreationAction              = 28,
        NotesExportConvertToCommonmark              = 29,
        NotesExportFontSize                         = 30,
        NotesExportFormat                           = 31,
        NotesExportMarginSize                       = 32,
        NotesExportForceWhitePage                   = 33,
        NotesExportHorizontalRules                  = 34,
        NotesExportLinksAndMentions                 = 35,
        NotesExportMultiThoughtTableOfContents      = 36,
        NotesExportNewPageForEachThought            = 37,
        NotesExportPageNumberLocation               = 38,
        NotesExportPageOrientationLandscape         = 39,
        NotesExportPageSize                         = 40,
        NotesExportThoughtLabels                    = 41,
        NotesExportThoughtTitles                    = 42,
        NotesExportWebThoughtUrls                   = 43,
        NotesPrintForceWhitePage                    = 44,
        PasteWithoutFormattingAsDefault             = 45,
        PinnedThoughtPropertiesDisplay              = 46,
        ReplaceUrlWithPageTitle                     = 47,
        SelectedWebSearchEngine                     = 48,
        ShowAttachmentWhenNotesIsEmpty              = 49,
        ShowCalendar                                = 50,
        ShowCharacterCount                          = 51,
        ShowSiblings                                = 52,
        ShowThoughtDetailsSection                   = 53,
        ShowWordCount                               = 54,
        SpellcheckDictionary                        = 55,
        TabLabel                                    = 56,
        TallTitleBar                                = 57,
        UpdateContentOnHoverOrKeyboardHighlight     = 58,
        UseCustomDateTimeFormat                     = 59,
        UserActionBarState                          = 60,
        WebSearchEngines                            = 61,
        WindowTheme                                 = 62,
        /// <summary>
        /// From 63 on, members are appended in order of value, not by name. The earlier block, 1 to
        /// 62, is only roughly alphabetical: ShowHiddenBrains sits at 10 among the Brains entries.
        /// </summary>
        DefaultDropOperation                        = 63,
        CollapseButtonVisibility                    = 64,
        OpenUrlAttachmentsInInternalBrowser         = 65,
        AlwaysShowFullToolbar                       = 66,
        DayNavigatorWindowDays                      = 67,
        /// <summary>
        /// Named in pairs with the members that follow: 68 with the key at 69, and 70 with the
        /// local endpoint, model and auto-discovery at 71 to 73.
        /// </summary>
        UseCustomOpenAiApiKey                       = 68,
        CustomOpenAiApiKey                          = 69,
        UseLocalAi                                  = 70,
        LocalAiEndpoint                             = 71,
        LocalAiModel                                = 72,
        LocalAiAutoDiscovery                        = 73,
        /// <summary>
        /// AI members group together at 74 to 78, then MarkdownConversionMode and
        /// AiChatDefaultDisplayMode follow at 79 and 80.
        /// </summary>
        IsAiEnabled                                 = 74,
        AiToolPermissionMode                        = 75,
        AiToolAllowlist                             = 76,
        AiToolBlocklist                             = 77,
        AiCanAccessPrivateThoughts                  = 78,
        MarkdownConversionMode                      = 79,
        AiChatDefaultDisplayMode                    = 80,
        NotesEditorMaxWidth                         = 81,
        HideThoughtPropertiesHeaderWhenPlexIsShowing = 82,
        /// <summary>
        /// Calendar members take 83 to 85, after NotesEditorMaxWidth and the header option at 81
        /// and 82.
        /// </summary>
        CalendarWeekStart                           = 83,
        ShowWeekNumbers                             = 84,
        CalendarEventDefaultAllDay                  = 85,
        ShowSearchPreviewsOnHover                   = 86,
        PreviewAttachmentsOnClick                   = 87,
        BackupArchiveAllowAnyoneToRestore           = 88,
        TouchCollapseButtonVisibility               = 89,
        IncludeTemplateNameInFileName               = 90,
        ReportDefaultIsAdvanced                     = 91,
        ItalicizeVisitedThoughts                    = 92,
        AnimateTextCursor                           = 93,
        GuidedExperienceProgress                    = 94,
        /// <summary>
        /// Highest value, 95. A new setting would take 96, because no number here may repeat.
        /// </summary>
        ClosedTutorialReminder                      = 95
    }
}
