/*
 * A Blazor dialog that turns the notes of one or more thoughts, or one attachment's markdown, into
 * a printed page or a saved PDF, HTML, Markdown or Text file. Each Show method sets the mode,
 * loads the stored user settings, rebuilds the theme and its CSS, regenerates the preview and then
 * opens the dialog. SetupTheme has to run before GetCssHeader and before anything else that reads
 * _theme. GenerateMarkdownContent assembles one markdown string that feeds the live preview and
 * every print and save path. HTML-based outputs then pass through the converter, command-character
 * stripping and WrapHtmlWithCssAndStructure before the injected bridge prints or saves them. The
 * option controls are built by hand in BuildRenderTree and write straight into private fields, and
 * the settings are stored again on submit and on cancel.
 */
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using Keza.Model;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using WelreLio.Core;
using WelreLio.Core.Model;
using WelreLio.Sys;
using Venus;
using Venus.Controls;
using Venus.Controls.Dialogs;
using Venus.Model;
using VulcanShared.Control;
using VulcanShared.Helpers;
using VulcanShared.Model;
using VulcanShared.Services;
using Logger = WelreLio.Sys.Logging.LogManager;
using LogMessage = WelreLio.Sys.Logging.LogMessage;

namespace VulcanShared.Controls.Dialogs
{
    /// <summary>
    /// Dialog for creating/exporting documents from Notes
    /// </summary>
    public class CreateDocumentDialog : VenusComponentBase
    {
        /// <summary>
        /// Supplies the brain context, the content-area theme and the brain settings used
        /// throughout the dialog. Only UpdatePreview returns early when BrainContext is missing.
        /// The markdown, link, filename and export methods dereference it directly, so they expect
        /// a brain to be open.
        /// </summary>
        [CascadingParameter]
        public IInteractionContext InteractionContext { get; set; }
        
        [Inject]
        private VulcanJS VulcanJS { get; set; }
        
        [Inject]
        private VulcanConfiguration VulcanConfiguration { get; set; }

        [Inject]
        private IFileOpener FileOpener { get; set; }

        /// <summary>
        /// Supplies the printer list and receives the finished documents for printing, for PDF
        /// export and for saving HTML, Markdown and Text. A returned file path that is null or
        /// empty is treated as "no file created" by every exporter.
        /// </summary>
        [Inject]
        private IDekuBridge DekuBridge { get; set; }

        [Inject]
        private WelreLio.Client.IClientLogic ClientLogic { get; set; }

        [Inject]
        private VenusSession VenusSession { get; set; }

        /// <summary>
        /// The instance converts markdown to HTML and reports which custom fonts it found. The CSS
        /// header comes from a static method of the same type, called in GetCssHeader.
        /// </summary>
        [Inject]
        private MarkdownToHtmlConverter MarkdownConverter { get; set; }

        [Inject]
        private VulcanClientInfo ClientInfo { get; set; }

        [Inject]
        private ILocalizer Localizer { get; set; }

        private static readonly WelreLio.Sys.Logging.ILogger logger = Logger.GetLogger(typeof(CreateDocumentDialog).FullName);

        /// <summary>
        /// Added to the render tree next to the theme CSS on every render.
        /// WrapHtmlWithCssAndStructure does not include it, so table-of-contents links are disabled
        /// in the preview but not in printed or saved documents.
        /// </summary>
        private const string PreviewStyle = "<style>\n    /* Disable TOC links in preview only */\n    .document-preview .ql-toc a {\n        pointer-events: none;\n        cursor: default;\n        text-decoration: none;\n    }\n</style>\n\n";

        /// <summary>
        /// Inline icon markup for the refresh-printers button, added as raw markup in
        /// BuildPrintOptions.
        /// </summary>
        private const string RefreshIconSvg = "<svg class=\"w-4 h-4\" fill=\"none\" stroke=\"currentColor\" viewBox=\"0 0 24 24\"><path stroke-linecap=\"round\" stroke-linejoin=\"round\" stroke-width=\"2\" d=\"M4 4v5h.582m15.356 2A8.001 8.001 0 004.582 9m0 0H9m11 11v-5h-.581m0 0a8.003 8.003 0 01-15.357-2m15.357 2H15\"></path></svg>";

        /// <summary>
        /// The thoughts to output, in the order their content appears. Each Show method replaces
        /// the list. ShowForAttachmentAsync sets it to empty, which hides the multi-thought options
        /// and makes GetDefaultFileNameAsync fall back to the attachment name.
        /// </summary>
        private List<Guid> _thoughtIds = new();
        
        // Dialog mode
        private enum DialogMode { Export, Print }
        /// <summary>
        /// Decides the title, the submit label, which option groups render and which branch
        /// OnSubmitAsync takes. It also selects which white-page setting key
        /// SaveSettingsToUserSettings writes.
        /// </summary>
        private DialogMode _mode = DialogMode.Export;
        /// <summary>
        /// Filled by the reference capture in BuildRenderTree, so it is null until the first
        /// render. Every Show and Hide call uses the null-conditional operator and does nothing
        /// while it is null.
        /// </summary>
        private BaseDialog _dialog;
        private Attachment _attachment; // When non-null, exporting an attachment (subset of features)
        /// <summary>
        /// When this is non-empty during an attachment export, GenerateMarkdownContent returns it
        /// unchanged and skips titles, labels, the TOC marker, separators and the links footer.
        /// </summary>
        private string _attachmentMarkdown; // Markdown content for attachment export

        // Check modes
        private bool IsPrintMode => _mode == DialogMode.Print;
        
        // Print-specific properties
        private PrinterInfo[] _availablePrinters = Array.Empty<PrinterInfo>();
        /// <summary>
        /// Holds the localized default-printer label first, followed by one display name per
        /// available printer. UpdatePrinterOptions rebuilds it whenever the printer list is loaded
        /// or refreshed.
        /// </summary>
        private List<string> _printerOptions = new();
        private string _selectedPrinterDisplay = "";  // Holds the display name shown in UI
        private string _selectedPrinterName = null;    // null means use default printer
        private bool _printColor = true;  // True = color, False = black & white
        /// <summary>
        /// The copies input only writes to this field when the text parses to a whole number of at
        /// least 1. LoadSettingsFromUserSettings does not touch it, so the value carries over
        /// between openings of the dialog.
        /// </summary>
        private int _printCopies = 1;
        
        // Common properties for both modes
        private string _currentFormat = "PDF";
        /// <summary>
        /// These strings double as the internal format keys. The preview, export and
        /// option-visibility branches compare _currentFormat against them exactly, so they are
        /// shown as they are and are not localized.
        /// </summary>
        private List<string> _formatOptions = new() { "PDF", "HTML", "Markdown", "Text" };

        // Shared settings
        private bool _includeTitle;          // NotesExportThoughtTitles
        private bool _includeLabel;          // NotesExportThoughtLabels
        private bool _includeLinksAndMentions; // NotesExportLinksAndMentions
        private bool _includeHorizontalRules; // NotesExportHorizontalRules
        private bool _useWebUrls;            // NotesExportWebThoughtUrls
        private bool _forceWhitePage;        // NotesExportForceWhitePage (for export) or NotesPrintForceWhitePage (for print)
        private bool _printForceWhitePage;   // NotesPrintForceWhitePage
        private string _pageSize = "Letter"; // NotesExportPageSize
        /// <summary>
        /// Maps each display label to the stored page-size key. OnPageSizeChanged looks up by
        /// label. The _pageSizeDisplay property searches by value to find the label for the current
        /// key, and falls back to the Letter label.
        /// </summary>
        private Dictionary<string, string> _pageSizeMap = new() { { "Letter (8.5\" × 11\")", "Letter" }, { "A4", "A4" }, { "Legal (8.5\" × 14\")", "Legal" }, { "A3", "A3" }, { "A5", "A5" }, { "Tabloid (11\" × 17\")", "Tabloid" } };
        /// <summary>
        /// The menu order of the page-size select. Each entry must equal a key of _pageSizeMap
        /// exactly, otherwise OnPageSizeChanged's lookup fails and the selection is ignored.
        /// </summary>
        private List<string> _pageSizeOptions = new() { "Letter (8.5\" × 11\")", "A4", "Legal (8.5\" × 14\")", "A3", "A5", "Tabloid (11\" × 17\")" };
        private bool _landscape;             // NotesExportPageOrientationLandscape
        private int _fontSize = 100;         // NotesExportFontSize
        private double _marginSize = 1.0;    // NotesExportMarginSize - stored in inches, shown in cm for A3/A4/A5
        /// <summary>
        /// True for any page size other than Letter, Legal and Tabloid.
        /// LoadSettingsFromUserSettings and OnPageSizeChanged recompute it. RenderMarginSlider uses
        /// it to choose the slider range, step and unit label.
        /// </summary>
        private bool _useMetricMargins = true; // Track which unit system we're using for margins
        private bool _includePageBreaks;     // NotesExportNewPageForEachThought
        private bool _insertTableOfContents; // NotesExportMultiThoughtTableOfContents
        private bool _convertToCommonMark;   // NotesExportConvertToCommonmark (markdown/text only)
        private string _pageNumberLocation = "None"; // NotesExportPageNumberLocation
        /// <summary>
        /// Localized labels for the page-number select. _pageNumberLocation holds one of these
        /// labels, not the stored key. SaveSettingsToUserSettings and ExportToPdfAsync map the
        /// label back by comparing it with the localizer output.
        /// </summary>
        private List<string> _pageNumberLocationOptions = new();
        private string _afterCreationAction = "ShowInFolder"; // NotesExportAfterCreationAction
        /// <summary>
        /// Localized after-creation labels. Which labels appear depends on the mobile check in
        /// LoadSettingsFromUserSettings. HandleFileAfterCreation and SaveSettingsToUserSettings
        /// compare _afterCreationAction against the same localized strings.
        /// </summary>
        private List<string> _afterCreationOptions = new();
        private MarkupString _cssHeader; // CSS from theme (using Quill for WYSIWYG)
        /// <summary>
        /// Raw HTML shown in the preview panel through a MarkupString. An empty string makes
        /// BuildDialogContent show the placeholder text instead.
        /// </summary>
        private string _previewContent = "";
        private HashSet<string> _customFontFamilies; // Track unsupported font families found in theme
        /// <summary>
        /// Parsed from the context theme by SetupTheme and stays null when no theme is available.
        /// Print, PDF, the locale defaults and the HTML wrapper all read its color strings
        /// directly.
        /// </summary>
        private Ixlerio.View.Theme _theme;
        
        // Display for page size in PDF/Print mode
        private string _pageSizeDisplay => _pageSizeMap.FirstOrDefault(x => x.Value == _pageSize).Key ?? "Letter (8.5\" × 11\")";
        
        // Helper to check if page breaks option should be enabled (for PDF/Print modes)
        private bool PageBreaksEnabled => _includePageBreaks && (_currentFormat == "PDF" || IsPrintMode);

        /// <summary>
        /// True in print mode, and for PDF when the backend is Mac or iOS. In that case the TOC
        /// checkbox is hidden, GenerateMarkdownContent adds no [/toc/] marker, and markers already
        /// inside notes are removed.
        /// </summary>
        private bool ShouldHideTableOfContentsOption =>
            (BackendPlatformInfo.IsMacOrIos && string.Equals(_currentFormat, "PDF", StringComparison.OrdinalIgnoreCase)) ||
            IsPrintMode;
        
        // Computed properties based on mode
        private string DialogTitle => IsPrintMode ? Localizer["Dialog.CreateDocument.PrintTitle"] : Localizer["Dialog.CreateDocument.Title"];
        private string SubmitButtonLabel => IsPrintMode ? Localizer["Dialog.CreateDocument.Print"] : Localizer["Dialog.CreateDocument.Save"];
        /// <summary>
        /// Set by ShowForAttachmentAsync. It hides the thought-only checkboxes and makes the
        /// filename and the markdown come from the attachment.
        /// </summary>
        private bool IsExportingAttachment => _attachment != null;

        /// <summary>
        /// Adds no work to the base initialization; all dialog state is prepared by the Show
        /// methods each time the dialog is opened.
        /// </summary>
        protected override async Task InitializeAsync()
        {
            await base.InitializeAsync();
        }

        /// <summary>
        /// Rebuilds _theme from the context theme's JSON on each call. Because of this, turning the
        /// white-page option off again restores the original colors instead of reusing the
        /// print-adjusted copy. When the context has no theme, _theme keeps whatever value it had
        /// from an earlier call.
        /// </summary>
        private void SetupTheme()
        {
            if (InteractionContext?.ContentAreaTheme != null)
            {
                _theme = Ixlerio.View.Theme.FromJson(InteractionContext.ContentAreaTheme.GetJson());

                // Apply print-friendly colors when forcing white page
                if (_forceWhitePage)
                {
                    _theme = _theme.Clone();
                    _theme.ModifyColorsForPrint();
                }
            }
        }

