/*
 * Renders a date picker as a text input with a chevron button, placed in MenuControl's button
 * fragment, and a CalendarControl in its menu fragment. Typed text lives in _dateInputText and is
 * committed only on blur or Enter, where it is parsed and, if it names a new date, stored in
 * SelectedDate, raised through OnDateSelected and pushed to the calendar. Picking a day in the
 * calendar takes the end date, rewrites the text and hides the menu. Whenever parameters are set,
 * text that differs from the formatted SelectedDate is replaced, which also clears the error flag.
 */
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using System;
using System.Globalization;
using WelreLio.Sys;

namespace Venus.Controls
{
	public class SelectDateWidget : VenusComponentBase
	{
		/// <summary>
		/// Both references are filled by reference capture during rendering, so they are null until
		/// the first render has run.
		/// </summary>
		private MenuControl? _menuControl;
		private CalendarControl? _calendarControl;
		/// <summary>
		/// Holds the raw input text, which can differ from SelectedDate while the user types or
		/// after a failed parse.
		/// </summary>
		private string _dateInputText;
		private bool _isHovered;
		private bool _isFocused;

		[Inject]
		private ILocalizer Localizer { get; set; } = default!;

		[Parameter] public DateTime SelectedDate { get; set; } = DateTime.Today;
		[Parameter] public EventCallback<DateTime> OnDateSelected { get; set; }
		[Parameter] public Action? OnMenuOpened { get; set; }
		[Parameter] public Action? OnMenuClosed { get; set; }
		[Parameter] public bool Disabled { get; set; }
		[Parameter] public bool HideControls { get; set; }
		[Parameter] public string DateFormat { get; set; } = "MMM d, yyyy";
		[Parameter] public string Class { get; set; } = "";
		[Parameter] public string BgClasses { get; set; } = "hover:bg-vapp-btn-hover";
		[Parameter] public string BorderClasses { get; set; } = "border border-vapp-border-strong focus:border-vapp-border-focus";
		[Parameter] public string RingClasses { get; set; } = "focus:ring-1 focus:ring-offset-0 focus:ring-offset-vapp-border-focus focus:ring-vapp-border-focus";

		private bool HasError { get; set; }

		/// <summary>
		/// With HideControls set, controls show only while hovered, focused or while the menu is
		/// open; otherwise they always show. Example: HideControls true, not hovered, not focused,
		/// menu closed gives false, so the border and chevron fade out.
		/// </summary>
		private bool ShowControls
		{
			get
			{
				if (HideControls && !_isHovered && !_isFocused)
				{
					return _menuControl?.IsMenuShowing ?? false;
				}
				return true;
			}
		}

		private string FormattedDate => SelectedDate.ToString(DateFormat, CultureInfo.CurrentCulture);

