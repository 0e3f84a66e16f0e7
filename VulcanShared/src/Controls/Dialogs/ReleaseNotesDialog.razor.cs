/*
 * Loads release notes from a markdown resource embedded in the assembly, keeps only the lines
 * meant for the running build and OS, and renders the rest as styled HTML inside a dialog.
 * `BuildReleaseNotes` runs once at initialization and stores both the filtered markdown and its
 * rendered markup. The filtered markdown is reused later for PDF export through the native bridge.
 * `Show` opens the dialog and then hooks up a JavaScript link interceptor, which calls back into
 * `OnLinkClicked`. Theme and setup events from the session rebuild the CSS, and `Dispose` undoes
 * the event subscriptions and the interceptor.
 */
using System.Text.RegularExpressions;
using Microsoft.AspNetCore.Components;
using Microsoft.JSInterop;
using WelreLio.Core;
using WelreLio.Core.Model;
using WelreLio.Sys;
using Venus;
using Venus.Controls.Dialogs;
using VulcanShared.Control;
using VulcanShared.Helpers;
using VulcanShared.Services;
using Venus.Utilities;

namespace VulcanShared.Controls.Dialogs;

public partial class ReleaseNotesDialog : VenusComponentBase, IDisposable
{
    /// <summary>
    /// Manifest resource name that the release notes are read from. If no resource has this exact
    /// name, initialization throws `FileNotFoundException`.
    /// </summary>
    private const string _releaseNotesResourceName = "VulcanShared.Resources.ReleaseNotes.md";

    [Inject]
    private IFileOpener FileOpener { get; set; }
    [Inject]
    private IDekuBridge DekuBridge { get; set; }
    [Inject]
    private VulcanJS VulcanJS { get; set; }
    [Inject]
    private IUrlOpener UrlOpener { get; set; }
    [Inject]
    private IJSRuntime JSRuntime { get; set; }
    [Inject]
    private VenusSession VenusSession { get; set; }
    [Inject]
    private BackendPlatformInfo BackendPlatformInfo { get; set; }
    [Inject]
    private ILocalizer Localizer { get; set; }

    private BaseDialog _baseDialog;

    /// <summary>
    /// Every platform tag that `FilterLines` recognises. Tags that are not in the keep list for the
    /// current platform cause their lines to be dropped.
    /// </summary>
    private readonly string[] _osSpecificPrefixes = { "iOS: ", "Android: ", "Windows: ", "macOS: ", "Linux: ", "Vulcan: ", "Deku: ", "Mobile: ", "Desktop: " };
    /// <summary>
    /// The "N" format gives 32 hex digits with no hyphens, so each dialog instance gets a distinct
    /// DOM id for the JavaScript interceptor to find.
    /// </summary>
    private readonly string _releaseNotesContainerId = $"release-notes-{Guid.NewGuid():N}";

    private string _cssStyles = "";
    private ElementReference _releaseNotesContainer;
    /// <summary>
    /// Holds the filtered markdown with its prefixes already stripped. `SaveAsPdfAsync` renders
    /// from this, and skips the export while it is still empty.
    /// </summary>
    private string _rawMarkdown = "";
    private MarkupString _releaseNotes;
    private DotNetObjectReference<ReleaseNotesDialog> _dotNetRef;
    private bool _jsInitialized = false;
    private bool _linkInterceptorAttached = false;
    /// <summary>
    /// Static, so every dialog instance shares one encoded logo. It is set only after the resource
    /// is read, so a missing resource is retried on the next call.
    /// </summary>
    private static string _logoDataUriCache;
    /// <summary>
    /// Stops a second PDF export from starting while one is still running. It is cleared in the
    /// `finally` block even if the export throws.
    /// </summary>
    private bool _isExportingPdf;

    private bool IsDeku => BackendPlatformInfo.IsDeku;

