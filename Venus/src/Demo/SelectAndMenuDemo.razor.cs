/*
 * Renders a demo page that sets several select controls, number pickers and menus side by side and
 * prints each one's current choice beneath it. BuildRenderTree gives each control a field as its
 * current value, plus a callback. The callback writes the new value back to that field and asks
 * for a re-render, so the printed text and the value passed on the next render follow the user's
 * choice. Initialize fills the menu item lists and the option list that BuildRenderTree passes to
 * the controls. Menu click handlers close their menus through component references captured during
 * rendering, so a render must come before them.
 */
using Microsoft.AspNetCore.Components.Web;
using Venus.Controls;
using Venus.Controls.Menu;
using Venus.Model;
using BasicSelectControl = Venus.Controls.BasicSelectControl;

namespace Venus.Demo;

/// <summary>
/// All demo state lives in private instance fields, so each page instance keeps its own selections,
/// lists and captured references.
/// </summary>
public class SelectAndMenuDemo : VenusComponentBase
{
  /// <summary>
  /// Three values used to build and recognise options in the second drop-down; their names feed the
  /// labels, e.g. Advanced becomes "Advanced Option".
  /// </summary>
  private enum DemoType
  {
    Basic,
    Advanced,
    Premium
  }

	/// <summary>
	/// Emits the page as render tree frames. Each numeric first argument is a sequence number that
	/// Blazor's diff uses to match frames between renders, so each must stay tied to its position
	/// in this method; reusing or shuffling numbers when adding calls changes how updates are
	/// matched.
	/// </summary>
	protected override void BuildRenderTree(Microsoft.AspNetCore.Components.Rendering.RenderTreeBuilder builder)
	{
		builder.AddMarkupContent(0, "<div class=\"h2 py-6\">BasicSelectControl</div>\n\n");
		builder.OpenElement(1, "div");
		builder.AddAttribute(2, "class", "flex flex-col gap-4");
		builder.OpenElement(3, "div");
		// First select: InitialValue comes from _basicSelected and OnChange writes back into it,
		// so after a pick the next render passes the new value as InitialValue.
		builder.OpenComponent<BasicSelectControl>(4);
		builder.AddComponentParameter(5, "Options", Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck<System.Collections.Generic.List<string>>(_basicOptions));
		builder.AddComponentParameter(6, "InitialValue", Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck<string>(_basicSelected));
		// StateHasChanged inside the lambda makes the "Selected:" line below re-render with the
		// value just chosen.
		builder.AddComponentParameter(7, "OnChange", Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck<Microsoft.AspNetCore.Components.EventCallback<string>>(Microsoft.AspNetCore.Components.EventCallback.Factory.Create<string>(this, new System.Action<string>((val) => { _basicSelected = val; StateHasChanged(); }))));
		builder.CloseComponent();
		builder.AddMarkupContent(8, "\n\t\t");
		builder.OpenElement(9, "div");
		builder.AddAttribute(10, "class", "pt-2");
		builder.AddContent(11, "Selected: ");
		builder.AddContent(12, _basicSelected);
		builder.CloseElement();
		builder.CloseElement();
		builder.AddMarkupContent(13, "\n\t\n\t");
		builder.OpenElement(14, "div");
		// Second select shares _basicOptions with the first but keeps its own selection in
		// _basicSelectedHidden, so the two never affect each other; apart from that it differs
		// only in HideControls set to true.
		builder.OpenComponent<BasicSelectControl>(15);
		builder.AddComponentParameter(16, "Options", Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck<System.Collections.Generic.List<string>>(_basicOptions));
		builder.AddComponentParameter(17, "InitialValue", Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck<string>(_basicSelectedHidden));
		builder.AddComponentParameter(18, "HideControls", Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck<bool>(true));
		builder.AddComponentParameter(19, "OnChange", Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck<Microsoft.AspNetCore.Components.EventCallback<string>>(Microsoft.AspNetCore.Components.EventCallback.Factory.Create<string>(this, new System.Action<string>((val) => { _basicSelectedHidden = val; StateHasChanged(); }))));
		builder.CloseComponent();
		builder.AddMarkupContent(20, "\n\t\t");
		builder.OpenElement(21, "div");
		builder.AddAttribute(22, "class", "pt-2");
		builder.AddContent(23, "Selected (with HideControls): ");
		builder.AddContent(24, _basicSelectedHidden);
		builder.CloseElement();
		builder.CloseElement();
		builder.CloseElement();
		builder.AddMarkupContent(25, "\n\n");
		builder.AddMarkupContent(26, "<div class=\"h2 py-6\">SelectDropDownControl</div>\n\n");
		// Item-based drop-down: ItemClicked stores the clicked string in _selected2, which is also
		// passed as Label, so the control's caption becomes the last choice; before any click it
		// reads "Nothing".
		builder.OpenComponent<SelectDropDownControl>(27);
		builder.AddComponentParameter(28, "Items", Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck<System.Collections.Generic.List<string>>(options2));
		builder.AddComponentParameter(29, "OnItemClickedAsync", Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck<Func<string, Task>>(new Func<string, Task>(ItemClicked)));
		builder.AddComponentParameter(30, "Label", Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck<string>(_selected2));
		builder.CloseComponent();
		builder.AddMarkupContent(31, "\n\n");
		builder.OpenElement(32, "div");
		builder.AddAttribute(33, "class", "pt-2");
		builder.AddMarkupContent(34, "\n\tThe selected options is: ");
		builder.AddContent(35, _selected2);
		builder.AddMarkupContent(36, ".\n");
		builder.CloseElement();
		builder.AddMarkupContent(37, "\n\n");
		builder.AddMarkupContent(38, "<div class=\"h4 py-6\">SelectDropDownControl with Options (New)</div>\n\n");
		// Option-based drop-down: each entry in _demoOptions pairs a label with an object value,
		// and OptionSelected receives that value, not the label.
		builder.OpenComponent<SelectDropDownControl>(39);
		builder.AddComponentParameter(40, "Options", Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck<IEnumerable<SelectDropDownControl.SelectOption<object>>>(_demoOptions));
		builder.AddComponentParameter(41, "OnValueSelectedAsync", Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck<Func<object, Task>>(new Func<object, Task>(OptionSelected)));
		builder.AddComponentParameter(42, "Label", Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck<string>(_selectedOptionLabel));
		builder.CloseComponent();
		builder.AddMarkupContent(43, "\n\n");
		builder.OpenElement(44, "div");
		builder.AddAttribute(45, "class", "pt-2");
		builder.AddMarkupContent(46, "\n\tThe selected option is: ");
		builder.AddContent(47, _selectedOptionLabel);
		builder.AddContent(48, ". Value: ");
		// _selectedOptionValue starts null, so "None" is shown until the first pick; afterwards
		// the boxed value's own ToString is used, e.g. 42 prints as "42" and DemoType.Basic as
		// "Basic".
		builder.AddContent(49, _selectedOptionValue?.ToString() ?? "None");
		builder.CloseElement();
		builder.AddMarkupContent(50, "\n\n");
		builder.AddMarkupContent(51, "<div class=\"h4 py-6\">SelectNumberWidget</div>\n\n");
		builder.OpenElement(52, "div");
		builder.AddAttribute(53, "class", "flex flex-col gap-4");
		builder.OpenElement(54, "div");
		// Each number widget follows the same pattern: SelectedNumber reads a field and
		// OnNumberSelected writes it back and re-renders. The four differ only in their Range,
		// MinValue, MaxValue and UseNumberFormatting arguments, which the label beneath each one
		// repeats.
		builder.OpenComponent<SelectNumberWidget>(55);
		builder.AddComponentParameter(56, "SelectedNumber", Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck<int>(_selectedNumber1));
		builder.AddComponentParameter(57, "Range", Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck<int>(10));
		builder.AddComponentParameter(58, "OnNumberSelected", Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck<Microsoft.AspNetCore.Components.EventCallback<int>>(Microsoft.AspNetCore.Components.EventCallback.Factory.Create<int>(this, new System.Action<int>((num) => { _selectedNumber1 = num; StateHasChanged(); }))));
		builder.CloseComponent();
		builder.AddMarkupContent(59, "\n\t\t");
		builder.OpenElement(60, "div");
		builder.AddAttribute(61, "class", "pt-2");
		builder.AddContent(62, "Selected number (Range=10): ");
		// N0 gives group separators and no decimals in the current culture; with an English
		// culture the starting 1500 prints as "1,500".
		builder.AddContent(63, _selectedNumber1.ToString("N0"));
		builder.CloseElement();
		builder.CloseElement();
		builder.AddMarkupContent(64, "\n\t\n\t");
		builder.OpenElement(65, "div");
		builder.OpenComponent<SelectNumberWidget>(66);
		builder.AddComponentParameter(67, "SelectedNumber", Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck<int>(_selectedNumber2));
		builder.AddComponentParameter(68, "Range", Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck<int>(5));
		builder.AddComponentParameter(69, "MinValue", Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck<int?>(0));
		builder.AddComponentParameter(70, "MaxValue", Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck<int?>(100));
		builder.AddComponentParameter(71, "OnNumberSelected", Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck<Microsoft.AspNetCore.Components.EventCallback<int>>(Microsoft.AspNetCore.Components.EventCallback.Factory.Create<int>(this, new System.Action<int>((num) => { _selectedNumber2 = num; StateHasChanged(); }))));
		builder.CloseComponent();
		builder.AddMarkupContent(72, "\n\t\t");
		builder.OpenElement(73, "div");
		builder.AddAttribute(74, "class", "pt-2");
		builder.AddContent(75, "Selected number (Range=5, Min=0, Max=100): ");
		builder.AddContent(76, _selectedNumber2.ToString("N0"));
		builder.CloseElement();
		builder.CloseElement();
		builder.AddMarkupContent(77, "\n\t\n\t");
		builder.OpenElement(78, "div");
		builder.OpenComponent<SelectNumberWidget>(79);
		// _selectedNumber3 has no initializer, so this widget starts at 0.
		builder.AddComponentParameter(80, "SelectedNumber", Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck<int>(_selectedNumber3));
		builder.AddComponentParameter(81, "Range", Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck<int>(20));
		builder.AddComponentParameter(82, "MinValue", Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck<int?>(-50));
		builder.AddComponentParameter(83, "OnNumberSelected", Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck<Microsoft.AspNetCore.Components.EventCallback<int>>(Microsoft.AspNetCore.Components.EventCallback.Factory.Create<int>(this, new System.Action<int>((num) => { _selectedNumber3 = num; StateHasChanged(); }))));
		builder.CloseComponent();
		builder.AddMarkupContent(84, "\n\t\t");
		builder.OpenElement(85, "div");
		builder.AddAttribute(86, "class", "pt-2");
		builder.AddContent(87, "Selected number (Range=20, Min=-50, no max): ");
		builder.AddContent(88, _selectedNumber3.ToString("N0"));
		builder.CloseElement();
		builder.CloseElement();
		builder.AddMarkupContent(89, "\n\t\n\t");
		builder.OpenElement(90, "div");
		builder.OpenComponent<SelectNumberWidget>(91);
		// Starts at the current year, read from DateTime.Now.Year once when the page instance is
		// created.
		builder.AddComponentParameter(92, "SelectedNumber", Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck<int>(_selectedYear));
		builder.AddComponentParameter(93, "Range", Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck<int>(10));
		builder.AddComponentParameter(94, "MinValue", Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck<int?>(1900));
		builder.AddComponentParameter(95, "MaxValue", Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck<int?>(2100));
		builder.AddComponentParameter(96, "UseNumberFormatting", Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck<bool>(false));
		builder.AddComponentParameter(97, "OnNumberSelected", Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck<Microsoft.AspNetCore.Components.EventCallback<int>>(Microsoft.AspNetCore.Components.EventCallback.Factory.Create<int>(this, new System.Action<int>((num) => { _selectedYear = num; StateHasChanged(); }))));
		builder.CloseComponent();
		builder.AddMarkupContent(98, "\n\t\t");
		builder.OpenElement(99, "div");
		builder.AddAttribute(100, "class", "pt-2");
		builder.AddContent(101, "Selected year (no formatting): ");
		// The int is added without a format string, so unlike the N0 lines above it gets no group
		// separator.
		builder.AddContent(102, _selectedYear);
		builder.CloseElement();
		builder.CloseElement();
		builder.CloseElement();
		builder.AddMarkupContent(103, "\n\n\n\n\n\n\n");
		builder.AddMarkupContent(104, "<div class=\"h2 py-6\">MenuControl</div>\n\n");
		builder.AddMarkupContent(105, "<div class=\"h4 pb-2\">MenuButton</div>\n\n");
		builder.OpenElement(106, "div");
		builder.AddAttribute(107, "class", "flex flex-row place-items-center gap-4");
		builder.OpenElement(108, "div");
		builder.AddAttribute(109, "class", "w-fit");
		// Both MenuButtons receive the same _menuItems5 list. Every item there uses
		// MenuControl5Clicked as its handler, so that handler cannot tell which button opened the
		// menu and closes both.
		builder.OpenComponent<MenuButton>(110);
		builder.AddComponentParameter(111, "FAIcon", "bars");
		builder.AddComponentParameter(112, "Label", "File");
		builder.AddComponentParameter(113, "MenuItems", Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck<System.Collections.Generic.List<MenuItem>>(_menuItems5));
		// The captured reference is written to a field that MenuControl5Clicked uses to
		// close this button's menu.
		builder.AddComponentReferenceCapture(114, (object __value) => { _menuButton1 = (MenuButton)__value; });
		builder.CloseComponent();
		builder.CloseElement();
		builder.AddMarkupContent(115, "\n\t");
		builder.AddMarkupContent(116, "<span>Without label:</span>\n\t");
		builder.OpenElement(117, "div");
		builder.AddAttribute(118, "class", "w-fit");
		builder.OpenComponent<MenuButton>(119);
		builder.AddComponentParameter(120, "FAIcon", "file");
		builder.AddComponentParameter(121, "Label", "File");
		builder.AddComponentParameter(122, "MenuItems", Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck<System.Collections.Generic.List<MenuItem>>(_menuItems5));
		builder.AddComponentParameter(123, "ShowLabel", Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck<bool>(false));
		// Captured separately so MenuControl5Clicked can close this button's menu too.
		builder.AddComponentReferenceCapture(124, (object __value) => { _menuButton2 = (MenuButton)__value; });
		builder.CloseComponent();
		builder.CloseElement();
		builder.CloseElement();
		builder.AddMarkupContent(125, "\n\n\n\n");
		builder.AddMarkupContent(126, "<div class=\"h4 py-2\">CompactButton with popout</div>\n\n");
		builder.OpenElement(127, "div");
		builder.AddAttribute(128, "class", "w-fit");
		// MenuControl takes two render fragments: ButtonFragment draws what is clicked and
		// MenuFragment draws what pops out. Here the button is a CompactButton and the popout is a
		// MenuListControl over _menuItems1.
		builder.OpenComponent<MenuControl>(129);
		builder.AddAttribute(130, "ButtonFragment", (Microsoft.AspNetCore.Components.RenderFragment)((builder2) => {
      builder2.OpenComponent<CompactButton>(131);
      builder2.AddComponentParameter(132, "FAIcon", "envelopes-bulk");
      builder2.AddComponentParameter(133, "Label", "Contact");
      builder2.AddComponentParameter(134, "IsMenuButton", Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck<bool>(true));
      builder2.AddComponentParameter(135, "ShowOutline", Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck<bool>(false));
      builder2.AddComponentParameter(136, "ShowLabel", Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck<bool>(false));
      builder2.CloseComponent();
    }));
		builder.AddAttribute(137, "MenuFragment", (Microsoft.AspNetCore.Components.RenderFragment)((builder2) => {
      builder2.OpenComponent<MenuListControl>(138);
      builder2.AddComponentParameter(139, "MenuItems", Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck<System.Collections.Generic.List<MenuItem>>(_menuItems1));
      builder2.CloseComponent();
    }));
		// Stored for MenuControl1Clicked, the handler named by both entries of _menuItems1, which
		// hides this menu.
		builder.AddComponentReferenceCapture(140, (object __value) => { _menuControl1 = (MenuControl)__value; });
		builder.CloseComponent();
		builder.CloseElement();
		builder.AddMarkupContent(141, "\n\n\n");
		builder.AddMarkupContent(142, "<div class=\"h4 py-2\">Custom buttons and custom popout</div>\n\n");
		// Both fragments here are hand-written markup, showing that MenuControl accepts any
		// content. The popout builds its own clickable rows from _destinations instead of taking a
		// MenuItem list.
		builder.OpenComponent<MenuControl>(143);
		builder.AddAttribute(144, "ButtonFragment", (Microsoft.AspNetCore.Components.RenderFragment)((builder2) => {
      builder2.AddMarkupContent(145, "<div class=\"w-70 border border-vapp-border p-4\">\n\t\t\tThe button to display the menu can be anything.\n\t\t</div>");
    }));
		builder.AddAttribute(146, "MenuFragment", (Microsoft.AspNetCore.Components.RenderFragment)((builder2) => {
      builder2.OpenElement(147, "div");
      builder2.AddAttribute(148, "class", "w-70 rounded-md shadow-lg border border-vapp-border bg-vapp-elevated-1 ring-1 ring-vapp-border ring-opacity-5 divide-y divide-vapp-border focus:outline-none");
      builder2.AddAttribute(149, "role", "menu");
      builder2.AddAttribute(150, "aria-orientation", "vertical");
      builder2.AddAttribute(151, "aria-labelledby", "menu-button");
      builder2.AddAttribute(152, "tabindex", "-1");
      builder2.AddMarkupContent(153, "<div class=\"p-2\">And so can the object that appears when clicking the menu.</div>\n\t\t\t");
      builder2.OpenElement(154, "div");
      builder2.AddAttribute(155, "class", "py-1");
      builder2.AddAttribute(156, "role", "none");
			// One clickable div per destination, in list order. The same sequence numbers 157 to
			// 162 are used on each pass, as loops in a render tree require: the numbers mark the
			// code position, not the item.
			foreach (var destination in _destinations)
			{
        builder2.OpenElement(157, "div");
        builder2.AddAttribute(158, "class", "cursor-pointer block px-4 py-2 text-sm hover:bg-vapp-btn-hover transition ease-out");
        builder2.AddAttribute(159, "role", "menuitem");
        builder2.AddAttribute(160, "tabindex", "-1");
        // The lambda captures the foreach variable, which C# creates anew on each pass, so
        // clicking "Tokyo" calls Selected("Tokyo") rather than the last destination in the list.
        builder2.AddAttribute(161, "onclick", Microsoft.AspNetCore.Components.EventCallback.Factory.Create<Microsoft.AspNetCore.Components.Web.MouseEventArgs>(this, () => Selected(destination)));
        builder2.AddContent(162, destination);
        builder2.CloseElement();
			}
      builder2.CloseElement();
      builder2.CloseElement();
    }));
		// Stored for Selected, which hides this menu after a destination is clicked.
		builder.AddComponentReferenceCapture(163, (object __value) => { _menuControl = (MenuControl)__value; });
		builder.CloseComponent();
		// _nextDestination is null until a destination is picked, so this line is absent on first
		// load; after choosing "Berlin" it reads "We are going to Berlin!".
		if (_nextDestination != null)
		{
			builder.OpenElement(164, "div");
			builder.AddAttribute(165, "class", "pt-2");
			builder.AddMarkupContent(166, "\n\t\tWe are going to ");
			builder.AddContent(167, _nextDestination);
			builder.AddMarkupContent(168, "!\n\t");
			builder.CloseElement();
		}
		builder.AddMarkupContent(169, "<div class=\"h4 py-2\">Standard button and standard popout</div>\n\n");
		// The remaining three MenuControls use MenuListControl popouts and differ in their
		// ButtonAnchorPoint and MenuAnchorPoint pairs; the button text in each states where its
		// menu is meant to appear.
		builder.OpenComponent<MenuControl>(170);
		builder.AddComponentParameter(171, "ButtonAnchorPoint", Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck<AnchorPoint>(AnchorPoint.TopLeft));
		builder.AddComponentParameter(172, "MenuAnchorPoint", Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck<AnchorPoint>(AnchorPoint.BottomLeft));
		builder.AddAttribute(173, "ButtonFragment", (Microsoft.AspNetCore.Components.RenderFragment)((builder2) => {
      builder2.AddMarkupContent(174, "<div class=\"btn\">\n\t\t\tShow menu above\n\t\t</div>");
    }));
		builder.AddAttribute(175, "MenuFragment", (Microsoft.AspNetCore.Components.RenderFragment)((builder2) => {
      builder2.OpenComponent<MenuListControl>(176);
      builder2.AddComponentParameter(177, "MenuItems", Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck<System.Collections.Generic.List<MenuItem>>(_menuItems2));
      builder2.CloseComponent();
    }));
		// Stored for MenuControl2Clicked, the handler of both _menuItems2 entries.
		builder.AddComponentReferenceCapture(178, (object __value) => { _menuControl2 = (MenuControl)__value; });
		builder.CloseComponent();
		builder.AddMarkupContent(179, "\n\n\n");
		builder.AddMarkupContent(180, "<div class=\"h4 py-2\">Popout to the right</div>\n\n");
		builder.OpenElement(181, "div");
		builder.AddAttribute(182, "class", "w-fit");
		builder.OpenComponent<MenuControl>(183);
		builder.AddComponentParameter(184, "ButtonAnchorPoint", Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck<AnchorPoint>(AnchorPoint.TopRight));
		builder.AddComponentParameter(185, "MenuAnchorPoint", Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck<AnchorPoint>(AnchorPoint.TopLeft));
		builder.AddAttribute(186, "ButtonFragment", (Microsoft.AspNetCore.Components.RenderFragment)((builder2) => {
      builder2.AddMarkupContent(187, "<div class=\"btn\">\n\t\t\t\tShow menu to right\n\t\t\t</div>");
    }));
		builder.AddAttribute(188, "MenuFragment", (Microsoft.AspNetCore.Components.RenderFragment)((builder2) => {
      builder2.OpenComponent<MenuListControl>(189);
      builder2.AddComponentParameter(190, "MenuItems", Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck<System.Collections.Generic.List<MenuItem>>(_menuItems3));
      builder2.CloseComponent();
    }));
		// Stored for MenuControl3Clicked, the handler of both _menuItems3 entries.
		builder.AddComponentReferenceCapture(191, (object __value) => { _menuControl3 = (MenuControl)__value; });
		builder.CloseComponent();
		builder.CloseElement();
		builder.AddMarkupContent(192, "\n\n\n");
		builder.AddMarkupContent(193, "<div class=\"h4 py-2\">Centered below</div>\n\n");
		builder.OpenComponent<MenuControl>(194);
		builder.AddComponentParameter(195, "ButtonAnchorPoint", Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck<AnchorPoint>(AnchorPoint.Bottom));
		builder.AddComponentParameter(196, "MenuAnchorPoint", Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck<AnchorPoint>(AnchorPoint.Top));
		builder.AddAttribute(197, "ButtonFragment", (Microsoft.AspNetCore.Components.RenderFragment)((builder2) => {
      builder2.AddMarkupContent(198, "<div class=\"btn\">\n\t\t\tThis is a big button that will show something below...\n\t\t</div>");
    }));
		builder.AddAttribute(199, "MenuFragment", (Microsoft.AspNetCore.Components.RenderFragment)((builder2) => {
      builder2.OpenComponent<MenuListControl>(200);
      builder2.AddComponentParameter(201, "MenuItems", Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck<System.Collections.Generic.List<MenuItem>>(_menuItems4));
      builder2.CloseComponent();
    }));
		// Stored for MenuControl4Clicked, the handler of both _menuItems4 entries.
		builder.AddComponentReferenceCapture(202, (object __value) => { _menuControl4 = (MenuControl)__value; });
		builder.CloseComponent();
	}

