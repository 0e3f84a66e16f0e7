using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Venus;
using VulcanShared.Model.Orion;
using VulcanShared.Pages.BrainView;
using WelreLio.Client;
using WelreLio.Core.Model;

namespace VulcanShared.Controls.Dialogs.Settings;

/// <summary>
/// The preset list of <see cref="BrainThemePresetsSettingsWidget"/> (cascaded to it): the theme
/// files in the themes folder, the one matching the brain's current settings marked (or "Custom
/// settings" when none does); choosing one loads it. The custom settings editor follows the list.
/// </summary>
public class PresetThemeSelectorWidget : VenusComponentBase
{
    [CascadingParameter] public BrainThemePresetsSettingsWidget Owner { get; set; } = default!;

    [Inject] private ApplicationFilePathResolver ApplicationFilePathResolver { get; set; } = default!;

    private List<Theme> _themes = new();
    private Theme? _currentSettings;
    private BrainThemePlexSettingsWidget? _plexSettingsWidget;

    protected override Task InitializeAsync() => UpdateAsync();

    public async Task UpdateAsync()
    {
        _themes = Directory.GetFiles(ApplicationFilePathResolver.ResolveThemeDir(), "*.zip")
            .Select(path => new Theme(BrainThemePresetsSettingsWidget.GetThemeNameFromZipPath(path), path))
            .OrderBy(theme => theme.ThemeName, StringComparer.CurrentCultureIgnoreCase)
            .ToList();
        // The current settings need the brain's settings.
        _currentSettings = Owner.BrainContext != null ? await Owner.GetCustomThemeFromCurrentSettingsAsync() : null;
        if (_plexSettingsWidget != null)
            await _plexSettingsWidget.UpdateAsync();
        await InvokeAsync(StateHasChanged);
    }

    private bool IsCurrent(Theme theme) => _currentSettings != null && theme.ThemeHash == _currentSettings.ThemeHash;

    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        builder.OpenElement(0, "div");
        builder.AddAttribute(1, "class", "flex flex-col gap-3 h-full");
        builder.OpenElement(2, "div");
        builder.AddAttribute(3, "class", "flex flex-row flex-wrap gap-2");
        var anyCurrent = false;
        foreach (var theme in _themes)
        {
            var isCurrent = IsCurrent(theme);
            anyCurrent |= isCurrent;
            builder.OpenElement(4, "button");
            builder.SetKey(theme.ThemeFilePath);
            builder.AddAttribute(5, "type", "button");
            builder.AddAttribute(6, "class", "px-3 py-1 text-sm border rounded bg-vapp-surface-2 hover:bg-vapp-btn-hover " +
                (isCurrent ? "border-vapp-accent-primary" : "border-vapp-border"));
            builder.AddAttribute(7, "onclick", EventCallback.Factory.Create(this, () => Owner.LoadThemeAsync(theme)));
            builder.AddContent(8, theme.ThemeName);
            builder.CloseElement();
        }
        if (!anyCurrent)
        {
            builder.OpenElement(9, "span");
            builder.AddAttribute(10, "class", "px-3 py-1 text-sm border rounded border-vapp-accent-primary italic");
            builder.AddContent(11, Owner.CustomSettingsString);
            builder.CloseElement();
        }
        builder.CloseElement();
        builder.OpenComponent<BrainThemePlexSettingsWidget>(12);
        builder.AddComponentParameter(13, nameof(BrainThemePlexSettingsWidget.OnSettingChanged), (Func<Task>)UpdateAsync);
        builder.AddComponentReferenceCapture(14, value => _plexSettingsWidget = (BrainThemePlexSettingsWidget)value);
        builder.CloseComponent();
        builder.CloseElement();
    }
}

/// <summary>
/// A small picture of the brain's current look: the plex background (its gradient style and
/// colours) with sample thoughts in the thought colours and font.
/// </summary>
public class BrainThemePreviewWidget : VenusComponentBase
{
    [CascadingParameter] public IInteractionContext InteractionContext { get; set; } = default!;

    public Task UpdateAsync() => InvokeAsync(StateHasChanged);

    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        var settings = InteractionContext?.BrainSettings;
        if (settings == null)
            return;

        var colors = settings.Colors;
        var (center, edge) = (colors.PlexBackgroundCenter.ToRgbString(), colors.PlexBackgroundTopBottom.ToRgbString());
        var background = settings.PlexBackgroundGradientStyle == PlexBackgroundGradientStyle.Horizontal
            ? $"linear-gradient(to bottom, {edge}, {center}, {edge})"
            : $"radial-gradient(circle, {center}, {edge})";

        builder.OpenElement(0, "div");
        builder.AddAttribute(1, "class", "w-full h-full flex flex-col items-center justify-center gap-3");
        builder.AddAttribute(2, "style", $"background: {background}; font-family: '{settings.FontName}'; font-weight: {settings.PlexFontWeight};");
        builder.OpenElement(3, "div");
        builder.AddAttribute(4, "class", "px-3 py-1 rounded border-2");
        builder.AddAttribute(5, "style", $"color: {colors.ThoughtText.ToRgbString()}; border-color: {colors.ThoughtActiveOutline.ToRgbString()}; " +
            $"background-color: {colors.ThoughtBackground.ToCssRgba(settings.PlexFillOpacityDecimal)}; text-shadow: 0 1px 2px {colors.ThoughtTextShadow.ToRgbString()};");
        builder.AddContent(6, settings.BrainName);
        builder.CloseElement();
        builder.OpenElement(7, "div");
        builder.AddAttribute(8, "style", string.Create(System.Globalization.CultureInfo.InvariantCulture, $"width: 40%; height: {settings.PlexLinkThickness / 100.0:0.##}px; ") +
            $"background-color: {colors.LinkNormal.ToCssRgba(settings.PlexLinkOpacity / 100.0)};");
        builder.CloseElement();
        builder.CloseElement();
    }
}
