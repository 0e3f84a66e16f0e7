/*
 * Code-behind for a demo component that receives the shared VenusSession through injection.
 */
using Microsoft.AspNetCore.Components;

namespace Venus.Demo;

public partial class VenusDemoComponent : ComponentBase
{
	[Inject] private VenusSession VenusSession { get; set; } = null!;
}