    protected override async Task InitializeAsync()
    {
        // Both handlers recompute `_cssStyles` and re-render. `Dispose` must remove them, because
        // the session can outlive the dialog.
        VenusSession.IsDarkChanged += IsDarkChangedHandler;
        VenusSession.SetupComplete += VenusSessionSetupComplete;

        SetupStyles();
        _releaseNotes = await BuildReleaseNotes();
    }

    protected override async Task OnAfterRenderAsync(bool firstRender)
    {
        await base.OnAfterRenderAsync(firstRender);
    }

    /// <summary>
    /// Called from JavaScript with the URL of a clicked link inside the release-notes container.
    /// Its name is passed to the interceptor with `nameof`, so renaming it stays in sync.
    /// </summary>
    [JSInvokable]
    [System.Reflection.Obfuscation(Exclude = true)]
    public async Task OnLinkClicked(string url)
    {
        await UrlOpener.OpenUrlAsync(url, false);
    }

    [JSInvokable]
    public string GetVersionHtml(string versionNumber, bool isDarkMode) => null;

    [JSInvokable]
    public string GetVersionHtmlForForum(string versionNumber) => null;

    private async Task IsDarkChangedHandler(object sender, EventArgs e)
    {
        SetupStyles();
        await InvokeAsync(StateHasChanged);
    }

    private async void VenusSessionSetupComplete(object sender, EventArgs e)
    {
        SetupStyles();
        await InvokeAsync(StateHasChanged);
    }

    /// <summary>
    /// Only an explicit `true` selects dark CSS. A null `IsDark`, for example before session setup
    /// completes, falls back to light.
    /// </summary>
    private void SetupStyles()
    {
        var isDark = VenusSession.IsDark is true;
        _cssStyles = StyledReleaseNotesRenderer.GetCss(isDark);
    }
    
    /// <summary>
    /// Throws when the assembly or the resource is missing. Otherwise it reads, filters, stores and
    /// renders the markdown, returning markup for the dialog body.
    /// </summary>
    private async Task<MarkupString> BuildReleaseNotes()
    {
        var assembly = System.Reflection.Assembly.GetAssembly(typeof(ReleaseNotesDialog));
        if (assembly == null)
        {
            throw new Exception("Missing assembly");
        }

        var stream = assembly.GetManifestResourceStream(_releaseNotesResourceName);
        if (stream == null)
        {
            throw new FileNotFoundException($"Embedded resource '{_releaseNotesResourceName}' not found.");
        }

        using var reader = new StreamReader(stream);
        var markdownContent = await reader.ReadToEndAsync();

        // Normalize code blocks (4-space indentation to tab)
        markdownContent = markdownContent.Replace("    ", "\t");

        // Determine which prefixes to keep based on platform
        var prefixesToKeep = new List<string>();

        // Always add build type prefixes (Vulcan or Deku)
        if (BackendPlatformInfo.IsVulcan)
        {
            // Vulcan builds keep Vulcan and Desktop lines regardless of `OsType`.
            prefixesToKeep.Add("Vulcan: ");
            prefixesToKeep.Add("Desktop: ");
        }
        else
        {
            // Deku builds keep Deku lines plus the OS tag and its Mobile or Desktop group. An
            // `OsType` that matches no case keeps only "Deku: " lines.
            prefixesToKeep.Add("Deku: ");
            switch (BackendPlatformInfo.OsType)
            {
                case OsType.Ios:
                    prefixesToKeep.Add("iOS: ");
                    prefixesToKeep.Add("Mobile: ");
                    break;
                case OsType.Android:
                    prefixesToKeep.Add("Android: ");
                    prefixesToKeep.Add("Mobile: ");
                    break;
                case OsType.Windows:
                    prefixesToKeep.Add("Windows: ");
                    prefixesToKeep.Add("Desktop: ");
                    break;
                case OsType.MacOs:
                    prefixesToKeep.Add("macOS: ");
                    prefixesToKeep.Add("Desktop: ");
                    break;
                case OsType.Linux:
                    prefixesToKeep.Add("Linux: ");
                    prefixesToKeep.Add("Desktop: ");
                    break;
            }
        }

        // Filter content to keep only relevant sections
        markdownContent = FilterLines(markdownContent, _osSpecificPrefixes, prefixesToKeep.ToArray());

        // Store for copy/paste functionality (clean, unstyled markdown)
        _rawMarkdown = markdownContent;

        // macOS under Deku renders in Forum mode and everything else in Html. `SaveAsPdfAsync`
        // repeats this same choice.
        var mode = BackendPlatformInfo.IsDekuMacOs ? MarkdownMode.Forum : MarkdownMode.Html;
        var renderer = new StyledReleaseNotesRenderer();

        // Get the list of prefixes to colour (strip trailing ": ")
        var allPlatformPrefixes = prefixesToKeep
            .Select(p => p.TrimEnd(' ', ':'))
            .ToList();

        // Each kept prefix is passed without its ": ", for example "iOS: " becomes "iOS".
        var renderedHtml = renderer.Render(markdownContent, mode, addPermalink: false, allPlatformPrefixes);
        return new MarkupString(renderedHtml);
    }

