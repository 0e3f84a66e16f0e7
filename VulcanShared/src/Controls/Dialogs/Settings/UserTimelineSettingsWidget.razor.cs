/*
 * Shows one checkbox bound to the mini-calendar flag of the user settings object held by
 * ClientInfo. Initialize copies that object's reference into a field, and the render tree reads
 * the checked state from it. A click flips the flag on that shared object, saves it through
 * ClientInfo, and then awaits the optional page refresh callback.
 */
using System;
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
	/// <summary>
	/// Timeline settings panel with a single option, the mini calendar.
	/// </summary>
	public class UserTimelineSettingsWidget : VenusComponentBase
	{
		/// <summary>
		/// Set in Initialize and read without a null check in BuildRenderTree, so it must be
		/// assigned before the first render.
		/// </summary>
		private UserSettings _userSettings;

		[Parameter]
		public Func<Task> RefreshPageCallback { get; set; }

		[Inject]
		private VenusSession VenusSession { get; set; }

		[Inject]
		private ILocalizer Localizer { get; set; }

		[Inject]
		private VulcanClientInfo ClientInfo { get; set; }

		protected override void BuildRenderTree(RenderTreeBuilder builder)
		{
			// Sequence numbers are constants so the Blazor diff can match frames across renders,
			// and any new element needs its own unique number.
			builder.OpenElement(0, "div");
			builder.AddAttribute(1, "class", "flex flex-col gap-2");
			builder.OpenElement(2, "div");
			builder.AddAttribute(3, "class", "flex flex-col gap-4");
			builder.OpenElement(4, "label");
			builder.AddAttribute(5, "class", "radio-check-label");
			builder.OpenElement(6, "input");
			builder.AddAttribute(7, "type", "checkbox");
			builder.AddAttribute(8, "class", "checkbox");
			// The click handler both flips and saves the value.
			builder.AddAttribute(9, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, ToggleShowCalendar));
			builder.AddAttribute(10, "checked", BindConverter.FormatValue(_userSettings.ShowCalendar));
			// This binder writes the checkbox's checked state into the same field that the click
			// handler has already flipped.
			builder.AddAttribute(11, "onchange", EventCallback.Factory.CreateBinder(this, (bool value) => _userSettings.ShowCalendar = value, _userSettings.ShowCalendar));
			builder.SetUpdatesAttributeName("checked");
			builder.CloseElement();
			builder.AddMarkupContent(12, "\n\t\t\t");
			builder.AddContent(13, Localizer["UserTimelineSettingsWidget.ShowMiniCalendar"]);
			builder.CloseElement();
			builder.CloseElement();
			builder.CloseElement();
		}

		protected override void Initialize()
		{
			_userSettings = ClientInfo.UserSettings;
		}

		private async Task ToggleShowCalendar()
		{
			// For example, false becomes true, and the field is set before saving so the next
			// render already shows true.
			bool newValue = !_userSettings.ShowCalendar;
			_userSettings.ShowCalendar = newValue;
			ClientInfo.SetUserSettingAndSave(UserSettingType.ShowCalendar, newValue);

			// With no callback set, the value is still saved, and only the refresh is skipped.
			if (RefreshPageCallback != null)
			{
				await RefreshPageCallback.Invoke();
			}
		}
	}
}
