/*
 * Renders a settings panel for a brain's pins list and past-thoughts list: two visibility
 * checkboxes, a text-scale slider, two max-width sliders and a dropdown for the expand-truncated
 * direction. InitializeAsync resolves a BrainContext, either from the cascading InteractionContext
 * or by loading it through BrainProvider with EffectiveBrainInfo. Current values are then read
 * from the tab-specific BrainSettings. Each slider updates a local display field on oninput, so
 * its label follows the drag, and saves only on onchange. Every save goes through
 * SetBrainSettingsAsync and is followed by OnRefreshPage when that callback is supplied.
 */
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Components;
using WelreLio.Client;
using WelreLio.Core;
using WelreLio.Core.Model;
using WelreLio.Sys;
using Venus;
using Venus.Controls;
using Venus.Helpers;
using VulcanShared.Model;

namespace VulcanShared.Controls.Dialogs.Settings;

/// <summary>
/// The whole UI is built by hand in BuildRenderTree, and the sequence numbers passed to the builder
/// stay fixed per call site so Blazor can diff renders.
/// </summary>
public class BrainPlexPinsAndPtlSettingsWidget : VenusComponentBase
{
	/// <summary>
	/// Filled once in InitializeAsync with one option per ExpandTruncatedThoughtsDirection value.
	/// Each option's value is the boxed enum, which ExpandTruncatedThoughtDirectionSelectedAsync
	/// casts back.
	/// </summary>
	private List<SelectDropDownControl.SelectOption<object>> _expandTruncatedOptions = new();
	/// <summary>
	/// Assigned only in InitializeAsync. Until then it stays null and the render shows a spinner.
	/// </summary>
	private BrainContext? _brainContext;

	/// <summary>
	/// Slider label values kept apart from BrainSettings so the number under a slider can change
	/// while dragging, before anything is saved. OnParametersSet resyncs them from the stored
	/// settings.
	/// </summary>
	private int _pinnedFontScaleDisplay;
	private int _pinsMaxWidthDisplay;
	private int _pastMaxWidthDisplay;

