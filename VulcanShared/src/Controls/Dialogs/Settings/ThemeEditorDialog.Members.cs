using Ixlerio.View;
using Keza;
using Keza.View;
using Microsoft.AspNetCore.Components;
using Microsoft.Maui.Devices;
using Microsoft.Maui.Storage;
using SkiaSharp;
using Venus;
using Venus.Controls.Menu;
using WelreLio.Client;
using WelreLio.Core;
using WelreLio.Core.Model;
using WelreLio.Sys;
using static Venus.Controls.SelectDropDownControl;

namespace VulcanShared.Controls.Dialogs.Settings;

/// <summary>
/// The members the dialog's markup (AppCommunication/ThemeEditorDialog.razor) and the other parts
/// use: injected services, colour/hex helpers, the base and heading typography handlers, the live
/// preview, import of theme files and saving of custom themes (a user setting dictionary keyed by
/// theme id).
/// </summary>
public partial class ThemeEditorDialog
{
    [Inject] private ILocalizer Localizer { get; set; } = default!;
    [Inject] private BackendPlatformInfo BackendPlatformInfo { get; set; } = default!;
    [Inject] private VenusJS VenusJS { get; set; } = default!;
    [Inject] private MarkdownToHtmlConverter MarkdownConverter { get; set; } = default!;
    [Inject] private TabState TabState { get; set; } = default!;

    [CascadingParameter] public IInteractionContext InteractionContext { get; set; } = default!;

    /// <summary>Raised when the dialog is saved or cancelled.</summary>
    [Parameter] public Action? OnDialogClosed { get; set; }

    private static readonly ParagraphType[] HeadingTypes =
        [ParagraphType.H1, ParagraphType.H2, ParagraphType.H3, ParagraphType.H4, ParagraphType.H5, ParagraphType.H6];

    private static readonly float[] LetterSpacings = [-1f, 0f, 0.5f, 1f, 2f, 3f];

    /// <summary>"p" or "h": which element type the universal font picker edits.</summary>
    private string _fontClickedElementType = "p";

    private string DialogTitle => string.IsNullOrWhiteSpace(_themeName) ? Localizer["ThemeEditor.CustomThemeLabel"] : _themeName;

    private string ThemeImportInputElementId => $"{_themeImportInputIdPrefix}-{_themeImportInputVersion}";

    private static PickOptions ThemeImportPickOptions => new()
    {
        FileTypes = new FilePickerFileType(new Dictionary<DevicePlatform, IEnumerable<string>>
        {
            [DevicePlatform.Android] = [ThemeFileMimeType, "application/octet-stream", "application/json"],
            [DevicePlatform.iOS] = [ThemeFileUti],
            [DevicePlatform.MacCatalyst] = [ThemeFileUti],
            [DevicePlatform.WinUI] = [ThemeFileExtension],
        })
    };

    protected override void Initialize()
    {
        for (var weight = 100; weight <= 900; weight += 100)
            _fontWeightOptions.Add(new SelectOption<object>(weight.ToString(), weight));
        foreach (var scale in Theme.HeadingScales)
            _headingSizeOptions.Add(new SelectOption<object>(GetHeadingSizeLabel(scale), scale));
        foreach (var spacing in LetterSpacings)
            _letterSpacingOptions.Add(new SelectOption<object>(spacing.ToString("0.#"), spacing));

        _availableBaseThemes = new ExampleThemes().Themes;
        _lightThemes = _availableBaseThemes.Where(t => t.Group == "Light").ToList();
        _darkThemes = _availableBaseThemes.Where(t => t.Group == "Dark").ToList();
        _funThemes = _availableBaseThemes.Where(t => t.Group == "Fun").ToList();
    }

    #region Colours

    /// <summary>The colour as "RRGGBB" (no '#', no alpha); empty for no colour.</summary>
    private static string SKColorToHex(SKColor? color) =>
        color is { } c ? $"{c.Red:X2}{c.Green:X2}{c.Blue:X2}" : string.Empty;

