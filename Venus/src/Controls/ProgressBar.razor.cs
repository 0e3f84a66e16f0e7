/*
 * Renders a bar whose filled width is the current percentage of a given total width, with optional
 * prefix text.
 */
using Microsoft.AspNetCore.Components;

namespace Venus.Controls;

public partial class ProgressBar : ComponentBase
{
	[Parameter]	public int CurrentPercentProgress { get; set; }
	[Parameter] public string PrefixText { get; set; } = "";

	/// <summary>
	/// Integer math truncates: 33% of 250 is 8250 / 100 = 82.
	/// </summary>
	private string GetProgressWidth(int totalWidth)
	{
		return (CurrentPercentProgress * totalWidth / 100).ToString();
	}
}