	protected override void BuildRenderTree(Microsoft.AspNetCore.Components.Rendering.RenderTreeBuilder __builder)
	{
		// Covers the period before InitializeAsync has assigned _brainContext, for example while
		// TryGetBrainContextAsync is still being awaited.
		if (BrainContext == null)
		{
			__builder.OpenComponent<Venus.Controls.Spinner>(0);
			__builder.CloseComponent();
			return;
		}
		__builder.OpenElement(1, "div");
		__builder.AddAttribute(2, "class", "flex flex-col gap-4");
		__builder.OpenElement(3, "div");
		__builder.AddAttribute(4, "class", "text-base font-bold");
		__builder.AddContent(5, Localizer["BrainPlexPinsAndPtlSettingsWidget.PinsPastThoughtList"]);
		__builder.CloseElement();
		__builder.AddMarkupContent(6, "\n\n\t");
		__builder.OpenElement(7, "label");
		__builder.AddAttribute(8, "class", "radio-check-label");
		__builder.OpenElement(9, "input");
		__builder.AddAttribute(10, "type", "checkbox");
		__builder.AddAttribute(11, "class", "checkbox");
		// Clicking saves the negation of the ShowPinsList value read when the handler runs.
		// Separately, the onchange binder below writes the checkbox's new checked state into the
		// in-memory settings object.
		__builder.AddAttribute<Microsoft.AspNetCore.Components.Web.MouseEventArgs>(12, "onclick", Microsoft.AspNetCore.Components.EventCallback.Factory.Create<Microsoft.AspNetCore.Components.Web.MouseEventArgs>(this, new Func<Task>(ToggleShowPinsListAsync)));
		__builder.AddAttribute(13, "checked", Microsoft.AspNetCore.Components.BindConverter.FormatValue(BrainSettings.ShowPinsList));
		__builder.AddAttribute<Microsoft.AspNetCore.Components.ChangeEventArgs>(14, "onchange", Microsoft.AspNetCore.Components.EventCallbackFactoryBinderExtensions.CreateBinder(Microsoft.AspNetCore.Components.EventCallback.Factory, this, new Action<bool>(__value => BrainSettings.ShowPinsList = __value), BrainSettings.ShowPinsList));
		__builder.SetUpdatesAttributeName("checked");
		__builder.CloseElement();
		__builder.AddContent(15, Localizer["BrainPlexPinsAndPtlSettingsWidget.ShowPinsList"]);
		__builder.CloseElement();
		__builder.AddMarkupContent(16, "\n\t");
		__builder.OpenElement(17, "label");
		__builder.AddAttribute(18, "class", "radio-check-label");
		__builder.OpenElement(19, "input");
		__builder.AddAttribute(20, "type", "checkbox");
		__builder.AddAttribute(21, "class", "checkbox");
		// Same pairing as the pins checkbox: onclick persists the negated ShowPastThoughtsList,
		// and onchange binds the checked state locally.
		__builder.AddAttribute<Microsoft.AspNetCore.Components.Web.MouseEventArgs>(22, "onclick", Microsoft.AspNetCore.Components.EventCallback.Factory.Create<Microsoft.AspNetCore.Components.Web.MouseEventArgs>(this, new Func<Task>(ToggleShowPastThoughtsListAsync)));
		__builder.AddAttribute(23, "checked", Microsoft.AspNetCore.Components.BindConverter.FormatValue(BrainSettings.ShowPastThoughtsList));
		__builder.AddAttribute<Microsoft.AspNetCore.Components.ChangeEventArgs>(24, "onchange", Microsoft.AspNetCore.Components.EventCallbackFactoryBinderExtensions.CreateBinder(Microsoft.AspNetCore.Components.EventCallback.Factory, this, new Action<bool>(__value => BrainSettings.ShowPastThoughtsList = __value), BrainSettings.ShowPastThoughtsList));
		__builder.SetUpdatesAttributeName("checked");
		__builder.CloseElement();
		__builder.AddContent(25, Localizer["BrainPlexPinsAndPtlSettingsWidget.ShowPastThoughtsList"]);
		__builder.CloseElement();
		__builder.AddMarkupContent(26, "\n\n\t");
		__builder.OpenElement(27, "div");
		__builder.AddAttribute(28, "class", "flex flex-col gap-0");
		__builder.OpenElement(29, "div");
		__builder.AddAttribute(30, "class", "flex flex-row gap-2 items-center");
		__builder.OpenElement(31, "label");
		__builder.AddAttribute(32, "class", "text-sm min-w-28 break-words text-right");
		__builder.AddContent(33, Localizer["BrainPlexPinsAndPtlSettingsWidget.TextSize"]);
		__builder.AddContent(34, ":");
		__builder.CloseElement();
		__builder.AddMarkupContent(35, "\n\t\t\t");
		__builder.AddMarkupContent(36, "<span class=\"w-8 flex items-center justify-center\"><i class=\"fas fa-a text-xs\"></i></span>\n\t\t\t");
		__builder.OpenElement(37, "div");
		__builder.AddAttribute(38, "class", "relative w-full flex-1 flex items-center");
		__builder.OpenElement(39, "input");
		__builder.AddAttribute(40, "class", "w-full relative z-10");
		__builder.AddAttribute(41, "type", "range");
		// The slider spans 50–150 in steps of 5. oninput only refreshes _pinnedFontScaleDisplay,
		// while onchange (on release) normalizes the value and saves it.
		__builder.AddAttribute(42, "min", 50);
		__builder.AddAttribute(43, "max", 150);
		__builder.AddAttribute(44, "step", "5");
		__builder.AddAttribute(45, "value", BrainSettings.PinnedAndPastThoughtsListFontScalePercent);
		__builder.AddAttribute<Microsoft.AspNetCore.Components.ChangeEventArgs>(46, "oninput", Microsoft.AspNetCore.Components.EventCallback.Factory.Create<Microsoft.AspNetCore.Components.ChangeEventArgs>(this, OnPinnedFontScaleInput));
		__builder.AddAttribute<Microsoft.AspNetCore.Components.ChangeEventArgs>(47, "onchange", Microsoft.AspNetCore.Components.EventCallback.Factory.Create<Microsoft.AspNetCore.Components.ChangeEventArgs>(this, SetPinnedFontScaleAsync));
		__builder.CloseElement();
		__builder.AddMarkupContent(48, "\n\t\t\t\t");
		__builder.OpenElement(49, "div");
		__builder.AddAttribute(50, "class", "pointer-events-none absolute inset-0 z-0");
		__builder.OpenElement(51, "div");
		__builder.AddAttribute(52, "class", "absolute -translate-x-1/2");
		// The tick dot marks the percent of the Medium font preset, the same value InitializeAsync
		// falls back to when there are no settings.
		__builder.AddAttribute(53, "style", BuildTickLeftStyle(WelreLio.Core.BrainSettings.GetPlexFontScalePercentForPreset(PlexFontSize.Medium), 50, 150));
		__builder.AddMarkupContent(54, @"<div class=""bg-vapp-text-muted rounded-full"" style=""width:6px;height:6px;""></div>");
		__builder.CloseElement();
		__builder.CloseElement();
		__builder.CloseElement();
		__builder.AddMarkupContent(55, "\n\t\t\t");
		__builder.AddMarkupContent(56, "<span class=\"w-8 flex items-center justify-center\"><i class=\"fas fa-a text-base\"></i></span>");
		__builder.CloseElement();
		__builder.AddMarkupContent(57, "\n\t\t");
		__builder.OpenElement(58, "div");
		__builder.AddAttribute(59, "class", "flex flex-row gap-2");
		__builder.AddMarkupContent(60, "<div class=\"w-28\"></div>\n\t\t\t<div class=\"w-8\"></div>\n\t\t\t");
		__builder.OpenElement(61, "div");
		__builder.AddAttribute(62, "class", "flex-1 text-center");
		__builder.OpenElement(63, "span");
		__builder.AddAttribute(64, "class", "text-xs text-vapp-text-muted");
		// Shows the display field rather than the stored setting, so the label tracks the thumb
		// during a drag.
		__builder.AddContent(65, _pinnedFontScaleDisplay);
		__builder.AddContent(66, "%");
		__builder.CloseElement();
		__builder.CloseElement();
		__builder.AddMarkupContent(67, "\n\t\t\t<div class=\"w-8\"></div>");
		__builder.CloseElement();
		__builder.CloseElement();
		__builder.AddMarkupContent(68, "\n\n\t");
		__builder.OpenElement(69, "div");
		__builder.AddAttribute(70, "class", "text-base font-bold");
		__builder.AddContent(71, Localizer["BrainPlexPinsAndPtlSettingsWidget.ThoughtWidth"]);
		__builder.CloseElement();
		__builder.AddMarkupContent(72, "\n\n\t");
		__builder.OpenElement(73, "div");
		__builder.AddAttribute(74, "class", "flex flex-col gap-0");
		__builder.OpenElement(75, "div");
		__builder.AddAttribute(76, "class", "flex flex-row gap-2 items-center");
		__builder.OpenElement(77, "label");
		__builder.AddAttribute(78, "class", "text-sm min-w-28 break-words text-right");
		__builder.AddContent(79, Localizer["BrainPlexPinsAndPtlSettingsWidget.MaxWidthPins"]);
		__builder.AddContent(80, ":");
		__builder.CloseElement();
		__builder.AddMarkupContent(81, "\n\t\t\t");
		// The end labels repeat the slider's min and max, which are also the Math.Clamp bounds in
		// the width handlers.
		__builder.AddMarkupContent(82, "<span class=\"w-8 flex items-center justify-center text-xs\">40px</span>\n\t\t\t");
		__builder.OpenElement(83, "div");
		__builder.AddAttribute(84, "class", "relative w-full flex-1 flex items-center");
		__builder.OpenElement(85, "input");
		__builder.AddAttribute(86, "class", "w-full relative z-10");
		__builder.AddAttribute(87, "type", "range");
		// The slider covers 40–300 px in steps of 5. oninput updates _pinsMaxWidthDisplay, and
		// onchange clamps the value and saves Pinned_Thoughts_List_Max_Width.
		__builder.AddAttribute(88, "min", 40);
		__builder.AddAttribute(89, "max", 300);
		__builder.AddAttribute(90, "step", "5");
		__builder.AddAttribute(91, "value", BrainSettings.PinnedThoughtsListMaxWidth);
		__builder.AddAttribute<Microsoft.AspNetCore.Components.ChangeEventArgs>(92, "oninput", Microsoft.AspNetCore.Components.EventCallback.Factory.Create<Microsoft.AspNetCore.Components.ChangeEventArgs>(this, OnPinsMaxWidthInput));
		__builder.AddAttribute<Microsoft.AspNetCore.Components.ChangeEventArgs>(93, "onchange", Microsoft.AspNetCore.Components.EventCallback.Factory.Create<Microsoft.AspNetCore.Components.ChangeEventArgs>(this, SetPinsMaxWidthAsync));
		__builder.CloseElement();
		__builder.AddMarkupContent(94, "\n\t\t\t\t");
		__builder.OpenElement(95, "div");
		__builder.AddAttribute(96, "class", "pointer-events-none absolute inset-0 z-0");
		__builder.OpenElement(97, "div");
		__builder.AddAttribute(98, "class", "absolute -translate-x-1/2");
		// The tick marks 120 px, the fallback width used in InitializeAsync. BuildTickLeftStyle
		// places it at about 32.05% from the left.
		__builder.AddAttribute(99, "style", BuildTickLeftStyle(120, 40, 300));
		__builder.AddMarkupContent(100, @"<div class=""bg-vapp-text-muted rounded-full"" style=""width:6px;height:6px;""></div>");
		__builder.CloseElement();
		__builder.CloseElement();
		__builder.CloseElement();
		__builder.AddMarkupContent(101, "\n\t\t\t");
		__builder.AddMarkupContent(102, "<span class=\"w-8 flex items-center justify-center text-xs\">300px</span>");
		__builder.CloseElement();
		__builder.AddMarkupContent(103, "\n\t\t");
		__builder.OpenElement(104, "div");
		__builder.AddAttribute(105, "class", "flex flex-row gap-2");
		__builder.AddMarkupContent(106, "<div class=\"w-28\"></div>\n\t\t\t<div class=\"w-8\"></div>\n\t\t\t");
		__builder.OpenElement(107, "div");
		__builder.AddAttribute(108, "class", "flex-1 text-center");
		__builder.OpenElement(109, "span");
		__builder.AddAttribute(110, "class", "text-xs text-vapp-text-muted");
		__builder.AddContent(111, _pinsMaxWidthDisplay);
		__builder.AddContent(112, "px");
		__builder.CloseElement();
		__builder.CloseElement();
		__builder.AddMarkupContent(113, "\n\t\t\t<div class=\"w-8\"></div>");
		__builder.CloseElement();
		__builder.CloseElement();
		__builder.AddMarkupContent(114, "\n\n\t");
		__builder.OpenElement(115, "div");
		__builder.AddAttribute(116, "class", "flex flex-col gap-0");
		__builder.OpenElement(117, "div");
		__builder.AddAttribute(118, "class", "flex flex-row gap-2 items-center");
		__builder.OpenElement(119, "label");
		__builder.AddAttribute(120, "class", "text-sm min-w-28 break-words text-right");
		__builder.AddContent(121, Localizer["BrainPlexPinsAndPtlSettingsWidget.MaxWidthPast"]);
		__builder.AddContent(122, ":");
		__builder.CloseElement();
		__builder.AddMarkupContent(123, "\n\t\t\t");
		__builder.AddMarkupContent(124, "<span class=\"w-8 flex items-center justify-center text-xs\">40px</span>\n\t\t\t");
		__builder.OpenElement(125, "div");
		__builder.AddAttribute(126, "class", "relative w-full flex-1 flex items-center");
		__builder.OpenElement(127, "input");
		__builder.AddAttribute(128, "class", "w-full relative z-10");
		__builder.AddAttribute(129, "type", "range");
		// Same bounds and handler split as the pins width slider, here feeding
		// _pastMaxWidthDisplay and Past_Thoughts_List_Max_Width.
		__builder.AddAttribute(130, "min", 40);
		__builder.AddAttribute(131, "max", 300);
		__builder.AddAttribute(132, "step", "5");
		__builder.AddAttribute(133, "value", BrainSettings.PastThoughtsListMaxWidth);
		__builder.AddAttribute<Microsoft.AspNetCore.Components.ChangeEventArgs>(134, "oninput", Microsoft.AspNetCore.Components.EventCallback.Factory.Create<Microsoft.AspNetCore.Components.ChangeEventArgs>(this, OnPastMaxWidthInput));
		__builder.AddAttribute<Microsoft.AspNetCore.Components.ChangeEventArgs>(135, "onchange", Microsoft.AspNetCore.Components.EventCallback.Factory.Create<Microsoft.AspNetCore.Components.ChangeEventArgs>(this, SetPastMaxWidthAsync));
		__builder.CloseElement();
		__builder.AddMarkupContent(136, "\n\t\t\t\t");
		__builder.OpenElement(137, "div");
		__builder.AddAttribute(138, "class", "pointer-events-none absolute inset-0 z-0");
		__builder.OpenElement(139, "div");
		__builder.AddAttribute(140, "class", "absolute -translate-x-1/2");
		__builder.AddAttribute(141, "style", BuildTickLeftStyle(120, 40, 300));
		__builder.AddMarkupContent(142, @"<div class=""bg-vapp-text-muted rounded-full"" style=""width:6px;height:6px;""></div>");
		__builder.CloseElement();
		__builder.CloseElement();
		__builder.CloseElement();
		__builder.AddMarkupContent(143, "\n\t\t\t");
		__builder.AddMarkupContent(144, "<span class=\"w-8 flex items-center justify-center text-xs\">300px</span>");
		__builder.CloseElement();
		__builder.AddMarkupContent(145, "\n\t\t");
		__builder.OpenElement(146, "div");
		__builder.AddAttribute(147, "class", "flex flex-row gap-2");
		__builder.AddMarkupContent(148, "<div class=\"w-28\"></div>\n\t\t\t<div class=\"w-8\"></div>\n\t\t\t");
		__builder.OpenElement(149, "div");
		__builder.AddAttribute(150, "class", "flex-1 text-center");
		__builder.OpenElement(151, "span");
		__builder.AddAttribute(152, "class", "text-xs text-vapp-text-muted");
		__builder.AddContent(153, _pastMaxWidthDisplay);
		__builder.AddContent(154, "px");
		__builder.CloseElement();
		__builder.CloseElement();
		__builder.AddMarkupContent(155, "\n\t\t\t<div class=\"w-8\"></div>");
		__builder.CloseElement();
		__builder.CloseElement();
		__builder.AddMarkupContent(156, "\n\n\t");
		__builder.OpenElement(157, "div");
		__builder.AddAttribute(158, "class", "flex flex-row gap-1");
		__builder.OpenElement(159, "label");
		__builder.AddAttribute(160, "class", "radio-check-label");
		__builder.AddContent(161, Localizer["BrainPlexPinsAndPtlSettingsWidget.ExpandTruncated"]);
		__builder.AddContent(162, ":");
		__builder.CloseElement();
		__builder.AddMarkupContent(163, "\n\t\t");
		__builder.OpenComponent<Venus.Controls.SelectDropDownControl>(164);
		__builder.AddComponentParameter(165, "Options", Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck<System.Collections.Generic.IEnumerable<Venus.Controls.SelectDropDownControl.SelectOption<object>>>(_expandTruncatedOptions));
		// The dropdown passes back the chosen option's value object, which is the boxed enum set
		// in InitializeAsync.
		__builder.AddComponentParameter(166, "OnValueSelectedAsync", (object)new System.Func<object?, Task>(ExpandTruncatedThoughtDirectionSelectedAsync));
		// The label is built from the current direction with the same localizer key pattern as the
		// options, so it shows the same text as the selected option.
		__builder.AddComponentParameter(167, "Label", Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck<string?>(Localizer["BrainPlexPinsAndPtlSettingsWidget." + BrainSettings.ExpandTruncatedThoughtDirection]));
		__builder.CloseComponent();
		__builder.CloseElement();
		__builder.CloseElement();
	}
	/// <summary>
	/// Supplies the TabId that selects which tab's BrainSettings are read, and it is also passed
	/// along on saves that go through ClientInfo.
	/// </summary>
	[Microsoft.AspNetCore.Components.Inject]
	private TabState TabState { get; set; } = default!;