  // Number Selection Widget

  private int _selectedNumber1 = 1500;
  /// <summary>
  /// Starts at 25, inside the 0 to 100 bounds given to its widget.
  /// </summary>
  private int _selectedNumber2 = 25;
  private int _selectedNumber3;
  private int _selectedYear = DateTime.Now.Year;
  /// <summary>
  /// Shared by both BasicSelectControls; each starting selection below is one of these entries.
  /// </summary>
  private List<string> _basicOptions = new List<string> { "Small", "Medium", "Large", "Extra Large" };
  private string _basicSelected = "Medium";
  private string _basicSelectedHidden = "Large";

  // Select Drop Down

  private List<string> options2 = new() { "Pickles", "Ice Cream"};
  /// <summary>
  /// Also passed as the drop-down's Label, so it doubles as that control's caption.
  /// </summary>
  private string _selected2 = "Nothing";
  
  // New Select Drop Down Options
  private List<SelectDropDownControl.SelectOption<object>> _demoOptions = new();
  /// <summary>
  /// Holds the boxed value from the last pick, whatever its type: a DemoType, a string or an int
  /// from _demoOptions.
  /// </summary>
  private object _selectedOptionValue;
  /// <summary>
  /// Shown as the option drop-down's caption until OptionSelected replaces it.
  /// </summary>
  private string _selectedOptionLabel = "Choose an option";

