using System.Globalization;
using Newtonsoft.Json;
using WelreLio.Core.Model;
using WelreLio.Sys;
using Color = WelreLio.Graphics.Color;

namespace WelreLio.Core;

/// <summary>
/// The settings of one brain, read from its <see cref="BrainSetting"/> rows (one per
/// <see cref="BrainSettingKey"/>, stored as text). A key without a row has its default value.
/// </summary>
public partial class BrainSettings
{
    public const string DefaultFontName = "Default";

    private const int MinPlexFontScalePercent = 50;
    private const int MaxPlexFontScalePercent = 200;
    private static readonly int[] PresetPercents = [70, 85, 100, 125, 150];

    private readonly Dictionary<BrainSettingKey, string> _values;

    private BrainSettings(Guid brainId, Dictionary<BrainSettingKey, string> values)
    {
        BrainId = brainId;
        _values = values;
        Colors = new ColorSettings(this);
    }

    public Guid BrainId { get; }

    public ColorSettings Colors { get; }

    public static BrainSettings Build(IEnumerable<BrainSetting> settings, Guid brainId) =>
        new BrainSettings(brainId, new()).ApplyValues(settings, brainId);

    /// <summary>
    /// A copy with the given rows' values in place of these.
    /// </summary>
    public BrainSettings ApplyOverrides(IEnumerable<BrainSetting> overrides, Guid brainId) => Clone().ApplyValues(overrides, brainId);

    public BrainSettings Clone() => new(BrainId, new(_values));

    private BrainSettings ApplyValues(IEnumerable<BrainSetting> settings, Guid brainId)
    {
        var keysById = Enum.GetValues<BrainSettingKey>().Distinct().ToDictionary(k => BrainSetting.GetId(brainId, k));
        foreach (var setting in settings ?? [])
            if (keysById.TryGetValue(setting.Id, out var key))
                _values[key] = setting.Value;
        return this;
    }

    /// <summary>
    /// The view keys a brain tab may set for itself (its own navigation type, plex/content split,
    /// plex place and size, tools panel) instead of sharing the brain's values.
    /// </summary>
    public static readonly IReadOnlySet<BrainSettingKey> TabOverridableSettingKeys = new HashSet<BrainSettingKey>
    {
        BrainSettingKey.Navigation_Type,
        BrainSettingKey.Content_View_Mode, BrainSettingKey.Plex_Location, BrainSettingKey.Plex_Size, BrainSettingKey.Reverse_Plex_Content,
        BrainSettingKey.Navigation_Tree_ContentViewMode, BrainSettingKey.Navigation_Tree_PlexLocation, BrainSettingKey.Navigation_Tree_PlexSize, BrainSettingKey.Navigation_Tree_ReversePlexContent,
        BrainSettingKey.Navigation_Canvas_ContentViewMode, BrainSettingKey.Navigation_Canvas_PlexLocation, BrainSettingKey.Navigation_Canvas_PlexSize, BrainSettingKey.Navigation_Canvas_ReversePlexContent,
        BrainSettingKey.Navigation_Plex_ContentViewMode, BrainSettingKey.Navigation_Plex_PlexLocation, BrainSettingKey.Navigation_Plex_PlexSize, BrainSettingKey.Navigation_Plex_ReversePlexContent,
        BrainSettingKey.Navigation_Cards_ContentViewMode, BrainSettingKey.Navigation_Cards_PlexLocation, BrainSettingKey.Navigation_Cards_PlexSize, BrainSettingKey.Navigation_Cards_ReversePlexContent,
        BrainSettingKey.ToolsPanel_Type, BrainSettingKey.ToolsPanel_Position, BrainSettingKey.ToolsPanel_Hidden,
    };

    /// <summary>
    /// Gives the row the value the current settings have for its key.
    /// </summary>
    public static void SetTabOverridableSettingValue(BrainSettingKey key, BrainSetting setting, BrainSettings currentSettings) =>
        setting.Value = currentSettings.GetValue(key);

    public string GetValue(BrainSettingKey key) => _values.GetValueOrDefault(key);

    public void SetValue(BrainSettingKey key, string value) => _values[key] = value;

    private string GetString(BrainSettingKey key, string defaultValue = null) => _values.TryGetValue(key, out var v) && v != null ? v : defaultValue;
    private bool GetBool(BrainSettingKey key, bool defaultValue) => Utils.ParseBool(GetValue(key), defaultValue);
    private int GetInt(BrainSettingKey key, int defaultValue) => Utils.ParseInt(GetValue(key), defaultValue);
    private double GetDouble(BrainSettingKey key, double defaultValue) => Utils.ParseDouble(GetValue(key), defaultValue);
    private T GetEnum<T>(BrainSettingKey key, T defaultValue) where T : struct, Enum => Utils.ParseEnum(GetValue(key), defaultValue);
    private void Set(BrainSettingKey key, bool value) => _values[key] = value.ToString().ToLowerInvariant();
    private void Set(BrainSettingKey key, int value) => _values[key] = value.ToString(CultureInfo.InvariantCulture);
    private void Set(BrainSettingKey key, double value) => _values[key] = value.ToString(CultureInfo.InvariantCulture);
    private void Set<T>(BrainSettingKey key, T value) where T : struct, Enum => _values[key] = value.AsInt().ToString(CultureInfo.InvariantCulture);