	/// <summary>
	/// When present, this supplies the BrainContext and takes over all saves. EffectiveBrainInfo is
	/// then not consulted.
	/// </summary>
	[Microsoft.AspNetCore.Components.CascadingParameter]
	public IInteractionContext? InteractionContext { get; set; }

	[Microsoft.AspNetCore.Components.CascadingParameter]
	public ExtendedBrainInfo? EffectiveBrainInfo { get; set; }
	[Microsoft.AspNetCore.Components.Inject]
	private BrainProvider BrainProvider { get; set; } = default!;
	[Microsoft.AspNetCore.Components.Inject]
	private ILocalizer Localizer { get; set; } = default!;

	[Microsoft.AspNetCore.Components.Inject]
	private VulcanClientInfo ClientInfo { get; set; } = default!;

	/// <summary>
	/// Optional callback, awaited after every successful save so the surrounding page can rerender
	/// with the new settings.
	/// </summary>
	[Microsoft.AspNetCore.Components.Parameter]
	public Func<Task>? OnRefreshPage { get; set; }

	private BrainContext? BrainContext => _brainContext;

	/// <summary>
	/// Recomputed on every access from the context and the current tab. It is null while
	/// BrainContext is null.
	/// </summary>
	private BrainSettings? BrainSettings => BrainContext?.GetCurrentBrainSettings(TabState.TabId);

