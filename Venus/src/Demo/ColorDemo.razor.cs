/*
 * Keeps the current color of three demo pickers in fields, and each callback stores the new value
 * and then calls StateHasChanged so the component re-renders with it.
 */
using Microsoft.AspNetCore.Components;
using WelreLio.Sys;

namespace Venus.Demo;

public partial class ColorDemo : ComponentBase
{
	[Inject] private ILocalizer Localizer { get; set; } = null!;
	[Inject] private VenusSession VenusSession { get; set; } = null!;

	private string _selectedColor = "#FF5733"; // Start with a default color
	private string _swatchOnlyColor = "#9933CC"; // For swatch-only demo
	private string _gridSelectedColor = "#0066CC"; // For grid demo
	/// <summary>
	/// Used only by the grid remove handler, so clearing the grid picker falls back to this value
	/// instead of null.
	/// </summary>
	private string _gridDefaultColor = "#808080"; // Default gray

	private void OnColorWidgetSelected(string color)
	{
		_selectedColor = color;
		StateHasChanged();
	}

	/// <summary>
	/// Removing clears the main picker's color to null rather than to a default, unlike the grid
	/// demo.
	/// </summary>
	private void OnColorWidgetRemoved()
	{
		_selectedColor = null;
		StateHasChanged();
	}

	private void OnSwatchOnlyColorSelected(string color)
	{
		_swatchOnlyColor = color;
		StateHasChanged();
	}

	private void OnSwatchOnlyColorRemoved()
	{
		_swatchOnlyColor = null;
		StateHasChanged();
	}

	private async Task OnGridColorSetAsync(string color, bool isStandardColor)
	{
		_gridSelectedColor = color;
		StateHasChanged();
	}

	private async Task OnGridColorRemovedAsync()
	{
		_gridSelectedColor = _gridDefaultColor; // Reset to default on remove
		StateHasChanged();
	}
}