    private static SKColor? ParseHex(string? hex) =>
        !string.IsNullOrWhiteSpace(hex) && SKColor.TryParse(hex.Trim(), out var color) ? color.WithAlpha(255) : null;

    private void UpdateHexFields()
    {
        _backgroundColorHex = "#" + SKColorToHex(_editingTheme?.BackgroundColor);
        _textColorHex = "#" + SKColorToHex(_editingTheme?.TextColor);
        _linkColorHex = "#" + SKColorToHex(_editingTheme?.LinkColor);
        _cursorColorHex = "#" + SKColorToHex(_editingTheme?.CursorColor);
        _highlightColorHex = _editingTheme?.HighlightColor is { } h ? "#" + SKColorToHex(h) : string.Empty;
    }

    /// <summary>
    /// Applies a typed hex colour; text that is not a colour is left in the field and changes
    /// nothing.
    /// </summary>
    private async Task UpdateColorFromHex(string hex, Action<SKColor> apply)
    {
        if (_editingTheme == null || ParseHex(hex) is not { } color)
            return;
        apply(color);
        UpdateHexFields();
        await ApplyLivePreview();
    }

    /// <summary>
    /// The highlight the notes use when the theme sets none: the text colour at 10 % over the
    /// background (as Theme.GetCSS does), as an opaque "#RRGGBB".
    /// </summary>
    private string GetCalculatedHighlightColorHex()
    {
        if (_editingTheme == null)
            return "#FFFF00";
        var (bg, fg) = (_editingTheme.BackgroundColor, _editingTheme.TextColor);
        byte Mix(byte b, byte f) => (byte)Math.Round(b + (f - b) * 0.10);
        return "#" + SKColorToHex(new SKColor(Mix(bg.Red, fg.Red), Mix(bg.Green, fg.Green), Mix(bg.Blue, fg.Blue)));
    }

    private string GetHighlightColorForDisplay() =>
        _editingTheme?.HighlightColor is { } h ? "#" + SKColorToHex(h) : GetCalculatedHighlightColorHex();

    /// <summary>Sets a colour picked in a ColorControl; a null or unreadable colour changes nothing.</summary>
    private async Task SetPickedColorAsync(string? colorHex, Action<SKColor> apply)
    {
        if (_editingTheme == null || ParseHex(colorHex) is not { } color)
            return;
        apply(color);
        UpdateHexFields();
        await ApplyLivePreview();
    }

    /// <summary>"Removing" a core colour goes back to the base theme's colour.</summary>
    private async Task ResetColorAsync(Action apply)
    {
        if (_editingTheme == null || _baseTheme == null)
            return;
        apply();
        UpdateHexFields();
        await ApplyLivePreview();
    }

    private Task HandleBackgroundColorSetAsync(string? color, bool close) => SetPickedColorAsync(color, c => _editingTheme.BackgroundColor = c);
    private Task HandleBackgroundColorRemovedAsync() => ResetColorAsync(() => _editingTheme.BackgroundColor = _baseTheme.BackgroundColor);
    private Task HandleTextColorSetAsync(string? color, bool close) => SetPickedColorAsync(color, c => _editingTheme.TextColor = c);
    private Task HandleTextColorRemovedAsync() => ResetColorAsync(() => _editingTheme.TextColor = _baseTheme.TextColor);
    private Task HandleLinkColorSetAsync(string? color, bool close) => SetPickedColorAsync(color, c => _editingTheme.LinkColor = c);
    private Task HandleLinkColorRemovedAsync() => ResetColorAsync(() => _editingTheme.LinkColor = _baseTheme.LinkColor);
    private Task HandleCursorColorSetAsync(string? color, bool close) => SetPickedColorAsync(color, c => _editingTheme.CursorColor = c);
    private Task HandleCursorColorRemovedAsync() => ResetColorAsync(() => _editingTheme.CursorColor = _baseTheme.CursorColor);
    private Task HandleHighlightColorSetAsync(string? color, bool close) => SetPickedColorAsync(color, c => _editingTheme.HighlightColor = c);
    /// <summary>Removing the highlight goes back to the calculated one (no colour stored).</summary>
    private Task HandleHighlightColorRemovedAsync() => ResetColorAsync(() => _editingTheme.HighlightColor = null);