    /// <summary>
    /// Works one line at a time, splitting on '\n'. Keep prefixes are checked first, so a line
    /// starting with one is kept even though the same tag is also in the removal list. Example with
    /// keep {"Deku: ", "iOS: ", "Mobile: "}: "iOS: Fixed crash" becomes "Fixed crash", "Android: X"
    /// is dropped, and "Plain text" passes through unchanged.
    /// </summary>
    public string FilterLines(string input, string[] prefixesToRemove, string[] prefixesToKeep)
    {
        var outputLines = new List<string>();
        var lines = input.Split('\n');

        for (int i = 0; i < lines.Length; i++)
        {
            var line = lines[i];
            var prefixToKeep = prefixesToKeep.FirstOrDefault(p => line.StartsWith(p));

            if (prefixToKeep != null)
            {
                // If the line starts with a prefix to keep, remove the prefix and keep the line
                outputLines.Add(line.Substring(prefixToKeep.Length));
            }
            else if (!prefixesToRemove.Any(p => line.StartsWith(p)))
            {
                // If the line does not start with any removal or keep prefix, handle embedded prefixes
                var escapedPrefixes = string.Join("|",
                    prefixesToRemove.Select(Regex.Escape)
                        .Concat(prefixesToKeep.Select(Regex.Escape)));
                // A tag counts as embedded only right after "* " or "# ". Group 1 captures that
                // marker and group 2 the tag. "## iOS: Title" matches at its second '#'.
                var embeddedPrefixPattern = $@"(\* |# )({escapedPrefixes})";

                // Check if the line has any embedded prefixes that match any platform
                var allPrefixes = prefixesToRemove.Concat(prefixesToKeep);
                bool hasMatchingEmbeddedPrefix = Regex.Matches(line, embeddedPrefixPattern)
                    .Cast<Match>()
                    .Any(match => allPrefixes.Contains(match.Groups[2].Value));

                if (hasMatchingEmbeddedPrefix)
                {
                    // Check if any of the embedded prefixes match our target platform
                    bool hasPlatformMatch = Regex.Matches(line, embeddedPrefixPattern)
                        .Cast<Match>()
                        .Any(match => prefixesToKeep.Contains(match.Groups[2].Value));

                    // When any embedded tag on the line belongs to this platform, every embedded
                    // tag is removed and only its bullet or heading marker is kept. So "* Mobile:
                    // Fix" becomes "* Fix". A line like "* Windows: Fix" on iOS has no matching
                    // tag and is skipped.
                    if (hasPlatformMatch)
                    {
                        // Remove the platform prefixes
                        var modifiedLine = Regex.Replace(line, embeddedPrefixPattern, match =>
                        {
                            var bulletPrefix = match.Groups[1].Value;

                            // Keep bullet points
                            return bulletPrefix;
                        });

                        outputLines.Add(modifiedLine);
                    }
                    else
                    {
                        // Skip lines that only have prefixes for other platforms
                        continue;
                    }
                }
                else
                {
                    // If the line has no embedded prefixes, keep it
                    outputLines.Add(line);
                }
            }
            // Lines starting with prefixes to remove are simply skipped
        }

        // Lines are rejoined with '\n'. Any '\r' from CRLF input stays at the end of each line.
        return string.Join("\n", outputLines);
    }

