/*
 * Holds one user's preferences as a plain object with default values, for Newtonsoft.Json to write
 * out and read back. Each property carries an explicit JSON key, and a few enum properties use
 * StringEnumConverter so they are stored by member name instead of by number. The static
 * GetSettingValueType switch ties each UserSettingType value to a CLR type, so code that handles a
 * setting through its enum value can convert or check the stored value against it. DictionaryTypes
 * marks which setting types hold keyed collections. Beyond its properties the class keeps only two
 * static readonly fields, and its members need no particular call order.
 */
using Newtonsoft.Json;
using Newtonsoft.Json.Converters;
using WelreLio.Sys.Logging;

using System;
using System.Collections.Concurrent;
using System.Collections.Generic;

namespace WelreLio.Core.Model
{
    /// <summary>
    /// Persisted user preferences. Each property's JSON name is fixed by its JsonProperty
    /// attribute, so renaming a C# property does not change the stored key, but changing the
    /// attribute string orphans values already saved under the old key.
    /// </summary>
    public class UserSettings
    {
        /// <summary>
        /// Does nothing itself; every default comes from the property initializers, which run
        /// before this body. When Newtonsoft.Json deserializes through this constructor, only keys
        /// present in the JSON overwrite properties. A file saved before a setting existed
        /// therefore yields that setting's initializer default, not the type's zero value.
        /// </summary>
        public UserSettings()
        {
        }

        /// <summary>
        /// Setting types whose values are dictionaries rather than single values. Callers can use
        /// this list to treat such settings as keyed collections; add a type here when its value
        /// becomes a dictionary.
        /// </summary>
        public static readonly UserSettingType[] DictionaryTypes =
        [
            UserSettingType.CustomContentAreaThemes
        ];

        /// <summary>
        /// Static, so one logger is shared by every instance and created once when the type is
        /// first used. The name is a literal string, so renaming or moving the class does not
        /// change the logger name.
        /// </summary>
        private static readonly ILogger logger = LogManager.GetLogger("WelreLio.Core.Model.UserSettings");

