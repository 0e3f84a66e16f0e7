/*
 * Holds the state behind a calendar demo page: each handler stores the picked date, time, duration
 * or week-start option and then calls StateHasChanged so the page redraws. A week-start option
 * maps to a nullable override: true for Monday, false for Sunday, null for Auto. Turning week
 * numbers on forces Monday and keeps the earlier choice, which comes back when they are turned
 * off. FormatDurationDisplay turns a span into localized minute, hour or day text.
 */
using Microsoft.AspNetCore.Components;
using Venus.Controls;
using WelreLio.Sys;
using System;
using System.Collections.Generic;

namespace Venus.Demo;

public partial class CalendarDemo : ComponentBase
{
	[Inject] private ILocalizer Localizer { get; set; } = default!;
	[Inject] private VenusSession VenusSession { get; set; } = default!;

	#region Variables
	List<string> _weekStartOptions = new(){ "Auto", "Monday", "Sunday" };
	string _weekStartSelection = "Auto";
	/// <summary>
	/// This is the choice restored when week numbers are switched off.
	/// </summary>
	string _savedWeekStartSelection = "Auto";
	CalendarControl? _calendarControl;
	bool? _overrideStartWeekOnMonday = null;
	bool _showWeekNumbers = false;
	DateTime _selectedDate = DateTime.Today;
	TimeSpan _selectedTime = TimeSpan.FromHours(9);
	TimeSpan _selectedDuration = TimeSpan.FromMinutes(30);
	#endregion

	#region Code Block
	void OnWeekStartChanged(string option)
	{
		_weekStartSelection = option; // Save the user's explicit choice
		// Because both fields change, a choice made while week numbers are on is the one restored
		// later.
		_savedWeekStartSelection = option; // Also update saved selection
		_overrideStartWeekOnMonday = option switch
		{
			"Monday" => true,
			"Sunday" => false,
			_ => null,   // Auto
		};
		StateHasChanged();
	}

	void OnShowWeekNumbersChanged()
	{
		if (_showWeekNumbers)
		{
			// When week numbers are enabled, force Monday (ISO 8601 standard)
			_savedWeekStartSelection = _weekStartSelection; // Save current selection
			_weekStartSelection = "Monday"; // Force Monday
			_overrideStartWeekOnMonday = true;
		}
		else
		{
			// When disabled, revert to saved selection
			_weekStartSelection = _savedWeekStartSelection;
			_overrideStartWeekOnMonday = _savedWeekStartSelection switch
			{
				"Monday" => true,
				"Sunday" => false,
				_ => null,   // Auto
			};
		}
		StateHasChanged();
	}

	void OnDateSelected(DateTime startDate, DateTime endDate)
	{
		StateHasChanged();
	}

	void OnDateWidgetSelected(DateTime date)
	{
		_selectedDate = date;
		StateHasChanged();
	}

	void OnTimeWidgetSelected(TimeSpan time)
	{
		_selectedTime = time;
		StateHasChanged();
	}

	void OnDurationWidgetSelected(TimeSpan duration)
	{
		_selectedDuration = duration;
		StateHasChanged();
	}

	string FormatDurationDisplay(TimeSpan duration)
	{
		if (duration == TimeSpan.Zero)
			return "No duration selected";

		var totalMinutes = duration.TotalMinutes;
		var totalHours = duration.TotalHours;
		var totalDays = duration.TotalDays;

		// For 45 minutes the result is "45" plus the plural unit, and for 30 seconds the cast
		// gives 0, which also takes the plural.
		if (totalMinutes < 60)
		{
			var mins = (int)totalMinutes;
			var unit = mins == 1 ? Localizer["Calendar.Minute", 0] : Localizer["Calendar.Minutes", 0];
			return $"{mins} {unit}";
		}
		else if (totalHours < 24)
		{
			// For 120 minutes this branch gives the whole number 2.
			if (totalMinutes % 60 == 0)
			{
				var hrs = (int)totalHours;
				var unit = hrs == 1 ? Localizer["Calendar.Hour", 0] : Localizer["Calendar.Hours", 0];
				return $"{hrs} {unit}";
			}
			else
			{
				var unit = totalHours == 1 ? Localizer["Calendar.Hour", 0] : Localizer["Calendar.Hours", 0];
				// For 80 minutes, 1.333 hours is shown as "1.3" because the format keeps at most
				// one decimal place.
				return $"{totalHours:0.#} {unit}";
			}
		}
		else
		{
			// Days are truncated, so 36 hours shows as 1 day.
			var days = (int)totalDays;
			var unit = days == 1 ? Localizer["Calendar.Day", 0] : Localizer["Calendar.Days", 0];
			return $"{days} {unit}";
		}
	}
	#endregion
}
