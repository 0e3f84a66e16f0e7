/*
 * Renders the device update settings: an update-channel dropdown with a coloured summary of the
 * chosen channel, and a dropdown for checking for updates on startup. When
 * BackendPlatformInfo.IsDeku is false, Initialize does no setup and BuildRenderTree renders
 * nothing. Otherwise Initialize resolves IDeviceSettings once and fills both option lists, and
 * BuildRenderTree reads those lists and the current settings on each render. The two selection
 * handlers write straight into the resolved settings and call StateHasChanged so that labels and
 * colours re-render. Deb and Rpm installs get a notice instead of the controls.
 */
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using WelreLio.Core;
using WelreLio.Core.Model;
using WelreLio.Sys;
using Venus;
using Venus.Controls;
using VulcanShared.Model;

namespace VulcanShared.Controls.Dialogs.Settings
{
	public class DeviceUpdatesSettingsWidget : VenusComponentBase
	{
		public DeviceUpdatesSettingsWidget()
		{}

		[Inject]
		private IDependencyResolver DependencyResolver { get; set; }

		[Inject]
		private BackendPlatformInfo BackendPlatformInfo { get; set; }

		[Inject]
		private ILocalizer Localizer { get; set; }

		[Inject]
		private VulcanClientInfo ClientInfo { get; set; }

		/// <summary>
		/// Stays null when IsDeku is false, so every reader below uses ?. or an explicit null
		/// check.
		/// </summary>
		private IDeviceSettings _deviceSettings;

		/// <summary>
		/// Holds one entry per AutoUpdateCheck value in the order Enum.GetValues returns them,
		/// filled once in Initialize.
		/// </summary>
		private List<SelectDropDownControl.SelectOption<object>> _updateOptions = new();

		/// <summary>
		/// Filled with Stable, Beta and Alpha in that order, plus Internal last only for internal
		/// accounts.
		/// </summary>
		private List<SelectDropDownControl.SelectOption<object>> _updateChannelOptions = new();

		[Parameter]
		public Func<Task>? RefreshPageCallback { get; set; }