        /// <summary>
        /// Maps a setting type to the CLR type its value must have, so a stored value can be
        /// converted or checked. Every setting that has a property below needs an arm here; a
        /// missing arm throws ArgumentException at run time rather than failing at compile time.
        /// </summary>
        public static Type GetSettingValueType(UserSettingType userSettingType)
        {
            // The arm types must match the property types below, since a mismatch would convert
            // values to the wrong type. The collection settings map to the exact concrete types
            // used by the properties, ConcurrentDictionary and List, not to interfaces.
            return userSettingType switch
            {
                UserSettingType.ActivateLastCreatedThought => typeof(bool),
                UserSettingType.AiGenerationLanguage => typeof(LanguageSelection),
                UserSettingType.AlwaysShowEditControls => typeof(bool),
                UserSettingType.AutoCapitalizeThoughtNameOnCreation => typeof(bool),
                UserSettingType.AutoDetectLanguage => typeof(bool),
                UserSettingType.BrainsLastAccessed => typeof(ConcurrentDictionary<Guid, DateTime>),
                UserSettingType.BrainsListGroupOption => typeof(BrainsListGroupOptions),
                UserSettingType.BrainsListSortOption => typeof(BrainsListSortOptions),
                UserSettingType.BrainsListViewOption => typeof(BrainsListViewOptions),
                UserSettingType.ShowHiddenBrains => typeof(bool),
                UserSettingType.CaptureExtensionUiSettings => typeof(CaptureExtensionUISettings),
                UserSettingType.CustomDateTimeFormat => typeof(string),
                UserSettingType.DekuWindowTheme => typeof(WindowTheme),
                UserSettingType.DefaultEditMode => typeof(Keza.Model.EditorMode),
                UserSettingType.EnableSpellcheck => typeof(bool),
                UserSettingType.ExcludeColorInformationWhenPasting => typeof(bool),
                UserSettingType.ExcludeFontInformationWhenPasting => typeof(bool),
                UserSettingType.FavoriteBrainsIdsList => typeof(List<Guid>),
                UserSettingType.HideFavPublicBrainsSearchResults => typeof(bool),
                UserSettingType.HidePublicBrainsSearchResults => typeof(bool),
                UserSettingType.HideSharedBrainsSearchResults => typeof(bool),
                UserSettingType.HideUserBrainsSearchResults => typeof(bool),
                UserSettingType.LanguageSelection => typeof(LanguageSelection),
                UserSettingType.LastActivatedThoughts => typeof(ConcurrentDictionary<Guid, Guid>),
                UserSettingType.LastShowThoughtDetailsSectionState => typeof(bool),
                UserSettingType.MaximizePlexAndContentOnDoubleClick => typeof(bool),
                UserSettingType.NotesExportAfterCreationAction => typeof(string),
                UserSettingType.NotesExportConvertToCommonmark => typeof(bool),
                UserSettingType.NotesExportFontSize => typeof(int),
                UserSettingType.NotesExportFormat => typeof(string),
                UserSettingType.NotesExportMarginSize => typeof(double),
                UserSettingType.NotesExportForceWhitePage => typeof(bool),
                UserSettingType.NotesPrintForceWhitePage => typeof(bool),
                UserSettingType.NotesExportHorizontalRules => typeof(bool),
                UserSettingType.NotesExportLinksAndMentions => typeof(bool),
                UserSettingType.NotesExportMultiThoughtTableOfContents => typeof(bool),
                UserSettingType.NotesExportNewPageForEachThought => typeof(bool),
                UserSettingType.NotesExportPageNumberLocation => typeof(string),
                UserSettingType.NotesExportPageOrientationLandscape => typeof(bool),
                UserSettingType.NotesExportPageSize => typeof(string),
                UserSettingType.NotesExportThoughtLabels => typeof(bool),
                UserSettingType.NotesExportThoughtTitles => typeof(bool),
                UserSettingType.NotesExportWebThoughtUrls => typeof(bool),
                UserSettingType.PasteWithoutFormattingAsDefault => typeof(bool),
                UserSettingType.PinnedThoughtPropertiesDisplay => typeof(bool),
                UserSettingType.ReplaceUrlWithPageTitle => typeof(bool),
                UserSettingType.SelectedWebSearchEngine => typeof(string),
                UserSettingType.ShowAttachmentWhenNotesIsEmpty => typeof(bool),
                UserSettingType.ShowCalendar => typeof(bool),
                UserSettingType.DayNavigatorWindowDays => typeof(int),
                UserSettingType.ShowCharacterCount => typeof(bool),
                UserSettingType.ShowSiblings => typeof(bool),
                UserSettingType.ShowThoughtDetailsSection => typeof(bool),
                UserSettingType.ShowWordCount => typeof(bool),
                UserSettingType.SpellcheckDictionary => typeof(string),
                UserSettingType.TabLabel => typeof(TabLabelType),
                UserSettingType.TallTitleBar => typeof(bool),
                UserSettingType.UpdateContentOnHoverOrKeyboardHighlight => typeof(bool),
                UserSettingType.UseCustomDateTimeFormat => typeof(bool),
                UserSettingType.UserActionBarState => typeof(string),
                UserSettingType.WebSearchEngines => typeof(string),
                UserSettingType.WindowTheme => typeof(WindowTheme),
                UserSettingType.DefaultDropOperation => typeof(DropOperation),
                UserSettingType.CollapseButtonVisibility => typeof(OutlineCollapseButtonVisibility),
                UserSettingType.TouchCollapseButtonVisibility => typeof(OutlineCollapseButtonVisibility),
                UserSettingType.OpenUrlAttachmentsInInternalBrowser => typeof(bool),
                UserSettingType.AlwaysShowFullToolbar => typeof(bool),
                UserSettingType.UseCustomOpenAiApiKey => typeof(bool),
                UserSettingType.CustomOpenAiApiKey => typeof(string),
                UserSettingType.UseLocalAi => typeof(bool),
                UserSettingType.LocalAiEndpoint => typeof(string),
                UserSettingType.LocalAiModel => typeof(string),
                UserSettingType.LocalAiAutoDiscovery => typeof(bool),
                UserSettingType.IsAiEnabled => typeof(bool),
                UserSettingType.AiToolPermissionMode => typeof(string),
                UserSettingType.AiToolAllowlist => typeof(string),
                UserSettingType.AiToolBlocklist => typeof(string),
                UserSettingType.AiCanAccessPrivateThoughts => typeof(bool),
                UserSettingType.MarkdownConversionMode => typeof(string),
                UserSettingType.AiChatDefaultDisplayMode => typeof(string),
                UserSettingType.NotesEditorMaxWidth => typeof(int),
                UserSettingType.HideThoughtPropertiesHeaderWhenPlexIsShowing => typeof(bool),
                UserSettingType.CalendarWeekStart => typeof(CalendarWeekStart),
                UserSettingType.ShowWeekNumbers => typeof(bool),
                UserSettingType.CalendarEventDefaultAllDay => typeof(bool),
                UserSettingType.ShowSearchPreviewsOnHover => typeof(bool),
                UserSettingType.PreviewAttachmentsOnClick => typeof(bool),
                UserSettingType.BackupArchiveAllowAnyoneToRestore => typeof(bool),
                UserSettingType.IncludeTemplateNameInFileName => typeof(bool),
                UserSettingType.ReportDefaultIsAdvanced => typeof(bool),
                UserSettingType.ItalicizeVisitedThoughts => typeof(bool),
                UserSettingType.AnimateTextCursor => typeof(bool),
                UserSettingType.GuidedExperienceProgress => typeof(string),
                UserSettingType.ClosedTutorialReminder => typeof(bool),
                _ => throw new ArgumentException($"Unknown user setting type: {userSettingType}"),
            };
        }

