using Venus.Controls;
using VulcanShared.Pages.BrainView;
using WelreLio.Sys;
using Microsoft.AspNetCore.Components;

namespace VulcanShared.Controls;

/// <summary>
/// Button for thoughts, summary and notes that brings up the color menu
/// </summary>
public partial class ThoughtColorButton : ComponentBase
{
	/// <summary>
	/// Passed straight to the colour control shown in the popup.
	/// </summary>
	[Parameter]
	public ContentEntityContext EntityContext { get; set; }

	/// <summary>
	/// Lets the parent react when the colour popup opens or closes.
	/// </summary>
	[Parameter]
	public EventCallback<bool> OnMenuToggledCallback { get; set; }

	[Inject]
	private ILocalizer Localizer { get; set; }

	private string _label => Localizer["BrainPage.Colors"];
}