	protected override async Task InitializeAsync()
	{
		// InteractionContext takes precedence. Only without it is EffectiveBrainInfo required, and
		// initialization throws if EffectiveBrainInfo is missing or if the provider returns no
		// context.
		if (InteractionContext != null)
		{
			_brainContext = InteractionContext.BrainContext;
		}
		else if (EffectiveBrainInfo == null)
		{
			throw new ArgumentNullException(nameof(EffectiveBrainInfo), "EffectiveBrainInfo must be provided when InteractionContext is not set.");
		}
		else
		{
			_brainContext = await BrainProvider.TryGetBrainContextAsync(ClientInfo.ClientId, ClientInfo.UserId, EffectiveBrainInfo.Id);
			if (_brainContext == null)
			{
				throw new InvalidOperationException("BrainContext could not be retrieved.");
			}
		}

		// Enum.GetValues yields the values in ascending numeric order, so the dropdown lists them
		// in that order.
		foreach (var direction in Enum.GetValues<ExpandTruncatedThoughtsDirection>())
		{
			// The localizer key is the widget prefix plus the enum member name, e.g.
			// "BrainPlexPinsAndPtlSettingsWidget." + direction.
			_expandTruncatedOptions.Add(new SelectDropDownControl.SelectOption<object>(Localizer["BrainPlexPinsAndPtlSettingsWidget." + direction], direction));
		}

		// Seeds the slider labels from stored settings. Without settings it uses the Medium preset
		// percent and 120 px, matching the tick markers.
		if (BrainSettings != null)
		{
			_pinnedFontScaleDisplay = BrainSettings.PinnedAndPastThoughtsListFontScalePercent;
			_pinsMaxWidthDisplay = BrainSettings.PinnedThoughtsListMaxWidth;
			_pastMaxWidthDisplay = BrainSettings.PastThoughtsListMaxWidth;
		}
		else
		{
			_pinnedFontScaleDisplay = WelreLio.Core.BrainSettings.GetPlexFontScalePercentForPreset(PlexFontSize.Medium);
			_pinsMaxWidthDisplay = 120;
			_pastMaxWidthDisplay = 120;
		}
	}