        /// <summary>
        /// Builds the Quill CSS scoped to .document-preview from _theme. Font size scales only for
        /// PDF, HTML and print: at a text size of 120% the multiplier is 1.2, while Markdown and
        /// Text use 1.0. A customFontFamilies argument overrides the fonts remembered from the last
        /// preview, so the wrapper can use the fonts of the HTML it is actually writing.
        /// </summary>
        private MarkupString GetCssHeader(HashSet<string> customFontFamilies = null)
        {
            // Adjust font size for PDF/HTML/Print export
            // Apply font size multiplier (100% default, formats scale appropriately)
            double fontSizeMultiplier = (_currentFormat == "PDF" || _currentFormat == "HTML" || IsPrintMode)
                ? _fontSize / 100.0
                : 1.0;

            // For Markdown/Text export, don't include fonts unless explicitly passed
            // This prevents including Qt fonts (like NotoSansM17) that don't map to standard CSS fonts
            var fonts = customFontFamilies ?? _customFontFamilies;
            return MarkdownToHtmlConverter.GetQuillCssHeader(_theme, ".document-preview", fonts?.ToArray(), fontSizeMultiplier, null, true);
        }

        /// <summary>
        /// Show dialog for exporting multiple thoughts
        /// </summary>
        public async Task ShowAsync(List<Guid> thoughtIds)
        {
            _mode = DialogMode.Export;
            _attachment = null;
            _attachmentMarkdown = null;

            // Settings load before SetupTheme because _forceWhitePage decides whether print colors
            // are applied to the theme.
            LoadSettingsFromUserSettings();
            _thoughtIds = thoughtIds;
            SetupTheme();
            // The CSS depends on the theme, and on _currentFormat and _fontSize, all of which were
            // set by the calls above.
            _cssHeader = GetCssHeader();
            await UpdatePreview();
            _dialog?.Show();
            // Renders through InvokeAsync after the dialog is shown, so the newly loaded fields
            // appear even when the call did not come from the renderer.
            await InvokeAsync(StateHasChanged);
        }

        /// <summary>
        /// Show dialog for printing multiple thoughts
        /// </summary>
        public async Task ShowPrintAsync(List<Guid> thoughtIds)
        {
            _mode = DialogMode.Print;
            _attachment = null;
            _attachmentMarkdown = null;

            LoadSettingsFromUserSettings();
            // Replaces the export value just loaded, so the white-page checkbox and the theme
            // follow the print-specific setting. In print mode SaveSettingsToUserSettings writes
            // the value back to the print key.
            _forceWhitePage = _printForceWhitePage; // Use print-specific setting
            _thoughtIds = thoughtIds;
            SetupTheme();
            _cssHeader = GetCssHeader();
            // Printers load before the preview and the first render, so the printer select already
            // lists them when the dialog appears.
            await LoadPrintersAsync();
            await UpdatePreview();
            _dialog?.Show();
            await InvokeAsync(StateHasChanged);
        }
        
        /// <summary>
        /// Print directly on web using browser native print dialog
        /// </summary>
        public async Task PrintDirectlyOnWebAsync(List<Guid> thoughtIds)
        {
            // Clears any attachment from an earlier opening. Otherwise GenerateMarkdownContent
            // would return that attachment's markdown instead of the thoughts' notes.
            _attachment = null;
            _attachmentMarkdown = null;

            // No dialog or preview is involved here. The stored settings and the theme alone shape
            // the HTML that is handed to the browser's print function.
            _thoughtIds = thoughtIds;
            LoadSettingsFromUserSettings();
            _forceWhitePage = _printForceWhitePage;
            SetupTheme();
            
            try
            {
                // Generate markdown content
                var markdownContent = await GenerateMarkdownContent();

                // Empty content, for example when none of the thoughts could be loaded, ends the
                // call quietly without an alert.
                if (string.IsNullOrEmpty(markdownContent))
                    return;

                // Convert to HTML
                var htmlResult = await MarkdownConverter.ConvertMarkdownToHtmlWithFonts(
                    markdownContent,
                    imageDirectory: null,
                    attachmentsPath: null,
                    relativeImagePrefix: ".data/md-images/",
                    imageRequestPrefix: GetNotesImageRequestPrefix()
                );
                // Command characters are removed after conversion, the same way as in the preview
                // and the other HTML-based outputs.
                var htmlContent = StripKezaCommandCharacters(htmlResult.Html);

                // Get document name for PDF filename
                var documentName = await GetDefaultFileNameAsync();

                // Wrap with proper HTML structure and CSS
                var fullHtml = WrapHtmlWithCssAndStructure(htmlContent, documentName, false, htmlResult.CustomFontFamilies);
                
                // JavaScript will handle opening the HTML in browser and triggering print
                await VulcanJS.VulcanUtilsInvokeVoidAsync("printHtmlContent", fullHtml, documentName);
            }
            catch (Exception ex)
            {
                // Failures are logged only: the caller gets no exception and the user sees no
                // alert.
                logger.Error(LogMessage.Create($"Error printing on web: {ex.Message}"));
            }
        }

        /// <summary>
        /// Show dialog for exporting a specific attachment
        /// </summary>
        public async Task ShowForAttachmentAsync(Attachment attachment, string markdown)
        {
            _mode = DialogMode.Export;
            _attachment = attachment;
            _attachmentMarkdown = markdown;
            // An empty list keeps the multi-thought options hidden and the thought loop in
            // GenerateMarkdownContent empty.
            _thoughtIds = new List<Guid>(); // No thoughts involved

            // Settings load before the theme is set up, for the same white-page reason as in
            // ShowAsync.
            LoadSettingsFromUserSettings();
            SetupTheme();
            _cssHeader = GetCssHeader();
            await UpdatePreview();
            _dialog?.Show();
            await InvokeAsync(StateHasChanged);
        }

        /// <summary>
        /// If loading fails, the list becomes empty. The select then offers only the default
        /// printer, and the display text falls back to the default label.
        /// </summary>
        private async Task LoadPrintersAsync()
        {
            try
            {
                _availablePrinters = await DekuBridge.GetPrintersAsync();
                UpdatePrinterOptions();
            }
            catch (Exception ex)
            {
                logger.Error(LogMessage.Create($"Error loading printers: {ex.Message}"));
                _availablePrinters = Array.Empty<PrinterInfo>();
                UpdatePrinterOptions();
            }
        }

        /// <summary>
        /// Rebuilds the option list and the display text from _availablePrinters. A null or empty
        /// selected name shows the default label. A stored name that matches no printer also shows
        /// the default label.
        /// </summary>
        private void UpdatePrinterOptions()
        {
            _printerOptions = new List<string> { Localizer["Dialog.CreateDocument.DefaultPrinter"] };
            _printerOptions.AddRange(_availablePrinters.Select(p => p.DisplayName));

            // Find the display name for the currently selected printer
            if (string.IsNullOrEmpty(_selectedPrinterName))
            {
                _selectedPrinterDisplay = Localizer["Dialog.CreateDocument.DefaultPrinter"];
            }
            else
            {
                var selectedPrinter = _availablePrinters.FirstOrDefault(p => p.Name == _selectedPrinterName);
                _selectedPrinterDisplay = selectedPrinter?.DisplayName ?? Localizer["Dialog.CreateDocument.DefaultPrinter"];
            }
        }

        /// <summary>
        /// Maps the chosen display name back to the system printer name, and the default label maps
        /// to null. If two printers share a display name, the first match wins. A display name that
        /// is not found also gives null.
        /// </summary>
        private void OnPrinterChanged(string printerDisplayName)
        {
            if (printerDisplayName == Localizer["Dialog.CreateDocument.DefaultPrinter"])
            {
                _selectedPrinterName = null;
            }
            else
            {
                var printer = _availablePrinters.FirstOrDefault(p => p.DisplayName == printerDisplayName);
                _selectedPrinterName = printer?.Name;
            }

            _selectedPrinterDisplay = printerDisplayName;
            StateHasChanged();
        }

        /// <summary>
        /// Bound to the refresh button in BuildPrintOptions. It reloads the printer list and
        /// re-renders so the new list appears.
        /// </summary>
        private async Task RefreshPrinters()
        {
            await LoadPrintersAsync();
            StateHasChanged();
        }

        /// <summary>
        /// Copies the stored user settings into the dialog fields and rebuilds the localized
        /// dropdown lists on every opening. Stored keys such as BottomCenter become localized
        /// labels here and are mapped back in SaveSettingsToUserSettings.
        /// </summary>
        private void LoadSettingsFromUserSettings()
        {
            var settings = ClientInfo.UserSettings;

            _includeTitle = settings.NotesExportThoughtTitles;
            _includeLabel = settings.NotesExportThoughtLabels;
            _includeLinksAndMentions = settings.NotesExportLinksAndMentions;
            _includeHorizontalRules = settings.NotesExportHorizontalRules;
            _useWebUrls = settings.NotesExportWebThoughtUrls;
            _forceWhitePage = settings.NotesExportForceWhitePage;
            _printForceWhitePage = settings.NotesPrintForceWhitePage;
            _currentFormat = settings.NotesExportFormat;
            _pageSize = settings.NotesExportPageSize;
            _landscape = settings.NotesExportPageOrientationLandscape;
            _fontSize = settings.NotesExportFontSize;
            _marginSize = settings.NotesExportMarginSize;
            _includePageBreaks = settings.NotesExportNewPageForEachThought;
            _insertTableOfContents = settings.NotesExportMultiThoughtTableOfContents;
            _convertToCommonMark = settings.NotesExportConvertToCommonmark;
            
            // Load dropdown options
            _pageNumberLocationOptions = new List<string> 
            { 
                Localizer["Dialog.CreateDocument.PageNumberNone"], 
                Localizer["Dialog.CreateDocument.PageNumberBottomCenter"], 
                Localizer["Dialog.CreateDocument.PageNumberBottomAlternating"], 
                Localizer["Dialog.CreateDocument.PageNumberBottomRight"], 
                Localizer["Dialog.CreateDocument.PageNumberTopCenter"], 
                Localizer["Dialog.CreateDocument.PageNumberTopAlternating"] 
            };
            // A stored None, an unknown value or an empty value all select the None label.
            _pageNumberLocation = settings.NotesExportPageNumberLocation switch 
            { 
                "BottomCenter" => Localizer["Dialog.CreateDocument.PageNumberBottomCenter"], 
                "BottomAlternating" => Localizer["Dialog.CreateDocument.PageNumberBottomAlternating"], 
                "BottomRight" => Localizer["Dialog.CreateDocument.PageNumberBottomRight"], 
                "TopCenter" => Localizer["Dialog.CreateDocument.PageNumberTopCenter"],
                "TopAlternating" => Localizer["Dialog.CreateDocument.PageNumberTopAlternating"],
                _ => Localizer["Dialog.CreateDocument.PageNumberNone"]
            };
            // Resulting option order: do nothing, then show in folder (only when not on mobile),
            // then open file.
            _afterCreationOptions = new List<string> 
            { 
                Localizer["Dialog.CreateDocument.AfterCreationDoNothing"]
            };
            
            // Only show "Show in Folder" for non-mobile
            if (!VenusSession.IsMobileUser)
            {
                _afterCreationOptions.Add(Localizer["Dialog.CreateDocument.AfterCreationShowInFolder"]);
            }
            
            _afterCreationOptions.Add(Localizer["Dialog.CreateDocument.AfterCreationOpenFile"]);
            
            // A stored ShowInFolder on mobile, or any unknown value, falls to the default branch:
            // open file on mobile, show in folder elsewhere. For example, a mobile user whose
            // stored value is ShowInFolder gets the open-file label.
            _afterCreationAction = settings.NotesExportAfterCreationAction switch 
            { 
                "DoNothing" => Localizer["Dialog.CreateDocument.AfterCreationDoNothing"],
                "ShowInFolder" when !VenusSession.IsMobileUser => Localizer["Dialog.CreateDocument.AfterCreationShowInFolder"], 
                "OpenFile" => Localizer["Dialog.CreateDocument.AfterCreationOpenFile"],
                _ => VenusSession.IsMobileUser ? Localizer["Dialog.CreateDocument.AfterCreationOpenFile"] : Localizer["Dialog.CreateDocument.AfterCreationShowInFolder"]
            };
            
            // Initialize page size from locale if not set
            if (string.IsNullOrEmpty(_pageSize) || _pageSize == "Letter")
            {
                // GetLocaleBasedExportOptions reads _theme.BackgroundColorString, so the theme is
                // set up first. A stored Letter is treated like an unset value, so it is derived
                // from the locale again on every opening. Only PageSize is taken from the result;
                // the locale margins are not copied into _marginSize.
                SetupTheme(); // Need theme for backgroundColor
                var localeOptions = GetLocaleBasedExportOptions();
                _pageSize = localeOptions.PageSize;
            }
            
            // Determine if we're using metric units based on page size
            _useMetricMargins = _pageSize != "Letter" && _pageSize != "Legal" && _pageSize != "Tabloid";
        }