    #endregion

    #region Base typography

    private async Task OnBaseDefaultFontClick()
    {
        _fontClickedElementType = "p";
        await ShowFontPickerAsync(_editingTheme?.GetPrimaryFontFamily(ParagraphType.Normal));
    }

    private async Task OnBaseHeadingsFontClick()
    {
        _fontClickedElementType = "h";
        await ShowFontPickerAsync(GetBaseHeadingsFont());
    }

    private async Task ShowFontPickerAsync(string? currentFont)
    {
        if (_fontPickerDialog == null)
            return;
        _fontPickerDialog.InitialFontFamily = currentFont;
        await _fontPickerDialog.ShowAsync();
    }

    private async Task OnFontSelectedFromPicker(string? font)
    {
        if (_editingTheme == null || string.IsNullOrEmpty(font))
            return;
        if (_fontClickedElementType == "p")
            _editingTheme.SetFontFamily(ParagraphType.Normal, font);
        else
            ForEachHeading(h => _editingTheme.SetFontFamily(h, font));
        await ApplyLivePreview();
    }

    private async Task OnBaseDefaultLocalFontClick()
    {
        _localFontClickedElementType = "p";
        if (_localFontPickerDialog != null)
            await _localFontPickerDialog.ShowAsync(_editingTheme?.LocalDefaultFontFamily);
    }

    private async Task OnBaseHeadingsLocalFontClick()
    {
        _localFontClickedElementType = "h";
        if (_localFontPickerDialog != null)
            await _localFontPickerDialog.ShowAsync(GetBaseHeadingsLocalFont());
    }

    private async Task OnLocalFontSelectedFromPicker(string? font)
    {
        if (_editingTheme == null)
            return;
        if (_localFontClickedElementType == "p")
            _editingTheme.SetLocalFontFamily(ParagraphType.Normal, font);
        else
            ForEachHeading(h => _editingTheme.SetLocalFontFamily(h, font));
        await ApplyLivePreview();
    }

    private async Task OnClearDefaultLocalFont()
    {
        _localFontClickedElementType = "p";
        await OnLocalFontSelectedFromPicker(null);
    }

    private async Task OnClearHeadingsLocalFont()
    {
        _localFontClickedElementType = "h";
        await OnLocalFontSelectedFromPicker(null);
    }

    private int GetBaseDefaultWeight() => _editingTheme?.DefaultFontWeight ?? 400;

    private async Task OnBaseDefaultWeightChanged(object value)
    {
        _editingTheme?.SetFontWeight(ParagraphType.Normal, (int)value);
        await ApplyLivePreview();
    }

    #endregion

    #region Heading typography (one setting for every heading level; H1 is read as the current value)

    private void ForEachHeading(Action<ParagraphType> apply)
    {
        foreach (var heading in HeadingTypes)
            apply(heading);
    }

    private async Task ChangeHeadingsAsync(Action<ParagraphType> apply)
    {
        if (_editingTheme == null)
            return;
        ForEachHeading(apply);
        await ApplyLivePreview();
    }

    private string GetBaseHeadingsColorHex() =>
        _editingTheme?.GetFontColor(ParagraphType.H1) is { } c ? "#" + SKColorToHex(c) : string.Empty;

    private Task HandleBaseHeadingsColorSetAsync(string? color, bool close) =>
        ParseHex(color) is { } c ? ChangeHeadingsAsync(h => _editingTheme.SetFontColor(h, c)) : Task.CompletedTask;

