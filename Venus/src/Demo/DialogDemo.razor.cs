/*
 * Holds only a field for a VenusDemoDialog reference, declared non-null with null!.
 */
using Microsoft.AspNetCore.Components;
using Venus.Controls;

namespace Venus.Demo;

public partial class DialogDemo : ComponentBase
{
	private VenusDemoDialog _demoDialog = null!;
}
