using System.Globalization;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Venus;
using WelreLio.Core;
using WelreLio.Core.Model;
using Color = WelreLio.Graphics.Color;

namespace VulcanShared.Controls.Dialogs.Settings;

/// <summary>
/// The brain's custom theme settings (plex colours, wallpaper, font, links) for the open brain
/// and tab. It cascades itself to <see cref="CustomThemeWidget"/>, which shows the tabs and reads
/// and writes the values through the members here.
/// </summary>
public class BrainThemePlexSettingsWidget : VenusComponentBase
{
    [CascadingParameter] public IInteractionContext InteractionContext { get; set; } = default!;

    /// <summary>Called after a setting changed, so the owner can refresh what it shows.</summary>
    [Parameter] public Func<Task>? OnSettingChanged { get; set; }

    private BrainSettings? BrainSettings => InteractionContext?.BrainSettings;

    private bool _isLoaded;
    private CustomThemeWidget? _customThemeWidget;

    public bool IsWallpaperSet { get; private set; }

    protected override async Task InitializeAsync()
    {
        await UpdateWallpaperStateAsync();
        _isLoaded = true;
    }

    private async Task UpdateWallpaperStateAsync()
    {
        var brainContext = InteractionContext?.BrainContext;
        IsWallpaperSet = brainContext != null && !string.IsNullOrEmpty(await brainContext.GetWallpaperPathAsync());
    }

    /// <summary>Re-reads the settings (e.g. after a preset was loaded) into the shown widget.</summary>
    public async Task UpdateAsync()
    {
        await UpdateWallpaperStateAsync();
        await InvokeAsync(() =>
        {
            _customThemeWidget?.Update();
            StateHasChanged();
        });
    }

    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        // CustomThemeWidget reads the settings while it initializes, so it waits for a brain.
        if (!_isLoaded || BrainSettings == null)
            return;

        builder.OpenComponent<CascadingValue<BrainThemePlexSettingsWidget>>(0);
        builder.AddComponentParameter(1, "Value", this);
        builder.AddComponentParameter(2, "IsFixed", true);
        builder.AddComponentParameter(3, "ChildContent", (RenderFragment)(child =>
        {
            child.OpenComponent<CustomThemeWidget>(4);
            child.AddComponentReferenceCapture(5, value => _customThemeWidget = (CustomThemeWidget)value);
            child.CloseComponent();
        }));
        builder.CloseComponent();
    }

    public Color GetSettingColor(BrainSettingKey key) => BrainSettings!.Colors.GetColor(key);
    public string GetFontName() => BrainSettings!.FontName;
    public string? GetLocalFontName() => string.IsNullOrEmpty(BrainSettings!.LocalFontName) ? null : BrainSettings.LocalFontName;
    public int GetFontWeight() => BrainSettings!.PlexFontWeight;
    public int GetFillOpacity() => BrainSettings!.PlexFillOpacity;
    public int GetLinkThickness() => BrainSettings!.PlexLinkThickness;
    public int GetLinkOpacity() => BrainSettings!.PlexLinkOpacity;
    public bool GetStraightLinks() => BrainSettings!.StraightLinks;
    public PlexBackgroundGradientStyle GetPlexBackgroundGradientStyle() => BrainSettings!.PlexBackgroundGradientStyle;
    public ImageLocation GetWallpaperImageLocation() => BrainSettings!.WallpaperImageLocation;

    /// <summary>
    /// Stores one setting in the brain's settings text form (bools lower case, enums and numbers
    /// as invariant numbers, colours as given) and redraws the brain page.
    /// </summary>
    public async Task ChangeSettingAsync(BrainSettingKey key, object value)
    {
        if (InteractionContext == null)
            return;

        var text = value switch
        {
            bool b => b.ToString().ToLowerInvariant(),
            Enum e => Convert.ToInt32(e, CultureInfo.InvariantCulture).ToString(CultureInfo.InvariantCulture),
            IFormattable f => f.ToString(null, CultureInfo.InvariantCulture),
            _ => value?.ToString() ?? string.Empty,
        };
        await InteractionContext.SetBrainSettingsAsync(new Dictionary<BrainSettingKey, string> { [key] = text }, false);
        await InteractionContext.RerenderAsync(true);
        if (OnSettingChanged != null)
            await OnSettingChanged();
    }
}