    /// <summary>
    /// `_baseDialog` is assigned through the markup reference. Before it is set, the
    /// null-conditional call shows nothing, but the interceptor setup still runs.
    /// </summary>
    public void Show()
    {
        _baseDialog?.Show();

        // Setup JavaScript components after dialog is shown and rendered
        AttachLinkInterceptorAsync();
    }

    private async Task AttachLinkInterceptorAsync()
    {
        // Attaching happens at most once per instance, so reopening the dialog does not register
        // duplicate click handlers.
        if (_linkInterceptorAttached) return;

        // Wait for DOM to be ready
        await Task.Yield();

        // Creates the .NET reference once and reuses it. `Dispose` releases it.
        _dotNetRef ??= DotNetObjectReference.Create(this);
        
        // Attach link interceptor to catch all link clicks
        await VulcanJS.VulcanUtilsInvokeVoidAsync("attachLinkInterceptor",
            _releaseNotesContainerId, _dotNetRef, nameof(OnLinkClicked));
        // The flag is set only after the JavaScript call returns. If that call fails, a later
        // `Show` tries again, and `Dispose` does not send a detach for a handler that was never
        // attached.
        _linkInterceptorAttached = true;
    }

    private async Task<string> GetLogoDataUriAsync()
    {
        if (_logoDataUriCache != null) return _logoDataUriCache;

        var assembly = System.Reflection.Assembly.GetAssembly(typeof(ReleaseNotesDialog));
        var stream = assembly?.GetManifestResourceStream("VulcanShared.Images.WelreLio-Logo-Wide.svg");
        if (stream == null) return "";

        await using (stream)
        {
            using var ms = new MemoryStream();
            await stream.CopyToAsync(ms);
            // The SVG bytes are base64-encoded into a data URI, so the exported HTML needs no
            // external file for the logo.
            _logoDataUriCache = "data:image/svg+xml;base64," + Convert.ToBase64String(ms.ToArray());
        }
        return _logoDataUriCache;
    }

