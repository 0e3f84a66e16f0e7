/*
 * Lets the user build a custom theme from a base theme, recolor paragraph types through a
 * right-click popover on the preview, and export or import the theme as a JSON file. Choosing a
 * base theme, either by name through OnColorChanged or by object through SelectBaseTheme, clones
 * it into _editingTheme and _baseTheme, refreshes the hex preview fields, applies the live preview
 * and re-renders. A right-click asks JavaScript for the tag under the pointer, builds a menu for
 * that tag and opens the popover. Export and import report their outcome through status messages
 * and re-render in finally, so the message shows even after an early return or an exception.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading.Tasks;
using CommunityToolkit.Maui.Storage;
using Keza.View;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Forms;
using Microsoft.AspNetCore.Components.Web;
using Microsoft.JSInterop;
using WelreLio.Core.Model;
using Venus.Controls;
using Venus.Controls.Menu;
using VulcanShared.Controls.Dialogs;
using VulcanShared.Model;
using SkiaSharp;
using WelreLio.Sys;
using Ixlerio.View;
using static Venus.Controls.SelectDropDownControl;

namespace VulcanShared.Controls.Dialogs.Settings;

public partial class ThemeEditorDialog : Venus.VenusComponentBase
{
    [Inject]
    private VulcanClientInfo ClientInfo { get; set; } = default!;

    /// <summary>
    /// Reapplied to the editing theme on every base-theme switch and used for the export file name;
    /// when blank, both fall back to localized labels.
    /// </summary>
    private string _themeName = "";
    /// <summary>
    /// Updated by both base-theme handlers, even when the name lookup in OnColorChanged finds no
    /// theme.
    /// </summary>
    private string _selectedBaseThemeName = "Classic";
    private List<Theme> _availableBaseThemes = new();
    private List<Theme> _lightThemes = new();
    private List<Theme> _darkThemes = new();
    private List<Theme> _funThemes = new();
    private Guid _originalThemeId = Guid.Empty;
    
    // Pure hex strings for color preview
    private string _backgroundColorHex = "#FFFFFF";
    private string _textColorHex = "#000000";
    private string _linkColorHex = "#116495";
    private string _cursorColorHex = "#116495";
    private string _highlightColorHex = "#FFFF00";
    
    // Preview HTML content for the actual note body
    private string _previewHtml = "";

    /// <summary>
    /// Rebuilt by BuildMenuForElementType on each right-click before the popover opens.
    /// </summary>
    private List<MenuItem> _paragraphStyleMenuItems = new();

    // Custom color dialog fields
    private string _currentCustomColorHex = "#000000";
    /// <summary>
    /// Set when custom color mode opens, with a leading "#", from the editing theme's TextColor.
    /// </summary>
    private string _defaultCustomColorHex = "#000000";
    private List<SelectOption<object>> _fontWeightOptions = new();
    private List<SelectOption<object>> _headingSizeOptions = new();
    private List<SelectOption<object>> _letterSpacingOptions = new();
    /// <summary>
    /// The N format gives 32 hex digits with no hyphens, so each dialog instance gets a distinct id
    /// prefix.
    /// </summary>
    private readonly string _themeImportInputIdPrefix = $"theme-import-{Guid.NewGuid():N}";

    private async Task ExportTheme()
    {
        // With no theme being edited, export returns before clearing status or re-rendering.
        if (_editingTheme == null)
            return;

        ClearImportExportStatus();

        try
        {
            var json = _editingTheme.GetJson();

            // Used only in the browser-download status message; the file name is derived
            // separately below.
            var themeDisplayName = string.IsNullOrWhiteSpace(_themeName)
                ? Localizer["ThemeEditor.CustomThemeLabel"]
                : _themeName;

            // Create a safe base filename from the display name
            var baseFileName = WelreLio.Sys.Utils.FilterIllegalFilenameCharacters(
                string.IsNullOrWhiteSpace(_themeName) ? Localizer["ThemeEditor.CustomThemeFileName"] : _themeName,
                stripFileExtensionAllowedChars: false,
                limitToAsciiCharacters: true);

            // If filtering leaves only whitespace or nothing, the localized default file name is
            // used instead.
            if (string.IsNullOrWhiteSpace(baseFileName))
                baseFileName = Localizer["ThemeEditor.CustomThemeFileName"];

            // Ensure the file has the correct extension
            var fileName = baseFileName.EndsWith(ThemeFileExtension, StringComparison.OrdinalIgnoreCase)
                ? baseFileName
                : baseFileName + ThemeFileExtension;

            // Both branches build their own read-only MemoryStream over these same bytes.
            var bytes = Encoding.UTF8.GetBytes(json);

            if (BackendPlatformInfo.IsDeku)
            {
                FileSaverResult result;
                // On Android and iOS the save runs inside InvokeOnMainThreadAsync; the stream is
                // created and disposed inside that lambda.
                if (BackendPlatformInfo.OsType is OsType.Android or OsType.Ios)
                {
                    // Save to Downloads using CommunityToolkit.Maui FileSaver on the main thread
                    result = await Microsoft.Maui.ApplicationModel.MainThread.InvokeOnMainThreadAsync(async () =>
                    {
                        using var mobileStream = new MemoryStream(bytes, writable: false);
                        return await FileSaver.Default.SaveAsync(fileName, mobileStream);
                    });
                }
                else
                {
                    using var saveStream = new MemoryStream(bytes, writable: false);
                    result = await FileSaver.Default.SaveAsync(fileName, saveStream);
                }

                if (result.IsSuccessful)
                {
                    // Shows the file name from the path the saver reports, falling back to the
                    // requested name when the path is empty.
                    var savedFileName = string.IsNullOrEmpty(result.FilePath)
                        ? fileName
                        : Path.GetFileName(result.FilePath);

                    SetImportExportStatus(Localizer.Format("ThemeEditor.ExportSaved", savedFileName));
                }
                else if (result.Exception is not OperationCanceledException)
                {
                    // Treat user-cancelled saves as no-op
                    var saveException = result.Exception as FileSaveException;
                    // OperationCanceledException is already excluded above; a FileSaveException
                    // whose message contains "Operation cancelled" is also ignored, and a failed
                    // result with a null exception shows no status either.
                    if (saveException is { Message: var msg } && msg.Contains("Operation cancelled", StringComparison.OrdinalIgnoreCase))
                    {
                        // no-op
                    }
                    else if (result.Exception != null)
                    {
                        SetImportExportStatus(Localizer["ThemeEditor.ExportUnableToSave"], true);
                    }
                }
            }
            else
            {
                // DotNetStreamReference lets the JavaScript side read the stream; with leaveOpen
                // false, disposing the reference also closes the stream.
                using var stream = new MemoryStream(bytes, writable: false);
                using var dotNetStreamRef = new DotNetStreamReference(stream, leaveOpen: false);
                await VenusJS.VenusUtilsInvokeVoidAsync("downloadFileFromStream", fileName, dotNetStreamRef);

                // The status says the export is in progress because this path does not observe
                // when the browser download finishes.
                SetImportExportStatus(Localizer.Format("ThemeEditor.ExportInProgress", themeDisplayName));
            }
        }
        catch (Exception)
        {
            SetImportExportStatus(Localizer["ThemeEditor.ExportFailed"], true);
        }
        finally
        {
            await InvokeAsync(StateHasChanged);
        }
    }

    /// <summary>
    /// Import handler: rejects missing files, oversized files and wrong file names with a status
    /// message, otherwise passes the open stream to TryImportThemeFromStreamAsync.
    /// </summary>
    private async Task OnThemeImportFileSelected(InputFileChangeEventArgs e)
    {
        // Incremented on every selection, before any check, so it changes even for rejected files.
        _themeImportInputVersion++;
        ClearImportExportStatus();

        try
        {
            var file = e.File;
            if (file is null)
                return;

            // Size is checked before opening; the same limit is also passed to OpenReadStream, and
            // any exception raised while reading lands in the catch below.
            if (file.Size > ThemeImportMaxFileSizeBytes)
            {
                SetImportExportStatus(Localizer["ThemeEditor.ImportFileTooLarge"], isError: true);
                return;
            }

            if (!IsThemeFileName(file.Name))
            {
                SetImportExportStatus(Localizer["ThemeEditor.ImportInvalidFileType"], isError: true);
                return;
            }

            await using var stream = file.OpenReadStream(ThemeImportMaxFileSizeBytes);
            // A null file name is passed on as an empty string.
            await TryImportThemeFromStreamAsync(stream, file.Name ?? string.Empty);
        }
        catch (Exception)
        {
            SetImportExportStatus(Localizer["ThemeEditor.ImportFailed"], isError: true);
        }
        finally
        {
            await InvokeAsync(StateHasChanged);
        }
    }

    private async Task OnColorChanged(ChangeEventArgs e)
    {
        var newValue = e.Value?.ToString();
        if (string.IsNullOrEmpty(newValue)) return;

        _selectedBaseThemeName = newValue;
        // A new ExampleThemes is created for each lookup; an unknown name leaves the editing theme
        // untouched.
        var baseTheme = new ExampleThemes().GetTheme(newValue);
        if (baseTheme == null) return;

        // Update editing theme colors
        _editingTheme = baseTheme.Clone();
        // The clone carries the base theme's name, so the user's name and the Custom group are set
        // on it afterwards.
        _editingTheme.Name = _themeName;
        _editingTheme.Group = "Custom";  // Mark as Custom theme
        // Kept as its own clone, separate from the one being edited.
        _baseTheme = baseTheme.Clone();
        // Hex fields must be refreshed from the new theme before the preview is applied and the
        // component re-renders.
        UpdateHexFields();
        await ApplyLivePreview();
        await InvokeAsync(StateHasChanged);
    }

    private async Task SelectBaseTheme(Theme? theme)
    {
        if (theme == null) return;
        
        _selectedBaseThemeName = theme.Name;
        _editingTheme = theme.Clone();
        _editingTheme.Name = _themeName;
        _editingTheme.Group = "Custom";  // Mark as Custom theme
        _baseTheme = theme.Clone();
        UpdateHexFields();
        await ApplyLivePreview();
        await InvokeAsync(StateHasChanged);
    }

    /// <summary>
    /// async void cannot be awaited by its caller, so the try block catches every failure,
    /// including JS interop errors, and does nothing with it.
    /// </summary>
    private async void OnHtmlBodyRightClick(MouseEventArgs e)
    {
        try
        {
            // Get the element type at the right-click position
            var elementType = await VenusJS.DomUtilsInvokeAsync<string>(
                "getElementTagNameAtPoint", e.ClientX, e.ClientY);

            // An empty result means no element was found, so no menu is built and no popover is
            // shown.
            if (!string.IsNullOrEmpty(elementType))
            {
                // Convert to uppercase for consistency with tag names
                elementType = elementType.ToUpper();

                // Build menu first - it will be rendered when popover opens
                BuildMenuForElementType(elementType);

                // Show popover immediately - menu will render inside it
                _paragraphStylePopover?.ShowPopover(e.ClientX, e.ClientY);
            }
        }
        catch (Exception)
        {
            // Silently fail if we can't determine the element type
        }
    }

    /// <summary>
    /// Menu item ids are compared with localized labels, so the ids must equal those localized
    /// strings.
    /// </summary>
    private async Task OnParagraphStyleMenuItemClicked(string menuItemId)
    {
        // The paragraph type comes from the tag stored for the last right-click.
        var paragraphType = GetParagraphTypeFromTag(_clickedElementType);

        if (menuItemId == Localizer["ThemeEditor.DefaultColor"])
        {
            // Clear the font color for this paragraph type
            _editingTheme.SetFontColor(paragraphType, null);
            _paragraphStylePopover?.HidePopover();
            await ApplyLivePreview();
        }
        else if (menuItemId == Localizer["ThemeEditor.CustomColor"])
        {
            // Get current custom color or base theme color
            var currentColor = _editingTheme.GetFontColor(paragraphType);
            // If the paragraph type has no font color of its own, the picker starts at "#000000";
            // otherwise it starts at that color's hex value with "#" in front.
            _currentCustomColorHex = currentColor.HasValue
                ? "#" + SKColorToHex(currentColor.Value)
                : "#000000";

            // Get default color from base theme
            _defaultCustomColorHex = "#" + SKColorToHex(_editingTheme.TextColor);

            // Switch popover to custom color mode
            _paragraphPopoverMode = ParagraphPopoverMode.CustomColor;

            // Force re-render to update the popover content
            await InvokeAsync(StateHasChanged);
        }
    }

}
