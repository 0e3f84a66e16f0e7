/*
 * Shows and saves per-user calendar options, and search options for non-phone users, as a Blazor
 * component whose render tree is built by hand. Initialize takes the client's user settings and
 * fills the week-start dropdown. Each handler changes that shared settings object, saves each
 * changed setting through ClientInfo.SetUserSettingAndSave, then awaits the optional refresh
 * callback. Every calendar path keeps one rule: when week numbers are shown, the week starts on
 * Monday, and the setting the user last changed wins.
 */
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using Venus;
using Venus.Controls;
using WelreLio.Core.Model;
using WelreLio.Sys;
using VulcanShared.Model;

namespace VulcanShared.Controls.Dialogs.Settings
{
	public class UserOptionsSettingsWidget : VenusComponentBase
	{
		/// <summary>
		/// BuildRenderTree reads this without a null check, so Initialize must set it before the
		/// first render.
		/// </summary>
		private UserSettings _userSettings;
		/// <summary>
		/// Holds one option per CalendarWeekStart value, filled once in Initialize; values are
		/// boxed enums so the untyped dropdown callback can pass them back.
		/// </summary>
		private List<SelectDropDownControl.SelectOption<object>> _weekStartOptions = new();

		/// <summary>
		/// Optional; awaited after a change is saved, and skipped when null.
		/// </summary>
		[Parameter]
		public Func<Task> RefreshPageCallback { get; set; }

		[Inject]
		private VenusSession VenusSession { get; set; }

		[Inject]
		private ILocalizer Localizer { get; set; }

		[Inject]
		private VulcanClientInfo ClientInfo { get; set; }

		/// <summary>
		/// Sequence numbers are fixed per source position; numbers 27 to 38 are simply absent from
		/// the tree when the phone branch is skipped.
		/// </summary>
		protected override void BuildRenderTree(RenderTreeBuilder builder)
		{
			builder.OpenElement(0, "div");
			builder.AddAttribute(1, "class", "flex flex-col gap-4");

			builder.OpenElement(2, "div");
			builder.AddAttribute(3, "class", "text-base font-bold");
			builder.AddContent(4, Localizer["UserOptionsSettingsWidget.Calendar"]);
			builder.CloseElement();
			builder.AddMarkupContent(5, "\n\n\t");

			builder.OpenElement(6, "div");
			builder.AddAttribute(7, "class", "flex flex-row gap-1");
			builder.OpenElement(8, "label");
			builder.AddAttribute(9, "class", "radio-check-label min-w-20 break-words");
			builder.AddContent(10, Localizer["UserOptionsSettingsWidget.CalendarWeekStart"]);
			builder.AddContent(11, ":");
			builder.CloseElement();
			builder.AddMarkupContent(12, "\n\t\t");
			builder.OpenComponent<SelectDropDownControl>(13);
			builder.AddComponentParameter(14, "Options", (IEnumerable<SelectDropDownControl.SelectOption<object>>)_weekStartOptions);
			builder.AddComponentParameter(15, "OnValueSelectedAsync", new Func<object, Task>(WeekStartSelectedAsync));
			// Uses the same key pattern as the options, e.g. Monday gives
			// "UserOptionsSettingsWidget.Monday", so the label matches the chosen option's text.
			builder.AddComponentParameter(16, "Label", (string)Localizer[$"UserOptionsSettingsWidget.{_userSettings.CalendarWeekStart}"]);
			builder.CloseComponent();
			builder.CloseElement();
			builder.AddMarkupContent(17, "\n\n\t");

			builder.OpenElement(18, "label");
			builder.AddAttribute(19, "class", "radio-check-label");
			builder.OpenElement(20, "input");
			builder.AddAttribute(21, "type", "checkbox");
			builder.AddAttribute(22, "class", "checkbox");
			// The click handler saves the toggled value and applies the Monday rule; the binder on
			// onchange only writes the checked state into the in-memory setting.
			builder.AddAttribute(23, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, ToggleShowWeekNumbers));
			builder.AddAttribute(24, "checked", BindConverter.FormatValue(_userSettings.ShowWeekNumbers));
			builder.AddAttribute(25, "onchange", EventCallback.Factory.CreateBinder(this, (bool value) => _userSettings.ShowWeekNumbers = value, _userSettings.ShowWeekNumbers));
			builder.SetUpdatesAttributeName("checked");
			builder.CloseElement();
			builder.AddContent(26, Localizer["UserOptionsSettingsWidget.ShowWeekNumbers"]);
			builder.CloseElement();

