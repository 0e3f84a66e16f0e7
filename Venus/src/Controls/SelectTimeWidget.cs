/*
 * Renders a time-of-day picker: a free-text box plus a chevron button that opens a MenuControl
 * with 48 half-hour choices formatted by TimeFormat in the current culture. OnParametersSet copies
 * the formatted SelectedTime into the box and rebuilds the choices only when TimeFormat changes.
 * Typed text is parsed on blur or Enter, and a clicked choice is parsed back from its own text;
 * both paths store a time of day and report it through OnTimeSelected. Rows and scrolling find the
 * selection by comparing formatted strings, so only times landing exactly on a half hour are
 * highlighted.
 */
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using Microsoft.JSInterop;
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Threading.Tasks;
using WelreLio.Sys;

namespace Venus.Controls
{
	public class SelectTimeWidget : VenusComponentBase
	{
		private MenuControl _menuControl = null!;
		/// <summary>
		/// Raw text of the input box, updated on each keystroke by the binder and parsed only on
		/// blur or Enter.
		/// </summary>
		private string _timeInputText = null!;
		private ElementReference _dropdownRef;
		private List<string> _timeOptions = new List<string>();
		/// <summary>
		/// Starting empty makes the first OnParametersSet build the list, unless TimeFormat itself
		/// is empty.
		/// </summary>
		private string _lastTimeFormat = "";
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
				// With HideControls set and ShowControls false, the border and chevron fade and
				// the shadow drops until hover, focus or an open menu brings them back.
				__builder2.AddAttribute( 5, "class", Class + " relative inline-flex items-center border " + BorderClasses + " " + BgClasses + " rounded-md " + ( ( HideControls && !ShowControls ) ? "shadow-none" : "shadow-sm" ) + " " + RingClasses + " transition-all duration-200 w-32 " + ( ( HideControls && !ShowControls ) ? "border-opacity-0" : "" ) + " " + ( Disabled ? "opacity-60" : "" ) );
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
				// The placeholder shows the format pattern itself, such as "h:mm tt", as a hint of
				// what to type.
				__builder2.AddAttribute( 15, "placeholder", TimeFormat );
				__builder2.AddAttribute( 16, "disabled", Disabled );
				__builder2.AddAttribute( 17, "value", BindConverter.FormatValue( _timeInputText ) );
				__builder2.AddAttribute( 18, "oninput", EventCallback.Factory.CreateBinder( this, new Action<string>( __value => _timeInputText = __value ), _timeInputText ) );
				__builder2.SetUpdatesAttributeName( "value" );
				__builder2.CloseElement();
				__builder2.AddMarkupContent( 19, "\n\t\t\t" );
				__builder2.OpenElement( 20, "button" );
				__builder2.AddAttribute( 21, "type", "button" );
				__builder2.AddAttribute( 22, "class", "absolute right-4 p-0 bg-transparent border-0 transition-opacity duration-200 " + ( ( HideControls && !ShowControls ) ? "opacity-0" : "" ) + " " + ( Disabled ? "cursor-not-allowed opacity-50" : "cursor-pointer" ) );
				__builder2.AddAttribute( 23, "onclick", EventCallback.Factory.Create<MouseEventArgs>( this, ShowTimePicker ) );
				// Keeps the chevron click from also reaching click handlers on enclosing elements.
				__builder2.AddEventStopPropagationAttribute( 24, "onclick", true );
				__builder2.AddAttribute( 25, "aria-label", Localizer[ "Calendar.AriaOpenTimePicker" ] );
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
				__builder2.AddElementReferenceCapture( 35, __value => _dropdownRef = __value );
				__builder2.OpenElement( 36, "div" );
				__builder2.AddAttribute( 37, "class", "py-1" );
				__builder2.AddAttribute( 38, "role", "none" );
				foreach ( string timeOption in _timeOptions )
				{
					__builder2.OpenElement( 39, "div" );
					// The selected row is found by string equality with FormattedTime, so 9:30 is
					// highlighted but 9:15 highlights no row.
					__builder2.AddAttribute( 40, "class", "cursor-pointer block px-4 py-2 text-sm hover:bg-vapp-btn-hover transition ease-out " + ( ( timeOption == FormattedTime ) ? "bg-vapp-btn-selected" : "" ) );
					__builder2.AddAttribute( 41, "role", "menuitem" );
					__builder2.AddAttribute( 42, "tabindex", "-1" );
					// Each row's lambda captures its own option string, which SelectTime then
					// parses back into a time.
					__builder2.AddAttribute( 43, "onclick", EventCallback.Factory.Create<MouseEventArgs>( this, () => SelectTime( timeOption ) ) );
					__builder2.AddContent( 44, timeOption );
					__builder2.CloseElement();
				}
				__builder2.CloseElement();
				__builder2.CloseElement();
			} ) );
			builder.AddComponentReferenceCapture( 45, __value => _menuControl = (global::Venus.Controls.MenuControl)__value );
			builder.CloseComponent();
		}
		
		[Parameter] 
		public TimeSpan SelectedTime { get; set; } = TimeSpan.Zero;
		
		[Parameter] 
		public EventCallback<TimeSpan> OnTimeSelected { get; set; }
		
		[Parameter] public Action OnMenuOpened { get; set; }
		[Parameter] public Action OnMenuClosed { get; set; }
		[Parameter] public bool HideControls { get; set; } = false;
		[Parameter] public string TimeFormat { get; set; } = "h:mm tt";
		[Parameter] public string Class { get; set; } = "";
		[Parameter] public string BgClasses { get; set; } = "hover:bg-vapp-btn-hover";
		[Parameter] public string BorderClasses { get; set; } = "border border-vapp-border-strong focus:border-vapp-border-focus";
		[Parameter] public string RingClasses { get; set; } = "focus:ring-1 focus:ring-offset-0 focus:ring-offset-vapp-border-focus focus:ring-vapp-border-focus";
		[Parameter] public bool Disabled { get; set; }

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

		private string FormattedTime
		{
			get
			{
				// Adding to today's midnight lets a TimeSpan be formatted with DateTime patterns;
				// a value of a day or more rolls into the next day, so 25 hours shows as "1:00 AM"
				// under the default format.
				DateTime dateTime = DateTime.Today.Add( SelectedTime );
				return dateTime.ToString( TimeFormat, CultureInfo.CurrentCulture );
			}
		}

		protected override void OnParametersSet()
		{
			// Overwriting the box only when it differs also clears a stale error flag.
			if ( _timeInputText != FormattedTime )
			{
				_timeInputText = FormattedTime;
				HasError = false;
			}

			// Only TimeFormat is tracked, because the choices do not depend on SelectedTime.
			if ( _lastTimeFormat != TimeFormat )
			{
				GenerateTimeOptions();
				_lastTimeFormat = TimeFormat;
			}
		}

		private void GenerateTimeOptions()
		{
			_timeOptions.Clear();

			// Two entries per hour, at minutes 0 and 30, give 48 choices from 00:00 to 23:30.
			for ( int hour = 0; hour < 24; hour += 1 )
			{
				for ( int minute = 0; minute < 60; minute += 30 )
				{
					var timeSpan = new TimeSpan( hour, minute, 0 );
					string formatted = DateTime.Today.Add( timeSpan ).ToString(
						TimeFormat,
						CultureInfo.CurrentCulture );
					_timeOptions.Add( formatted );
				}
			}
		}

		private void OnInputBlur()
		{
			_isFocused = false;

			// Blank text fails TryParseTime, so clearing the box is flagged as an error rather
			// than restored.
			if ( TryParseTime( _timeInputText, out TimeSpan newTime ) )
			{
				if ( newTime != SelectedTime )
				{
					SelectedTime = newTime;
					// Fired only on a real change, and started without being awaited.
					OnTimeSelected.InvokeAsync( newTime );
				}

				// Re-displaying through FormattedTime normalises the entry, so "21:15" becomes
				// "9:15 PM" under the default format.
				_timeInputText = FormattedTime;
				HasError = false;
			}
			else
			{
				HasError = true;
			}

			StateHasChanged();
		}

		private void OnKeyDown( KeyboardEventArgs e )
		{
			if ( e.Key == "Enter" )
			{
				OnInputBlur();
				_menuControl?.HideMenu();
			}
		}

		private bool TryParseTime( string input, out TimeSpan time )
		{
			time = TimeSpan.Zero;

			if ( string.IsNullOrWhiteSpace( input ) )
				return false;

			// DateTime parsing is tried first, so culture forms such as "9:15 PM" or "21:15" work;
			// any date part in the text is dropped by keeping only TimeOfDay.
			if ( DateTime.TryParse( input, CultureInfo.CurrentCulture, DateTimeStyles.None, out DateTime dateTime ) )
			{
				time = dateTime.TimeOfDay;
				return true;
			}

			// The TimeSpan fallback is accepted only within a single day: a bare "9" parses as
			// nine days and "-01:00" as negative, and both are rejected.
			if ( TimeSpan.TryParse( input, out time ) && time >= TimeSpan.Zero && time < TimeSpan.FromDays( 1 ) )
			{
				return true;
			}

			return false;
		}

		private void SelectTime( string timeString )
		{
			// If the option text does not parse back under the current culture, the click does
			// nothing and the menu stays open.
			if ( DateTime.TryParse( timeString, CultureInfo.CurrentCulture, DateTimeStyles.None, out DateTime dateTime ) )
			{
				SelectedTime = dateTime.TimeOfDay;
				_timeInputText = FormattedTime;
				HasError = false;
				OnTimeSelected.InvokeAsync( SelectedTime );
				_menuControl.HideMenu();
				StateHasChanged();
			}
		}

		private void ShowTimePicker()
		{
			if ( !Disabled )
			{
				_menuControl?.ShowMenu();
			}
		}

		/// <summary>
		/// Closes the dropdown from a parent without touching SelectedTime.
		/// </summary>
		public void Close()
		{
			_menuControl?.HideMenu();
		}
		
		/// <summary>
		/// Runs after every render while the menu is open, so any re-render, hover changes
		/// included, scrolls the list back to the selection.
		/// </summary>
		protected override async Task OnAfterRenderAsync( bool firstRender )
		{
			if ( _menuControl?.IsMenuShowing == true )
			{
				// Scroll to the selected time
				await ScrollToSelectedTime();
			}
		}

		private async Task ScrollToSelectedTime()
		{
			await Task.Delay( 50 );

			// A time off the half-hour grid matches no row, which gives -1 and skips the scroll.
			int selectedIndex = _timeOptions.IndexOf( FormattedTime );
			if ( selectedIndex >= 0 )
			{
				await VenusJS.DomUtilsInvokeVoidAsync( "scrollToSelectedItem", _dropdownRef, selectedIndex );
			}
		}
	}
}