	/// <summary>
	/// Runs on each parameter set, for example after OnRefreshPage causes the parent to rerender.
	/// It copies stored values back into the display fields, which also overwrites a dragged value
	/// that was never saved.
	/// </summary>
	protected override void OnParametersSet()
	{
		if (BrainSettings != null)
		{
			var newPinnedValue = BrainSettings.PinnedAndPastThoughtsListFontScalePercent;
			if (_pinnedFontScaleDisplay != newPinnedValue)
			{
				_pinnedFontScaleDisplay = newPinnedValue;
			}
			var newPinsMaxWidthValue = BrainSettings.PinnedThoughtsListMaxWidth;
			if (_pinsMaxWidthDisplay != newPinsMaxWidthValue)
			{
				_pinsMaxWidthDisplay = newPinsMaxWidthValue;
			}
			var newPastMaxWidthValue = BrainSettings.PastThoughtsListMaxWidth;
			if (_pastMaxWidthDisplay != newPastMaxWidthValue)
			{
				_pastMaxWidthDisplay = newPastMaxWidthValue;
			}
		}
		// Base logic runs after the display fields are synced.
		base.OnParametersSet();
	}

	/// <summary>
	/// Builds inline style for a tick marker positioned at its normalized value
	/// along a range input, with 1/3 tick width inset from each end.
	/// </summary>
	private string BuildTickLeftStyle(double defaultValue, double min, double max)
	{
		// Maps the value to 0..1 across the range. Worked example: value 120, min 40, max 300
		// gives 80 / 260 ≈ 0.3077.
		var normalized = (defaultValue - min) / (max - min);
		const int tickWidthPx = 10;
		// Compresses the 0–100% span by two thirds of the 10 px tick width (read as percent) and
		// shifts it by one third, so 0 maps to about 3.33% and 1 to about 96.67%. Continuing the
		// example: 0.3077 × 93.333 + 3.333 ≈ 32.05%.
		var leftPercent = (normalized * (100 - tickWidthPx * 2.0 / 3.0) + tickWidthPx / 3.0);
		// ToCss formats the number for CSS, and top: -14px lifts the dot above the slider track.
		return "left: " + leftPercent.ToCss() + "%; top: -14px;";
	}