    private Task HandleBaseHeadingsColorRemovedAsync() => ChangeHeadingsAsync(h => _editingTheme.SetFontColor(h, null));

    /// <summary>An empty field clears the heading colour; other text that is not a colour is ignored.</summary>
    private Task OnBaseHeadingsColorHexChanged(ChangeEventArgs e)
    {
        var text = e.Value?.ToString();
        if (string.IsNullOrWhiteSpace(text))
            return HandleBaseHeadingsColorRemovedAsync();
        return HandleBaseHeadingsColorSetAsync(text, false);
    }

    /// <summary>The size of H1 relative to body text for a heading scale factor.</summary>
    private static string GetHeadingSizeLabel(float scale) => $"{(4 * scale + 1) * 100:0}%";

    private string GetHeadingSizeLabel() => GetHeadingSizeLabel(_editingTheme?.HeadingScaleFactor ?? Theme.HeadingScales[^1]);

    private async Task OnHeadingSizeChanged(object value)
    {
        if (_editingTheme == null)
            return;
        _editingTheme.HeadingScaleFactor = (float)value;
        await ApplyLivePreview();
    }

    private string GetBaseHeadingsFont() => _editingTheme?.GetPrimaryFontFamily(ParagraphType.H1) ?? "Roboto";

    private string? GetBaseHeadingsLocalFont() => _editingTheme?.GetLocalFontFamily(ParagraphType.H1);

    private int GetBaseHeadingsWeight() => _editingTheme?.GetFontWeight(ParagraphType.H1) ?? 400;

    private Task OnBaseHeadingsWeightChanged(object value) => ChangeHeadingsAsync(h => _editingTheme.SetFontWeight(h, (int)value));

    private string GetBaseHeadingsLetterSpacingLabel() => (_editingTheme?.GetFontLetterSpacing(ParagraphType.H1) ?? 0).ToString("0.#");

    private Task OnBaseHeadingsLetterSpacingChanged(object value) => ChangeHeadingsAsync(h => _editingTheme.SetFontLetterSpacing(h, (float)value));

    private bool GetBaseHeadingsItalic() => _editingTheme?.GetFontItalic(ParagraphType.H1) ?? false;

    private Task OnBaseHeadingsItalicChanged(ChangeEventArgs e) => ChangeHeadingsAsync(h => _editingTheme.SetItalic(h, e.Value is true));

    private bool GetBaseHeadingsAllCaps() => _editingTheme?.GetFontIsAllCaps(ParagraphType.H1) ?? false;

    private Task OnBaseHeadingsAllCapsChanged(ChangeEventArgs e) => ChangeHeadingsAsync(h => _editingTheme.SetFontIsAllCaps(h, e.Value is true));

    private Justification GetBaseHeadingsJustification() => _editingTheme?.GetJustification(ParagraphType.H1) ?? Justification.Left;

    private Task OnBaseHeadingsLeftJustifyClick() => ChangeHeadingsAsync(h => _editingTheme.SetJustification(h, Justification.Left));
    private Task OnBaseHeadingsCenterJustifyClick() => ChangeHeadingsAsync(h => _editingTheme.SetJustification(h, Justification.Center));
    private Task OnBaseHeadingsRightJustifyClick() => ChangeHeadingsAsync(h => _editingTheme.SetJustification(h, Justification.Right));

    private bool HasHeadingLine(HeadingLinesType line) =>
        _editingTheme != null && _editingTheme.GetHeadingLinesType(ParagraphType.H1).HasFlag(line);

    private bool GetBaseHeadingsLineAbove() => HasHeadingLine(HeadingLinesType.Top);
    private bool GetBaseHeadingsLineBelow() => HasHeadingLine(HeadingLinesType.Bottom);