    public string BrainName { get => GetString(BrainSettingKey.BrainName); set => SetValue(BrainSettingKey.BrainName, value); }
    public Guid HomeThoughtId
    {
        get => Guid.TryParse(GetValue(BrainSettingKey.HomeThoughtId), out var id) ? id : Guid.Empty;
        set => SetValue(BrainSettingKey.HomeThoughtId, value.ToString());
    }
    /// <summary>
    /// When the brain's thumbnail was last made; <see cref="DateTime.MinValue"/> when never.
    /// </summary>
    public DateTime ThumbnailDate
    {
        get => DateTime.TryParse(GetValue(BrainSettingKey.ThumbnailDate), CultureInfo.InvariantCulture, DateTimeStyles.RoundtripKind, out var d) ? d : DateTime.MinValue;
        set => SetValue(BrainSettingKey.ThumbnailDate, Utils.GetPersistedDateTimeString(value));
    }
    public BrainVisibility BrainVisibility { get => GetEnum(BrainSettingKey.Visibility, BrainVisibility.Private); set => Set(BrainSettingKey.Visibility, value); }
    public string MinimumVersionRecommended { get => GetString(BrainSettingKey.MinimumVersionRecommended); set => SetValue(BrainSettingKey.MinimumVersionRecommended, value); }
    public string MinimumVersionRequired { get => GetString(BrainSettingKey.MinimumVersionRequired); set => SetValue(BrainSettingKey.MinimumVersionRequired, value); }

    public string FontName { get => GetString(BrainSettingKey.Plex_Font_Name, DefaultFontName); set => SetValue(BrainSettingKey.Plex_Font_Name, value); }
    public string LocalFontName { get => GetString(BrainSettingKey.Plex_Font_Local_Name); set => SetValue(BrainSettingKey.Plex_Font_Local_Name, value); }
    public int PlexFontWeight { get => GetInt(BrainSettingKey.Plex_Font_Weight, 400); set => Set(BrainSettingKey.Plex_Font_Weight, value); }
    public string NotesStyle { get => GetString(BrainSettingKey.Notes_Style); set => SetValue(BrainSettingKey.Notes_Style, value); }
    public string NotesCustomStyle { get => GetString(BrainSettingKey.Notes_CustomStyle); set => SetValue(BrainSettingKey.Notes_CustomStyle, value); }
    public string NotesCustomFontName { get => GetString(BrainSettingKey.Notes_Custom_Font_Name); set => SetValue(BrainSettingKey.Notes_Custom_Font_Name, value); }
    public string MarkdownNotesStyle { get => GetString(BrainSettingKey.Markdown_Notes_Style); set => SetValue(BrainSettingKey.Markdown_Notes_Style, value); }
    public string Wallpaper { get => GetString(BrainSettingKey.Wallpaper); set => SetValue(BrainSettingKey.Wallpaper, value); }
    public ImageLocation WallpaperImageLocation { get => GetEnum(BrainSettingKey.WallpaperImageLocation, ImageLocation.CenterCenter); set => Set(BrainSettingKey.WallpaperImageLocation, value); }

