/*
 * Renders a tab pool size picker, and only when IsDeku is true. Initialize resolves
 * IDeviceSettings and builds even-numbered options. BuildRenderTree shows those options with the
 * current TabPoolSize as the label, greyed out and disabled in single-tab mode. The selection
 * handler writes the chosen count to the mobile or desktop setting, re-renders and alerts that a
 * restart is required.
 */
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using WelreLio.Core;
using WelreLio.Sys;
using Venus;
using Venus.Controls;
using VulcanShared.Services;

namespace VulcanShared.Controls.Dialogs.Settings;

public class DevicePerformanceSettingsWidget : VenusComponentBase
{
	#region Inject

	[Inject] private BrainTabEventBus BrainTabEventBus { get; set; }
	[Inject] private VenusSession VenusSession { get; set; }
	[Inject] private IDependencyResolver DependencyResolver { get; set; }
	[Inject] private BackendPlatformInfo BackendPlatformInfo { get; set; }
	[Inject] private ILocalizer Localizer { get; set; }

	#endregion Inject

	#region Properties

	[Parameter] public Func<Task> RefreshPageCallback { get; set; }

	private int DefaultWebViewPoolSize => BackendPlatformInfo.IsDekuMobile ? 2 : MAX_SLOT_COUNT_MOBILE;
	/// <summary>
	/// Reads the mobile or desktop setting according to IsDekuMobile. If _deviceSettings was never
	/// resolved, the null-conditional yields null and the default applies: 2 when IsDekuMobile,
	/// otherwise 10.
	/// </summary>
	private int TabPoolSize => (BackendPlatformInfo.IsDekuMobile ? _deviceSettings?.TabPoolSizeMobile : _deviceSettings?.TabPoolSize) ?? DefaultWebViewPoolSize;

	#endregion Properties

	#region Fields

	private const int MAX_SLOT_COUNT_MOBILE = 10;
	private const int MAX_SLOT_COUNT = 20;
	private IDeviceSettings _deviceSettings;
	private List<SelectDropDownControl.SelectOption<object>> _slotCountOptions = [];

	#endregion Fields

	#region Methods

	/// <summary>
	/// The sequence numbers are fixed literals so Blazor's diffing can match elements across
	/// renders. Renumbering them changes how updates are applied.
	/// </summary>
	protected override void BuildRenderTree(RenderTreeBuilder builder)
	{
		if (!BackendPlatformInfo.IsDeku)
			return;

		var isSingleTabMode = BrainTabEventBus.IsSingleTabMode;
		var disabledClass = isSingleTabMode ? "opacity-60" : "";

		builder.OpenElement(0, "div");
		builder.AddAttribute(1, "class", "flex flex-col gap-2");

		builder.OpenElement(2, "div");
		builder.AddAttribute(3, "class", "flex flex-row gap-1");

		builder.OpenElement(4, "label");
		builder.AddAttribute(5, "class", "radio-check-label w-[13rem] " + disabledClass);
		builder.AddContent(6, Localizer["DevicePerformanceSettingsWidget.TabPoolSize"]);
		builder.AddContent(7, ":");
		builder.CloseElement();

		builder.AddMarkupContent(8, "\n\t\t\t");

		builder.OpenComponent<SelectDropDownControl>(9);
		builder.AddComponentParameter(10, "Options", (IEnumerable<SelectDropDownControl.SelectOption<object>>) _slotCountOptions);
		builder.AddComponentParameter(11, "OnValueSelectedAsync", new Func<object, Task>(SlotCountOptionSelectedAsync));
		builder.AddComponentParameter(12, "Label", TabPoolSize.ToString());
		builder.AddComponentParameter(13, "Disabled", isSingleTabMode);
		builder.CloseComponent();

		builder.CloseElement();

		builder.AddMarkupContent(14, "\n\t\t");

		builder.OpenElement(15, "p");
		builder.AddAttribute(16, "class", "ml-2 text-sm text-vapp-text-primary/70 " + disabledClass);
		builder.AddContent(17, isSingleTabMode
			? Localizer["DevicePerformanceSettingsWidget.TabPoolSizeDisabled"]
			: Localizer["DevicePerformanceSettingsWidget.TabPoolSize", 1]);
		builder.CloseElement();

		builder.CloseElement();
	}

	protected override void Initialize()
	{
		if (!BackendPlatformInfo.IsDeku)
			return;

		_deviceSettings = DependencyResolver.Resolve<IDeviceSettings>();

		var maxSlotCount = BackendPlatformInfo.IsDekuMobile ? MAX_SLOT_COUNT_MOBILE : MAX_SLOT_COUNT;
		// Steps by 2 from 2 up to the cap. That gives 2, 4, 6, 8, 10 (five options) when
		// IsDekuMobile, and 2 through 20 (ten options) otherwise. Each option's value is the boxed
		// int.
		for (var i = 2; i <= maxSlotCount; i += 2)
			_slotCountOptions.Add(new SelectDropDownControl.SelectOption<object>(i.ToString(), i));
	}

	private Task SlotCountOptionSelectedAsync(object selectedValue)
	{
		// _deviceSettings stays null when IsDeku is false, because Initialize returns before
		// resolving it.
		if (_deviceSettings == null)
			return Task.CompletedTask;

		// The unboxing cast relies on the option values being boxed ints, as added in Initialize.
		var poolSize = (int) selectedValue;

		if (BackendPlatformInfo.IsDekuMobile)
			_deviceSettings.TabPoolSizeMobile = poolSize;
		else
			_deviceSettings.TabPoolSize = poolSize;

		// Re-renders so the dropdown label re-reads TabPoolSize and shows the new value.
		StateHasChanged();
		VenusSession.DisplayAlert(Localizer["UserAlert.RestartRequired"]);
		return Task.CompletedTask;
	}

	#endregion Methods
}