			// Phone users get no search section, so they cannot change the hover-preview setting
			// here.
			if (!VenusSession.IsPhoneUser)
			{
				builder.OpenElement(27, "div");
				builder.AddAttribute(28, "class", "text-base font-bold");
				builder.AddContent(29, Localizer["UserOptionsSettingsWidget.Search"]);
				builder.CloseElement();

				builder.OpenElement(30, "label");
				builder.AddAttribute(31, "class", "radio-check-label");
				builder.OpenElement(32, "input");
				builder.AddAttribute(33, "type", "checkbox");
				builder.AddAttribute(34, "class", "checkbox");
				builder.AddAttribute(35, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, ToggleShowSearchPreviewsOnHover));
				builder.AddAttribute(36, "checked", BindConverter.FormatValue(_userSettings.ShowSearchPreviewsOnHover));
				builder.AddAttribute(37, "onchange", EventCallback.Factory.CreateBinder(this, (bool value) => _userSettings.ShowSearchPreviewsOnHover = value, _userSettings.ShowSearchPreviewsOnHover));
				builder.SetUpdatesAttributeName("checked");
				builder.CloseElement();
				builder.AddContent(38, Localizer["UserOptionsSettingsWidget.ShowSearchPreviewsOnHover"]);
				builder.CloseElement();
			}

			builder.CloseElement();
		}

		protected override void Initialize()
		{
			_userSettings = ClientInfo.UserSettings;

			// Enum.GetValues returns values in order of their underlying numbers, which sets the
			// dropdown order.
			foreach (CalendarWeekStart value in Enum.GetValues(typeof(CalendarWeekStart)))
			{
				_weekStartOptions.Add(new SelectDropDownControl.SelectOption<object>(Localizer[$"UserOptionsSettingsWidget.{value}"], value));
			}

			// Enforce consistency: if week numbers are on, week start must be Monday
			if (_userSettings.ShowWeekNumbers && _userSettings.CalendarWeekStart != CalendarWeekStart.Monday)
			{
				_userSettings.CalendarWeekStart = CalendarWeekStart.Monday;
				// Saved as well, so stored settings agree with the forced value and not just the
				// in-memory copy.
				ClientInfo.SetUserSettingAndSave(UserSettingType.CalendarWeekStart, CalendarWeekStart.Monday);
			}
		}

		private async Task WeekStartSelectedAsync(object selectedValue)
		{
			// Every option value is a CalendarWeekStart, so the cast holds for dropdown input; any
			// other type would throw InvalidCastException.
			var weekStart = (CalendarWeekStart)selectedValue;
			_userSettings.CalendarWeekStart = weekStart;
			ClientInfo.SetUserSettingAndSave(UserSettingType.CalendarWeekStart, weekStart);

			// Enforce consistency: week numbers only make sense with Monday start
			if (weekStart != CalendarWeekStart.Monday && _userSettings.ShowWeekNumbers)
			{
				_userSettings.ShowWeekNumbers = false;
				ClientInfo.SetUserSettingAndSave(UserSettingType.ShowWeekNumbers, false);
			}

			// The dropdown takes a plain Func rather than an EventCallback, so no automatic
			// re-render follows; this refreshes the label and checkbox before the page callback
			// runs.
			StateHasChanged();

			if (RefreshPageCallback != null)
			{
				await RefreshPageCallback.Invoke();
			}
		}

		private async Task ToggleShowWeekNumbers()
		{
			// Example: week numbers off with a Sunday start; a click turns them on, then forces
			// Monday, giving two saves.
			bool newValue = !_userSettings.ShowWeekNumbers;
			_userSettings.ShowWeekNumbers = newValue;
			ClientInfo.SetUserSettingAndSave(UserSettingType.ShowWeekNumbers, newValue);

			// Enforce consistency: week numbers require Monday start
			if (newValue && _userSettings.CalendarWeekStart != CalendarWeekStart.Monday)
			{
				_userSettings.CalendarWeekStart = CalendarWeekStart.Monday;
				ClientInfo.SetUserSettingAndSave(UserSettingType.CalendarWeekStart, CalendarWeekStart.Monday);
			}

			// No explicit StateHasChanged here; the EventCallback bound to this component
			// re-renders it after the handler.
			if (RefreshPageCallback != null)
			{
				await RefreshPageCallback.Invoke();
			}
		}

		/// <summary>
		/// Has no dependency on other settings, so only this one value is saved.
		/// </summary>
		private async Task ToggleShowSearchPreviewsOnHover()
		{
			bool newValue = !_userSettings.ShowSearchPreviewsOnHover;
			_userSettings.ShowSearchPreviewsOnHover = newValue;
			ClientInfo.SetUserSettingAndSave(UserSettingType.ShowSearchPreviewsOnHover, newValue);

			if (RefreshPageCallback != null)
			{
				await RefreshPageCallback.Invoke();
			}
		}
	}
}