        /// <summary>
        /// Stored under "LanguageSelectionString", not under the property name, and written as the
        /// enum member name rather than its number. Renaming an enum member therefore breaks values
        /// already saved.
        /// </summary>
        [JsonConverter(typeof(StringEnumConverter))]
        [JsonProperty("LanguageSelectionString")]
        public LanguageSelection LanguageSelection { get; set; } = LanguageSelection.English;

        /// <summary>
        /// Also saved by member name. Renaming a LanguageSelection member affects both language
        /// settings.
        /// </summary>
        [JsonConverter(typeof(StringEnumConverter))]
        [JsonProperty("AiGenerationLanguage")]
        public LanguageSelection AiGenerationLanguage { get; set; } = LanguageSelection.English;

        /// <summary>
        /// Defaults to true, so a fresh instance, or a saved file lacking this key, has detection
        /// on.
        /// </summary>
        [JsonProperty("AutoDetectLanguage")]
        public bool AutoDetectLanguage { get; set; } = true;

        /// <summary>
        /// No initializer, so it starts at the enum's zero value. It has no StringEnumConverter,
        /// unlike LanguageSelection, so with default serializer settings it is written as a number.
        /// Renumbering TabLabelType members would then change what saved values mean.
        /// </summary>
        [JsonProperty("TabLabel")]
        public TabLabelType TabLabel { get; set; }

        /// <summary>
        /// No initializer: false on a new instance and whenever the key is absent from saved JSON.
        /// </summary>
        [JsonProperty("ActivateLastCreatedThought")]
        public bool ActivateLastCreatedThought { get; set; }

        /// <summary>
        /// Initialized so that callers never see null on a fresh instance. A JSON null can still
        /// overwrite it during deserialization.
        /// </summary>
        [JsonProperty("CaptureExtensionUiSettings")]
        public CaptureExtensionUISettings CaptureExtensionUiSettings { get; set; } = new();

        /// <summary>
        /// Defaults to FollowBrainTheme; the mapping gives it the same WindowTheme type as
        /// DekuWindowTheme below.
        /// </summary>
        [JsonProperty("WindowTheme")]
        public WindowTheme WindowTheme { get; set; } = WindowTheme.FollowBrainTheme;