    public SortMethod ThoughtSortMethod { get => GetEnum(BrainSettingKey.ThoughtSortMethod, SortMethod.Name); set => Set(BrainSettingKey.ThoughtSortMethod, value); }
    public bool EmbedLinkedWebPages { get => GetBool(BrainSettingKey.EmbedLinkedWebPages, false); set => Set(BrainSettingKey.EmbedLinkedWebPages, value); }
    public bool HideTagsInPlex { get => GetBool(BrainSettingKey.HideTagsInPlex, false); set => Set(BrainSettingKey.HideTagsInPlex, value); }
    public bool OpenUrlsInSameTarget { get => GetBool(BrainSettingKey.Web_OpenUrlsInSameTarget, false); set => Set(BrainSettingKey.Web_OpenUrlsInSameTarget, value); }
    public bool ShowNav { get => GetBool(BrainSettingKey.Show_Plex, true); set => Set(BrainSettingKey.Show_Plex, value); }
    public NavLocation NavLocation { get => GetEnum(BrainSettingKey.Plex_Location, default(NavLocation)); set => Set(BrainSettingKey.Plex_Location, value); }
    /// <summary>The plex pane's share of the page, in percent (may have decimals).</summary>
    public double PlexSize { get => GetDouble(BrainSettingKey.Plex_Size, 50); set => Set(BrainSettingKey.Plex_Size, value); }
    public bool ForceLayout { get => GetBool(BrainSettingKey.Force_Layout, false); set => Set(BrainSettingKey.Force_Layout, value); }
    public bool StraightLinks { get => GetBool(BrainSettingKey.Straight_Links, false); set => Set(BrainSettingKey.Straight_Links, value); }
    public bool GatherThoughts { get => GetBool(BrainSettingKey.Gather_Thoughts, true); set => Set(BrainSettingKey.Gather_Thoughts, value); }
    /// <summary>In milliseconds.</summary>
    public int AnimationSpeed { get => GetInt(BrainSettingKey.Animation_Speed, 500); set => Set(BrainSettingKey.Animation_Speed, value); }
    public bool HeroImages { get => GetBool(BrainSettingKey.Hero_Images, true); set => Set(BrainSettingKey.Hero_Images, value); }
    public int WanderDelay { get => GetInt(BrainSettingKey.Wander_Delay, 5); set => Set(BrainSettingKey.Wander_Delay, value); }
    public PlexFontSize PlexFontSize { get => GetEnum(BrainSettingKey.Plex_Font_Size, PlexFontSize.Medium); set => Set(BrainSettingKey.Plex_Font_Size, value); }
    public bool Backimator { get => GetBool(BrainSettingKey.Backimator, false); set => Set(BrainSettingKey.Backimator, value); }
    public bool PublicSearch { get => GetBool(BrainSettingKey.Public_Search, false); set => Set(BrainSettingKey.Public_Search, value); }
    public bool OtherBrainsSearch { get => GetBool(BrainSettingKey.Other_Brains_Search, true); set => Set(BrainSettingKey.Other_Brains_Search, value); }
    public AttachmentsViewMode AttachmentsViewMode { get => GetEnum(BrainSettingKey.AttachmentsViewMode, AttachmentsViewMode.Grid); set => Set(BrainSettingKey.AttachmentsViewMode, value); }
    public bool HideNoteIconsInPlex { get => GetBool(BrainSettingKey.HideNoteIconsInPlex, false); set => Set(BrainSettingKey.HideNoteIconsInPlex, value); }
    public bool ShowPastThoughtsList { get => GetBool(BrainSettingKey.Show_Past_Thoughts_List, true); set => Set(BrainSettingKey.Show_Past_Thoughts_List, value); }
    public bool ShowPinsList { get => GetBool(BrainSettingKey.Show_Pins_List, true); set => Set(BrainSettingKey.Show_Pins_List, value); }
    public bool ShowMappedLinks { get => GetBool(BrainSettingKey.Show_Mapped_Links, true); set => Set(BrainSettingKey.Show_Mapped_Links, value); }
    public bool ShowBacklinks { get => GetBool(BrainSettingKey.Show_Backlinks, true); set => Set(BrainSettingKey.Show_Backlinks, value); }
    public bool ShowUnlinkedMentions { get => GetBool(BrainSettingKey.Show_Unlinked_Mentions, true); set => Set(BrainSettingKey.Show_Unlinked_Mentions, value); }
    // Stored "true"/"false" of older data reads as IgnoreCommonWords/None.
    public NotesMentionedThoughtNamesPreferences ShowUnlinkedMentionsInNote
    {
        get => GetValue(BrainSettingKey.Show_Unlinked_Mentions_In_Note)?.Trim().ToLowerInvariant() switch
        {
            "true" => NotesMentionedThoughtNamesPreferences.IgnoreCommonWords,
            var v => Utils.ParseEnum(v, NotesMentionedThoughtNamesPreferences.None),
        };
        set => Set(BrainSettingKey.Show_Unlinked_Mentions_In_Note, value);
    }
    public PlexLayout PlexLayout { get => GetEnum(BrainSettingKey.Plex_Layout, PlexLayout.Normal); set => Set(BrainSettingKey.Plex_Layout, value); }
    public bool CompactAttachments { get => GetBool(BrainSettingKey.Compact_Attachments, false); set => Set(BrainSettingKey.Compact_Attachments, value); }
    public bool DisableToDoList { get => GetBool(BrainSettingKey.Disable_To_Do_List, false); set => Set(BrainSettingKey.Disable_To_Do_List, value); }
    /// <summary>
    /// The view mode of the current navigation type: the brain page keeps it per type (under the
    /// type's own key), so this reads and writes that key.
    /// </summary>
    public ContentViewMode ContentViewMode { get => GetEnum(ContentViewModeKey, ContentViewMode.Split); set => Set(ContentViewModeKey, value); }
    private BrainSettingKey ContentViewModeKey => NavigationType switch
    {
        NavigationType.Tree => BrainSettingKey.Navigation_Tree_ContentViewMode,
        NavigationType.Canvas => BrainSettingKey.Navigation_Canvas_ContentViewMode,
        NavigationType.Cards => BrainSettingKey.Navigation_Cards_ContentViewMode,
        _ => BrainSettingKey.Navigation_Plex_ContentViewMode,
    };
    public bool ReversePlexContent { get => GetBool(BrainSettingKey.Reverse_Plex_Content, false); set => Set(BrainSettingKey.Reverse_Plex_Content, value); }