		protected override void BuildRenderTree(RenderTreeBuilder builder)
		{
			// Mirrors the guard in Initialize; without it the render would read empty option lists
			// and a null settings object.
			if (!BackendPlatformInfo.IsDeku) return;

			// The notice returns early, so none of the dropdowns are built for package-managed
			// installs.
			if (IsManagedByPackageManager())
			{
				builder.OpenElement(0, "div");
				builder.AddAttribute(1, "class", "border border-vapp-accent-primary rounded-lg p-3 mx-2 flex flex-col gap-1");

				builder.OpenElement(2, "span");
				builder.AddAttribute(3, "class", "font-semibold");
				builder.AddContent(4, Localizer["UpdateDialog.ManagedByPackageManager"]);
				builder.CloseElement();

				builder.AddMarkupContent(5, "\n\t\t\t");

				builder.OpenElement(6, "span");
				builder.AddAttribute(7, "class", "text-vapp-text-secondary");
				// The cast to MarkupString makes Blazor insert this localized text as raw HTML
				// instead of escaping it.
				builder.AddContent(8, (MarkupString)Localizer["UpdateDialog.ManagedByPackageManager", 1]);
				builder.CloseElement();

				builder.CloseElement();
				return;
			}

			builder.OpenElement(9, "div");
			builder.AddAttribute(10, "class", "flex flex-col gap-4");

			// Update channel selection and description
			builder.OpenElement(11, "div");
			builder.AddAttribute(12, "class", "flex flex-col gap-2");

			builder.OpenElement(13, "div");
			builder.AddAttribute(14, "class", "flex flex-row gap-1");

			builder.OpenElement(15, "label");
			builder.AddAttribute(16, "class", "radio-check-label w-[13rem]");
			builder.AddContent(17, Localizer["DeviceUpdatesSettingsWidget.UpdateChannel"]);
			builder.AddContent(18, ":");
			builder.CloseElement();

			builder.AddMarkupContent(19, "\n\t\t\t\t\t");

			builder.OpenComponent<SelectDropDownControl>(20);
			builder.AddComponentParameter(21, "Options", (IEnumerable<SelectDropDownControl.SelectOption<object>>)_updateChannelOptions);
			builder.AddComponentParameter(22, "OnValueSelectedAsync", new Func<object, Task>(UpdateChannelSelectedAsync));
			// Recomputed on every render, so the label follows a new selection once the handler's
			// StateHasChanged runs.
			builder.AddComponentParameter(23, "Label", GetUpdateChannelLabel());
			builder.CloseComponent();

			builder.CloseElement();

			builder.AddMarkupContent(24, "\n\n\t\t\t\t");

			builder.OpenElement(25, "div");
			// The channel colour is prepended to the fixed classes, e.g. Beta gives
			// "border-vapp-accent-warning border rounded-lg p-3 mx-2 flex flex-col gap-1".
			builder.AddAttribute(26, "class", GetChannelBorderClass() + " border rounded-lg p-3 mx-2 flex flex-col gap-1");

			builder.OpenElement(27, "span");
			builder.AddAttribute(28, "class", "font-semibold flex items-center gap-2");
			builder.OpenElement(29, "i");
			builder.AddAttribute(30, "class", "fas fa-circle text-2xs " + GetChannelDotClass());
			builder.CloseElement();
			builder.AddMarkupContent(31, "\n\t\t\t\t\t\t");
			// The key is built from the enum name, so Alpha reads
			// "DeviceUpdatesSettingsWidget.ChannelName.Alpha"; each channel needs matching
			// ChannelName and ChannelDescription entries.
			builder.AddContent(32, Localizer[$"DeviceUpdatesSettingsWidget.ChannelName.{GetCurrentChannel()}"]);
			builder.CloseElement();

			builder.AddMarkupContent(33, "\n\t\t\t\t\t");

			builder.OpenElement(34, "span");
			builder.AddAttribute(35, "class", "text-vapp-text-secondary");
			// Alpha and Internal get a bold prefix, separated from the description by the single
			// space added after it.
			if (IsExpertsOnlyChannel())
			{
				builder.OpenElement(36, "strong");
				builder.AddContent(37, Localizer["DeviceUpdatesSettingsWidget.ExpertsOnly"]);
				builder.CloseElement();
				builder.AddContent(38, " ");
			}
			builder.AddContent(39, Localizer[$"DeviceUpdatesSettingsWidget.ChannelDescription.{GetCurrentChannel()}"]);
			builder.CloseElement();

			builder.CloseElement();

			builder.CloseElement();

			builder.AddMarkupContent(40, "\n\n\t\t\t");

			// Check for updates on startup
			builder.OpenElement(41, "div");
			builder.AddAttribute(42, "class", "flex flex-row gap-1");

			builder.OpenElement(43, "label");
			builder.AddAttribute(44, "class", "radio-check-label w-[13rem]");
			builder.AddContent(45, Localizer["DeviceUpdatesSettingsWidget.CheckForUpdatesOnStartup"]);
			builder.AddContent(46, ":");
			builder.CloseElement();

			builder.AddMarkupContent(47, "\n\t\t\t\t");

			builder.OpenComponent<SelectDropDownControl>(48);
			builder.AddComponentParameter(49, "Options", (IEnumerable<SelectDropDownControl.SelectOption<object>>)_updateOptions);
			builder.AddComponentParameter(50, "OnValueSelectedAsync", new Func<object, Task>(UpdateOptionSelectedAsync));
			// Uses the same key pattern as the options built in Initialize, so the label matches
			// the text of the selected option.
			builder.AddComponentParameter(51, "Label", (string)Localizer[$"DeviceUpdatesSettingsWidget.{_deviceSettings?.AutoUpdateCheck}"]);
			builder.CloseComponent();

			builder.CloseElement();

			builder.CloseElement();
		}

		protected override void Initialize()
		{
			if (!BackendPlatformInfo.IsDeku) return;

			// Resolved once here; both handlers write to this same instance.
			_deviceSettings = DependencyResolver.Resolve<IDeviceSettings>();

			foreach (AutoUpdateCheck checkType in Enum.GetValues(typeof(AutoUpdateCheck)))
				_updateOptions.Add(
					new SelectDropDownControl.SelectOption<object>(Localizer[$"DeviceUpdatesSettingsWidget.{checkType}"],
																   checkType));

			// These colour classes repeat the arms of GetChannelDotClass, so the list dots and the
			// summary dot only agree while both are kept in step.
			AddChannelOption(DistributionChannel.Stable, "text-vapp-accent-success");
			AddChannelOption(DistributionChannel.Beta, "text-vapp-accent-warning");
			AddChannelOption(DistributionChannel.Alpha, "text-vapp-accent-danger");
			// A null Account makes the comparison false, so Internal is offered only to
			// accounts that report internal users.
			if (ClientInfo.Account?.IsWelreLioInternalUser == true)
				AddChannelOption(DistributionChannel.Internal, "text-vapp-accent-danger");
		}