        /// <summary>
        /// Separate key from WindowTheme, with the same enum type and default, so the two can be
        /// set independently.
        /// </summary>
        [JsonProperty("DekuWindowTheme")]
        public WindowTheme DekuWindowTheme { get; set; } = WindowTheme.FollowBrainTheme;

        /// <summary>
        /// On by default; SpellcheckDictionary below holds which dictionary is chosen.
        /// </summary>
        [JsonProperty("EnableSpellcheck")]
        public bool EnableSpellcheck { get; set; } = true;

        /// <summary>
        /// Plain string with the default "auto"; nothing in this class restricts it to a known set
        /// of names.
        /// </summary>
        [JsonProperty("SpellcheckDictionary")]
        public string SpellcheckDictionary { get; set; } = "auto";

        /// <summary>
        /// Defaults to true, and ExcludeFontInformationWhenPasting below also defaults to true, so
        /// both start on for a new user.
        /// </summary>
        [JsonProperty("ExcludeColorInformationWhenPasting")]
        public bool ExcludeColorInformationWhenPasting { get; set; } = true;

        [JsonProperty("ExcludeFontInformationWhenPasting")]
        public bool ExcludeFontInformationWhenPasting { get; set; } = true;

        /// <summary>
        /// Defaults to true; like every bool here, an absent key keeps this initializer value
        /// rather than false.
        /// </summary>
        [JsonProperty("AutoCapitalizeThoughtNameOnCreation")]
        public bool AutoCapitalizeThoughtNameOnCreation { get; set; } = true;

        /// <summary>
        /// No initializer, so this export option is false until set.
        /// </summary>
        [JsonProperty("NotesExportConvertToCommonmark")]
        public bool NotesExportConvertToCommonmark { get; set; }

        /// <summary>
        /// Defaults to true.
        /// </summary>
        [JsonProperty("OpenUrlAttachmentsInInternalBrowser")]
        public bool OpenUrlAttachmentsInInternalBrowser { get; set; } = true;

        /// <summary>
        /// No initializer, so false on a new instance.
        /// </summary>
        [JsonProperty("UpdateContentOnHoverOrKeyboardHighlight")]
        public bool UpdateContentOnHoverOrKeyboardHighlight { get; set; }

        /// <summary>
        /// A .NET custom format string, used only when UseCustomDateTimeFormat is true. With this
        /// default, 5 March 2024 at 14:07:09 formats as "3/5/2024 2:07:09 PM" under an invariant
        /// culture.
        /// </summary>
        [JsonProperty("CustomDateTimeFormat")]
        public string CustomDateTimeFormat { get; set; } = "M/d/yyyy h:mm:ss tt";

        /// <summary>
        /// False by default.
        /// </summary>
        [JsonProperty("ShowAttachmentWhenNotesIsEmpty")]
        public bool ShowAttachmentWhenNotesIsEmpty { get; set; }

        /// <summary>
        /// Same enum as TouchCollapseButtonVisibility below but a different default, OnHoverOfText
        /// against Never. Neither has a string converter, so both are numeric in JSON unless the
        /// serializer settings add one.
        /// </summary>
        [JsonProperty("CollapseButtonVisibility")]
        public OutlineCollapseButtonVisibility CollapseButtonVisibility { get; set; } = OutlineCollapseButtonVisibility.OnHoverOfText;

        /// <summary>
        /// Defaults to Never, independent of the setting above.
        /// </summary>
        [JsonProperty("TouchCollapseButtonVisibility")]
        public OutlineCollapseButtonVisibility TouchCollapseButtonVisibility { get; set; } = OutlineCollapseButtonVisibility.Never;

        /// <summary>
        /// On by default.
        /// </summary>
        [JsonProperty("PreviewAttachmentsOnClick")]
        public bool PreviewAttachmentsOnClick { get; set; } = true;