    // The same four view settings kept per navigation type (tree, canvas, plex, cards).
    public ContentViewMode TreeContentViewMode { get => GetEnum(BrainSettingKey.Navigation_Tree_ContentViewMode, ContentViewMode.Split); set => Set(BrainSettingKey.Navigation_Tree_ContentViewMode, value); }
    public double TreePlexSize { get => GetDouble(BrainSettingKey.Navigation_Tree_PlexSize, 50); set => Set(BrainSettingKey.Navigation_Tree_PlexSize, value); }
    public NavLocation TreeNavLocation { get => GetEnum(BrainSettingKey.Navigation_Tree_PlexLocation, default(NavLocation)); set => Set(BrainSettingKey.Navigation_Tree_PlexLocation, value); }
    public bool TreeReversePlexContent { get => GetBool(BrainSettingKey.Navigation_Tree_ReversePlexContent, false); set => Set(BrainSettingKey.Navigation_Tree_ReversePlexContent, value); }
    public ContentViewMode CanvasContentViewMode { get => GetEnum(BrainSettingKey.Navigation_Canvas_ContentViewMode, ContentViewMode.Split); set => Set(BrainSettingKey.Navigation_Canvas_ContentViewMode, value); }
    public double CanvasPlexSize { get => GetDouble(BrainSettingKey.Navigation_Canvas_PlexSize, 50); set => Set(BrainSettingKey.Navigation_Canvas_PlexSize, value); }
    public NavLocation CanvasNavLocation { get => GetEnum(BrainSettingKey.Navigation_Canvas_PlexLocation, default(NavLocation)); set => Set(BrainSettingKey.Navigation_Canvas_PlexLocation, value); }
    public bool CanvasReversePlexContent { get => GetBool(BrainSettingKey.Navigation_Canvas_ReversePlexContent, false); set => Set(BrainSettingKey.Navigation_Canvas_ReversePlexContent, value); }
    public ContentViewMode PlexContentViewMode { get => GetEnum(BrainSettingKey.Navigation_Plex_ContentViewMode, ContentViewMode.Split); set => Set(BrainSettingKey.Navigation_Plex_ContentViewMode, value); }
    public double PlexPlexSize { get => GetDouble(BrainSettingKey.Navigation_Plex_PlexSize, 50); set => Set(BrainSettingKey.Navigation_Plex_PlexSize, value); }
    public NavLocation PlexNavLocation { get => GetEnum(BrainSettingKey.Navigation_Plex_PlexLocation, default(NavLocation)); set => Set(BrainSettingKey.Navigation_Plex_PlexLocation, value); }
    public bool PlexReversePlexContent { get => GetBool(BrainSettingKey.Navigation_Plex_ReversePlexContent, false); set => Set(BrainSettingKey.Navigation_Plex_ReversePlexContent, value); }
    public ContentViewMode CardsContentViewMode { get => GetEnum(BrainSettingKey.Navigation_Cards_ContentViewMode, ContentViewMode.Split); set => Set(BrainSettingKey.Navigation_Cards_ContentViewMode, value); }
    public double CardsPlexSize { get => GetDouble(BrainSettingKey.Navigation_Cards_PlexSize, 50); set => Set(BrainSettingKey.Navigation_Cards_PlexSize, value); }
    public NavLocation CardsNavLocation { get => GetEnum(BrainSettingKey.Navigation_Cards_PlexLocation, default(NavLocation)); set => Set(BrainSettingKey.Navigation_Cards_PlexLocation, value); }
    public bool CardsReversePlexContent { get => GetBool(BrainSettingKey.Navigation_Cards_ReversePlexContent, false); set => Set(BrainSettingKey.Navigation_Cards_ReversePlexContent, value); }
    public int PlexColumnWidth { get => GetInt(BrainSettingKey.Plex_Column_Width, 200); set => Set(BrainSettingKey.Plex_Column_Width, value); }
    public int PlexThoughtSpacing { get => GetInt(BrainSettingKey.Plex_Thought_Spacing, 100); set => Set(BrainSettingKey.Plex_Thought_Spacing, value); }
    public ExpandTruncatedThoughtsDirection ExpandTruncatedThoughtDirection { get => GetEnum(BrainSettingKey.Expand_Truncated_Thought_Direction, ExpandTruncatedThoughtsDirection.Vertically); set => Set(BrainSettingKey.Expand_Truncated_Thought_Direction, value); }
    public int NotesTextScalePercent { get => GetInt(BrainSettingKey.Notes_Text_Scale, 100); set => Set(BrainSettingKey.Notes_Text_Scale, value); }
    public TagTextVisibility TagTextVisibility { get => GetEnum(BrainSettingKey.Tag_Text_Visibility, TagTextVisibility.AlwaysShow); set => Set(BrainSettingKey.Tag_Text_Visibility, value); }
    public TagIconVisibility TagIconVisibility { get => GetEnum(BrainSettingKey.Tag_Icon_Visibility, TagIconVisibility.AlwaysShow); set => Set(BrainSettingKey.Tag_Icon_Visibility, value); }
    public double NotesLineHeight { get => GetDouble(BrainSettingKey.Notes_Line_Height, 1.5); set => Set(BrainSettingKey.Notes_Line_Height, value); }
    public int PlexFontScalePercent { get => NormalizePlexFontScalePercent(GetInt(BrainSettingKey.Plex_Font_Scale, GetPlexFontScalePercentForPreset(PlexFontSize))); set => Set(BrainSettingKey.Plex_Font_Scale, value); }
    public int PinnedAndPastThoughtsListFontScalePercent { get => GetInt(BrainSettingKey.Pinned_Past_Thoughts_List_Font_Scale, 100); set => Set(BrainSettingKey.Pinned_Past_Thoughts_List_Font_Scale, value); }
    public bool ContextSensitiveThoughtNames { get => GetBool(BrainSettingKey.Context_Sensitive_Thought_Names, false); set => Set(BrainSettingKey.Context_Sensitive_Thought_Names, value); }
    public int PinnedThoughtsListMaxWidth { get => GetInt(BrainSettingKey.Pinned_Thoughts_List_Max_Width, 250); set => Set(BrainSettingKey.Pinned_Thoughts_List_Max_Width, value); }
    public int PastThoughtsListMaxWidth { get => GetInt(BrainSettingKey.Past_Thoughts_List_Max_Width, 250); set => Set(BrainSettingKey.Past_Thoughts_List_Max_Width, value); }
    public NavigationType NavigationType { get => GetEnum(BrainSettingKey.Navigation_Type, NavigationType.Plex); set => Set(BrainSettingKey.Navigation_Type, value); }
    public ToolsPanelType ToolsPanelType { get => GetEnum(BrainSettingKey.ToolsPanel_Type, default(ToolsPanelType)); set => Set(BrainSettingKey.ToolsPanel_Type, value); }
    /// <summary>In percent (may have decimals).</summary>
    public double ToolsPanelPosition { get => GetDouble(BrainSettingKey.ToolsPanel_Position, 50); set => Set(BrainSettingKey.ToolsPanel_Position, value); }
    public bool ToolsPanelHidden { get => GetBool(BrainSettingKey.ToolsPanel_Hidden, false); set => Set(BrainSettingKey.ToolsPanel_Hidden, value); }
    /// <summary>In percent.</summary>
    public int NavBackgroundOpacity { get => GetInt(BrainSettingKey.Nav_Background_Opacity, 100); set => Set(BrainSettingKey.Nav_Background_Opacity, value); }
    public NavBackgroundSource NavBackgroundSource { get => GetEnum(BrainSettingKey.Nav_Background_Source, default(NavBackgroundSource)); set => Set(BrainSettingKey.Nav_Background_Source, value); }
    public bool HideAttachmentCountInPlex { get => GetBool(BrainSettingKey.HideAttachmentCountInPlex, false); set => Set(BrainSettingKey.HideAttachmentCountInPlex, value); }
    public bool ShowTextLineNumbers { get => GetBool(BrainSettingKey.Show_Text_Line_Numbers, false); set => Set(BrainSettingKey.Show_Text_Line_Numbers, value); }
    /// <summary>In percent; see <see cref="PlexFillOpacityDecimal"/>.</summary>
    public int PlexFillOpacity { get => GetInt(BrainSettingKey.Plex_Fill_Opacity, 50); set => Set(BrainSettingKey.Plex_Fill_Opacity, value); }
    public double PlexFillOpacityDecimal => PlexFillOpacity / 100.0;
    public int PlexLinkThickness { get => GetInt(BrainSettingKey.Plex_Link_Thickness, 100); set => Set(BrainSettingKey.Plex_Link_Thickness, value); }
    public int PlexLinkOpacity { get => GetInt(BrainSettingKey.Plex_Link_Opacity, 100); set => Set(BrainSettingKey.Plex_Link_Opacity, value); }
    public PlexBackgroundGradientStyle PlexBackgroundGradientStyle { get => GetEnum(BrainSettingKey.Plex_Background_Gradient_Style, default(PlexBackgroundGradientStyle)); set => Set(BrainSettingKey.Plex_Background_Gradient_Style, value); }
    public bool IgnoreCommonWordsInMentions { get => GetBool(BrainSettingKey.Ignore_Common_Words_In_Mentions, true); set => Set(BrainSettingKey.Ignore_Common_Words_In_Mentions, value); }