		/// <summary>
		/// The cast holds because every entry in _updateOptions carries a boxed AutoUpdateCheck
		/// value.
		/// </summary>
		private Task UpdateOptionSelectedAsync(object selectedValue)
		{
			if (_deviceSettings is null)
				return Task.CompletedTask;

			var autoUpdateCheck = (AutoUpdateCheck)selectedValue;
			_deviceSettings.AutoUpdateCheck = autoUpdateCheck;

			// Needed so the dropdown label, which is read from the settings, re-renders with the
			// new choice.
			StateHasChanged();

			return Task.CompletedTask;
		}

		private Task UpdateChannelSelectedAsync(object selectedValue)
		{
			if (_deviceSettings is null)
				return Task.CompletedTask;

			// Only DistributionChannel values are placed in _updateChannelOptions, so the unboxing
			// cast matches them.
			var channel = (DistributionChannel)selectedValue;
			_deviceSettings.UpdateChannel = channel;

			// Re-renders the label, border, dot, experts-only prefix and description, all of which
			// are derived from UpdateChannel.
			StateHasChanged();

			return Task.CompletedTask;
		}

		private string GetUpdateChannelLabel()
		{
			return Localizer[$"DeviceUpdatesSettingsWidget.ChannelName.{GetCurrentChannel()}"];
		}

		private void AddChannelOption(DistributionChannel channel, string dotColorClass)
		{
			// The same localized name serves as the option's text and is captured by the render
			// fragment below.
			string label = Localizer[$"DeviceUpdatesSettingsWidget.ChannelName.{channel}"];

			var option = new SelectDropDownControl.SelectOption<object>(label, channel)
			{
				CustomRenderFragment = optionBuilder =>
				{
					optionBuilder.OpenElement(52, "div");
					optionBuilder.AddAttribute(53, "class", "flex place-items-center gap-2 px-3 py-1.5 hover:bg-vapp-btn-hover cursor-default");
					optionBuilder.OpenElement(54, "i");
					optionBuilder.AddAttribute(55, "class", "fas fa-circle text-2xs " + dotColorClass);
					optionBuilder.CloseElement();
					optionBuilder.AddMarkupContent(56, "\n\t\t\t\t");
					optionBuilder.OpenElement(57, "span");
					optionBuilder.AddContent(58, label);
					optionBuilder.CloseElement();
					optionBuilder.CloseElement();
					optionBuilder.AddMarkupContent(59, "\n");
				}
			};

			_updateChannelOptions.Add(option);
		}

		private string GetCurrentChannel()
		{
			// Falls back to Stable when no settings were resolved, the same default the colour and
			// experts-only helpers use.
			return (_deviceSettings?.UpdateChannel ?? DistributionChannel.Stable).ToString();
		}

		private string GetChannelDotClass()
		{
			var channel = _deviceSettings?.UpdateChannel ?? DistributionChannel.Stable;

			// The default arm gives the primary colour to any channel value other than the four
			// named ones.
			return channel switch
			{
				DistributionChannel.Stable => "text-vapp-accent-success",
				DistributionChannel.Beta => "text-vapp-accent-warning",
				DistributionChannel.Alpha => "text-vapp-accent-danger",
				DistributionChannel.Internal => "text-vapp-accent-danger",
				_ => "text-vapp-accent-primary"
			};
		}

		private string GetChannelBorderClass()
		{
			var channel = _deviceSettings?.UpdateChannel ?? DistributionChannel.Stable;

			return channel switch
			{
				DistributionChannel.Stable => "border-vapp-accent-success",
				DistributionChannel.Beta => "border-vapp-accent-warning",
				DistributionChannel.Alpha => "border-vapp-accent-danger",
				DistributionChannel.Internal => "border-vapp-accent-danger",
				_ => "border-vapp-accent-primary"
			};
		}

		private bool IsExpertsOnlyChannel()
		{
			var channel = _deviceSettings?.UpdateChannel ?? DistributionChannel.Stable;

			// Only the two channels drawn in the danger colour are flagged for experts.
			return channel is DistributionChannel.Alpha or DistributionChannel.Internal;
		}

		private bool IsManagedByPackageManager()
		{
			// Deb and Rpm installs are updated by the system's package manager.
			return BackendPlatformInfo.InstallerType is
				WelreLio.Core.Model.InstallerType.Deb or
				WelreLio.Core.Model.InstallerType.Rpm;
		}
	}
}