        /// <summary>
        /// Writes each dialog field back to its user setting with one SetUserSettingAndSave call
        /// per setting. It runs on submit and also on cancel. Dropdown labels are turned back into
        /// stored keys by comparing them with the current localized strings.
        /// </summary>
        private void SaveSettingsToUserSettings()
        {
            // Save shared settings
            ClientInfo.SetUserSettingAndSave(WelreLio.Core.Model.UserSettingType.NotesExportThoughtTitles, _includeTitle);
            ClientInfo.SetUserSettingAndSave(WelreLio.Core.Model.UserSettingType.NotesExportThoughtLabels, _includeLabel);
            ClientInfo.SetUserSettingAndSave(WelreLio.Core.Model.UserSettingType.NotesExportLinksAndMentions, _includeLinksAndMentions);
            ClientInfo.SetUserSettingAndSave(WelreLio.Core.Model.UserSettingType.NotesExportHorizontalRules, _includeHorizontalRules);
            ClientInfo.SetUserSettingAndSave(WelreLio.Core.Model.UserSettingType.NotesExportWebThoughtUrls, _useWebUrls);

            // Save appropriate force white page setting based on mode
            if (IsPrintMode)
                ClientInfo.SetUserSettingAndSave(WelreLio.Core.Model.UserSettingType.NotesPrintForceWhitePage, _forceWhitePage);
            else
                ClientInfo.SetUserSettingAndSave(WelreLio.Core.Model.UserSettingType.NotesExportForceWhitePage, _forceWhitePage);
            
            // _currentFormat is stored as one of the four untranslated format strings from
            // _formatOptions.
            ClientInfo.SetUserSettingAndSave(WelreLio.Core.Model.UserSettingType.NotesExportFormat, _currentFormat);
            ClientInfo.SetUserSettingAndSave(WelreLio.Core.Model.UserSettingType.NotesExportPageSize, _pageSize);
            ClientInfo.SetUserSettingAndSave(WelreLio.Core.Model.UserSettingType.NotesExportPageOrientationLandscape, _landscape);
            ClientInfo.SetUserSettingAndSave(WelreLio.Core.Model.UserSettingType.NotesExportFontSize, _fontSize);
            ClientInfo.SetUserSettingAndSave(WelreLio.Core.Model.UserSettingType.NotesExportMarginSize, _marginSize);
            ClientInfo.SetUserSettingAndSave(WelreLio.Core.Model.UserSettingType.NotesExportNewPageForEachThought, _includePageBreaks);
            ClientInfo.SetUserSettingAndSave(WelreLio.Core.Model.UserSettingType.NotesExportConvertToCommonmark, _convertToCommonMark);
            
            // Save dropdown options
            var pageNumberLocationValue = _pageNumberLocation == Localizer["Dialog.CreateDocument.PageNumberBottomCenter"] ? "BottomCenter" :
                                         _pageNumberLocation == Localizer["Dialog.CreateDocument.PageNumberBottomAlternating"] ? "BottomAlternating" :
                                         _pageNumberLocation == Localizer["Dialog.CreateDocument.PageNumberBottomRight"] ? "BottomRight" :
                                         _pageNumberLocation == Localizer["Dialog.CreateDocument.PageNumberTopCenter"] ? "TopCenter" :
                                         _pageNumberLocation == Localizer["Dialog.CreateDocument.PageNumberTopAlternating"] ? "TopAlternating" : "None";
            // Any label that matches none of the location labels, including the None label, is
            // stored as None.
            ClientInfo.SetUserSettingAndSave(WelreLio.Core.Model.UserSettingType.NotesExportPageNumberLocation, pageNumberLocationValue);
            
            // Any label other than do nothing or open file is stored as ShowInFolder.
            var afterCreationValue = _afterCreationAction == Localizer["Dialog.CreateDocument.AfterCreationDoNothing"] ? "DoNothing" :
                                    _afterCreationAction == Localizer["Dialog.CreateDocument.AfterCreationOpenFile"] ? "OpenFile" : "ShowInFolder";
            ClientInfo.SetUserSettingAndSave(WelreLio.Core.Model.UserSettingType.NotesExportAfterCreationAction, afterCreationValue);
        }

        /// <summary>
        /// Rebuilds the theme and the CSS before the preview, because the white-page and text-size
        /// options change the CSS rather than the markdown. UpdatePreview may rebuild the CSS once
        /// more if the set of custom fonts changes.
        /// </summary>
        private async Task OnOptionChanged()
        {
            SetupTheme();
            _cssHeader = GetCssHeader();
            await UpdatePreview();
            StateHasChanged();
        }

        /// <summary>
        /// Switching to Markdown or Text turns links and mentions off. The preview is then
        /// regenerated for the new format, and the dialog re-renders so the option groups for that
        /// format appear.
        /// </summary>
        private async Task OnFormatChangedFromControl(string format)
        {
            _currentFormat = format;
            
            // Handle format-specific constraints
            if (_currentFormat == "Markdown" || _currentFormat == "Text")
            {
                // Force links and mentions to OFF for Markdown/Text formats
                _includeLinksAndMentions = false;
            }
            
            await UpdatePreview();
            StateHasChanged();
        }

        private void OnAfterCreationActionChanged(string action)
        {
            // Stores the localized label. It becomes a stored key only when settings are saved.
            _afterCreationAction = action;
            StateHasChanged();
        }

        private void OnPageNumberLocationChanged(string location)
        {
            // Stores the localized label. ExportToPdfAsync and SaveSettingsToUserSettings map it
            // to the enum and to the stored key.
            _pageNumberLocation = location;
            StateHasChanged();
        }

        /// <summary>
        /// Applies the page-size key for a display label and, when the unit system changes, snaps
        /// the margin to the new slider grid. Example: 1.0 in to A4 gives 2.54 cm, which rounds to
        /// 2.5 cm and is stored as about 0.984 in. Going back to Letter gives 0.984 × 4 ≈ 3.94,
        /// which rounds to 4, giving 1.0 in. An unknown label changes nothing except causing a
        /// re-render.
        /// </summary>
        private void OnPageSizeChanged(string pageSizeDisplay)
        {
            if (_pageSizeMap.TryGetValue(pageSizeDisplay, out var newPageSize))
            {
                _pageSize = newPageSize;
                
                // Determine if we need to switch measurement units
                bool shouldUseMetric = newPageSize != "Letter" && newPageSize != "Legal" && newPageSize != "Tabloid";
                
                // Convert margin size if switching between unit systems
                if (shouldUseMetric != _useMetricMargins)
                {
                    // Math.Round uses round-half-to-even, so an exact midpoint such as 1.25 cm
                    // (2.5 half-centimetres) rounds to 1.0 cm. The result is then clamped to about
                    // 0.5 to 4.5 cm.
                    if (shouldUseMetric)
                    {
                        // Switching to metric: Convert inches to cm
                        // Margin range for A4/A3/A5: 0.197 to 1.772 inches (0.5 cm to 4.5 cm)
                        var cmValue = _marginSize * 2.54; // inches to cm
                        
                        // Round to nearest 0.5 cm
                        cmValue = Math.Round(cmValue * 2.0) / 2.0;
                        
                        // Convert back to inches for storage
                        _marginSize = cmValue / 2.54;
                        
                        // Ensure it's within valid range
                        _marginSize = Math.Max(0.197, Math.Min(1.772, _marginSize));
                    }
                    else
                    {
                        // Switching to imperial: Round to nearest 0.25 inch
                        _marginSize = Math.Round(_marginSize * 4.0) / 4.0;
                        // Example: 0.59 in (about 1.5 cm) gives 0.59 × 4 = 2.36, which rounds to
                        // 2, giving 0.5 in. Values above 1.5 in are capped at 1.5 and values below
                        // 0.25 in are raised to 0.25.
                        _marginSize = Math.Max(0.25, Math.Min(1.5, _marginSize));
                    }
                }
                
                // Assigned even when the unit system did not change, so it always follows the page
                // size that was just applied.
                _useMetricMargins = shouldUseMetric;
            }
            
            StateHasChanged();
        }


        /// <summary>
        /// Toggles from the field instead of reading the event value. Turning page breaks on clears
        /// horizontal rules only while PageBreaksEnabled is true, that is in PDF format or print
        /// mode. The preview is then rebuilt so the new separators show.
        /// </summary>
        private async Task OnPageBreaksChanged(ChangeEventArgs e)
        {
            _includePageBreaks = !_includePageBreaks;
            
            // Mutually exclusive with horizontal rules for PDF/Print modes
            if (PageBreaksEnabled)
                _includeHorizontalRules = false;
            
            await UpdatePreview();
            StateHasChanged();
        }

        /// <summary>
        /// Turning horizontal rules on clears page breaks in every format, so only one kind of
        /// separator is active at a time.
        /// </summary>
        private async Task OnHorizontalRulesChanged(ChangeEventArgs e)
        {
            _includeHorizontalRules = !_includeHorizontalRules;
            
            // Mutually exclusive with page breaks
            if (_includeHorizontalRules)
                _includePageBreaks = false;
            
            await UpdatePreview();
            StateHasChanged();
        }

        /// <summary>
        /// Regenerates the preview from the same markdown that is used for output. PDF and HTML
        /// show converter HTML, with images requested through the notes image prefix. Markdown and
        /// Text are HTML-encoded inside a pre block so their markup shows literally. The fonts
        /// found by the converter go to UpdateCustomFontFamilies, which may rebuild _cssHeader.
        /// </summary>
        private async Task UpdatePreview()
        {
            // Without a brain there is nothing to read, so the preview is cleared and the
            // placeholder shows.
            if (InteractionContext?.BrainContext == null)
            {
                _previewContent = "";
                return;
            }

            // Generate markdown
            var markdownContent = await GenerateMarkdownContent();
            
            // Convert to appropriate preview format based on current selection
            if (_currentFormat == "PDF" || _currentFormat == "HTML")
            {
                // HTML preview
                var result = await MarkdownConverter.ConvertMarkdownToHtmlWithFonts(
                    markdownContent,
                    imageDirectory: null,
                    attachmentsPath: null,
                    relativeImagePrefix: ".data/md-images/",
                    imageRequestPrefix: GetNotesImageRequestPrefix()
                );
                var htmlPreview = result.Html;
                htmlPreview = StripKezaCommandCharacters(htmlPreview);
                _previewContent = htmlPreview;
                // The HTML preview uses custom fonts from the notes, so the font set is passed on
                // and may change the CSS header.
                UpdateCustomFontFamilies(result.CustomFontFamilies);
            }
            else
            {
                // Text preview (for Markdown and Text formats)
                if (_currentFormat == "Text")
                {
                    // Strip markdown from preview too
                    var processedText = MarkdownParseUtilities.ReplaceNewlineTagsWhenNotInsideOfATableLine(markdownContent);
                    // The same two steps as ExportToTextAsync, so the preview matches the text
                    // file that would be saved.
                    processedText = Keza.KezaUtilities.ConvertMarkdownToText(processedText, true, false);
                    
                    // HtmlEncode stops markup inside the notes from being rendered, because
                    // _previewContent is inserted as a raw MarkupString.
                    _previewContent = "<pre class=\"whitespace-pre-wrap font-mono text-sm\">" +
                        System.Web.HttpUtility.HtmlEncode(processedText) +
                        "</pre>";
                    // Plain-text previews use no theme fonts, so any custom fonts found earlier
                    // are dropped and the CSS is rebuilt without them.
                    UpdateCustomFontFamilies(null);
                }
                else
                {
                    // For Markdown format, apply CommonMark conversion if checkbox is checked
                    if (_convertToCommonMark)
                    {
                        // Mirrors ExportToMarkdownAsync, so the preview shows the converted output
                        // that would be written to the file.
                        markdownContent = ConvertToCommonMark(markdownContent);
                    }
                    
                    _previewContent = "<pre class=\"whitespace-pre-wrap font-mono text-sm\">" +
                        System.Web.HttpUtility.HtmlEncode(markdownContent) +
                        "</pre>";
                    UpdateCustomFontFamilies(null);
                }
            }
        }

        /// <summary>
        /// Keeps its own copy of the font set and rebuilds _cssHeader only when the set really
        /// changes, compared by contents rather than order. Example: {A,B} followed by {B,A} causes
        /// no rebuild. {A} followed by an empty set clears the field and rebuilds the CSS without
        /// external fonts.
        /// </summary>
        private void UpdateCustomFontFamilies(HashSet<string> customFontFamilies)
        {
            // Clear if no custom fonts found
            if (customFontFamilies == null || customFontFamilies.Count == 0)
            {
                if (_customFontFamilies != null && _customFontFamilies.Count > 0)
                {
                    _customFontFamilies = null;
                    // Regenerate CSS header without externalized fonts
                    _cssHeader = GetCssHeader();
                }
                return;
            }

            // Check if this is a new set of fonts (different from current)
            if (_customFontFamilies == null || !_customFontFamilies.SetEquals(customFontFamilies))
            {
                _customFontFamilies = new HashSet<string>(customFontFamilies);
                // Regenerate CSS header with externalized fonts for export/print
                _cssHeader = GetCssHeader();
            }
        }