  // Menu Control
  
  private List<string> _destinations = new () { "Los Angeles", "Berlin", "Tokyo", "Miami", "Honolulu" };
  /// <summary>
  /// Null means no destination has been chosen yet; BuildRenderTree leaves out the announcement
  /// line while it is null.
  /// </summary>
  private string? _nextDestination;
  /// <summary>
  /// Captured from the custom-popout MenuControl. Selected dereferences it with !, so a render must
  /// have set it before any destination is clicked.
  /// </summary>
  private MenuControl? _menuControl;
  /// <summary>
  /// Each instance of this page keeps its own references, which its click handlers use. The
  /// _menuItems lists refer to instance methods, so they are built in InitializeMenuControl.
  /// </summary>
  private MenuButton? _menuButton1;
  private MenuButton? _menuButton2;
  /// <summary>
  /// Each of _menuItems1 to _menuItems4 feeds one MenuControl's MenuListControl; _menuItems5 feeds
  /// both MenuButtons. All stay null until InitializeMenuControl assigns them.
  /// </summary>
  private List<MenuItem>? _menuItems1;
  private List<MenuItem>? _menuItems2;
  private List<MenuItem>? _menuItems3;
  private List<MenuItem>? _menuItems4;
  private List<MenuItem>? _menuItems5;
  /// <summary>
  /// Each field holds the MenuControl captured by this instance, and the matching
  /// MenuControlNClicked handler hides only that one.
  /// </summary>
  private MenuControl? _menuControl1;
  private MenuControl? _menuControl2;
  private MenuControl? _menuControl3;
  private MenuControl? _menuControl4;

