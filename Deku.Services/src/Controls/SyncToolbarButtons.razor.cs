/*
 * Declares the component with a single injected DekuUserManager and no logic of its own.
 */
using Microsoft.AspNetCore.Components;


namespace Deku.Services.Controls;

public partial class SyncToolbarButtons : ComponentBase
{
	[Inject] private DekuUserManager DekuUserManager { get; set; } = null!;
}