        /// <summary>
        /// Builds the base URL from which preview, print and PDF HTML request note images: the
        /// configured resource prefix, then /notes-image-request/, then the current brain id with a
        /// trailing slash. When no prefix is configured, a fixed local address is used. This needs
        /// BrainContext to be set.
        /// </summary>
        private string GetNotesImageRequestPrefix()
        {
            var prefix = VulcanConfiguration.ResourcePrefix;

            if (string.IsNullOrEmpty(prefix))
                prefix = "http://localhost:11522";

            return $"{prefix}/notes-image-request/{InteractionContext.BrainContext.BrainId}/";
        }

        /// <summary>
        /// Extracts image filenames from markdown content
        /// </summary>
        private List<string> ExtractImageFilenames(string markdown)
        {
            // Collects the captured file part of each markdown image link that points into
            // .data/md-images/, in order and with duplicates kept. For example, a link to
            // .data/md-images/{id}.png yields {id}.png. Image links with any other path are not
            // collected, and null or empty input gives an empty list.
            var imageFilenames = new List<string>();

            if (string.IsNullOrEmpty(markdown))
                return imageFilenames;

            // Find all image references in markdown: ![...](.data/md-images/{guid}.{ext})
            var matches = Regex.Matches(markdown, @"!\[.*?\]\(\.data/md-images/([^)]+)\)");

            foreach (Match match in matches)
            {
                if (match.Groups.Count > 1)
                {
                    var filename = match.Groups[1].Value;
                    imageFilenames.Add(filename);
                }
            }

            return imageFilenames;
        }

        /// <summary>
        /// Copies image files to the export directory as md-images subdirectory
        /// </summary>
        private async Task CopyImageFilesToExportDirectory(List<string> imageFilenames, string exportDirectory)
        {
            // The part of each file name before its extension must parse as a Guid, and that Guid
            // is used as the attachment id. Unparsable names, missing attachments and unreadable
            // blobs are logged and skipped. An exception affects only the current image. A
            // duplicate name is written again, and FileMode.Create overwrites the earlier copy.
            if (imageFilenames.Count == 0)
                return;

            // Create md-images subdirectory
            var imagesFolder = Path.Combine(exportDirectory, "md-images");
            // CreateDirectory does nothing when the folder already exists, so repeated exports
            // into the same directory work.
            Directory.CreateDirectory(imagesFolder);

            foreach (var filename in imageFilenames)
            {
                try
                {
                    // Extract GUID from filename (before extension)
                    var guidString = Path.GetFileNameWithoutExtension(filename);
                    
                    if (!Guid.TryParse(guidString, out var attachmentId))
                    {
                        logger.Warn(LogMessage.Create($"Could not parse GUID from image filename: {filename}"));
                        continue;
                    }

                    // Get attachment from brain
                    var attachment = await InteractionContext.BrainContext.GetAttachmentAsync(attachmentId);
                    
                    if (attachment == null)
                    {
                        logger.Warn(LogMessage.Create($"Could not find attachment for image: {filename}"));
                        continue;
                    }

                    // Read attachment data
                    await using var blobResponse = await InteractionContext.BrainContext.ReadAttachmentFileAsync(attachmentId);
                    
                    // Only an existing blob with a stream is written. Otherwise a warning is
                    // logged and no file is created for that image.
                    if (blobResponse.BlobExists && blobResponse.Stream != null)
                    {
                        var destPath = Path.Combine(imagesFolder, filename);
                        
                        // Stream the data to disk (works on all platforms)
                        await using var fileStream = new FileStream(destPath, FileMode.Create, FileAccess.Write);
                        // Streams the blob to the file in chunks; both streams are disposed by
                        // their await using declarations when the iteration ends.
                        await blobResponse.Stream.CopyToAsync(fileStream);
                    }
                    else
                    {
                        logger.Warn(LogMessage.Create($"Could not read attachment data for image: {filename}"));
                    }
                }
                catch (Exception ex)
                {
                    logger.Error(LogMessage.Create($"Error copying image file {filename}: {ex.Message}"));
                    // Continue with other images even if one fails
                }
            }
        }

        /// <summary>
        /// Strips Keza UI control characters from text for safe display in HTML/PDF preview.
        /// Uses CommandTextHelper for consistent character filtering.
        /// </summary>
        private string StripKezaCommandCharacters(string text)
        {
            // Removes every character that CommandTextHelper classifies as a command character,
            // checking one char at a time. Null or empty input is returned unchanged. It is
            // applied to converter output in the preview, in both print paths and in the PDF and
            // HTML exports.
            if (string.IsNullOrEmpty(text))
                return text;

            var sb = new StringBuilder(text.Length);
            
            foreach (var c in text)
            {
                if (!CommandTextHelper.IsCommandCharacter(c))
                {
                    sb.Append(c);
                }
            }

            return sb.ToString();
        }

        private async Task<string> GenerateMarkdownContent()
        {
            // If exporting an attachment with pre-generated markdown, return it directly
            if (IsExportingAttachment && !string.IsNullOrEmpty(_attachmentMarkdown))
            {
                return _attachmentMarkdown;
            }

            var sb = new StringBuilder();
            // Starts as true so that no separator precedes the first thought. A thought that
            // produced no output leaves no separator before the next one. Example: thoughts A
            // (empty), B and C give a separator only before C.
            bool wasLastEmpty = true;
            
            // Add TOC marker at the beginning if enabled and not a macOS PDF export
            if (_insertTableOfContents && !ShouldHideTableOfContentsOption)
            {
                // Use [/toc/] marker which will be replaced with rendered TOC notes
                sb.Append("[/toc/]\n\n");
            }

            foreach (var thoughtId in _thoughtIds)
            {
                // Thoughts are fetched one at a time. A missing thought skips the reset below, so
                // wasLastEmpty keeps its value from the previous thought.
                var thoughtResponse = await InteractionContext.BrainContext.GetThoughtAsync(thoughtId);
                if (thoughtResponse?.Thought == null)
                    continue;

                var thought = thoughtResponse.Thought;
                
                // Add page break or horizontal rule before each thought (except first)
                if (!wasLastEmpty && _thoughtIds.Count > 1)
                {
                    // With page breaks active, the separator is a ten-dash line set off by blank
                    // lines. Otherwise it is a plain --- rule. PDF export and print later swap hr
                    // elements whose data-type is page-break for CSS page breaks.
                    sb.Append("\n");
                    
                    if (_includeHorizontalRules || PageBreaksEnabled)
                    {
                        // Page break marker for PDF/Print, otherwise a horizontal rule
                        if (PageBreaksEnabled)
                            sb.Append("\n----------\n");
                        else
                            sb.Append("---");
                        sb.Append("\n\n");
                    }
                }
                
                wasLastEmpty = true;

                // Add title as heading if requested
                if (_includeTitle && !string.IsNullOrWhiteSpace(thought.CleanedUpName))
                {
                    // EscapeMarkdown stops characters in the title from acting as markdown. The
                    // trailing zero-width non-joiner is removed again when headings are read for
                    // PDF bookmarks.
                    sb.Append($"# {EscapeMarkdown(thought.CleanedUpName)}\u200C\n\n");
                    wasLastEmpty = false;
                }

                // Add label if requested
                if (_includeLabel && !string.IsNullOrWhiteSpace(thought.Label))
                {
                    // The label becomes a level-three heading with the same zero-width non-joiner
                    // suffix as the title.
                    sb.Append($"### {EscapeMarkdown(thought.Label)}\u200C\n\n");
                    wasLastEmpty = false;
                }

                // Get notes
                var notes = await InteractionContext.BrainContext.GetNotesAsync(thoughtId);
                // Empty or whitespace-only notes add nothing, and wasLastEmpty stays true unless a
                // title or label was written.
                if (notes != null && !string.IsNullOrWhiteSpace(notes.Notes))
                {
                    var notesContent = notes.Notes;
                    
                    // Remove title from notes if we already added it as a heading
                    if (_includeTitle && !string.IsNullOrWhiteSpace(thought.CleanedUpName))
                    {
                        // Prevents the title appearing twice when the notes already start with it
                        // as a heading.
                        notesContent = VulcanShared.Helpers.NoteExportUtilities.RemoveLeadingTitleHeading(notesContent, thought.CleanedUpName);
                    }
                    
                    // Remove [/toc/] markers from individual notes
                    if (_thoughtIds.Count > 1 || _insertTableOfContents || ShouldHideTableOfContentsOption)
                    {
                        // The marker followed by two newlines is removed first, so the
                        // single-newline pass does not leave an extra blank line. A single thought
                        // keeps its own marker only when the TOC option is off and the option is
                        // visible.
                        notesContent = notesContent.Replace("[/toc/]\n\n", "");
                        notesContent = notesContent.Replace("[/toc/]\n", "");
                    }
                    
                    sb.Append(notesContent);

                    // Make sure to end with newline
                    if (!notesContent.EndsWith("\n"))
                        sb.Append("\n");

                    // Any notes output counts as content for the separator decision before the
                    // next thought.
                    wasLastEmpty = false;
                }

                // Add links and mentions footer if requested
                if (_includeLinksAndMentions)
                {
                    // A failure while building the footer is logged. The notes of that thought are
                    // still kept, and the loop continues with the next thought.
                    try
                    {
                        var graphResponse = await InteractionContext.BrainContext.GetThoughtGraphAsync(thoughtId);
                        
                        // Only a successful graph response that carries data produces a footer;
                        // anything else leaves the thought without one.
                        if (graphResponse?.IsSuccess() == true && graphResponse.Data != null)
                        {
                            var linksAndMentionsMarkdown = await GenerateLinksAndMentionsMarkdown(
                                thoughtId,
                                thought,
                                graphResponse.Data
                            );

                            if (!string.IsNullOrWhiteSpace(linksAndMentionsMarkdown))
                            {
                                sb.Append("\n\n");
                                sb.Append(linksAndMentionsMarkdown);
                                wasLastEmpty = false;
                            }
                        }
                    }
                    catch (Exception ex)
                    {
                        logger.Error(LogMessage.Create($"Error generating links and mentions footer: {ex}"));
                        // Continue without links/mentions rather than failing the entire export
                    }
                }
            }

            // The assembled markdown goes through the link rewrite, so links in notes, titles and
            // footers are converted together.
            var result = sb.ToString();
            
            // Convert brain:// links to web URLs if requested (for all link types)
            result = await ConvertBrainLinksAsync(result);
            
            return result;
        }

        /// <summary>
        /// Converts brain:// links to web URLs based on the useWebUrls setting
        /// </summary>
        private async Task<string> ConvertBrainLinksAsync(string markdown)
        {
            if (string.IsNullOrWhiteSpace(markdown))
                return markdown;

            var brainContext = InteractionContext.BrainContext;
            var matches = MarkdownParseUtilities.BrainLinkRx.Matches(markdown);
            
            if (matches.Count == 0)
                return markdown;

            // Determine URL format
            string frontEndBaseUrl = null;
            // A failed or empty front-end URL lookup leaves frontEndBaseUrl null, which selects
            // the app-link form below.
            if (_useWebUrls)
            {
                // Try to get web URL
                var serverLogicConnector = await ClientLogic.GetServerLogicConnectorAsync(ClientInfo.UserId);
                var frontEndBaseUrlResponse = await serverLogicConnector.GetFrontEndBaseUrlAsync();
                if (frontEndBaseUrlResponse.IsSuccess() && !string.IsNullOrEmpty(frontEndBaseUrlResponse.Item))
                {
                    frontEndBaseUrl = frontEndBaseUrlResponse.Item;
                }
            }

            // Determine local app URL if not using web URLs
            // Always use remote host type for exported/printed documents
            string remoteHost = null;
            // The remote host is resolved once per call and only when app links will be written.
            if (!_useWebUrls || frontEndBaseUrl == null)
            {
                remoteHost = await ClientInfo.GetBrainThoughtLinkRemoteHostAsync();
            }

            var output = new StringBuilder();
            // lastIndex marks the end of the previous match, so text between links is copied
            // unchanged.
            int lastIndex = 0;

            foreach (Match match in matches)
            {
                output.Append(markdown.Substring(lastIndex, match.Index - lastIndex));
                
                // Parse welrelio link
                string linkText = match.Value;
                // A link without a brain id gets the default Guid from the parser and is then
                // given the id of the current brain.
                CoreUtilities.ParseNotesLink(linkText.Substring(1, linkText.Length - 2), out var brainId, out var thoughtId, out _);
                // A link with no brain id refers to welrelio being exported, so the current brain
                // id is used.
                if (brainId == default)
                    brainId = brainContext.BrainId;
                
                string replacement;
                if (_useWebUrls && frontEndBaseUrl != null)
                {
                    // Web URL format: {frontEndBaseUrl}/brain/{brainId}/{thoughtId}
                    // Use full GUIDs (not short) for web portal links
                    replacement = $"{frontEndBaseUrl}/brain/{brainId}/{thoughtId}";
                }
                else
                {
                    // Local app URL format: brain://{remoteHost}/{shortBrainId}/{shortThoughtId}
                    replacement = $"brain://{remoteHost}/{GuidUtility.ToShortGuid(brainId)}/{GuidUtility.ToShortGuid(thoughtId)}";
                }
                
                // The replacement is put back in parentheses, matching the characters dropped when
                // the link was parsed.
                output.Append($"({replacement})");
                lastIndex = match.Index + match.Length;
            }
            // Copies the text after the last link; with no match past the start, this is the whole
            // input.
            output.Append(markdown.Substring(lastIndex));
            
            return output.ToString();
        }