  /// <summary>
  /// Builds the menu lists, then the drop-down options; the two steps write separate fields, so
  /// their order does not matter.
  /// </summary>
  protected override void Initialize()
  {
    InitializeMenuControl();
    InitializeSelectDropDownControl();
  }
  
  /// <summary>
  /// Handler for the item-based drop-down. It stores the picked string, which BuildRenderTree shows
  /// both as the control's Label and in the text below, then requests a re-render. The work is
  /// synchronous, so it returns Task.CompletedTask to fit the Func&lt;string, Task&gt; parameter.
  /// </summary>
  private Task ItemClicked(string newSelection)
  {
    _selected2 = newSelection;
    StateHasChanged();
    return Task.CompletedTask;
  }
  
  /// <summary>
  /// Appends five options to _demoOptions: one per DemoType in declaration order (Basic, Advanced,
  /// Premium), then one with a string value and one with an int value. Values are typed as object,
  /// so the enum values and 42 are boxed. Each call adds to whatever the list already holds.
  /// </summary>
  private void InitializeSelectDropDownControl()
  {
      // Example using the new Options approach with different types
      foreach (DemoType type in Enum.GetValues<DemoType>())
      {
          // The label is the enum name plus " Option", e.g. "Premium Option"; the value is the
          // enum itself and the icon comes from GetIconForDemo.
          _demoOptions.Add(new SelectDropDownControl.SelectOption<object>(
              $"{type} Option", 
              type, 
              GetIconForDemo(type)));
      }
      
      // Add an option with string value
      _demoOptions.Add(new SelectDropDownControl.SelectOption<object>(
          "Custom String", 
          "custom-value", 
          "star"));
          
      // Add an option with int value
      _demoOptions.Add(new SelectDropDownControl.SelectOption<object>(
          "Number Option", 
          42, 
          "hashtag"));
  }
  