        /// <summary>
        /// The type is written with its Keza.Model namespace, and the mapping arm names the same
        /// qualified type, so both must change together. No initializer, so it starts at
        /// EditorMode's zero value.
        /// </summary>
        [JsonProperty("DefaultEditMode")]
        public Keza.Model.EditorMode DefaultEditMode { get; set; }

        /// <summary>
        /// Off by default. The flag and the format string are separate keys, so either can be saved
        /// without the other.
        /// </summary>
        [JsonProperty("UseCustomDateTimeFormat")]
        public bool UseCustomDateTimeFormat { get; set; }

        /// <summary>
        /// Default of 1080; the mapping above types this as int.
        /// </summary>
        [JsonProperty("NotesEditorMaxWidth")]
        public int NotesEditorMaxWidth { get; set; } = 1080;

        /// <summary>
        /// No initializer, so null on a new instance and after loading JSON without this key;
        /// anything reading it must allow for null.
        /// </summary>
        [JsonProperty("UserActionBarState")]
        public string UserActionBarState { get; set; }

        /// <summary>
        /// On by default.
        /// </summary>
        [JsonProperty("ShowCalendar")]
        public bool ShowCalendar { get; set; } = true;

        /// <summary>
        /// Defaults to true.
        /// </summary>
        [JsonProperty("CalendarEventDefaultAllDay")]
        public bool CalendarEventDefaultAllDay { get; set; } = true;

        /// <summary>
        /// Default window of 60 days.
        /// </summary>
        [JsonProperty("DayNavigatorWindowDays")]
        public int DayNavigatorWindowDays { get; set; } = 60;

        /// <summary>
        /// False by default.
        /// </summary>
        [JsonProperty("PinnedThoughtPropertiesDisplay")]
        public bool PinnedThoughtPropertiesDisplay { get; set; }

        /// <summary>
        /// False by default.
        /// </summary>
        [JsonProperty("AlwaysShowEditControls")]
        public bool AlwaysShowEditControls { get; set; }

        /// <summary>
        /// Defaults to true.
        /// </summary>
        [JsonProperty("ReplaceUrlWithPageTitle")]
        public bool ReplaceUrlWithPageTitle { get; set; } = true;

        /// <summary>
        /// Off by default, and independent of ShowCharacterCount below, which is also off.
        /// </summary>
        [JsonProperty("ShowWordCount")]
        public bool ShowWordCount { get; set; }

        [JsonProperty("ShowCharacterCount")]
        public bool ShowCharacterCount { get; set; }

        /// <summary>
        /// False by default.
        /// </summary>
        [JsonProperty("AlwaysShowFullToolbar")]
        public bool AlwaysShowFullToolbar { get; set; }


        /// <summary>
        /// False by default.
        /// </summary>
        [JsonProperty("HideThoughtPropertiesHeaderWhenPlexIsShowing")]
        public bool HideThoughtPropertiesHeaderWhenPlexIsShowing { get; set; }

        /// <summary>
        /// A concurrent dictionary, so it can be updated from several threads without outside
        /// locking. The collection expression [] creates an empty instance, so the property never
        /// starts as null.
        /// </summary>
        [JsonProperty("LastActivatedThoughts")]
        public ConcurrentDictionary<Guid, Guid> LastActivatedThoughts { get; set; } = [];

        /// <summary>
        /// Holds one time per Guid key: a second write for the same key replaces the earlier time
        /// instead of adding an entry. Starts empty through [], so callers can add to it on a fresh
        /// instance without a null check.
        /// </summary>
        [JsonProperty("BrainsLastAccessed")]
        public ConcurrentDictionary<Guid, DateTime> BrainsLastAccessed { get; set; } = [];

        /// <summary>
        /// A List, so unlike the two dictionaries above it neither rejects a Guid added twice nor
        /// synchronizes access from several threads. Starts empty rather than null.
        /// </summary>
        [JsonProperty("FavoriteBrainsIdsList")]
        public List<Guid> FavoriteBrainsIdsList { get; set; } = [];