	private async Task ToggleShowPinsListAsync()
	{
		// bool.ToString gives "True"/"False", so ToLower stores "true"/"false". The null-forgiving
		// operator assumes the settings exist once the panel is rendered.
		await SetBrainSettingAsync(BrainSettingKey.Show_Pins_List, (!BrainSettings!.ShowPinsList).ToString().ToLower());
		if (OnRefreshPage != null)
		{
			await OnRefreshPage();
		}
	}

	private async Task ToggleShowPastThoughtsListAsync()
	{
		// Same as the pins toggle, for the Show_Past_Thoughts_List key.
		await SetBrainSettingAsync(BrainSettingKey.Show_Past_Thoughts_List, (!BrainSettings!.ShowPastThoughtsList).ToString().ToLower());
		if (OnRefreshPage != null)
		{
			await OnRefreshPage();
		}
	}

	private async Task ExpandTruncatedThoughtDirectionSelectedAsync(object? selectedValue)
	{
		// The cast requires a boxed ExpandTruncatedThoughtsDirection, which is the only kind of
		// value in _expandTruncatedOptions. The setting is stored as the enum's integer, e.g. "2",
		// not its name.
		var pt = (ExpandTruncatedThoughtsDirection)selectedValue!;
		await SetBrainSettingAsync(BrainSettingKey.Expand_Truncated_Thought_Direction, ((int)pt).ToString());
		if (OnRefreshPage != null)
		{
			await OnRefreshPage();
		}
	}

