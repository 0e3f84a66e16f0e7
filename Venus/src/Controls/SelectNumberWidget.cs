/*
 * Renders an integer picker: a free-text box that accepts typed numbers, plus a chevron button
 * that opens a MenuControl listing a contiguous run of integers around the current value.
 * OnParametersSet copies SelectedNumber into the box text and rebuilds the option list when the
 * value, Range or bounds change. Typing only edits the raw text; the value is parsed, clamped and
 * reported through OnNumberSelected on blur or Enter. Clicking a menu row sets the value directly
 * and closes the menu, and whenever a render finishes with the menu open the list is scrolled to
 * the selected row through a JS helper.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using Microsoft.JSInterop;
using WelreLio.Sys;

namespace Venus.Controls
{
	public class SelectNumberWidget : VenusComponentBase
	{
		/// <summary>
		/// Set by the component reference capture at the end of BuildRenderTree, so before the
		/// first render it holds null; most calls on it go through the null-conditional operator
		/// for that reason.
		/// </summary>
		private MenuControl _menuControl = null!;
		/// <summary>
		/// Raw text of the input box; the oninput binder updates it on each keystroke, and it only
		/// becomes a number on blur or Enter.
		/// </summary>
		private string _numberInputText = null!;
		private ElementReference _dropdownRef;
		private List<int> _numberOptions = new();
		/// <summary>
		/// The _last fields record the inputs behind the current _numberOptions; their int.MinValue
		/// and null starting values make the first OnParametersSet rebuild the list unless
		/// SelectedNumber and Range both equal int.MinValue and both bounds are null.
		/// </summary>
		private int? _lastMinValue = null;
		private int? _lastMaxValue = null;
		private int _lastSelectedNumber = int.MinValue;
		private int _lastRange = int.MinValue;
		/// <summary>
		/// _isHovered and _isFocused feed ShowControls, which decides whether a widget with
		/// HideControls set shows its border, shadow and chevron.
		/// </summary>
		private bool _isHovered;
		private bool _isFocused;

		protected override void BuildRenderTree( RenderTreeBuilder __builder )
		{
			global::Microsoft.AspNetCore.Components.Rendering.RenderTreeBuilder builder = __builder;
			builder.OpenComponent<global::Venus.Controls.MenuControl>( 0 );
			builder.AddComponentParameter( 1, "OnMenuOpenedCallback", Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck<EventCallback<bool>>( Microsoft.AspNetCore.Components.EventCallback.Factory.Create<bool>( this, this.OnMenuOpened ) ) );
			builder.AddComponentParameter( 2, "OnMenuClosedCallback", Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck<EventCallback<bool>>( Microsoft.AspNetCore.Components.EventCallback.Factory.Create<bool>( this, this.OnMenuClosed ) ) );
			builder.AddAttribute( 3, "ButtonFragment", (object)(RenderFragment)( __builder2 =>
			{
				__builder2.OpenElement( 4, "div" );
				// With HideControls set and ShowControls false, the border and chevron go
				// transparent and the shadow is dropped, so the box reads as plain text until it
				// is hovered, focused or opened.
				__builder2.AddAttribute( 5, "class", Class + " relative inline-flex items-center border text-vapp-text-primary " + BorderClasses + " " + BgClasses + " rounded-md " + ( ( HideControls && !ShowControls ) ? "shadow-none" : "shadow-sm" ) + " " + RingClasses + " transition-all duration-200 " + WidthClasses + " " + ( ( HideControls && !ShowControls ) ? "border-opacity-0" : "" ) + " " + ( Disabled ? "opacity-60" : "" ) );
				__builder2.AddAttribute( 6, "onmouseenter", EventCallback.Factory.Create<MouseEventArgs>( this, () =>
				{
					if ( !Disabled )
					{
						_isHovered = true;
						StateHasChanged();
					}
				} ) );
				__builder2.AddAttribute( 7, "onmouseleave", EventCallback.Factory.Create<MouseEventArgs>( this, () =>
				{
					if ( !Disabled )
					{
						_isHovered = false;
						StateHasChanged();
					}
				} ) );
				__builder2.OpenElement( 8, "input" );
				__builder2.AddAttribute( 9, "type", "text" );
				__builder2.AddAttribute( 10, "spellcheck", "false" );
				__builder2.AddAttribute( 11, "class", "bg-transparent pl-3 pr-6 py-0.5 outline-none border-none focus:border-none focus:ring-0 focus:shadow-none w-full " + ( HasError ? "text-vapp-accent-danger" : "" ) + " " + ( Disabled ? "cursor-not-allowed" : "" ) );
				__builder2.AddAttribute( 12, "onblur", EventCallback.Factory.Create<FocusEventArgs>( this, OnInputBlur ) );
				__builder2.AddAttribute( 13, "onfocus", EventCallback.Factory.Create<FocusEventArgs>( this, () =>
				{
					if ( !Disabled )
					{
						_isFocused = true;
						StateHasChanged();
					}
				} ) );
				__builder2.AddAttribute( 14, "onkeydown", EventCallback.Factory.Create<KeyboardEventArgs>( this, OnKeyDown ) );
				__builder2.AddAttribute( 15, "placeholder", Localizer[ "Number.Placeholder" ] );
				__builder2.AddAttribute( 16, "disabled", Disabled );
				// Value plus the oninput binder form a two-way bind on the raw text; nothing is
				// parsed here, so an unparsable entry only shows as an error after blur or Enter.
				__builder2.AddAttribute( 17, "value", BindConverter.FormatValue( _numberInputText ) );
				__builder2.AddAttribute( 18, "oninput", EventCallback.Factory.CreateBinder( this, new Action<string>( __value => _numberInputText = __value ), _numberInputText ) );
				__builder2.SetUpdatesAttributeName( "value" );
				__builder2.CloseElement();
				__builder2.AddMarkupContent( 19, "\n\t\t\t" );
				__builder2.OpenElement( 20, "button" );
				__builder2.AddAttribute( 21, "type", "button" );
				__builder2.AddAttribute( 22, "class", "absolute right-2 p-0 bg-transparent border-0 transition-opacity duration-200 " + ( ( HideControls && !ShowControls ) ? "opacity-0" : "" ) + " " + ( Disabled ? "cursor-not-allowed opacity-50" : "cursor-pointer" ) );
				__builder2.AddAttribute( 23, "onclick", EventCallback.Factory.Create<MouseEventArgs>( this, ShowNumberPicker ) );
				// Stops the chevron click from also reaching click handlers on enclosing elements.
				__builder2.AddEventStopPropagationAttribute( 24, "onclick", true );
				__builder2.AddAttribute( 25, "aria-label", Localizer[ "Number.AriaOpenNumberPicker" ] );
				__builder2.AddAttribute( 26, "disabled", Disabled );
				__builder2.AddMarkupContent( 27, "<i class=\"fas fa-fw fa-chevron-down fa-xs\" aria-hidden=\"true\"></i>" );
				__builder2.CloseElement();
				__builder2.CloseElement();
			} ) );
			builder.AddAttribute( 28, "MenuFragment", (object)(RenderFragment)( __builder2 =>
			{
				__builder2.OpenElement( 29, "div" );
				__builder2.AddAttribute( 30, "class", "w-32 popup-window divide-y divide-vapp-border-subtle focus:outline-none max-h-80 overflow-y-auto" );
				__builder2.AddAttribute( 31, "role", "menu" );
				__builder2.AddAttribute( 32, "aria-orientation", "vertical" );
				__builder2.AddAttribute( 33, "aria-labelledby", "menu-button" );
				__builder2.AddAttribute( 34, "tabindex", "-1" );
				// This element reference is what ScrollToSelectedNumber hands to the scroll
				// helper.
				__builder2.AddElementReferenceCapture( 35, __value => _dropdownRef = __value );
				__builder2.OpenElement( 36, "div" );
				__builder2.AddAttribute( 37, "class", "py-1" );
				__builder2.AddAttribute( 38, "role", "none" );
				// Rows are emitted in list order, so an index into _numberOptions equals the row
				// position the scroll helper receives.
				foreach ( int numberOption in _numberOptions )
				{
					__builder2.OpenElement( 39, "div" );
					__builder2.AddAttribute( 40, "class", "cursor-pointer block px-4 py-2 text-sm hover:bg-vapp-btn-hover transition ease-out " + ( ( numberOption == SelectedNumber ) ? "bg-vapp-btn-selected" : "" ) );
					__builder2.AddAttribute( 41, "role", "menuitem" );
					__builder2.AddAttribute( 42, "tabindex", "-1" );
					// Each iteration's lambda captures its own numberOption, so every row selects
					// its own value.
					__builder2.AddAttribute( 43, "onclick", EventCallback.Factory.Create<MouseEventArgs>( this, () => SelectNumber( numberOption ) ) );
					__builder2.AddContent( 44, FormatNumber( numberOption ) );
					__builder2.CloseElement();
				}
				__builder2.CloseElement();
				__builder2.CloseElement();
			} ) );
			builder.AddComponentReferenceCapture( 45, __value => _menuControl = (global::Venus.Controls.MenuControl)__value );
			builder.CloseComponent();
		}
		
		[Parameter] public int SelectedNumber { get; set; }
		[Parameter] public int? MinValue { get; set; }
		[Parameter] public int? MaxValue { get; set; }
		[Parameter] public int Range { get; set; } = 10;
		[Parameter] public bool HideControls { get; set; }
		[Parameter] public bool Disabled { get; set; }
		[Parameter] public bool UseNumberFormatting { get; set; } = true;
		
		[Parameter] 
		public EventCallback<int> OnNumberSelected { get; set; }
		
		[Parameter] public Action OnMenuOpened { get; set; }
		[Parameter] public Action OnMenuClosed { get; set; }
		[Parameter] public string Class { get; set; } = "";
		[Parameter] public string BgClasses { get; set; } = "hover:bg-vapp-btn-hover";
		[Parameter] public string BorderClasses { get; set; } = "border border-vapp-border-strong focus:border-vapp-border-focus";
		[Parameter] public string RingClasses { get; set; } = "focus:ring-1 focus:ring-offset-0 focus:ring-offset-vapp-border-focus focus:ring-vapp-border-focus";
		[Parameter] public string WidthClasses { get; set; } = "w-24";

		[Inject] private VenusJS VenusJS { get; set; } = null!;
		[Inject] private ILocalizer Localizer { get; set; } = null!;
		[Inject] private IJSRuntime JSRuntime { get; set; } = null!;

		private bool HasError { get; set; }

		/// <summary>
		/// Always true when HideControls is false; otherwise true only while hovered, focused or
		/// while the menu is open.
		/// </summary>
		private bool ShowControls =>
			!HideControls ||
			_isHovered ||
			_isFocused ||
			(_menuControl?.IsMenuShowing ?? false);

		private string FormatNumber( int number )
		{
			// N0 inserts the current culture's group separator, so 1234 becomes "1,234" under
			// en-US; TryParseNumber strips that separator again so the shown text parses back.
			return UseNumberFormatting ? number.ToString( "N0" ) : number.ToString();
		}

		protected override void OnParametersSet()
		{
			// The box is overwritten only when it differs from the formatted value, and doing so
			// also clears an error left by earlier unparsable text.
			if ( _numberInputText != FormatNumber( SelectedNumber ) )
			{
				_numberInputText = FormatNumber( SelectedNumber );
				HasError = false;
			}

			// Regenerate options only when the core range inputs change
			if ( _lastSelectedNumber != SelectedNumber ||
			     _lastRange != Range ||
			     _lastMinValue != MinValue ||
			     _lastMaxValue != MaxValue )
			{
				GenerateNumberOptions();
				_lastSelectedNumber = SelectedNumber;
				_lastRange = Range;
				_lastMinValue = MinValue;
				_lastMaxValue = MaxValue;
			}
		}

		private void GenerateNumberOptions()
		{
			_numberOptions.Clear();

			// Options span SelectedNumber plus or minus Range, cut by the bounds: SelectedNumber
			// 5, Range 10, MinValue 0 and no MaxValue give 0 to 15, sixteen rows. If the bounds
			// cross, as with a negative Range or MinValue above MaxValue, the loop never runs and
			// the menu is empty.
			int lowerBound = SelectedNumber - Range;
			int upperBound = SelectedNumber + Range;

			if ( MinValue.HasValue )
				lowerBound = Math.Max( lowerBound, MinValue.Value );
			if ( MaxValue.HasValue )
				upperBound = Math.Min( upperBound, MaxValue.Value );

			for ( int i = lowerBound; i <= upperBound; i++ )
			{
				_numberOptions.Add( i );
			}
		}

		private void OnInputBlur()
		{
			_isFocused = false;
			// Blank text is not treated as an error; it just restores the current value.
			if ( string.IsNullOrWhiteSpace( _numberInputText ) )
			{
				_numberInputText = FormatNumber( SelectedNumber );
				HasError = false;
				StateHasChanged();
				return;
			}

			if ( TryParseNumber( _numberInputText, out int number ) )
			{
				// Clamp to min/max
				if ( MinValue.HasValue && number < MinValue.Value )
					number = MinValue.Value;
				else if ( MaxValue.HasValue && number > MaxValue.Value )
					number = MaxValue.Value;

				// The callback fires only on a real change, and it is started without being
				// awaited.
				if ( number != SelectedNumber )
				{
					SelectedNumber = number;
					OnNumberSelected.InvokeAsync( number );
				}

				_numberInputText = FormatNumber( SelectedNumber );
				HasError = false;
				// Rebuilt here because the _last fields are not updated on blur; the next
				// OnParametersSet compares against them and may rebuild the list again.
				GenerateNumberOptions();
			}
			else
			{
				// The typed text is kept and drawn in the danger colour so it can be corrected,
				// while SelectedNumber stays unchanged.
				HasError = true;
			}

			StateHasChanged();
		}

		private void OnKeyDown( KeyboardEventArgs e )
		{
			if ( e.Key == "Enter" )
			{
				// Enter commits the text exactly as leaving the box does, and also closes the menu
				// if it is open.
				OnInputBlur();
				_menuControl?.HideMenu();
			}
		}

		private bool TryParseNumber( string input, out int number )
		{
			number = 0;

			if ( string.IsNullOrWhiteSpace( input ) )
				return false;

			// Whitespace, commas and the current culture's group separator are removed before
			// parsing, so " 1,234 " reads as 1234.
			string cleaned = input.Trim().Replace( ",", "" );
			string groupSeparator = NumberFormatInfo.CurrentInfo.NumberGroupSeparator;
			if ( !string.IsNullOrEmpty( groupSeparator ) )
				cleaned = cleaned.Replace( groupSeparator, "" );
			// int.TryParse here uses the current culture and allows a leading sign but no
			// fraction, so under en-US "12.5" fails and sets HasError.
			return int.TryParse( cleaned, out number );
		}

		private void SelectNumber( int number )
		{
			// Menu rows already lie inside the bounds, so no clamping is needed before storing the
			// value.
			SelectedNumber = number;
			_numberInputText = FormatNumber( SelectedNumber );
			HasError = false;
			OnNumberSelected.InvokeAsync( SelectedNumber );
			_menuControl.HideMenu();
			StateHasChanged();
		}

		private void ShowNumberPicker()
		{
			if ( !Disabled )
			{
				_menuControl?.ShowMenu();
			}
		}

		/// <summary>
		/// Lets a parent close the dropdown without changing the value.
		/// </summary>
		public void Close()
		{
			_menuControl?.HideMenu();
		}

		protected override async Task OnAfterRenderAsync( bool firstRender )
		{
			// Runs after every render while the menu is open, hover re-renders included, so each
			// one scrolls the list back to the selection.
			if ( _menuControl?.IsMenuShowing == true )
			{
				await ScrollToSelectedNumber();
			}
		}

		private async Task ScrollToSelectedNumber()
		{
			await Task.Delay( 50 );

			// A SelectedNumber missing from the list gives -1 and skips the scroll, leaving the
			// list where it is.
			int selectedIndex = _numberOptions.IndexOf( SelectedNumber );
			if ( selectedIndex >= 0 )
			{
				await VenusJS.DomUtilsInvokeVoidAsync( "scrollToSelectedItem", _dropdownRef, selectedIndex );
			}
		}
	}
}