    /// <summary>
    /// The animated background's settings, kept as JSON. Changes made to the returned object are
    /// kept once it is assigned back.
    /// </summary>
    public BackimatorSettings BackimatorConfig
    {
        get
        {
            var json = GetValue(BrainSettingKey.Backimator_Settings);
            try
            {
                return string.IsNullOrEmpty(json) ? new BackimatorSettings() : JsonConvert.DeserializeObject<BackimatorSettings>(json) ?? new BackimatorSettings();
            }
            catch (JsonException)
            {
                return new BackimatorSettings();
            }
        }
        set => SetValue(BrainSettingKey.Backimator_Settings, JsonConvert.SerializeObject(value));
    }

    public static int NormalizePlexFontScalePercent(int percent) => Math.Clamp(percent, MinPlexFontScalePercent, MaxPlexFontScalePercent);

    public static int GetPlexFontScalePercentForPreset(PlexFontSize size) => PresetPercents[Math.Clamp((int)size, 0, PresetPercents.Length - 1)];

    /// <summary>
    /// The preset nearest to the percentage.
    /// </summary>
    public static PlexFontSize GetPresetForPlexFontScalePercent(int percent) =>
        (PlexFontSize)Enumerable.Range(0, PresetPercents.Length).MinBy(i => Math.Abs(PresetPercents[i] - percent));