        /// <summary>
        /// Saved by member name, not number, unlike the other enum settings in this class, which
        /// use Newtonsoft's default numeric form.
        /// </summary>
        [JsonConverter(typeof(StringEnumConverter))]
        [JsonProperty("CalendarWeekStart")]
        public CalendarWeekStart CalendarWeekStart { get; set; }

        /// <summary>
        /// Off by default.
        /// </summary>
        [JsonProperty("ShowWeekNumbers")]
        public bool ShowWeekNumbers { get; set; }

        /// <summary>
        /// Two separate bools, this and LastShowThoughtDetailsSectionState below, both false by
        /// default; setting one does not update the other.
        /// </summary>
        [JsonProperty("ShowThoughtDetailsSection")]
        public bool ShowThoughtDetailsSection { get; set; }

        [JsonProperty("LastShowThoughtDetailsSectionState")]
        public bool LastShowThoughtDetailsSectionState { get; set; }

        /// <summary>
        /// False by default.
        /// </summary>
        [JsonProperty("PasteWithoutFormattingAsDefault")]
        public bool PasteWithoutFormattingAsDefault { get; set; }

        /// <summary>
        /// This and the three Hide...SearchResults flags after it are independent keys, and all
        /// four start false.
        /// </summary>
        [JsonProperty("HidePublicBrainsSearchResults")]
        public bool HidePublicBrainsSearchResults { get; set; }

        [JsonProperty("HideFavPublicBrainsSearchResults")]
        public bool HideFavPublicBrainsSearchResults { get; set; }

        [JsonProperty("HideSharedBrainsSearchResults")]
        public bool HideSharedBrainsSearchResults { get; set; }

        [JsonProperty("HideUserBrainsSearchResults")]
        public bool HideUserBrainsSearchResults { get; set; }

        /// <summary>
        /// False by default.
        /// </summary>
        [JsonProperty("ShowHiddenBrains")]
        public bool ShowHiddenBrains { get; set; }

        /// <summary>
        /// No initializer, so the zero member of BrainsListSortOptions; the group and view options
        /// below start at their zero members in the same way.
        /// </summary>
        [JsonProperty("BrainsListSortOption")]
        public BrainsListSortOptions BrainsListSortOption { get; set; }

        /// <summary>
        /// Zero member of BrainsListGroupOptions by default.
        /// </summary>
        [JsonProperty("BrainsListGroupOption")]
        public BrainsListGroupOptions BrainsListGroupOption { get; set; }

        /// <summary>
        /// Zero member of BrainsListViewOptions by default.
        /// </summary>
        [JsonProperty("BrainsListViewOption")]
        public BrainsListViewOptions BrainsListViewOption { get; set; }

        /// <summary>
        /// Defaults to true.
        /// </summary>
        [JsonProperty("TallTitleBar")]
        public bool TallTitleBar { get; set; } = true;

        /// <summary>
        /// Starts as an empty string rather than null; the mapping types it as one string, not a
        /// collection.
        /// </summary>
        [JsonProperty("WebSearchEngines")]
        public string WebSearchEngines { get; set; } = "";

        /// <summary>
        /// Stored as text, not an index or enum, and this class does not check the default "Google"
        /// against WebSearchEngines.
        /// </summary>
        [JsonProperty("SelectedWebSearchEngine")]
        public string SelectedWebSearchEngine { get; set; } = "Google";

        /// <summary>
        /// Defaults to true.
        /// </summary>
        [JsonProperty("ShowSiblings")]
        public bool ShowSiblings { get; set; } = true;

        /// <summary>
        /// False by default.
        /// </summary>
        [JsonProperty("MaximizePlexAndContentOnDoubleClick")]
        public bool MaximizePlexAndContentOnDoubleClick { get; set; }

        /// <summary>
        /// Titles and labels default to included in exports, while links, web URLs and forced white
        /// pages default to off.
        /// </summary>
        [JsonProperty("NotesExportThoughtTitles")]
        public bool NotesExportThoughtTitles { get; set; } = true;

