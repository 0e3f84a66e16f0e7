/*
 * Holds the parameters a parent passes to a maintenance overlay (visibility, completion, message,
 * progress, exit callback), plus an injected localizer.
 */
using Microsoft.AspNetCore.Components;

namespace Deku.Services.Controls;

public partial class MaintenanceModeOverlay
{
	[Parameter] public bool IsVisible { get; set; }
	[Parameter] public bool IsCompleted { get; set; }
	[Parameter] public string? Message { get; set; }
	[Parameter] public double ProgressValue { get; set; }
	[Parameter] public EventCallback OnExitClicked { get; set; }
	
	[Inject] private WelreLio.Sys.ILocalizer Localizer { get; set; }
}
