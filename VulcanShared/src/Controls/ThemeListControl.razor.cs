/*
 * Code-behind for a theme picker: the parent passes light, dark and fun theme lists plus the
 * selected theme name. Clicks go back out through a callback, and each preview gets a border shade
 * based on how dark its background is.
 */
using Keza.View;
using Microsoft.AspNetCore.Components;
using WelreLio.Sys;
using Venus;
using Ixlerio.View;

namespace VulcanShared.Controls;

public partial class ThemeListControl : VenusComponentBase
{
	[Parameter]
	public List<Theme> LightThemes { get; set; }

	[Parameter]
	public List<Theme> DarkThemes { get; set; }

	[Parameter]
	public List<Theme> FunThemes { get; set; }

	[Parameter]
	public string SelectedThemeName { get; set; }

	[Parameter]
	public EventCallback<Theme> OnThemeSelected { get; set; }

	[Inject]
	private ILocalizer Localizer { get; set; }

	private async Task OnThemeClicked(Theme theme)
	{
		// Without this check, a click is ignored when no parent handler is bound.
		if (OnThemeSelected.HasDelegate)
		{
			await OnThemeSelected.InvokeAsync(theme);
		}
	}

	private string GetColorPreviewBorderColor(Theme theme)
	{
		// A dark background gets the darker grey border (#595959), and any other gets the light
		// grey (#bfbfbf).
		if (Venus.Utilities.ColorUtils.IsDark(theme.BackgroundColor))
		{
			return "#595959;";
		}

		return "#bfbfbf;";
	}
}