  /// <summary>
  /// Maps each DemoType to an icon name; a value outside the three named members, such as
  /// (DemoType)7, falls to the discard arm and yields null.
  /// </summary>
  private string GetIconForDemo(DemoType type)
  {
      return type switch
      {
          DemoType.Basic => "circle",
          DemoType.Advanced => "square", 
          DemoType.Premium => "diamond",
          _ => null
      };
  }

  /// <summary>
  /// Rebuilds the caption from the value's runtime type instead of looking it up in _demoOptions. A
  /// DemoType reproduces its "X Option" label, any string maps to "Custom String" and any int to
  /// "Number Option", whatever its content. Other types use ToString, and null gives "Unknown". For
  /// example, choosing 42 sets the caption to "Number Option" and the value text to "42".
  /// </summary>
  private Task OptionSelected(object selectedValue)
  {
	_selectedOptionValue = selectedValue;
	_selectedOptionLabel = selectedValue switch
	  {
		  DemoType demoType => $"{demoType} Option",
		  string stringValue => "Custom String", 
		  int intValue => "Number Option",
		  _ => selectedValue?.ToString() ?? "Unknown"
	  };
	  
	  StateHasChanged();
	  return Task.CompletedTask;
  }
  
  /// <summary>
  /// Runs from the custom popout's onclick. It closes that menu through the captured _menuControl
  /// and records the destination for the announcement line.
  /// </summary>
  private void Selected(string selectedMenuString)
  {
    _menuControl!.HideMenu();
    _nextDestination = selectedMenuString;
  }

