/*
 * Holds process-wide editor settings as public static fields that start with their default values,
 * so any code can read or assign them without creating an instance. Every field except
 * DefaultLineSpacing is writable, and because they are plain fields rather than properties,
 * nothing validates a new value or announces the change. A caller sees a new value only when it
 * next reads the field. The SkiaSharp import is needed for the type of the pasted-image encoding
 * format.
 */
using SkiaSharp;
namespace Keza
{
    public static class KezaPreferences
    {
        #region CONFIGURABLE
        /// <summary>
        /// The base string ends with a slash, so a file name can be appended directly without
        /// adding a separator.
        /// </summary>
        public static string FontDownloadBase = "https://fonts.example/GoogleFontZips/";
        public static int ColumnWidth = 600;

        public static bool AnimateCursorMovement = true;

        public static bool AnimateCursorDuringTyping = true;

        public static bool ShowCursorTrail = true;
        public static bool DisablePointerSelectModes = false;
        public static bool MoveRightByWordIncludesSpace = true;
        public static bool HighlightLinesOnHover = true;
        public static bool AlwaysShowOutlineCollapseButtons = false;
        public static bool JoinAdjacentLinesIntoParagraph = false;
        public static bool AllowCursorLeftOfTabs = true;
        public static bool ShowMarkedTextWithUnderline = false;
        public static bool AutoSmartQuotes = false;
        public static bool ShowTableControls = false;
        public static bool SavePastedHtmlImagesLocally = true;
        public static bool RemoveDoubleNewlinesWhenPastingFromWord = true;
        public static bool MoveTextWhenDraggingBetweenSections = false;
        public static bool ColorCodeLinksInPlainText = false;
        public static bool EmailAndPhoneNumberRecognition = true;
        public static bool UseUnderscoreForItalics = false;
        /// <summary>
        /// Text and images get separate defaults: text starts left-aligned while images start
        /// centered.
        /// </summary>
        public static Justification DefaultJustification = Justification.Left;
        public static Justification DefaultImageJustification = Justification.Center;
        public static string DefaultImageFolderName = "Images";
        public static string FontFolderPath = "Fonts";
        public static string TempFolderPath = "Temp";

        /// <summary>
        /// Nothing ties this field to PastedImageSaveFormatExtension, so changing the format leaves
        /// the extension string unchanged. Set both together if the extension should match the
        /// encoding.
        /// </summary>
        public static SKEncodedImageFormat PastedImageSaveFormat = SKEncodedImageFormat.Webp;
        public static string PastedImageSaveFormatExtension = "webp";
        /// <summary>
        /// SkiaSharp encoders take quality on a 0 to 100 scale, so 100 is the highest setting.
        /// Values outside that range are not clamped here.
        /// </summary>
        public static int PastedImageSaveQuality = 100;
        public static bool ScaleImagesToFitInsideSquare = false;

        public static string InterfaceLanguage = "Auto-detected";
        public static ClickingLinksInNotesPreferences ClickingLinksInNotes = ClickingLinksInNotesPreferences.MovesCursor;
        public static bool SearchTags = false;
        public static bool ToggleHideSystemTextOnFocusChange = false;
        public static bool MoveCursorOnRightClick = true;
        public static bool SelectIncorrectWordWhenTapped = false;
        public static bool ShouldUseLargeTouchTargets = false;
        public static SelectionDragHandlesStyle SelectionDragHandles = SelectionDragHandlesStyle.None;
        /// <summary>
        /// At 300 dots per inch, an 8.5 by 11 inch page comes to 2550 by 3300 pixels.
        /// </summary>
        public static int PdfRasterDpi = 300;
        public static bool EnableWidowAndOrphanProtection = true;
        public static bool EnableOrphanHeaderProtection = true;

        public static float EmojiHeightModifier = 1.6f;

        /// <summary>
        /// This is the only readonly field: the static initializer sets it once, and it cannot be
        /// reassigned at run time.
        /// </summary>
        public static readonly float DefaultLineSpacing = 1.2f;

        #region User Experience

        public static bool ReplaceURLWithTitle = true;
        public static bool HideLinkIconsWhenOutOfBounds = true;
        public static bool RequireModifiedKeyToFollowLinkWhenEditing = true;
        public static bool ShowLinkTargetPopupWindow = true;
        public static bool OutlineBrainLinks = false;
        public static bool UnderlineNonBrainLinks = true;
        public static bool OutlineRecognizedText = false;
        public static bool AllowDeletionOfCollapsedTextViaBackspaceAndDeleteKeys = false;
        public static bool ShowCollapseButtonsOnMouseOver = true;
        public static bool ShowAllCollapseButtonsOnMouseOver = true;
        /// <summary>
        /// No bound is enforced here, so zero or negative counts are accepted as they are.
        /// </summary>
        public static int SpacesPerTabForCodeSections = 4;
        /// <summary>
        /// The default of 300 seconds is five minutes.
        /// </summary>
        public static int SecondsUntilImageResourceRelease = 300;
        public static bool UseTextShaping = true;
        public static bool UseFakeClipboard = false;
        public static bool BlinkCursor = true;
        public static bool UseHardwareRendering = true;
        #endregion
        #endregion
    }
}