        /// <summary>
        /// Builds up to three sections: mapped links, backlinks and unlinked mentions. Each is
        /// produced only when the matching brain setting is on. Sections are joined by blank lines,
        /// and empty sections are left out. Thought URLs come from MakeBrainThoughtLinkURL, using a
        /// remote host resolved once per call and the brain's sort method.
        /// </summary>
        private async Task<string> GenerateLinksAndMentionsMarkdown(Guid thoughtId, Thought thought, WelreLio.Core.Model.Transient.ThoughtGraph graph)
        {
            var sb = new StringBuilder();
            var brainContext = InteractionContext.BrainContext;
            var brainSettings = InteractionContext.BrainSettings;

            // Pre-load remote host for thought link URLs (avoid resolving per thought)
            var remoteHost = await ClientInfo.GetBrainThoughtLinkRemoteHostAsync();

            // Add Mapped section if ShowMappedLinks is true
            if (brainSettings.ShowMappedLinks)
            {
                var mappedSection = await LinksAndMentionsHelper.GenerateMappedLinksMarkdown(
                    graph,
                    brainContext,
                    Localizer,
                    tht => brainContext.MakeBrainThoughtLinkURL(tht, remoteHost, true),
                    brainSettings.ThoughtSortMethod
                );
                // A section that is empty or whitespace-only is skipped, so no stray separators
                // appear.
                if (!string.IsNullOrWhiteSpace(mappedSection))
                {
                    sb.Append(mappedSection);
                }
            }

            // Add Backlinks section if ShowBacklinks is true
            if (brainSettings.ShowBacklinks)
            {
                var backlinksSection = await LinksAndMentionsHelper.GenerateBacklinksMarkdown(
                    thoughtId,
                    brainContext,
                    Localizer,
                    tht => brainContext.MakeBrainThoughtLinkURL(tht, remoteHost, true),
                    false, // compactMode - use Standard for document export
                    brainSettings.ThoughtSortMethod,
                    null // collapsedSections
                );
                if (!string.IsNullOrWhiteSpace(backlinksSection))
                {
                    // A separator is added only when an earlier section already wrote text.
                    if (sb.Length > 0)
                        sb.Append("\n\n");
                    sb.Append(backlinksSection);
                }
            }

            // Add Unlinked Mentions section if ShowUnlinkedMentions is true
            if (brainSettings.ShowUnlinkedMentions)
            {
                var unlinkedMentionsSection = await LinksAndMentionsHelper.GenerateUnlinkedMentionsMarkdown(
                    thoughtId,
                    thought,
                    graph,
                    brainContext,
                    Localizer,
                    tht => brainContext.MakeBrainThoughtLinkURL(tht, remoteHost, true),
                    false, // compactMode - use Standard for document export
                    false, // caseSensitive
                    brainSettings.ThoughtSortMethod,
                    null, // collapsedSections
                    brainSettings.ShowUnlinkedMentionsInNote
                );
                if (!string.IsNullOrWhiteSpace(unlinkedMentionsSection))
                {
                    if (sb.Length > 0)
                        sb.Append("\n\n");
                    sb.Append(unlinkedMentionsSection);
                }
            }

            return sb.ToString();
        }

        private string EscapeMarkdown(string text)
        {
            // Null or empty text is returned as it is, so titles and labels that are empty cannot
            // fail here.
            if (string.IsNullOrEmpty(text))
                return text;

            // Use write escaping to avoid over-escaping letters/numbers (e.g., keep "A33" as-is)
            // Still escapes symbols like brackets, asterisks, backticks, etc.
            return MarkdownParseUtilities.EscapeMarkdownCharacters(text, writing: false);
        }

        /// <summary>
        /// Both branches hide the dialog themselves before returning true. On failure they show an
        /// alert and return false.
        /// </summary>
        private async Task<bool> OnSubmitAsync()
        {
            // Handle based on mode
            if (IsPrintMode)
            {
                return await OnPrintAsync();
            }
            else
            {
                return await OnSaveAsync();
            }
        }

        /// <summary>
        /// Settings are saved before content is generated, so they persist even when printing
        /// fails. The HTML is prepared like the PDF export's, except that page breaks are swapped
        /// only while PageBreaksEnabled and no bookmarks are produced. NotePrintOptions uses the
        /// same margin in inches on all sides and the text size as scale, so 90% gives 0.9.
        /// </summary>
        private async Task<bool> OnPrintAsync()
        {
            SaveSettingsToUserSettings();

            try
            {
                // Generate markdown content
                var markdownContent = await GenerateMarkdownContent();

                // Nothing to print, for example when no thought could be loaded, shows an alert
                // and keeps the dialog open.
                if (string.IsNullOrEmpty(markdownContent))
                {
                    VenusSession.DisplayAlert(Localizer["Dialog.CreateDocument.NoContentToPrint"]);
                    return false;
                }

                // Convert markdown to HTML with Quill styling
                var htmlResult = await MarkdownConverter.ConvertMarkdownToHtmlWithFonts(
                    markdownContent,
                    imageDirectory: null,
                    attachmentsPath: null,
                    relativeImagePrefix: ".data/md-images/",
                    imageRequestPrefix: GetNotesImageRequestPrefix()
                );
                // Images stay linked through the notes image prefix; no image files are copied for
                // printing.
                var htmlContent = StripKezaCommandCharacters(htmlResult.Html);

                // Add page breaks for print if needed
                if (PageBreaksEnabled)
                {
                    // Replace horizontal rules with page breaks for PDF/Print
                    htmlContent = Regex.Replace(
                        htmlContent, 
                        @"<hr\s+[^>]*data-type=[""']page-break[""'][^>]*>", 
                        "<div style=\"page-break-after: always;\"></div>", 
                        RegexOptions.IgnoreCase);
                }

                // Wrap HTML with Quill CSS
                var documentName = await GetDefaultFileNameAsync();
                // The title shown in the wrapped HTML is the same name used as the default file
                // name.
                var htmlWithCss = WrapHtmlWithCssAndStructure(htmlContent, documentName, false, htmlResult.CustomFontFamilies);

                // Create print options
                var printOptions = new NotePrintOptions
                {
                    PrinterName = _selectedPrinterName,
                    PageSize = _pageSize,
                    Landscape = _landscape,
                    MarginTop = _marginSize,
                    MarginBottom = _marginSize,
                    MarginLeft = _marginSize,
                    MarginRight = _marginSize,
                    Color = _printColor,
                    Copies = _printCopies,
                    Scale = _fontSize / 100.0,
                    PrintBackground = true,
                    BackgroundColor = "#" + _theme.BackgroundColorString
                };

                // Send to printer
                var success = await DekuBridge.PrintNotesAsync(htmlWithCss, printOptions);

                // A false result from the bridge shows the print error and keeps the dialog open
                // for another try.
                if (success)
                {
                    logger.Info(LogMessage.Create("Print job submitted successfully"));
                    
                    // Show brief notification instead of success dialog
                    var notification = new VenusNotification(NotificationType.Success, Guid.NewGuid());
                    notification.Title = Localizer["Dialog.CreateDocument.PrintSuccess"];
                    // Not awaited: the notification dismisses itself after 3000 ms while the
                    // dialog hides at once.
                    ClientInfo.ShowNotificationAndAutoDismissAsync(notification, 3000);
                    
                    _dialog?.Hide();
                    return true;
                }
                else
                {
                    VenusSession.DisplayAlert(Localizer["Dialog.CreateDocument.PrintError"]);
                    return false;
                }
            }
            catch (Exception ex)
            {
                logger.Error(LogMessage.Create($"Error printing: {ex.Message}"));
                VenusSession.DisplayAlert(Localizer["Dialog.CreateDocument.PrintError"]);
                return false;
            }
        }

        /// <summary>
        /// Saves settings, builds the markdown once and dispatches on _currentFormat. Each exporter
        /// runs its own after-creation action. An exception from any step shows the export error
        /// and returns false. When an exporter gets no file path back, it returns quietly and the
        /// dialog still closes.
        /// </summary>
        private async Task<bool> OnSaveAsync()
        {
            SaveSettingsToUserSettings();

            try
            {
                // Generate markdown content
                var markdownContent = await GenerateMarkdownContent();

                if (string.IsNullOrEmpty(markdownContent))
                {
                    VenusSession.DisplayAlert(Localizer["Dialog.CreateDocument.NoContentToExport"]);
                    return false;
                }

                // Get default filename
                var fileName = await GetDefaultFileNameAsync();

                // Export based on selected format
                if (_currentFormat == "PDF")
                {
                    await ExportToPdfAsync(markdownContent, fileName);
                }
                else if (_currentFormat == "HTML")
                {
                    await ExportToHtmlAsync(markdownContent, fileName);
                }
                else if (_currentFormat == "Markdown")
                {
                    await ExportToMarkdownAsync(markdownContent, fileName);
                }
                else if (_currentFormat == "Text")
                {
                    await ExportToTextAsync(markdownContent, fileName);
                }

                _dialog?.Hide();
                return true;
            }
            catch (Exception ex)
            {
                logger.Error(LogMessage.Create($"Error exporting document: {ex.Message}"));
                VenusSession.DisplayAlert(Localizer["Dialog.CreateDocument.ExportError"]);
                return false;
            }
        }

        /// <summary>
        /// Uses the attachment name without its extension, or the name of a single thought. In
        /// every other case, including several thoughts or a thought that cannot be loaded, it uses
        /// the localized default name. Both derived names pass through
        /// FilterIllegalFilenameCharacters. A single thought uses Name rather than CleanedUpName.
        /// </summary>
        private async Task<string> GetDefaultFileNameAsync()
        {
            // If exporting an attachment, derive filename from attachment (without extension)
            if (IsExportingAttachment && _attachment != null)
            {
                return WelreLio.Sys.Utils.FilterIllegalFilenameCharacters(Path.GetFileNameWithoutExtension(_attachment.Name), false, true);
            }

            if (_thoughtIds.Count == 1)
            {
                var response = await InteractionContext.BrainContext.GetThoughtAsync(_thoughtIds[0]);
                if (response?.Thought != null)
                {
                    return WelreLio.Sys.Utils.FilterIllegalFilenameCharacters(response.Thought.Name, false, true);
                }
            }

            return Localizer["Dialog.CreateDocument.DefaultFilename"];
        }

        private async Task HandleFileAfterCreation(string filePath)
        {
            // No path means no file was created, so nothing is opened or shown.
            if (string.IsNullOrEmpty(filePath))
                return;

            // Compares against the localized labels. The do-nothing label, and any other value,
            // fall through without any action.
            if (_afterCreationAction == Localizer["Dialog.CreateDocument.AfterCreationOpenFile"])
            {
                await FileOpener.OpenFileAsync(filePath);
            }
            else if (_afterCreationAction == Localizer["Dialog.CreateDocument.AfterCreationShowInFolder"])
            {
                await FileOpener.ShowFileInFolderAsync(filePath);
            }
        }