        [JsonProperty("NotesExportThoughtLabels")]
        public bool NotesExportThoughtLabels { get; set; } = true;

        /// <summary>
        /// False by default.
        /// </summary>
        [JsonProperty("NotesExportLinksAndMentions")]
        public bool NotesExportLinksAndMentions { get; set; }

        /// <summary>
        /// False by default.
        /// </summary>
        [JsonProperty("NotesExportWebThoughtUrls")]
        public bool NotesExportWebThoughtUrls { get; set; }

        /// <summary>
        /// Export and print keep separate white-page flags with opposite defaults: this one false,
        /// NotesPrintForceWhitePage true.
        /// </summary>
        [JsonProperty("NotesExportForceWhitePage")]
        public bool NotesExportForceWhitePage { get; set; }

        /// <summary>
        /// Defaults to true.
        /// </summary>
        [JsonProperty("NotesExportHorizontalRules")]
        public bool NotesExportHorizontalRules { get; set; } = true;

        /// <summary>
        /// False by default.
        /// </summary>
        [JsonProperty("NotesExportMultiThoughtTableOfContents")]
        public bool NotesExportMultiThoughtTableOfContents { get; set; }

        /// <summary>
        /// False by default, so the default orientation is the non-landscape one.
        /// </summary>
        [JsonProperty("NotesExportPageOrientationLandscape")]
        public bool NotesExportPageOrientationLandscape { get; set; }

        /// <summary>
        /// False by default.
        /// </summary>
        [JsonProperty("NotesExportNewPageForEachThought")]
        public bool NotesExportNewPageForEachThought { get; set; }

        /// <summary>
        /// Defaults to true, unlike the export flag of the same kind above.
        /// </summary>
        [JsonProperty("NotesPrintForceWhitePage")]
        public bool NotesPrintForceWhitePage { get; set; } = true;

        /// <summary>
        /// Plain string, not an enum, so any text, including a misspelt format, deserializes
        /// without error. The same holds for page size, page number location and the after-creation
        /// action below.
        /// </summary>
        [JsonProperty("NotesExportFormat")]
        public string NotesExportFormat { get; set; } = "PDF";

        /// <summary>
        /// Defaults to the text "Letter".
        /// </summary>
        [JsonProperty("NotesExportPageSize")]
        public string NotesExportPageSize { get; set; } = "Letter";

        /// <summary>
        /// Default of 100; the mapping above types this as int.
        /// </summary>
        [JsonProperty("NotesExportFontSize")]
        public int NotesExportFontSize { get; set; } = 100;

        /// <summary>
        /// Default of 1; stored as double so that fractional margins are kept.
        /// </summary>
        [JsonProperty("NotesExportMarginSize")]
        public double NotesExportMarginSize { get; set; } = 1;

        /// <summary>
        /// Defaults to the text "None", not to null.
        /// </summary>
        [JsonProperty("NotesExportPageNumberLocation")]
        public string NotesExportPageNumberLocation { get; set; } = "None";

        /// <summary>
        /// Defaults to the text "ShowInFolder".
        /// </summary>
        [JsonProperty("NotesExportAfterCreationAction")]
        public string NotesExportAfterCreationAction { get; set; } = "ShowInFolder";

        /// <summary>
        /// Defaults to Copy; written as a number unless the serializer settings add a string
        /// converter.
        /// </summary>
        [JsonProperty("DefaultDropOperation")]
        public DropOperation DefaultDropOperation { get; set; } = DropOperation.Copy;

        /// <summary>
        /// Off by default, and a separate key from the key text below, so that text can stay stored
        /// while this flag is false.
        /// </summary>
        [JsonProperty("UseCustomOpenAiApiKey")]
        public bool UseCustomOpenAiApiKey { get; set; }

        /// <summary>
        /// Holds the key as plain text. It is serialized along with all other settings.
        /// </summary>
        [JsonProperty("CustomOpenAiApiKey")]
        public string CustomOpenAiApiKey { get; set; }