    /// <summary>
    /// Row height in pixels of the plex's thought rows: 30 at 100 %.
    /// </summary>
    public static int GetRowHeightForPlexFontScalePercent(int percent) => (int)Math.Round(30 * NormalizePlexFontScalePercent(percent) / 100.0);

    /// <summary>
    /// Narrow layouts show the plex text a fifth smaller, never below the minimum.
    /// </summary>
    public static int GetResponsivePlexFontPercent(int percent, bool isNarrow) =>
        isNarrow ? NormalizePlexFontScalePercent((int)Math.Round(percent * 0.8)) : NormalizePlexFontScalePercent(percent);

    public static readonly BrainSettingKey[] ColorSettingKeys =
    [
        BrainSettingKey.Plex_Color_BackgroundCenter, BrainSettingKey.Plex_Color_BackgroundTopBottom, BrainSettingKey.Plex_Color_ThoughtText,
        BrainSettingKey.Plex_Color_ThoughtActiveOutline, BrainSettingKey.Plex_Color_ThoughtHighlightOutline, BrainSettingKey.Plex_Color_GateNormal,
        BrainSettingKey.Plex_Color_GateHighlighted, BrainSettingKey.Plex_Color_LinkNormal, BrainSettingKey.Plex_Color_LinkHighlighted,
        BrainSettingKey.Plex_Color_ThoughtActiveRotatingIndicator, BrainSettingKey.Plex_Color_ThoughtFocusedResizeCircle,
        BrainSettingKey.Plex_Color_ScrollBarFill, BrainSettingKey.Plex_Color_ScrollBarOutline, BrainSettingKey.Plex_Color_ScrollBarHighlighted,
        BrainSettingKey.Plex_Color_ThoughtSelectionOutline, BrainSettingKey.Plex_Color_ThoughtTextShadow, BrainSettingKey.Plex_Color_ThoughtBackground,
    ];