  /// <summary>
  /// Creates the menu lists. Each MenuItem takes a label, an icon name and a click handler, and all
  /// items in one list share the handler that closes their own menu.
  /// </summary>
  private void InitializeMenuControl()
  {
    _menuItems1 = new ()
    {
      new MenuItem("Support", "person", MenuControl1Clicked),
      new MenuItem("Sales", "money-bill", MenuControl1Clicked)
    };
    _menuItems2 = new ()
    {
      new MenuItem("One", "house", MenuControl2Clicked),
      new MenuItem("Two", "person", MenuControl2Clicked),
    };
    _menuItems3 = new ()
    {
      new MenuItem("Three", "remove", MenuControl3Clicked),
      new MenuItem("Four", "add", MenuControl3Clicked),
    };
    _menuItems4 = new ()
    {
      new MenuItem("Five", "book", MenuControl4Clicked),
      new MenuItem("Six", "car", MenuControl4Clicked),
    };

    // Not stored in a field; it is passed into the Recent item below, and its entries also use
    // MenuControl5Clicked, so choosing one closes both MenuButtons.
    var recentMenuItems = new List<MenuItem>()
    {
      new MenuItem("Companies to acquire.xls", "file", MenuControl5Clicked),
      new MenuItem("Planets to visit.md", "file", MenuControl5Clicked),
    };

    // Shared by both MenuButtons. MenuItem.Separator appears twice, splitting the list into three
    // groups, and the Recent entry takes recentMenuItems in place of a handler.
    _menuItems5 = new List<MenuItem>()
    {
      new MenuItem("Book This", "book", MenuControl5Clicked),
      new MenuItem("Drive Hard", "car", MenuControl5Clicked),
      MenuItem.Separator,
      new MenuItem("Recent", "clock", recentMenuItems, true),
      MenuItem.Separator,
      new MenuItem("Be Happy", "face-laugh", MenuControl5Clicked),
      
    };
  }

