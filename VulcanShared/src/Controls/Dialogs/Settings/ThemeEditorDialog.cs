/*
 * Holds the field state of one part of a Blazor component class. It keeps the theme being edited
 * next to the previously active theme and a base theme, plus a new-theme flag and the original
 * name. It also keeps references to child picker dialogs and a popover, the element type last
 * clicked, constants and status fields for theme file import and export, and a Markdown sample.
 */
using Keza.View;
using Microsoft.AspNetCore.Components;
using Venus;
using Venus.Controls;
using Venus.Controls.Dialogs;
using Ixlerio.View;

namespace VulcanShared.Controls.Dialogs.Settings
{
    public partial class ThemeEditorDialog : VenusComponentBase
    {
        /// <summary>
        /// The `null!` initializer only silences nullable warnings. This and the other `null!`
        /// fields must be assigned before any member reads them.
        /// </summary>
        private BaseDialog _dialog = null!;
        private Theme _editingTheme = null!;
        private Theme _activeThemeBeforeEditing = null!; // the active theme before opening the dialog
        private Theme _baseTheme = null!;
        private bool _isNewTheme;
        private string _originalThemeName = string.Empty;
        /// <summary>
        /// A default `MarkupString` starts with no content.
        /// </summary>
        private MarkupString _cssHeader = new MarkupString();
        private ContextPopover _paragraphStylePopover = null!;
        private string _clickedElementType = "p"; // h1..h6 or p
        /// <summary>
        /// Tracked apart from `_clickedElementType`, so the local-font choice keeps its own target
        /// element. It also defaults to a paragraph.
        /// </summary>
        private string _localFontClickedElementType = "p";
        private LocalFontPickerDialog _localFontPickerDialog = null!;
        /// <summary>
        /// The paragraph popover starts in `Menu` mode.
        /// </summary>
        private ParagraphPopoverMode _paragraphPopoverMode = ParagraphPopoverMode.Menu;
        private FontPickerDialog _fontPickerDialog = null!;

        /// <summary>
        /// The file extension, MIME type and uniform type identifier together describe one theme
        /// file format.
        /// </summary>
        private const string ThemeFileExtension = ".nstyle";
        private const string ThemeFileMimeType = "application/x-welrelio-nstyle";
        private const string ThemeFileUti = "com.welrelio.nstyle";
        /// <summary>
        /// 1024L * 1024L = 1,048,576 bytes. The `L` suffixes keep the multiplication in `long`
        /// arithmetic.
        /// </summary>
        private const long ThemeImportMaxFileSizeBytes = 1024L * 1024L;

        private int _themeImportInputVersion;
        /// <summary>
        /// Starts empty, with the error flag below false.
        /// </summary>
        private string _importExportStatusMessage = string.Empty;
        private bool _importExportStatusIsError;

        /// <summary>
        /// The sample uses each heading level from 1 to 6 in order, with paragraphs, a three-item
        /// bulleted list and one link. Blocks are separated by blank lines (`\n\n`) so Markdown
        /// parses them as separate blocks.
        /// </summary>
        private const string SAMPLE_MARKDOWN =
            "# Heading 1 Example Text\n\n" +
            "Click here to change settings for normal paragraphs. Click a heading to change its settings.\n\n" +
            "## Heading 2 Example Text\n\n" +
            "Lorem ipsum dolor sit amet, consectetur adipiscing elit, sed do eiusmod tempor incididunt ut labore et dolore magna aliqua. Dolor sed viverra ipsum nunc aliquet bibendum enim. [Link example text.](https://www.sample-site.example)\n\n" +
            "### Heading 3 Example Text\n\n" +
            "Aliquam ultrices sagittis orci a. Dignissim diam quis enim lobortis. Aliquet porttitor lacus luctus accumsan. Dignissim convallis aenean et tortor at risus viverra adipiscing at.\n\n" +
            "#### Heading 4 Example Text\n\n" +
            "Egestas egestas fringilla phasellus faucibus scelerisque eleifend. Sagittis orci a scelerisque purus semper eget duis. Nulla pharetra diam sit amet nisl suscipit. Sed adipiscing diam donec adipiscing tristique risus nec feugiat in.\n\n" +
            "* Dignissim suspendisse in est ante in.\n" +
            "* Volutpat commodo sed egestas egestas.\n" +
            "* Felis donec et odio pellentesque diam.\n\n" +
            "Etiam tempor orci eu lobortis elementum nibh tellus molestie. Neque egestas congue quisque egestas. Egestas integer eget aliquet nibh praesent tristique.\n\n" +
            "##### Heading 5 Example Text\n\n" +
            "Vulputate mi sit amet mauris.\n\n" +
            "###### Heading 6 Example Text\n\n" +
            "Sodales neque sodales ut etiam sit.";
    }
}