        /// <summary>
        /// Converts the markdown with the image-request prefix, so images stay linked through the
        /// notes image URL and no image files are copied. Page-break hr elements are replaced in
        /// every PDF export. The headings are then collected and given ids so that bookmarks can
        /// point at them.
        /// </summary>
        private async Task ExportToPdfAsync(string markdownContent, string fileName)
        {
            // Convert markdown to HTML using existing converter
            var result = await MarkdownConverter.ConvertMarkdownToHtmlWithFonts(
                markdownContent,
                imageDirectory: null, // Will use relative path from prefix
                attachmentsPath: null, // Not needed for conversion
                relativeImagePrefix: ".data/md-images/",
                imageRequestPrefix: GetNotesImageRequestPrefix()
            );
            var htmlContent = result.Html;

            // Strip Keza command characters from HTML
            htmlContent = StripKezaCommandCharacters(htmlContent);

            // Replace horizontal rules with page breaks for PDF
            htmlContent = Regex.Replace(
                htmlContent, 
                @"<hr\s+[^>]*data-type=[""']page-break[""'][^>]*>", 
                "<div style=\"page-break-after: always;\"></div>", 
                RegexOptions.IgnoreCase);

            // Extract headings from HTML and ensure each has an ID
            var headings = ExtractHeadingsFromHtml(htmlContent);
            // The ids must be in the HTML before wrapping, because the heading list passed in the
            // options refers to them.
            htmlContent = EnsureHeadingIds(htmlContent, headings);

            // Wrap HTML with Quill CSS
            var htmlWithCss = WrapHtmlWithCssAndStructure(htmlContent, fileName, false, result.CustomFontFamilies);

            // Create PDF export options
            var pageNumberLocation = _pageNumberLocation switch
            {
                var s when s == Localizer["Dialog.CreateDocument.PageNumberBottomCenter"] => PageNumberLocation.BottomCenter,
                var s when s == Localizer["Dialog.CreateDocument.PageNumberBottomAlternating"] => PageNumberLocation.BottomAlternating,
                var s when s == Localizer["Dialog.CreateDocument.PageNumberBottomRight"] => PageNumberLocation.BottomRight,
                var s when s == Localizer["Dialog.CreateDocument.PageNumberTopCenter"] => PageNumberLocation.TopCenter,
                var s when s == Localizer["Dialog.CreateDocument.PageNumberTopAlternating"] => PageNumberLocation.TopAlternating,
                _ => PageNumberLocation.None
            };
            
            // The same margin, in inches, applies to all four sides. Scale follows the text-size
            // slider, so 110% gives 1.1. The font falls back to Arial when the theme lists no
            // default family.
            var exportOptions = new NoteExportOptions
            {
                PageSize = _pageSize,
                Landscape = _landscape,
                Scale = _fontSize / 100.0,
                MarginTop = _marginSize,
                MarginBottom = _marginSize,
                MarginLeft = _marginSize,
                MarginRight = _marginSize,
                PrintBackground = true,
                BackgroundColor = "#" + _theme.BackgroundColorString,
                GenerateBookmarks = true,  // Enable PDF outline/bookmarks
                Headings = headings,
                PageNumberLocation = pageNumberLocation,
                TextColor = "#" + _theme.TextColorString.Substring(0, 6),  // Remove alpha channel
                FontFamily = _theme.DefaultFontFamilies?.FirstOrDefault() ?? "Arial" // Get font-family + default fall back
            };

            // Save PDF file
            var pdfFilePath = await DekuBridge.ExportNotesToPdfAsync(htmlWithCss, fileName, exportOptions);

            // A null or empty path skips the success log and the after-creation action.
            if (!string.IsNullOrEmpty(pdfFilePath))
            {
                logger.Info(LogMessage.Create($"PDF exported successfully to: {pdfFilePath}"));
                await HandleFileAfterCreation(pdfFilePath);
            }
        }

        /// <summary>
        /// Produces a standalone HTML file with images as relative files next to it. Names are
        /// collected from the original markdown, links are rewritten to md-images/, the markdown is
        /// converted without prefixes, wrapped with 2rem padding and saved, and then the images are
        /// copied. Extraction must run before the rewrite, because ExtractImageFilenames matches
        /// only the .data path.
        /// </summary>
        private async Task ExportToHtmlAsync(string markdownContent, string fileName)
        {
            // Extract image filenames from markdown BEFORE converting to HTML
            var imageFilenames = ExtractImageFilenames(markdownContent);

            // Replace .data/md-images/ paths with md-images/ for HTML export
            // (images will be copied to md-images folder next to the HTML file)
            markdownContent = markdownContent.Replace("](.data/md-images/", "](md-images/");
            
            // Convert markdown to HTML using existing converter (without prefix = relative paths)
            var result = await MarkdownConverter.ConvertMarkdownToHtmlWithFonts(
                markdownContent,
                imageDirectory: null,
                attachmentsPath: null,
                relativeImagePrefix: null,
                imageRequestPrefix: null // No prefix = relative paths for image files
            );
            var htmlContent = result.Html;

            // Strip Keza command characters from HTML
            htmlContent = StripKezaCommandCharacters(htmlContent);

            // Wrap HTML with Quill CSS
            var htmlWithCss = WrapHtmlWithCssAndStructure(htmlContent, fileName, true, result.CustomFontFamilies);

            // Save HTML file using DekuBridge
            var htmlFilePath = await DekuBridge.SaveTextToFileAsync(htmlWithCss, fileName, "html");

            // Images are copied only after the save returns a path, since the folder comes from
            // that path.
            if (!string.IsNullOrEmpty(htmlFilePath))
            {
                logger.Info(LogMessage.Create($"HTML exported successfully to: {htmlFilePath}"));
                
                // Copy image files to export directory
                var exportDirectory = Path.GetDirectoryName(htmlFilePath);
                // The images go into an md-images folder beside the saved file, which matches the
                // rewritten relative links.
                if (!string.IsNullOrEmpty(exportDirectory) && imageFilenames.Count > 0)
                {
                    await CopyImageFilesToExportDirectory(imageFilenames, exportDirectory);
                }

                // Handle file after creation
                await HandleFileAfterCreation(htmlFilePath);
            }
        }

        /// <summary>
        /// Saves the markdown as generated, apart from the optional CommonMark conversion. Image
        /// links keep their .data/md-images/ paths, and no image files are copied.
        /// </summary>
        private async Task ExportToMarkdownAsync(string markdownContent, string fileName)
        {
            // Convert to CommonMark if checkbox is checked
            if (_convertToCommonMark)
            {
                markdownContent = ConvertToCommonMark(markdownContent);
            }

            // Save markdown file using DekuBridge
            var mdFilePath = await DekuBridge.SaveTextToFileAsync(markdownContent, fileName, "md");

            if (!string.IsNullOrEmpty(mdFilePath))
            {
                logger.Info(LogMessage.Create($"Markdown exported successfully to: {mdFilePath}"));

                // Handle file after creation
                await HandleFileAfterCreation(mdFilePath);
            }
        }

        /// <summary>
        /// Uses the same conversion as the Text preview, then saves the result with a txt
        /// extension.
        /// </summary>
        private async Task ExportToTextAsync(string markdownContent, string fileName)
        {
            // Convert newlines to spaces where appropriate
            var processedText = MarkdownParseUtilities.ReplaceNewlineTagsWhenNotInsideOfATableLine(markdownContent);
            // Strip markdown
            processedText = Keza.KezaUtilities.ConvertMarkdownToText(processedText, true, false);

            // Save text file using DekuBridge
            var txtFilePath = await DekuBridge.SaveTextToFileAsync(processedText, fileName, "txt");

            if (!string.IsNullOrEmpty(txtFilePath))
            {
                logger.Info(LogMessage.Create($"Text exported successfully to: {txtFilePath}"));

                // Handle file after creation
                await HandleFileAfterCreation(txtFilePath);
            }
        }

        /// <summary>
        /// Produces a complete HTML page: the encoded title, the theme CSS scoped to
        /// .document-preview, a checked-list icon rule, and print rules that force exact colors and
        /// the theme background on each page. The body goes inside a document-preview div. Padding
        /// is 2rem for HTML export and 0 for print and PDF, whose margins come from the options. It
        /// requires _theme.
        /// </summary>
        private string WrapHtmlWithCssAndStructure(string htmlBody, string title, bool isForHtmlExport, HashSet<string> customFontFamilies = null)
        {
            // Get theme CSS (which includes full Quill styling)
            var themeCssHeader = GetCssHeader(customFontFamilies);
            // Passing the converter's fonts makes the CSS match the fonts of this particular HTML,
            // rather than the last preview's.
            var themeCss = themeCssHeader.Value;

            // Get background color from theme
            var bgColorHex = "#" + _theme.BackgroundColorString;

            // Set body margins (0 for PDF, 2rem for HTML)
            var bodyMargin = isForHtmlExport ? "2rem" : "0";

            // Build complete HTML document optimized for PDF generation with tables
            var html = new StringBuilder();
            
            html.AppendLine("<!DOCTYPE html>");
            html.AppendLine("<html style=\"background-color: " + bgColorHex + ";\">");
            html.AppendLine("<head>");
            // The title is HTML-encoded, so characters in a thought name cannot break the head
            // markup.
            html.AppendLine($"<title>{System.Web.HttpUtility.HtmlEncode(title)}</title>");
            html.AppendLine("<meta charset=\"utf-8\">");
            
            // Theme CSS (includes full Quill .ql-editor.document-preview styles)
            html.AppendLine(themeCss);
            
            // Force background color on html element for PDF generation
            html.AppendLine("<style>");
            
            // Check ? List fix for Quill
            html.AppendLine("body .document-preview li[data-list=checked] > .ql-ui:after { top: 0 !important; }");
            
            // Force color scheme and background on print - CRITICAL for PDF
            html.AppendLine("@media print {");
            html.AppendLine("    * {");
            html.AppendLine("        -webkit-print-color-adjust: exact !important;");
            html.AppendLine("        print-color-adjust: exact !important;");
            html.AppendLine("        color-adjust: exact !important;");
            html.AppendLine("    }");
            html.AppendLine("    @page {");
            html.AppendLine($"        background-color: {bgColorHex} !important;");
            html.AppendLine("    }");
            html.AppendLine("}");
            
            html.AppendLine("</style>");
            
            html.AppendLine("</head>");
            // The margin is reset to 0 so that only the padding chosen above spaces the content.
            html.AppendLine($"<body style=\"margin: 0; padding: {bodyMargin};\">");
            html.AppendLine("<div class=\"document-preview\">");
            html.AppendLine(htmlBody);
            html.AppendLine("</div>");
            html.AppendLine("</body>");
            html.AppendLine("</html>");

            return html.ToString();
        }

        /// <summary>
        /// Converts markdown to CommonMark format using Keza Document class
        /// </summary>
        private string ConvertToCommonMark(string markdown)
        {
            // Loads the markdown into a Keza document as its first section and reads that whole
            // section back as CommonMark. Any exception is logged and the input is returned
            // unchanged, so a failed conversion yields the original markdown.
            try
            {
                // Create a CommonMark document
                var document = new Keza.Model.Document(Keza.Model.DocumentType.CommonMark, false);
                
                // Set the markdown text
                document.SetSectionText(document.FirstSectionId, markdown);
                
                // Get the CommonMark output
                document.GetSectionRange(document.FirstSectionId, false, out var rangeStart, out var rangeEnd);
                var commonMark = document.GetAsCommonMark(rangeStart.LogicalLineNumber, rangeEnd.LogicalLineNumber, null, false);
                
                return commonMark;
            }
            catch (Exception ex)
            {
                logger.Error(LogMessage.Create($"Error converting to CommonMark: {ex.Message}"));
                // Return original on error
                return markdown;
            }
        }

        private void OnDialogCancelled()
        {
            // Save settings even when cancelled
            SaveSettingsToUserSettings();
            _dialog?.Hide();
        }
        