  /// <summary>
  /// Ignores id and closes both MenuButtons' menus, since either button could have shown the shared
  /// items. Both references are dereferenced with !, so both buttons must have rendered first.
  /// </summary>
  private Task MenuControl5Clicked(string id)
  {
    _menuButton1!.HideMenu();
    _menuButton2!.HideMenu();
    return Task.CompletedTask;
  }

  /// <summary>
  /// The id is unused. This handler and the three below each close only the MenuControl whose list
  /// names it; here that is the CompactButton menu.
  /// </summary>
  private Task MenuControl1Clicked(string id)
  {
    _menuControl1!.HideMenu();
    return Task.CompletedTask;
  }

  /// <summary>
  /// Closes the "Show menu above" control, whose items are One and Two.
  /// </summary>
  private Task MenuControl2Clicked(string id)
  {
    _menuControl2!.HideMenu();
    return Task.CompletedTask;
  }

  /// <summary>
  /// Closes the right-side popout, whose items are Three and Four.
  /// </summary>
  private Task MenuControl3Clicked(string id)
  {
    _menuControl3!.HideMenu();
    return Task.CompletedTask;
  }

  /// <summary>
  /// Closes the centered-below control, whose items are Five and Six.
  /// </summary>
  private Task MenuControl4Clicked(string id)
  {
    _menuControl4!.HideMenu();
    return Task.CompletedTask;
  }
}
