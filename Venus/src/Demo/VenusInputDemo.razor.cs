/*
 * Holds the string state for each input example on a demo page, starting empty, plus the text of
 * the last event and a reference to one VenusInput.
 */
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Web;
using Venus.Controls;

namespace Venus.Demo;

public partial class VenusInputDemo : ComponentBase
{
	/// <summary>
	/// The null-forgiving initializer only satisfies the compiler; Blazor assigns the property by
	/// injection once the component is created.
	/// </summary>
	[Inject] private VenusSession VenusSession { get; set; } = null!;

	// Basic
	private string _basicValue = "";

	// With icon
	private string _searchValue = "";
	private string _emailValue = "";
	private string _lockValue = "";

	// With right button
	private string _withButtonValue = "";
	private string _createValue = "";

	// Without separator
	private string _noSepValue = "";

	// Custom styling
	private string _customValue1 = "";
	private string _customValue2 = "";
	private string _customValue3 = "";

	// Events
	private string _eventValue = "Some text to select";
	private string _lastEvent = "(none)";
	private VenusInput? _eventInput;
}
