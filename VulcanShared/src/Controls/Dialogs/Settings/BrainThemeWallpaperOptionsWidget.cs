using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Venus;
using Venus.Controls;
using WelreLio.Core.Model;
using WelreLio.Sys;
using static Venus.Controls.SelectDropDownControl;

namespace VulcanShared.Controls.Dialogs.Settings;

/// <summary>
/// The wallpaper tab of <see cref="CustomThemeWidget"/>: where the brain's wallpaper image is
/// placed (<see cref="BrainSettingKey.WallpaperImageLocation"/>).
/// </summary>
public class BrainThemeWallpaperOptionsWidget : VenusComponentBase
{
    [Parameter] public BrainThemePlexSettingsWidget BrainThemePlexSettingsWidget { get; set; } = default!;

    [Inject] private ILocalizer Localizer { get; set; } = default!;

    private readonly List<SelectOption<object>> _locationOptions = Enum.GetValues<ImageLocation>()
        .Select(location => new SelectOption<object>(GetLocationLabel(location), location)).ToList();

    /// <summary>"TopLeft" reads "Top left".</summary>
    private static string GetLocationLabel(ImageLocation location) =>
        System.Text.RegularExpressions.Regex.Replace(location.ToString(), "(?<=[a-z])([A-Z])", m => " " + m.Value.ToLowerInvariant());

    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        builder.OpenElement(0, "div");
        builder.AddAttribute(1, "class", "flex flex-row gap-2 items-center pt-2");
        builder.OpenElement(2, "label");
        builder.AddAttribute(3, "class", "text-sm w-28 text-right");
        builder.AddContent(4, Localizer["BrainThemePlexSettingsWidget.Wallpaper"]);
        builder.AddContent(5, ":");
        builder.CloseElement();
        builder.OpenComponent<SelectDropDownControl>(6);
        builder.AddComponentParameter(7, nameof(SelectDropDownControl.Options), _locationOptions);
        builder.AddComponentParameter(8, nameof(SelectDropDownControl.Label), GetLocationLabel(BrainThemePlexSettingsWidget.GetWallpaperImageLocation()));
        builder.AddComponentParameter(9, nameof(SelectDropDownControl.Disabled), !BrainThemePlexSettingsWidget.IsWallpaperSet);
        builder.AddComponentParameter(10, nameof(SelectDropDownControl.OnValueSelectedAsync), (Func<object, Task>)OnLocationSelectedAsync);
        builder.CloseComponent();
        builder.CloseElement();
    }

    private async Task OnLocationSelectedAsync(object value)
    {
        await BrainThemePlexSettingsWidget.ChangeSettingAsync(BrainSettingKey.WallpaperImageLocation, (ImageLocation)value);
        await InvokeAsync(StateHasChanged);
    }
}