    private async Task SaveAsPdfAsync()
    {
        // Returns quietly if there are no notes yet or an export is already in progress.
        if (string.IsNullOrEmpty(_rawMarkdown) || _isExportingPdf) return;

        var mode = BackendPlatformInfo.IsDekuMacOs ? MarkdownMode.Forum : MarkdownMode.Html;
        var renderer = new StyledReleaseNotesRenderer();
        var innerHtml = renderer.Render(_rawMarkdown, mode, addPermalink: false);
        // Replace the Font Awesome icon markup with inline SVGs for the PDF renderer.
        innerHtml = renderer.ReplaceFontAwesomeWithSvg(innerHtml);
        // The PDF always uses light CSS, whatever the current theme.
        var css = StyledReleaseNotesRenderer.GetCss(false); // Always light mode for PDF

        var logoDataUri = await GetLogoDataUriAsync();
        var titleText = Localizer[Loc.ReleaseNotesDialog.Title];
        // In this interpolated string, doubled braces produce literal CSS braces. The title is
        // HTML-encoded before insertion, while `innerHtml` and `css` are inserted as they are.
        var fullHtml = $@"<!DOCTYPE html>
<html>
<head>
<meta charset=""UTF-8"">
<style>
html, body {{ font-family: {"-apple-system, BlinkMacSystemFont, 'Segoe UI', Roboto, Oxygen, Ubuntu, Cantarell, 'Helvetica Neue', Arial, sans-serif"}; color: #000; margin: 0; background: #ffffff; }}
body {{ padding: 6px 10px 6px 6px; box-sizing: border-box; }}
*, *::before, *::after {{ box-sizing: border-box; }}
.release-notes-header {{ display: flex; align-items: center; gap: 0.75rem; margin-bottom: 1.25rem; }}
.release-notes-header img {{ height: 2.5rem; }}
.release-notes-header .title {{ font-size: 1.5rem; font-weight: 600; }}
{css}
.release-notes {{ background-color: transparent !important; }}
/* Disable the fade-in animation: Chromium's printToPDF snapshots before it ticks,
    leaving every version block stuck at the keyframe's opacity: 0. */
.rn-version-block {{ animation: none !important; opacity: 1 !important; transform: none !important; }}
.rn-collapsible-content.rn-collapsed {{ max-height: none !important; opacity: 1 !important; }}
.rn-collapse-chevron {{ display: none !important; }}
.rn-collapsible-header {{ cursor: default !important; }}
/* Chromium PDF rendering quirk: background paints to box edge, ignoring border-radius,
    leaving a square halo at the corners of rounded cards. The page body is white anyway,
    so just drop these backgrounds and shadows entirely for the PDF. */
.rn-feature-card, .rn-compact-item, .rn-hero-feature {{ background: transparent !important; box-shadow: none !important; break-inside: avoid; page-break-inside: avoid; }}
</style>
</head>
<body>
<div class=""release-notes-header"">
<img src=""{logoDataUri}"" alt=""WelreLio"">
<span class=""title"">{System.Net.WebUtility.HtmlEncode(titleText)}</span>
</div>
<div class=""release-notes"">
{innerHtml}
</div>
</body>
</html>";

        // Fixed A4 portrait layout at 0.8 scale with half-unit margins and page numbers centred at
        // the bottom.
        var options = new Venus.Model.NoteExportOptions
        {
            PageSize = "A4",
            Landscape = false,
            Scale = 0.8,
            MarginTop = 0.5,
            MarginBottom = 0.5,
            MarginLeft = 0.5,
            MarginRight = 0.5,
            PrintBackground = true,
            BackgroundColor = "#ffffff",
            GenerateBookmarks = false,
            PageNumberLocation = Venus.Model.PageNumberLocation.BottomCenter,
            TextColor = "#000000",
            FontFamily = "Arial"
        };
        
        // The flag is set and the component re-rendered before the bridge call, so the UI can show
        // progress during the export.
        try
        {
            _isExportingPdf = true;
            StateHasChanged();
            var resultPath = await DekuBridge.ExportNotesToPdfAsync(fullHtml, "WelreLio Release Notes", options);
            // An empty or null path from the bridge means nothing is opened or revealed.
            if (!string.IsNullOrEmpty(resultPath))
            {
                // On mobile, open the PDF directly in its viewer. On desktop, reveal it
                // in the file manager.
                if (VenusSession.IsMobileUser)
                {
                    await FileOpener.OpenFileAsync(resultPath);
                }
                else
                {
                    await FileOpener.ShowFileInFolderAsync(resultPath);
                }
            }
        }
        finally
        {
            _isExportingPdf = false;
            StateHasChanged();
        }
    }

    public void Dispose()
    {
        VenusSession.IsDarkChanged -= IsDarkChangedHandler;
        VenusSession.SetupComplete -= VenusSessionSetupComplete;

        if (_linkInterceptorAttached)
        {
            // This call is not awaited. The dialog is being torn down and does not wait for
            // JavaScript to finish.
            _ = VulcanJS.VulcanUtilsInvokeVoidAsync("detachLinkInterceptor", _releaseNotesContainerId);
        }

        // Null when the interceptor was never attached. Disposing the reference releases this
        // component from JavaScript interop.
        _dotNetRef?.Dispose();
    }
}