    /// <summary>Top and Bottom are bit flags; one checkbox sets or clears its flag and keeps the other.</summary>
    private Task SetHeadingLineAsync(HeadingLinesType line, bool on) => ChangeHeadingsAsync(h =>
    {
        var lines = _editingTheme.GetHeadingLinesType(h);
        _editingTheme.SetHeadingLinesType(h, on ? lines | line : lines & ~line);
    });

    private Task OnBaseHeadingsLineAboveChanged(ChangeEventArgs e) => SetHeadingLineAsync(HeadingLinesType.Top, e.Value is true);
    private Task OnBaseHeadingsLineBelowChanged(ChangeEventArgs e) => SetHeadingLineAsync(HeadingLinesType.Bottom, e.Value is true);

    #endregion

    #region Preview popover

    private static ParagraphType GetParagraphTypeFromTag(string? tag) => tag?.ToLowerInvariant() switch
    {
        "h1" => ParagraphType.H1,
        "h2" => ParagraphType.H2,
        "h3" => ParagraphType.H3,
        "h4" => ParagraphType.H4,
        "h5" => ParagraphType.H5,
        "h6" => ParagraphType.H6,
        _ => ParagraphType.Normal,
    };

    /// <summary>
    /// Builds the popover menu for a clicked preview element; a tag other than h1..h6 counts as a
    /// normal paragraph ("p").
    /// </summary>
    private void BuildMenuForElementType(string elementType)
    {
        var paragraphType = GetParagraphTypeFromTag(elementType);
        _clickedElementType = paragraphType == ParagraphType.Normal ? "p" : elementType.ToLowerInvariant();
        _paragraphPopoverMode = ParagraphPopoverMode.Menu;
        _paragraphStyleMenuItems =
        [
            new MenuItem(Localizer["ThemeEditor.DefaultColor"], "rotate-left", OnParagraphStyleMenuItemClicked),
            new MenuItem(Localizer["ThemeEditor.CustomColor"], "palette", OnParagraphStyleMenuItemClicked),
        ];
    }

    /// <summary>Normal paragraphs take the theme's text colour; headings their own font colour.</summary>
    private async Task OnParagraphColorSetAsync(string? colorHex, bool close)
    {
        if (_editingTheme == null || ParseHex(colorHex) is not { } color)
            return;
        var paragraphType = GetParagraphTypeFromTag(_clickedElementType);
        if (paragraphType == ParagraphType.Normal)
            _editingTheme.TextColor = color;
        else
            _editingTheme.SetFontColor(paragraphType, color);
        UpdateHexFields();
        _paragraphStylePopover?.HidePopover();
        await ShowMenuModeAsync(false);
        await ApplyLivePreview();
    }

    private async Task OnParagraphColorRemovedAsync()
    {
        if (_editingTheme == null)
            return;
        var paragraphType = GetParagraphTypeFromTag(_clickedElementType);
        if (paragraphType == ParagraphType.Normal)
            _editingTheme.TextColor = (_baseTheme ?? _editingTheme).TextColor;
        else
            _editingTheme.SetFontColor(paragraphType, null);
        UpdateHexFields();
        _paragraphStylePopover?.HidePopover();
        await ShowMenuModeAsync(false);
        await ApplyLivePreview();
    }

    #endregion

    #region Live preview, import, save

    /// <summary>
    /// Renders the sample preview and shows the edited theme in the open brain's content area
    /// (a copy, so later edits do not leak into it until applied again).
    /// </summary>
    private async Task ApplyLivePreview()
    {
        await UpdatePreviewAsync();
        if (_editingTheme != null && InteractionContext != null)
            await InteractionContext.SetContentAreaTheme(false, _editingTheme.Clone(), updateCssVars: true, setSystemBars: false);
    }

    private void SetImportExportStatus(string message, bool isError = false)
    {
        _importExportStatusMessage = message;
        _importExportStatusIsError = isError;
    }

    private void ClearImportExportStatus() => SetImportExportStatus(string.Empty);