		protected override void BuildRenderTree(RenderTreeBuilder builder)
		{
			builder.OpenComponent<MenuControl>(0);
			// The Action parameters are wrapped as callbacks whose receiver is this component, so
			// invoking them also re-renders this widget.
			builder.AddComponentParameter(1, "OnMenuOpenedCallback", EventCallback.Factory.Create<bool>(this, OnMenuOpened));
			builder.AddComponentParameter(2, "OnMenuClosedCallback", EventCallback.Factory.Create<bool>(this, OnMenuClosed));
			builder.AddAttribute(3, "ButtonFragment", (RenderFragment)(buttonBuilder =>
			{
				// True only when HideControls is set and ShowControls is false; it drives the
				// faded border, shadow and chevron.
				bool controlsHidden = HideControls && !ShowControls;

				buttonBuilder.OpenElement(4, "div");
				buttonBuilder.AddAttribute(5, "class", $"{Class} relative inline-flex items-center border {BorderClasses} {BgClasses} rounded-md {(controlsHidden ? "shadow-none" : "shadow-sm")} {RingClasses} transition-all duration-200 w-36 {(Disabled ? "opacity-60" : "")} {(controlsHidden ? "border-opacity-0" : "")}");
				buttonBuilder.AddAttribute(6, "onmouseenter", EventCallback.Factory.Create<MouseEventArgs>(this, () =>
				{
					_isHovered = true;
					StateHasChanged();
				}));
				buttonBuilder.AddAttribute(7, "onmouseleave", EventCallback.Factory.Create<MouseEventArgs>(this, () =>
				{
					_isHovered = false;
					StateHasChanged();
				}));

				buttonBuilder.OpenElement(8, "input");
				buttonBuilder.AddAttribute(9, "type", "text");
				buttonBuilder.AddAttribute(10, "spellcheck", "false");
				buttonBuilder.AddAttribute(11, "class", $"bg-transparent px-3 py-0.5 outline-none border-none focus:border-none focus:ring-0 focus:shadow-none w-full {(HasError ? "text-vapp-accent-danger" : "")} {(Disabled ? "opacity-50 cursor-not-allowed" : "")}");
				buttonBuilder.AddAttribute(12, "onblur", EventCallback.Factory.Create<FocusEventArgs>(this, OnInputBlur));
				buttonBuilder.AddAttribute(13, "onfocus", EventCallback.Factory.Create<FocusEventArgs>(this, () =>
				{
					_isFocused = true;
					StateHasChanged();
				}));
				buttonBuilder.AddAttribute(14, "onkeydown", EventCallback.Factory.Create<KeyboardEventArgs>(this, OnKeyDown));
				buttonBuilder.AddAttribute(15, "placeholder", DateFormat);
				buttonBuilder.AddAttribute(16, "disabled", Disabled);
				buttonBuilder.AddAttribute(17, "value", BindConverter.FormatValue(_dateInputText));
				// Each keystroke updates only the text; nothing is parsed or raised until blur or
				// Enter.
				buttonBuilder.AddAttribute(18, "oninput", EventCallback.Factory.CreateBinder(this, value => _dateInputText = value, _dateInputText));
				// Marks value as changed by the browser, so the renderer keeps the input in step
				// with _dateInputText.
				buttonBuilder.SetUpdatesAttributeName("value");
				buttonBuilder.CloseElement();

				buttonBuilder.AddMarkupContent(19, "\n\t\t\t");

				buttonBuilder.OpenElement(20, "button");
				buttonBuilder.AddAttribute(21, "type", "button");
				buttonBuilder.AddAttribute(22, "class", $"absolute right-2 cursor-pointer p-0 bg-transparent border-0 transition-opacity duration-200 {(controlsHidden ? "opacity-0" : "")} {(Disabled ? "opacity-50 cursor-not-allowed" : "")}");
				buttonBuilder.AddAttribute(23, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, ShowCalendar));
				// Keeps the chevron click from bubbling to handlers on enclosing elements.
				buttonBuilder.AddEventStopPropagationAttribute(24, "onclick", true);
				buttonBuilder.AddAttribute(25, "aria-label", Localizer["Calendar.AriaOpenDatePicker", 0]);
				buttonBuilder.AddAttribute(26, "disabled", Disabled);
				buttonBuilder.AddMarkupContent(27, "<i class=\"fas fa-fw fa-chevron-down fa-xs\" aria-hidden=\"true\"></i>");
				buttonBuilder.CloseElement();

				buttonBuilder.CloseElement();
			}));
			builder.AddAttribute(28, "MenuFragment", (RenderFragment)(menuBuilder =>
			{
				menuBuilder.OpenElement(29, "div");
				menuBuilder.AddAttribute(30, "class", "popup-window p-4");
				menuBuilder.AddAttribute(31, "style", "min-width: 280px;");
				menuBuilder.OpenComponent<CalendarControl>(32);
				menuBuilder.AddComponentParameter(33, "InitialDate", SelectedDate);
				menuBuilder.AddComponentParameter(34, "AllowRangeSelection", false);
				// The calendar reports a start and end date; with range selection off, the handler
				// uses the end date.
				menuBuilder.AddComponentParameter(35, "OnDateSelected", new Action<DateTime, DateTime>(OnDateSelectedInternal));
				menuBuilder.AddComponentReferenceCapture(36, component => _calendarControl = (CalendarControl)component);
				menuBuilder.CloseComponent();
				menuBuilder.CloseElement();
			}));
			builder.AddComponentReferenceCapture(37, component => _menuControl = (MenuControl)component);
			builder.CloseComponent();
		}

		protected override void OnParametersSet()
		{
			if (_dateInputText != FormattedDate)
			{
				_dateInputText = FormattedDate;
				HasError = false;
			}
		}

		/// <summary>
		/// A failed parse leaves SelectedDate and the text as typed and only sets HasError, which
		/// turns the text red. A successful parse reformats the text even if the date is unchanged,
		/// e.g. "3/5/2024" under en-US fails the exact "MMM d, yyyy" parse, passes the general one,
		/// and becomes "Mar 5, 2024".
		/// </summary>
		private void OnInputBlur()
		{
			_isFocused = false;
			if (TryParseDate(_dateInputText, out var newDate))
			{
				if (newDate != SelectedDate)
				{
					SelectedDate = newDate;
					OnDateSelected.InvokeAsync(newDate);
					_calendarControl?.SetDateRange(newDate, newDate);
				}
				_dateInputText = FormattedDate;
				HasError = false;
			}
			else
			{
				HasError = true;
			}
			StateHasChanged();
		}

		/// <summary>
		/// Enter commits through the same path as leaving the field.
		/// </summary>
		private void OnKeyDown(KeyboardEventArgs e)
		{
			if (e.Key == "Enter")
			{
				OnInputBlur();
			}
		}

		/// <summary>
		/// Blank input fails outright, so clearing the field is flagged as an error instead of
		/// yielding a default date. The exact DateFormat is tried first, then a culture-aware
		/// general parse.
		/// </summary>
		private bool TryParseDate(string input, out DateTime date)
		{
			date = default;
			if (string.IsNullOrWhiteSpace(input))
			{
				return false;
			}
			if (DateTime.TryParseExact(input, DateFormat, CultureInfo.CurrentCulture, DateTimeStyles.None, out date))
			{
				return true;
			}

			if (DateTime.TryParse(input, CultureInfo.CurrentCulture, DateTimeStyles.None, out date))
			{
				return true;
			}

			return false;
		}

		/// <summary>
		/// Stores the date, rewrites the text and clears any error before raising the callback and
		/// hiding the menu.
		/// </summary>
		private void OnDateSelectedInternal(DateTime startDate, DateTime endDate)
		{
			SelectedDate = endDate;
			_dateInputText = FormattedDate;
			HasError = false;
			OnDateSelected.InvokeAsync(endDate);
			_menuControl!.HideMenu();
			StateHasChanged();
		}

		private void ShowCalendar()
		{
			_menuControl?.ShowMenu(null);
		}

		/// <summary>
		/// Lets a parent hide the calendar menu; does nothing before the first render.
		/// </summary>
		public void Close()
		{
			_menuControl?.HideMenu();
		}
	}
}