        /// <summary>
        /// Extracts heading information from HTML for PDF bookmarks
        /// </summary>
        private List<HeadingInfo> ExtractHeadingsFromHtml(string html)
        {
            // Finds h1 to h6 elements and records level, plain text and id. The id group captures
            // only a double-quoted id attribute. Text is stripped of tags, entity-decoded, cleared
            // of zero-width characters and trimmed, and empty headings are dropped. Missing ids
            // count up separately: Intro (no id), id x, then More (no id) give heading-0, x and
            // heading-1.
            var headings = new List<HeadingInfo>();
            
            if (string.IsNullOrEmpty(html))
                return headings;
            
            try
            {
                // Simple regex to find h1-h6 tags and their content
                // Allows for id attribute to appear anywhere in the opening tag
                var headingPattern = @"<h([1-6])(?:\s+[^>]*?id=""([^""]*)"")?[^>]*>(.*?)</h\1>";
                // Singleline lets heading content span lines, and the backreference makes each
                // match end at the closing tag of the same level.
                var matches = Regex.Matches(html, headingPattern, RegexOptions.IgnoreCase | RegexOptions.Singleline);
                
                int headingIndex = 0;
                foreach (Match match in matches)
                {
                    if (match.Groups.Count >= 4)
                    {
                        int level = int.Parse(match.Groups[1].Value);
                        string id = match.Groups[2].Success ? match.Groups[2].Value : "";
                        string text = match.Groups[3].Value;
                        
                        // Strip HTML tags from text
                        text = Regex.Replace(text, @"<[^>]+>", string.Empty);
                        
                        // Decode HTML entities (important for invisible chars encoded as entities)
                        text = System.Web.HttpUtility.HtmlDecode(text);
                        
                        // Check for our invisible exclusion marker (ZWSP = \u200B)
                        bool hasInvisibleMarker = text.EndsWith("\u200B", StringComparison.Ordinal);
                        // The marker is checked before the replaces remove it. A heading ending in
                        // a zero-width space is kept in the list but excluded from bookmarks.
                        text = text.Replace("\u200B", "");
                        text = text.Replace("\u200C", "");
                        
                        // Trim whitespace
                        text = text.Trim();
                        
                        // Headings that become empty after cleaning get no entry and use no
                        // generated id.
                        if (!string.IsNullOrWhiteSpace(text))
                        {
                            // Generate ID if not present
                            string headingId = string.IsNullOrEmpty(id) ? $"heading-{headingIndex++}" : id;
                            
                            // Heading is included unless marked as CommonMark-generated (ZWSP)
                            var headingInfo = new HeadingInfo(level, text, headingId)
                            {
                                IncludeInBookmarks = !hasInvisibleMarker  // ZWSP heading has EXCLUDED marker
                            };
                            
                            headings.Add(headingInfo);
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                logger.Error(LogMessage.Create($"Error extracting headings from HTML: {ex.Message}"));
            }
            
            return headings;
        }
        
        /// <summary>
        /// Ensures all headings in HTML have ID attributes
        /// </summary>
        private string EnsureHeadingIds(string html, List<HeadingInfo> headings)
        {
            // Runs the same heading pattern in document order and pairs the n-th match with
            // headings[n]. That heading's id is inserted into tags that have none, and tags that
            // already carry an id are returned unchanged. Matches beyond the end of the list are
            // left as they are, and any regex failure returns the input.
            if (string.IsNullOrEmpty(html) || headings == null || headings.Count == 0)
                return html;
            
            try
            {
                // Add IDs to headings that don't have them
                // Pattern supports id attribute appearing anywhere in opening tag
                var headingPattern = @"<h([1-6])(?:\s+[^>]*?id=""([^""]*)"")?([^>]*)>(.*?)</h\1>";
                int headingIndex = 0;
                
                return Regex.Replace(html, headingPattern, (Match m) =>
                {
                    if (headingIndex >= headings.Count)
                        return m.Value;
                    
                    int level = int.Parse(m.Groups[1].Value);
                    string hasId = m.Groups[2].Success ? m.Groups[2].Value : "";
                    string otherAttrs = m.Groups[3].Value;
                    string content = m.Groups[4].Value;
                    string id = headings[headingIndex].Id;
                    headingIndex++;
                    
                    // Add id attribute if not present
                    if (string.IsNullOrEmpty(hasId))
                    {
                        // The new id goes before the other attributes captured in group 3, and the
                        // heading content is kept as it was.
                        return $"<h{level} id=\"{id}\"{otherAttrs}>{content}</h{level}>";
                    }
                    
                    return m.Value;
                }, RegexOptions.IgnoreCase | RegexOptions.Singleline);
            }
            catch (Exception ex)
            {
                logger.Error(LogMessage.Create($"Error ensuring heading IDs: {ex.Message}"));
                return html;
            }
        }
        
        /// <summary>
        /// Gets export options based on the user's device locale.
        /// Uses Letter paper for the Americas and a few other regions; A4 for all other locales.
        /// Only applies when no user preference exists (first-time use).
        /// </summary>
        private NoteExportOptions GetLocaleBasedExportOptions()
        {
            // Reads the region from CurrentCulture: en-US gives US, Letter and 1 in margins; ja-JP
            // gives A4 with 0.59 in; de-DE gives A4 with 0.79 in. Neutral or invariant cultures
            // give an empty region and take the default branch. Both the normal result and the
            // fallback read _theme, so the theme must be set first.
            try
            {
                // Get current culture (where app runs, not where brain is from)
                var cultureInfo = System.Globalization.CultureInfo.CurrentCulture;
                // The invariant and neutral cultures name no region: they take the default below.
                var regionName = cultureInfo.IsNeutralCulture || cultureInfo.Name.Length == 0 ? ""
                    : new System.Globalization.RegionInfo(cultureInfo.Name).TwoLetterISORegionName;
                
                // Determine paper size and margins based on region
                string pageSize;
                double margins;
                
                switch (regionName)
                {
                    // Letter size regions
                    case "US": // USA
                    case "CA": // Canada
                    case "MX": // Mexico
                    case "CO": // Colombia
                    case "CL": // Chile
                    case "VE": // Venezuela
                    case "PH": // Philippines
                    case "LR": // Liberia
                    case "MM": // Myanmar
                        pageSize = "Letter";
                        margins = 1.0; // 1 inch margins for Letter
                        break;

                    // A4 with narrower margins for these Asian regions
                    case "KR": // Korea
                    case "JP": // Japan
                    case "CN": // China
                    case "TW": // Taiwan
                        pageSize = "A4";
                        margins = 0.59; // About 1.5 cm, in inches
                        break;

                    // A4 size for all other regions
                    default:
                        pageSize = "A4";
                        margins = 0.79; // About 2 cm, in inches
                        break;
                }

                return new NoteExportOptions
                {
                    PageSize = pageSize,
                    MarginTop = margins,
                    MarginBottom = margins,
                    MarginLeft = margins,
                    MarginRight = margins,
                    PrintBackground = true,
                    Scale = 1.0,
                    Landscape = false,
                    BackgroundColor = "#" + _theme.BackgroundColorString
                };
            }
            catch (Exception ex)
            {
                // Any failure, such as RegionInfo rejecting a culture name, yields the same A4
                // values as the default branch.
                logger.Error(LogMessage.Create($"Failed to get locale-based export options: {ex.Message}. Using defaults."));
                
                // Fallback to A4 with about 2 cm margins
                return new NoteExportOptions
                {
                    PageSize = "A4",
                    MarginTop = 0.79,
                    MarginBottom = 0.79,
                    MarginLeft = 0.79,
                    MarginRight = 0.79,
                    PrintBackground = true,
                    Scale = 1.0,
                    Landscape = false,
                    BackgroundColor = "#" + _theme.BackgroundColorString,
                };
            }
        }

        /// <summary>
        /// Renders the theme CSS, the preview-only style and a BaseDialog whose body is
        /// BuildDialogContent. Sequence numbers are fixed constants, as Blazor's diffing expects,
        /// and helper builders open regions so their own numbering can start at 0. The reference
        /// capture fills _dialog for the Show and Hide calls.
        /// </summary>
        protected override void BuildRenderTree(RenderTreeBuilder builder)
        {
            // The theme CSS is part of this component's own output, so a new _cssHeader restyles
            // the preview on the next render.
            builder.AddContent(0, _cssHeader);
            builder.AddMarkupContent(1, "\n\n");
            builder.AddMarkupContent(2, PreviewStyle);

            builder.OpenComponent<BaseDialog>(3);
            builder.AddComponentParameter(4, "Title", DialogTitle);
            builder.AddComponentParameter(5, "ShowCancelButton", true);
            builder.AddComponentParameter(6, "ShowSubmitButton", true);
            builder.AddComponentParameter(7, "CustomSubmitButtonLabel", SubmitButtonLabel);
            builder.AddComponentParameter(8, "CustomCancelButtonLabel", Localizer["Button.Cancel"]);
            builder.AddComponentParameter(9, "OnSubmitAsync", new Func<Task<bool>>(OnSubmitAsync));
            builder.AddComponentParameter(10, "OnCancel", new Action(OnDialogCancelled));
            builder.AddComponentParameter(11, "Settings", new BaseDialog.DialogSettings
            {
                IsDraggable = true,
                BlurBackground = true,
                IsFullPageWidthWhenNarrow = true
            });
            builder.AddComponentParameter(12, "ChildContent", new RenderFragment(BuildDialogContent));
            builder.AddComponentReferenceCapture(13, component => _dialog = (BaseDialog)component);
            builder.CloseComponent();
        }

        /// <summary>
        /// Lays out two columns. The left holds content options, the format select in export mode,
        /// and then the print or export options. The right holds a scrolling preview of fixed
        /// height. The preview box carries the document-preview class that the theme CSS is scoped
        /// to.
        /// </summary>
        private void BuildDialogContent(RenderTreeBuilder builder)
        {
            builder.OpenElement(0, "div");
            builder.AddAttribute(1, "class", "flex flex-col md:flex-row gap-6 p-4");

            // Options column
            builder.OpenElement(2, "div");
            builder.AddAttribute(3, "class", "flex flex-col gap-2 w-full md:w-[250px] flex-shrink-0");

            // The instructions text appears only when several thoughts are being output.
            if (_thoughtIds.Count > 1)
            {
                builder.OpenElement(4, "div");
                builder.AddAttribute(5, "class", "text-sm text-vapp-text-muted mb-2");
                builder.AddContent(6, Localizer["Dialog.CreateDocument.Instructions"]);
                builder.CloseElement();
            }

            BuildContentOptions(builder, 7);

            if (!IsPrintMode)
            {
                builder.OpenElement(8, "div");
                builder.AddAttribute(9, "class", "flex flex-col gap-2");
                RenderSectionLabel(builder, 10, Localizer["Dialog.CreateDocument.Format"]);
                RenderSelect(builder, 11, _formatOptions, _currentFormat, EventCallback.Factory.Create<string>(this, OnFormatChangedFromControl));
                builder.CloseElement();
            }

            // Print and export options use different sequence numbers, so switching mode replaces
            // one region with the other.
            if (IsPrintMode)
                BuildPrintOptions(builder, 12);
            else
                BuildExportOptions(builder, 13);

            builder.CloseElement();

            // Preview column
            builder.OpenElement(14, "div");
            builder.AddAttribute(15, "class", "flex flex-col w-full md:w-[500px] flex-shrink-0");
            builder.OpenElement(16, "div");
            builder.AddAttribute(17, "class", "border border-vapp-border rounded-md p-4 h-[600px] overflow-auto document-preview");
            builder.OpenElement(18, "div");
            builder.AddAttribute(19, "class", "w-full min-h-full select-text");

            if (!string.IsNullOrEmpty(_previewContent))
            {
                // _previewContent is inserted as raw markup; UpdatePreview encodes the text
                // formats before storing them.
                builder.AddContent(20, new MarkupString(_previewContent));
            }
            else
            {
                builder.OpenElement(21, "p");
                builder.AddAttribute(22, "class", "text-gray-400");
                builder.AddContent(23, Localizer["Dialog.CreateDocument.PreviewPlaceholder"]);
                builder.CloseElement();
            }

            builder.CloseElement();
            builder.CloseElement();
            builder.CloseElement();

            builder.CloseElement();
        }

        /// <summary>
        /// Thought-only checkboxes are hidden for attachments. Text hides links, rules, TOC and web
        /// URLs, and rules also need several thoughts. White page and text size appear for PDF,
        /// HTML and print. Checkboxes that change the markdown or CSS use ToggleOption, so the
        /// preview follows them.
        /// </summary>
        private void BuildContentOptions(RenderTreeBuilder builder, int sequence)
        {
            builder.OpenRegion(sequence);
            builder.OpenElement(0, "div");
            builder.AddAttribute(1, "class", "flex flex-col gap-2");
            RenderSectionLabel(builder, 2, Localizer["Dialog.CreateDocument.Options"]);

            if (!IsExportingAttachment)
            {
                RenderCheckbox(builder, 3, _includeTitle, ToggleOption(() => _includeTitle = !_includeTitle), Localizer["Dialog.CreateDocument.ThoughtTitles"]);
                RenderCheckbox(builder, 4, _includeLabel, ToggleOption(() => _includeLabel = !_includeLabel), Localizer["Dialog.CreateDocument.ThoughtLabels"]);

                if (_currentFormat != "Text")
                    RenderCheckbox(builder, 5, _includeLinksAndMentions, ToggleOption(() => _includeLinksAndMentions = !_includeLinksAndMentions), Localizer["Dialog.CreateDocument.LinksAndMentions"]);

                // Uses OnHorizontalRulesChanged instead of ToggleOption, so turning rules on also
                // clears page breaks.
                if (_thoughtIds.Count > 1 && _currentFormat != "Text")
                    RenderCheckbox(builder, 6, _includeHorizontalRules, EventCallback.Factory.Create<ChangeEventArgs>(this, OnHorizontalRulesChanged), Localizer["Dialog.CreateDocument.HorizontalRules"]);

                if (_currentFormat != "Text" && !ShouldHideTableOfContentsOption)
                    RenderCheckbox(builder, 7, _insertTableOfContents, ToggleOption(() => _insertTableOfContents = !_insertTableOfContents), Localizer["Dialog.CreateDocument.MultiThoughtTableOfContents"]);

                if (_currentFormat != "Text")
                    RenderCheckbox(builder, 8, _useWebUrls, ToggleOption(() => _useWebUrls = !_useWebUrls), Localizer["Dialog.CreateDocument.UseWebThoughtURLs"]);
            }

            if ((_currentFormat != "Text" && _currentFormat != "Markdown") || IsPrintMode)
            {
                RenderCheckbox(builder, 9, _forceWhitePage, ToggleOption(() => _forceWhitePage = !_forceWhitePage), Localizer["Dialog.CreateDocument.WhitePage"]);

                // Text size slider
                string textSizeLabel = Localizer["Dialog.CreateDocument.TextSize"];
                builder.OpenElement(10, "div");
                builder.AddAttribute(11, "class", "flex items-center gap-2 py-1");
                builder.OpenElement(12, "label");
                builder.AddAttribute(13, "class", "text-sm text-vapp-text-primary whitespace-nowrap w-32");
                builder.AddContent(14, $"{textSizeLabel} ({_fontSize}%)");
                builder.CloseElement();
                builder.OpenElement(15, "input");
                builder.AddAttribute(16, "type", "range");
                builder.AddAttribute(17, "class", "flex-1");
                builder.AddAttribute(18, "value", _fontSize);
                // Parses the slider value as an int. The range input is limited to 50–140 in steps
                // of 10, and OnOptionChanged refreshes the CSS and the preview while the slider
                // moves.
                builder.AddAttribute(19, "oninput", EventCallback.Factory.Create<ChangeEventArgs>(this, async e =>
                {
                    _fontSize = int.Parse(e.Value.ToString());
                    await OnOptionChanged();
                }));
                builder.AddAttribute(20, "min", "50");
                builder.AddAttribute(21, "max", "140");
                builder.AddAttribute(22, "step", "10");
                builder.CloseElement();
                builder.CloseElement();
            }

            builder.CloseElement();
            builder.CloseRegion();
        }

        /// <summary>
        /// Printer select with a refresh button, then page size, orientation, margins, color and
        /// copies. These do not change the preview, so they use ToggleSetting or plain handlers.
        /// Page breaks appear for several thoughts and do refresh the preview.
        /// </summary>
        private void BuildPrintOptions(RenderTreeBuilder builder, int sequence)
        {
            builder.OpenRegion(sequence);

            // Printer selection
            builder.OpenElement(0, "div");
            builder.AddAttribute(1, "class", "flex flex-col gap-2");
            RenderSectionLabel(builder, 2, Localizer["Dialog.CreateDocument.Printer"]);
            builder.OpenElement(3, "div");
            builder.AddAttribute(4, "class", "flex items-center gap-2");
            RenderSelect(builder, 5, _printerOptions, _selectedPrinterDisplay, EventCallback.Factory.Create<string>(this, OnPrinterChanged));
            builder.OpenElement(6, "button");
            builder.AddAttribute(7, "type", "button");
            builder.AddAttribute(8, "class", "p-2 text-vapp-text-muted hover:text-vapp-text-primary");
            builder.AddAttribute(9, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, RefreshPrinters));
            builder.AddAttribute(10, "title", "Refresh printers");
            builder.AddMarkupContent(11, RefreshIconSvg);
            builder.CloseElement();
            builder.CloseElement();
            builder.CloseElement();

            // Page setup
            builder.OpenElement(12, "div");
            builder.AddAttribute(13, "class", "flex flex-col gap-2");
            RenderSectionLabel(builder, 14, Localizer["Dialog.CreateDocument.PrintOptions"]);
            RenderPageSizeSelect(builder, 15);
            RenderCheckbox(builder, 16, _landscape, ToggleSetting(() => _landscape = !_landscape), Localizer["Dialog.CreateDocument.Landscape"]);
            RenderMarginSlider(builder, 17);
            RenderCheckbox(builder, 18, _printColor, ToggleSetting(() => _printColor = !_printColor), Localizer["Dialog.CreateDocument.ColorMode"]);

            // Number of copies
            builder.OpenElement(19, "div");
            builder.AddAttribute(20, "class", "flex items-center gap-2 py-1");
            builder.OpenElement(21, "label");
            builder.AddAttribute(22, "class", "text-sm text-vapp-text-primary whitespace-nowrap w-32");
            builder.AddContent(23, Localizer["Dialog.CreateDocument.Copies"]);
            builder.CloseElement();
            builder.OpenElement(24, "input");
            builder.AddAttribute(25, "type", "number");
            builder.AddAttribute(26, "class", "flex-1 px-2 py-1 border border-vapp-border rounded bg-vapp-surface-1 text-vapp-text-primary");
            builder.AddAttribute(27, "value", _printCopies);
            builder.AddAttribute(28, "oninput", EventCallback.Factory.Create<ChangeEventArgs>(this, e =>
            {
                // The handler accepts any whole number of at least 1; empty or other input keeps
                // the previous count but still re-renders.
                if (int.TryParse(e.Value?.ToString(), out var copies) && copies >= 1)
                {
                    _printCopies = copies;
                }
                StateHasChanged();
            }));
            builder.AddAttribute(29, "min", "1");
            builder.AddAttribute(30, "max", "99");
            builder.CloseElement();
            builder.CloseElement();

            if (_thoughtIds.Count > 1)
                RenderCheckbox(builder, 31, _includePageBreaks, EventCallback.Factory.Create<ChangeEventArgs>(this, OnPageBreaksChanged), Localizer["Dialog.CreateDocument.PageBreaks"]);

            builder.CloseElement();
            builder.CloseRegion();
        }

        /// <summary>
        /// PDF adds page setup, page breaks for several thoughts, and page numbers. Markdown adds
        /// the CommonMark checkbox. HTML and Text show only the after-creation select, which every
        /// format ends with.
        /// </summary>
        private void BuildExportOptions(RenderTreeBuilder builder, int sequence)
        {
            builder.OpenRegion(sequence);

            if (_currentFormat == "PDF")
            {
                builder.OpenElement(0, "div");
                builder.AddAttribute(1, "class", "flex flex-col gap-2");
                RenderSectionLabel(builder, 2, Localizer["Dialog.CreateDocument.PDFOptions"]);
                RenderPageSizeSelect(builder, 3);
                RenderCheckbox(builder, 4, _landscape, ToggleSetting(() => _landscape = !_landscape), Localizer["Dialog.CreateDocument.Landscape"]);
                RenderMarginSlider(builder, 5);

                if (_thoughtIds.Count > 1)
                    RenderCheckbox(builder, 6, _includePageBreaks, EventCallback.Factory.Create<ChangeEventArgs>(this, OnPageBreaksChanged), Localizer["Dialog.CreateDocument.PageBreaks"]);

                // Page number location
                builder.OpenElement(7, "div");
                builder.AddAttribute(8, "class", "flex flex-col gap-2 py-1");
                builder.OpenElement(9, "label");
                builder.AddAttribute(10, "class", "text-sm text-vapp-text-primary");
                builder.AddContent(11, Localizer["Dialog.CreateDocument.PageNumbers"]);
                builder.CloseElement();
                RenderSelect(builder, 12, _pageNumberLocationOptions, _pageNumberLocation, EventCallback.Factory.Create<string>(this, OnPageNumberLocationChanged));
                builder.CloseElement();

                builder.CloseElement();
            }

            if (_currentFormat == "Markdown")
            {
                builder.OpenElement(13, "div");
                builder.AddAttribute(14, "class", "flex flex-col gap-2");
                RenderSectionLabel(builder, 15, Localizer["Dialog.CreateDocument.MarkdownOptions"]);
                // Uses ToggleOption, so the Markdown preview shows the converted output straight
                // away.
                RenderCheckbox(builder, 16, _convertToCommonMark, ToggleOption(() => _convertToCommonMark = !_convertToCommonMark), Localizer["Dialog.CreateDocument.ConvertToCommonMark"]);
                builder.CloseElement();
            }

            // What to do after the file is created
            builder.OpenElement(17, "div");
            builder.AddAttribute(18, "class", "flex flex-col gap-2");
            RenderSectionLabel(builder, 19, Localizer["Dialog.CreateDocument.AfterCreation"]);
            RenderSelect(builder, 20, _afterCreationOptions, _afterCreationAction, EventCallback.Factory.Create<string>(this, OnAfterCreationActionChanged));
            builder.CloseElement();

            builder.CloseRegion();
        }

        private void RenderSectionLabel(RenderTreeBuilder builder, int sequence, string text)
        {
            builder.OpenRegion(sequence);
            builder.OpenElement(0, "label");
            builder.AddAttribute(1, "class", "block text-sm font-bold text-vapp-text-primary");
            builder.AddContent(2, text);
            builder.CloseElement();
            builder.CloseRegion();
        }

        /// <summary>
        /// Wraps a checkbox and its text in a label inside its own region. The checked state comes
        /// from isChecked, and the handlers flip their field instead of reading the event value.
        /// </summary>
        private void RenderCheckbox(RenderTreeBuilder builder, int sequence, bool isChecked, EventCallback<ChangeEventArgs> onChange, string text)
        {
            builder.OpenRegion(sequence);
            builder.OpenElement(0, "label");
            builder.AddAttribute(1, "class", "flex items-center gap-2 cursor-pointer");
            builder.OpenElement(2, "input");
            builder.AddAttribute(3, "type", "checkbox");
            builder.AddAttribute(4, "class", "cursor-pointer");
            builder.AddAttribute(5, "checked", isChecked);
            builder.AddAttribute(6, "onchange", onChange);
            builder.CloseElement();
            builder.OpenElement(7, "span");
            builder.AddAttribute(8, "class", "text-sm text-vapp-text-primary");
            builder.AddContent(9, text);
            builder.CloseElement();
            builder.CloseElement();
            builder.CloseRegion();
        }

        /// <summary>
        /// BasicSelectControl receives the value as InitialValue. The dialog keeps its own copy in
        /// the field that the onChange handler updates.
        /// </summary>
        private void RenderSelect(RenderTreeBuilder builder, int sequence, List<string> options, string initialValue, EventCallback<string> onChange)
        {
            builder.OpenRegion(sequence);
            builder.OpenComponent<BasicSelectControl>(0);
            builder.AddComponentParameter(1, "Options", options);
            builder.AddComponentParameter(2, "InitialValue", initialValue);
            builder.AddComponentParameter(3, "OnChange", onChange);
            builder.CloseComponent();
            builder.CloseRegion();
        }

        /// <summary>
        /// Shows the label for _pageSize, or the Letter label when the stored key has no map entry.
        /// </summary>
        private void RenderPageSizeSelect(RenderTreeBuilder builder, int sequence)
        {
            builder.OpenRegion(sequence);
            builder.OpenElement(0, "div");
            builder.AddAttribute(1, "class", "flex flex-col gap-2");
            RenderSelect(builder, 2, _pageSizeOptions, _pageSizeDisplay, EventCallback.Factory.Create<string>(this, OnPageSizeChanged));
            builder.CloseElement();
            builder.CloseRegion();
        }

        /// <summary>
        /// The slider works in inches in both unit systems. Metric steps by 0.197 in (about 0.5 cm)
        /// from 0.197 to 1.773 and labels the value in cm with one decimal, so 0.984 in shows 2.5
        /// cm. Imperial steps by 0.25 in from 0.25 to 1.5 and shows two decimals.
        /// </summary>
        private void RenderMarginSlider(RenderTreeBuilder builder, int sequence)
        {
            // Margin is stored in inches; metric page sizes show it in cm
            string marginDisplay;
            double minimum, maximum, step;
            if (_useMetricMargins)
            {
                marginDisplay = $"{_marginSize * 2.54:F1} cm";
                minimum = 0.197;
                maximum = 1.773;
                step = 0.197;
            }
            else
            {
                marginDisplay = $"{_marginSize:F2}\"";
                minimum = 0.25;
                maximum = 1.5;
                step = 0.25;
            }

            // The browser exchanges range values in invariant format
            var invariant = System.Globalization.CultureInfo.InvariantCulture;
            string marginLabel = Localizer["Dialog.CreateDocument.Margin"];

            builder.OpenRegion(sequence);
            builder.OpenElement(0, "div");
            builder.AddAttribute(1, "class", "flex items-center gap-2 py-1");
            builder.OpenElement(2, "label");
            builder.AddAttribute(3, "class", "text-sm text-vapp-text-primary whitespace-nowrap w-32");
            builder.AddContent(4, $"{marginLabel} ({marginDisplay})");
            builder.CloseElement();
            builder.OpenElement(5, "input");
            builder.AddAttribute(6, "type", "range");
            builder.AddAttribute(7, "class", "flex-1");
            builder.AddAttribute(8, "value", _marginSize.ToString(invariant));
            builder.AddAttribute(9, "oninput", EventCallback.Factory.Create<ChangeEventArgs>(this, e =>
            {
                // Parsed with the invariant culture to match the invariant strings written above,
                // so a comma-decimal locale still reads the value. Margins do not affect the
                // preview, so only a re-render follows.
                _marginSize = double.Parse(e.Value.ToString(), invariant);
                StateHasChanged();
            }));
            builder.AddAttribute(10, "min", minimum.ToString(invariant));
            builder.AddAttribute(11, "max", maximum.ToString(invariant));
            builder.AddAttribute(12, "step", step.ToString(invariant));
            builder.CloseElement();
            builder.CloseElement();
            builder.CloseRegion();
        }

        /// <summary>
        /// Used for options that change the markdown or the CSS; the toggle runs first so
        /// OnOptionChanged sees the new value.
        /// </summary>
        private EventCallback<ChangeEventArgs> ToggleOption(Action toggle)
        {
            // Toggles an option that affects the preview
            return EventCallback.Factory.Create<ChangeEventArgs>(this, async _ =>
            {
                toggle();
                await OnOptionChanged();
            });
        }

        /// <summary>
        /// Used for page settings applied only at print or export time; it re-renders but leaves
        /// the preview as it is.
        /// </summary>
        private EventCallback<ChangeEventArgs> ToggleSetting(Action toggle)
        {
            // Toggles a page setting that doesn't affect the preview
            return EventCallback.Factory.Create<ChangeEventArgs>(this, _ =>
            {
                toggle();
                StateHasChanged();
            });
        }
    }
}