    private static bool IsThemeFileName(string? fileName) =>
        !string.IsNullOrWhiteSpace(fileName) && fileName.EndsWith(ThemeFileExtension, StringComparison.OrdinalIgnoreCase);

    private async Task TryImportThemeFromStreamAsync(Stream stream, string fileName)
    {
        if (!IsThemeFileName(fileName))
        {
            SetImportExportStatus(Localizer["ThemeEditor.ImportInvalidFileType"], isError: true);
            return;
        }
        using var reader = new StreamReader(stream);
        await TryImportThemeFromJsonAsync(await reader.ReadToEndAsync(), fileName);
    }

    /// <summary>
    /// Loads an exported theme into the editor as a custom theme; its name comes from the file
    /// when the JSON has none.
    /// </summary>
    private async Task TryImportThemeFromJsonAsync(string json, string fileName)
    {
        Theme? imported;
        try
        {
            imported = Theme.FromJson(json);
        }
        catch (Exception)
        {
            imported = null;
        }
        if (imported == null)
        {
            SetImportExportStatus(Localizer["ThemeEditor.ImportFailed"], isError: true);
            return;
        }

        _themeName = string.IsNullOrWhiteSpace(imported.Name) ? Path.GetFileNameWithoutExtension(fileName) : imported.Name;
        _editingTheme = imported.Clone();
        _editingTheme.Name = _themeName;
        _editingTheme.Group = "Custom";
        UpdateHexFields();
        await ApplyLivePreview();
    }

    private async Task<List<Theme>> LoadCustomThemesAsync()
    {
        var values = await ClientInfo.GetAllSettingDictionaryValuesAsync(UserSettingType.CustomContentAreaThemes);
        var themes = new List<Theme>();
        foreach (var json in values.Where(v => !string.IsNullOrWhiteSpace(v)))
        {
            try
            {
                if (Theme.FromJson(json) is { } theme)
                    themes.Add(theme);
            }
            catch (Exception)
            {
                // An unreadable stored theme is left out of the list.
            }
        }
        return themes;
    }

    private Task OnBaseThemeSelectedFromList(Theme theme) => SelectBaseTheme(theme);

    /// <summary>
    /// Cancelling puts back the theme the brain showed before the editor opened.
    /// </summary>
    private void OnCancel()
    {
        InteractionContext?.SetContentAreaTheme(true, _activeThemeBeforeEditing, updateCssVars: true)
            .EnableExceptionLogging("ThemeEditorDialog.OnCancel");
        OnDialogClosed?.Invoke();
    }

    /// <summary>
    /// Stores the theme among the user's custom themes (an edited custom theme keeps its id) and
    /// makes it the brain's note style. Returns false so the dialog closes; an empty name keeps it
    /// open.
    /// </summary>
    private async Task<bool> OnSaveAsync()
    {
        if (_editingTheme == null || string.IsNullOrWhiteSpace(_themeName))
            return true;

        _editingTheme.Name = _themeName.Trim();
        _editingTheme.Group = "Custom";
        if (!_isNewTheme && _originalThemeId != Guid.Empty &&
            !string.IsNullOrEmpty(await ClientInfo.GetSettingDictionaryValueAsync(UserSettingType.CustomContentAreaThemes, _originalThemeId)))
        {
            _editingTheme.Id = _originalThemeId;
        }

        var json = _editingTheme.GetJson();
        await ClientInfo.SaveSettingDictionaryValueAsync(UserSettingType.CustomContentAreaThemes, _editingTheme.Id, json);

        var brainContext = InteractionContext?.BrainContext;
        if (brainContext != null)
        {
            await ClientInfo.SetBrainSettingAsync(brainContext, BrainSettingKey.Markdown_Notes_Style, json, TabState, false);
            await InteractionContext!.SetContentAreaTheme(true, _editingTheme.Clone(), updateCssVars: true);
        }

        OnDialogClosed?.Invoke();
        return false;
    }

    #endregion
}