    /// <summary>
    /// The brain's colours. Stored as ARGB numbers (or "#RRGGBB" text); <see cref="colorData"/>
    /// holds them by key for themes to copy.
    /// </summary>
    public class ColorSettings
    {
        private static readonly Dictionary<BrainSettingKey, int> Defaults = new()
        {
            [BrainSettingKey.Plex_Color_BackgroundCenter] = unchecked((int)0xFF2B3A4A),
            [BrainSettingKey.Plex_Color_BackgroundTopBottom] = unchecked((int)0xFF141C24),
            [BrainSettingKey.Plex_Color_ThoughtText] = unchecked((int)0xFFFFFFFF),
            [BrainSettingKey.Plex_Color_ThoughtActiveOutline] = unchecked((int)0xFFFFD700),
            [BrainSettingKey.Plex_Color_ThoughtHighlightOutline] = unchecked((int)0xFF6FB1FF),
            [BrainSettingKey.Plex_Color_GateNormal] = unchecked((int)0xFF8FA3B8),
            [BrainSettingKey.Plex_Color_GateHighlighted] = unchecked((int)0xFFFFD700),
            [BrainSettingKey.Plex_Color_LinkNormal] = unchecked((int)0xFF6F8BA6),
            [BrainSettingKey.Plex_Color_LinkHighlighted] = unchecked((int)0xFFFFD700),
            [BrainSettingKey.Plex_Color_ThoughtActiveRotatingIndicator] = unchecked((int)0xFFFFD700),
            [BrainSettingKey.Plex_Color_ThoughtFocusedResizeCircle] = unchecked((int)0xFF6FB1FF),
            [BrainSettingKey.Plex_Color_ScrollBarFill] = unchecked((int)0x806F8BA6),
            [BrainSettingKey.Plex_Color_ScrollBarOutline] = unchecked((int)0xFF6F8BA6),
            [BrainSettingKey.Plex_Color_ScrollBarHighlighted] = unchecked((int)0xFFFFD700),
            [BrainSettingKey.Plex_Color_ThoughtSelectionOutline] = unchecked((int)0xFF00C8FF),
            [BrainSettingKey.Plex_Color_ThoughtTextShadow] = unchecked((int)0xFF000000),
            [BrainSettingKey.Plex_Color_ThoughtBackground] = 0x00000000,
            [BrainSettingKey.Notes_Color_Background] = unchecked((int)0xFFFFFFFF),
            [BrainSettingKey.Notes_Color_Foreground] = unchecked((int)0xFF000000),
        };

        private readonly BrainSettings _owner;

        public ColorSettings() : this(new BrainSettings(Guid.Empty, new()))
        {
        }

        internal ColorSettings(BrainSettings owner) => _owner = owner;

        /// <summary>
        /// Every colour setting by key, as ARGB. Assigning stores each given colour.
        /// </summary>
        public Dictionary<BrainSettingKey, int> colorData
        {
            get => Defaults.Keys.ToDictionary(k => k, k => GetColor(k).ToArgb());
            set
            {
                foreach (var (key, argb) in value ?? [])
                    SetColor(key, Color.FromArgb(argb));
            }
        }

        public Color GetColor(BrainSettingKey key)
        {
            var fallback = Color.FromArgb(Defaults.GetValueOrDefault(key, unchecked((int)0xFF000000)));
            var text = _owner.GetValue(key);
            if (string.IsNullOrWhiteSpace(text))
                return fallback;
            return int.TryParse(text, NumberStyles.Integer, CultureInfo.InvariantCulture, out var argb) ? Color.FromArgb(argb) : Color.FromHexString(text, fallback);
        }

        public void SetColor(BrainSettingKey key, Color color) => _owner.SetValue(key, color.ToArgb().ToString(CultureInfo.InvariantCulture));