	private void OnPinnedFontScaleInput(ChangeEventArgs e)
	{
		// Input that does not parse as an integer is ignored, and the label keeps its previous
		// value.
		if (!int.TryParse(e.Value?.ToString(), out var parsed)) return;
		// Runs the same normalization as the save path, so the label during a drag shows the value
		// that would be stored.
		var clamped = WelreLio.Core.BrainSettings.NormalizePlexFontScalePercent(parsed);
		_pinnedFontScaleDisplay = clamped;
	}

	private async Task SetPinnedFontScaleAsync(ChangeEventArgs e)
	{
		// If parsing fails, nothing is saved and no refresh runs.
		if (!int.TryParse(e.Value?.ToString(), out var parsed)) return;
		var clamped = WelreLio.Core.BrainSettings.NormalizePlexFontScalePercent(parsed);
		// The preset is derived from the already normalized percent, so the Plex_Font_Size value
		// stays consistent with the Plex_Font_Scale value saved alongside it.
		var preset = WelreLio.Core.BrainSettings.GetPresetForPlexFontScalePercent(clamped);
		// Both keys go in a single save, so the stored percent and the Plex_Font_Size preset
		// derived from it are written together.
		var settings = new Dictionary<BrainSettingKey, string>
		{
			[BrainSettingKey.Plex_Font_Scale] = clamped.ToString(System.Globalization.CultureInfo.InvariantCulture),
			[BrainSettingKey.Plex_Font_Size] = preset.ToString()
		};
		await SetBrainSettingsAsync(settings);
		if (OnRefreshPage != null)
		{
			await OnRefreshPage();
		}
	}