        /// <summary>
        /// Off by default; the endpoint and model below keep their values whatever this flag is.
        /// </summary>
        [JsonProperty("UseLocalAi")]
        public bool UseLocalAi { get; set; }

        /// <summary>
        /// Default endpoint on the local machine, port 1234, under the /v1 path.
        /// </summary>
        [JsonProperty("LocalAiEndpoint")]
        public string LocalAiEndpoint { get; set; } = "http://localhost:1234/v1";

        /// <summary>
        /// No initializer, so null until a model is chosen or loaded.
        /// </summary>
        [JsonProperty("LocalAiModel")]
        public string LocalAiModel { get; set; }

        /// <summary>
        /// Defaults to true.
        /// </summary>
        [JsonProperty("LocalAiAutoDiscovery")]
        public bool LocalAiAutoDiscovery { get; set; } = true;

        /// <summary>
        /// Defaults to true.
        /// </summary>
        [JsonProperty("IsAiEnabled")]
        public bool IsAiEnabled { get; set; } = true;

        /// <summary>
        /// Free-form string compared elsewhere. Changing this default text changes the behaviour of
        /// users who have never saved a value.
        /// </summary>
        [JsonProperty("AiToolPermissionMode")]
        public string AiToolPermissionMode { get; set; } = "ask_on_all";

        /// <summary>
        /// Held as one string, not a collection, and null by default; this class does no splitting
        /// or validation of it. AiToolBlocklist below is handled the same way.
        /// </summary>
        [JsonProperty("AiToolAllowlist")]
        public string AiToolAllowlist { get; set; }

        /// <summary>
        /// Null by default.
        /// </summary>
        [JsonProperty("AiToolBlocklist")]
        public string AiToolBlocklist { get; set; }

        /// <summary>
        /// False by default.
        /// </summary>
        [JsonProperty("AiCanAccessPrivateThoughts")]
        public bool AiCanAccessPrivateThoughts { get; set; }

        /// <summary>
        /// Defaults to the text "Markdig"; the mapping types it as a plain string.
        /// </summary>
        [JsonProperty("MarkdownConversionMode")]
        public string MarkdownConversionMode { get; set; } = "Markdig";

        /// <summary>
        /// Defaults to the text "Sidebar".
        /// </summary>
        [JsonProperty("AiChatDefaultDisplayMode")]
        public string AiChatDefaultDisplayMode { get; set; } = "Sidebar";

        /// <summary>
        /// Defaults to true.
        /// </summary>
        [JsonProperty("ShowSearchPreviewsOnHover")]
        public bool ShowSearchPreviewsOnHover { get; set; } = true;

        /// <summary>
        /// False by default.
        /// </summary>
        [JsonProperty("BackupArchiveAllowAnyoneToRestore")]
        public bool BackupArchiveAllowAnyoneToRestore { get; set; }

        /// <summary>
        /// False by default.
        /// </summary>
        [JsonProperty("IncludeTemplateNameInFileName")]
        public bool IncludeTemplateNameInFileName { get; set; }

        /// <summary>
        /// False by default.
        /// </summary>
        [JsonProperty("ReportDefaultIsAdvanced")]
        public bool ReportDefaultIsAdvanced { get; set; }

        /// <summary>
        /// Defaults to true.
        /// </summary>
        [JsonProperty("ItalicizeVisitedThoughts")]
        public bool ItalicizeVisitedThoughts { get; set; } = true;

        /// <summary>
        /// False by default.
        /// </summary>
        [JsonProperty("AnimateTextCursor")]
        public bool AnimateTextCursor { get; set; }

        /// <summary>
        /// No initializer, so null for a new user and whenever the key is missing from saved JSON.
        /// </summary>
        [JsonProperty("GuidedExperienceProgress")]
        public string GuidedExperienceProgress { get; set; }

        /// <summary>
        /// False by default.
        /// </summary>
        [JsonProperty("ClosedTutorialReminder")]
        public bool ClosedTutorialReminder { get; set; }
    }
}