        public Color PlexBackgroundCenter { get => GetColor(BrainSettingKey.Plex_Color_BackgroundCenter); set => SetColor(BrainSettingKey.Plex_Color_BackgroundCenter, value); }
        public Color PlexBackgroundTopBottom { get => GetColor(BrainSettingKey.Plex_Color_BackgroundTopBottom); set => SetColor(BrainSettingKey.Plex_Color_BackgroundTopBottom, value); }
        public Color ThoughtText { get => GetColor(BrainSettingKey.Plex_Color_ThoughtText); set => SetColor(BrainSettingKey.Plex_Color_ThoughtText, value); }
        public Color ThoughtActiveOutline { get => GetColor(BrainSettingKey.Plex_Color_ThoughtActiveOutline); set => SetColor(BrainSettingKey.Plex_Color_ThoughtActiveOutline, value); }
        public Color ThoughtHighlightOutline { get => GetColor(BrainSettingKey.Plex_Color_ThoughtHighlightOutline); set => SetColor(BrainSettingKey.Plex_Color_ThoughtHighlightOutline, value); }
        public Color GateNormal { get => GetColor(BrainSettingKey.Plex_Color_GateNormal); set => SetColor(BrainSettingKey.Plex_Color_GateNormal, value); }
        public Color GateHighlighted { get => GetColor(BrainSettingKey.Plex_Color_GateHighlighted); set => SetColor(BrainSettingKey.Plex_Color_GateHighlighted, value); }
        public Color LinkNormal { get => GetColor(BrainSettingKey.Plex_Color_LinkNormal); set => SetColor(BrainSettingKey.Plex_Color_LinkNormal, value); }
        public Color LinkHighlighted { get => GetColor(BrainSettingKey.Plex_Color_LinkHighlighted); set => SetColor(BrainSettingKey.Plex_Color_LinkHighlighted, value); }
        public Color ThoughtActiveRotatingIndicator { get => GetColor(BrainSettingKey.Plex_Color_ThoughtActiveRotatingIndicator); set => SetColor(BrainSettingKey.Plex_Color_ThoughtActiveRotatingIndicator, value); }
        public Color ThoughtActiveResizeCircle { get => GetColor(BrainSettingKey.Plex_Color_ThoughtFocusedResizeCircle); set => SetColor(BrainSettingKey.Plex_Color_ThoughtFocusedResizeCircle, value); }
        public Color ScrollBarFill { get => GetColor(BrainSettingKey.Plex_Color_ScrollBarFill); set => SetColor(BrainSettingKey.Plex_Color_ScrollBarFill, value); }
        public Color ScrollBarOutline { get => GetColor(BrainSettingKey.Plex_Color_ScrollBarOutline); set => SetColor(BrainSettingKey.Plex_Color_ScrollBarOutline, value); }
        public Color ScrollBarHighlighted { get => GetColor(BrainSettingKey.Plex_Color_ScrollBarHighlighted); set => SetColor(BrainSettingKey.Plex_Color_ScrollBarHighlighted, value); }
        public Color ThoughtSelectionOutline { get => GetColor(BrainSettingKey.Plex_Color_ThoughtSelectionOutline); set => SetColor(BrainSettingKey.Plex_Color_ThoughtSelectionOutline, value); }
        public Color ThoughtTextShadow { get => GetColor(BrainSettingKey.Plex_Color_ThoughtTextShadow); set => SetColor(BrainSettingKey.Plex_Color_ThoughtTextShadow, value); }
        public Color ThoughtBackground { get => GetColor(BrainSettingKey.Plex_Color_ThoughtBackground); set => SetColor(BrainSettingKey.Plex_Color_ThoughtBackground, value); }
        public Color NotesBackground { get => GetColor(BrainSettingKey.Notes_Color_Background); set => SetColor(BrainSettingKey.Notes_Color_Background, value); }
        public Color NotesForeground { get => GetColor(BrainSettingKey.Notes_Color_Foreground); set => SetColor(BrainSettingKey.Notes_Color_Foreground, value); }

        /// <summary>
        /// The mean of the plex background's centre and edge colours.
        /// </summary>
        public Color CalculatedAverageBackgroundColor
        {
            get
            {
                Color a = PlexBackgroundCenter, b = PlexBackgroundTopBottom;
                return Color.FromArgb((a.A + b.A) / 2, (a.R + b.R) / 2, (a.G + b.G) / 2, (a.B + b.B) / 2);
            }
        }
    }

    public enum BackimatorWaveType
    {
        Wave = 0,
        Circle = 1,
    }

    /// <summary>
    /// Settings of the animated background, handed as they are to its script.
    /// </summary>
    public class BackimatorSettings
    {
        public string ActivePresetName { get; set; } = "Custom";
        /// <summary>Named presets as (name, settings JSON); none are shipped with this build.</summary>
        [JsonIgnore]
        public List<(string, string)> Presets { get; } = new();
        public BackimatorWaveType WaveType { get; set; }
        public int WaveCount { get; set; } = 3;
        public int TrailColor1 { get; set; } = unchecked((int)0xFF3FA9F5);
        public int TrailColor2 { get; set; } = unchecked((int)0xFF7B61FF);
        public int TrailColor3 { get; set; } = unchecked((int)0xFFFF5E8A);
        public int TrailColor4 { get; set; } = unchecked((int)0xFFFFB23F);
        public int TrailColor5 { get; set; } = unchecked((int)0xFF3FF5A9);
        public double Pace { get; set; } = 1;
        public double ChangeTime { get; set; } = 10;
        public int MaxHistory { get; set; } = 30;
        public int HistoryInterval { get; set; } = 2;
        public double TrailWidth { get; set; } = 2;
        public double TrailAlpha { get; set; } = 0.5;
        public double TrailBlur { get; set; }
        public double MainBlur { get; set; }
        public double Friction { get; set; } = 0.9;
        public double MaxVelocity { get; set; } = 2;
        public double Squareness { get; set; }
        public double XDrift { get; set; }
        public double YDrift { get; set; }
        public int CircleSlices { get; set; } = 6;
        public double CircleRadius { get; set; } = 100;
        public double CircleDeform { get; set; }
        public double CircleExpand { get; set; }
        public double CircleRotation { get; set; }
        public double CircleTrailRotation { get; set; }
        public double CircleXDrift { get; set; }
        public double CircleYDrift { get; set; }
        /// <summary>In milliseconds.</summary>
        public int FadeInDuration { get; set; }
    }
}