	private void OnPinsMaxWidthInput(ChangeEventArgs e)
	{
		if (!int.TryParse(e.Value?.ToString(), out var parsed)) return;
		// Keeps the label within the slider's 40–300 bounds. For example, 320 becomes 300 and 10
		// becomes 40.
		var clamped = Math.Clamp(parsed, 40, 300);
		_pinsMaxWidthDisplay = clamped;
	}

	private async Task SetPinsMaxWidthAsync(ChangeEventArgs e)
	{
		if (!int.TryParse(e.Value?.ToString(), out var parsed)) return;
		var clamped = Math.Clamp(parsed, 40, 300);
		// InvariantCulture keeps the stored number free of culture-specific formatting.
		await SetBrainSettingAsync(BrainSettingKey.Pinned_Thoughts_List_Max_Width, clamped.ToString(System.Globalization.CultureInfo.InvariantCulture));
		if (OnRefreshPage != null)
		{
			await OnRefreshPage();
		}
	}

	private void OnPastMaxWidthInput(ChangeEventArgs e)
	{
		if (!int.TryParse(e.Value?.ToString(), out var parsed)) return;
		var clamped = Math.Clamp(parsed, 40, 300);
		_pastMaxWidthDisplay = clamped;
	}

	private async Task SetPastMaxWidthAsync(ChangeEventArgs e)
	{
		if (!int.TryParse(e.Value?.ToString(), out var parsed)) return;
		var clamped = Math.Clamp(parsed, 40, 300);
		// Mirrors SetPinsMaxWidthAsync for the past-thoughts list, with the same 40–300 clamp.
		await SetBrainSettingAsync(BrainSettingKey.Past_Thoughts_List_Max_Width, clamped.ToString(System.Globalization.CultureInfo.InvariantCulture));
		if (OnRefreshPage != null)
		{
			await OnRefreshPage();
		}
	}

	private async Task SetBrainSettingAsync(BrainSettingKey key, string value)
	{
		// Wraps one key/value pair so single and multi-key saves share one write path.
		await SetBrainSettingsAsync(new Dictionary<BrainSettingKey, string> { [key] = value });
	}

	private async Task SetBrainSettingsAsync(Dictionary<BrainSettingKey, string> settings)
	{
		// Uses the same source choice as InitializeAsync: the InteractionContext when present,
		// otherwise ClientInfo with the loaded BrainContext.
		if (InteractionContext != null)
		{
			await InteractionContext.SetBrainSettingsAsync(settings, false);
		}
		else
		{
			// BrainContext! relies on InitializeAsync having completed, which it must have done,
			// since it otherwise throws before this point. TabState is passed along, the same tab
			// whose settings the widget reads.
			await ClientInfo.SetBrainSettingsAsync(BrainContext!, settings, TabState, false);
		}
	}
}
