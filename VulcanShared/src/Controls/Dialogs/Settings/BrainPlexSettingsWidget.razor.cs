/*
 * Renders a settings panel of sliders, drop-downs and checkboxes that control how a brain's plex
 * view animates, lays out and displays thoughts, and writes each change back as brain setting
 * key/value strings. InitializeAsync first resolves a BrainContext, either from a cascaded
 * interaction context or by loading it for a standalone brain, and until that is set the render
 * shows only a spinner. Each slider keeps a local display value that oninput updates at once.
 * Saving happens on onchange or, for column width and thought spacing, after a 600 ms quiet
 * period; those two also push live previews to the plex animator through 125 ms one-shot timers.
 * Every save funnels through SetBrainSettingsAsync, and most handlers then await OnRefreshPage
 * when it is set.
 */
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Threading;
using System.Threading.Tasks;
using System.Timers;
using WelreLio.Client;
using WelreLio.Core;
using WelreLio.Core.Model;
using WelreLio.Sys;
using Venus;
using Venus.Controls;
using Venus.Helpers;
using VulcanShared.Control;
using VulcanShared.Model;
using VulcanShared.Pages;

namespace VulcanShared.Controls.Dialogs.Settings;

public class BrainPlexSettingsWidget : VenusComponentBase
{
	/// <summary>
	/// Its TabId picks which BrainSettings the context returns, and the standalone save path passes
	/// it on to ClientInfo.
	/// </summary>
	[Inject] private TabState TabState { get; set; }

	[Inject] private BrainProvider BrainProvider { get; set; }

	/// <summary>
	/// Used only for live previews, calling the plex animator's setMinColumnWidth and
	/// setThoughtSpacing while a slider moves.
	/// </summary>
	[Inject] private VulcanJS VulcanJS { get; set; }

	[Inject] private ILocalizer Localizer { get; set; }

	[Inject] private VulcanClientInfo ClientInfo { get; set; }

	/// <summary>
	/// Touched only in InitializeAsync, and only when an interaction context is cascaded.
	/// </summary>
	[Inject] private VulcanInteractionManager InteractionManager { get; set; }

	// May be null when used standalone
	[CascadingParameter] public IInteractionContext InteractionContext { get; set; }

	// Provided when used standalone (no IInteractionContext cascade); ignored when InteractionContext is set
	[CascadingParameter] public ExtendedBrainInfo EffectiveBrainInfo { get; set; }

	/// <summary>
	/// Optional callback awaited after most saves so the host page can redraw with the new value;
	/// when null the saves still happen and nothing else is called.
	/// </summary>
	[Parameter] public Func<Task> OnRefreshPage { get; set; }

	/// <summary>
	/// Assigned once in InitializeAsync; while it is null, BuildRenderTree shows only the spinner
	/// and BrainSettings yields null.
	/// </summary>
	private BrainContext _brainContext;

	/// <summary>
	/// Filled once from enum values in InitializeAsync, each option pairing a localized label with
	/// the boxed enum value that the select handlers cast back.
	/// </summary>
	private List<SelectDropDownControl.SelectOption<object>> _thoughtSortOptions = new List<SelectDropDownControl.SelectOption<object>>();
	private List<SelectDropDownControl.SelectOption<object>> _navLocationOptions = new List<SelectDropDownControl.SelectOption<object>>();
	private List<SelectDropDownControl.SelectOption<object>> _tagTextVisibilityOptions = new List<SelectDropDownControl.SelectOption<object>>();
	private List<SelectDropDownControl.SelectOption<object>> _tagIconVisibilityOptions = new List<SelectDropDownControl.SelectOption<object>>();

	private BrainContext BrainContext => _brainContext;

	/// <summary>
	/// Looked up afresh on every access, so the render and the handlers see the context's current
	/// settings for this tab rather than a cached copy.
	/// </summary>
	private BrainSettings BrainSettings => BrainContext?.GetCurrentBrainSettings(TabState.TabId);

	/// <summary>
	/// Column-width slider state: the timer pushes _plexWidthPending to the animator 125 ms after
	/// the latest input, the token source cancels a pending save when a newer value arrives, and
	/// _plexWidthDisplay is the number shown under the slider.
	/// </summary>
	private System.Timers.Timer _plexWidthThrottleTimer;
	private double _plexWidthPending;
	private CancellationTokenSource _plexWidthSaveDebounceCts;
	private double _plexWidthDisplay;
	/// <summary>
	/// Milliseconds value behind the seconds label under the speed slider; it changes on each
	/// input, before the setting is saved.
	/// </summary>
	private double _animationSpeedDisplay;

	/// <summary>
	/// Thought-spacing counterparts of the column-width fields above, used the same way but without
	/// the font-scale adjustment in the preview.
	/// </summary>
	private System.Timers.Timer _spacingThrottleTimer;
	private double _spacingPending;
	private CancellationTokenSource _spacingSaveDebounceCts;
	/// <summary>
	/// Font scale percent shown under the text-size slider; OnParametersSet resets it to the stored
	/// value, whereas the other display fields are only seeded in InitializeAsync.
	/// </summary>
	private int _plexFontScaleDisplay;
	private double _plexSpacingDisplay;
	private double _wanderDelayDisplay;

	/// <summary>
	/// Hand-written render tree with literal sequence numbers; Blazor's diffing relies on each
	/// number staying tied to the same call site, so new elements need fresh numbers rather than a
	/// renumbering of existing ones. Slider inputs take their value from the stored settings while
	/// the labels beneath read the display fields, so a label can run ahead of the stored value
	/// during a drag.
	/// </summary>
	protected override void BuildRenderTree(RenderTreeBuilder builder)
	{
		// Null until InitializeAsync has resolved the context, which in standalone mode waits on
		// an awaited load.
		if (BrainContext == null)
		{
			builder.OpenComponent<Spinner>(0);
			builder.CloseComponent();
			return;
		}

		const string labelClass = "text-sm min-w-28 break-words text-right";
		const string iconCellClass = "w-8 flex items-center justify-center";
		// A 6 px round marker that BuildTickLeftStyle places above each slider to mark a reference
		// value on its track.
		const string tickDot = "<div class=\"bg-vapp-text-muted rounded-full\" style=\"width:6px;height:6px;\"></div>";

		builder.OpenElement(1, "div");
		builder.AddAttribute(2, "class", "flex flex-col gap-3");

		// Animation
		builder.OpenElement(3, "div");
		builder.AddAttribute(4, "class", "text-base font-bold pt-1");
		builder.AddContent(5, Localizer["BrainPlexSettingsWidget.Animation"]);
		builder.CloseElement();
		builder.AddMarkupContent(6, "\n\n\t");

		// Speed
		builder.OpenElement(7, "div");
		builder.AddAttribute(8, "class", "flex flex-col gap-0");
		builder.OpenElement(9, "div");
		builder.AddAttribute(10, "class", "flex flex-row gap-2 items-center");
		builder.OpenElement(11, "label");
		builder.AddAttribute(12, "class", labelClass);
		builder.AddContent(13, Localizer["BrainPlexSettingsWidget.Speed"]);
		builder.AddContent(14, ":");
		builder.CloseElement();
		builder.AddMarkupContent(15, "\n\t\t\t");
		// Icons mark the two ends of the track; the value is a duration, so the 0 ms end gets the
		// rabbit and the 1000 ms end the turtle.
		builder.AddMarkupContent(16, "<span class=\"" + iconCellClass + "\"><i class=\"fas fa-rabbit\"></i></span>\n\t\t\t");
		builder.OpenElement(17, "div");
		builder.AddAttribute(18, "class", "relative w-full flex-1 flex items-center");
		builder.OpenElement(19, "input");
		builder.AddAttribute(20, "class", "w-full relative z-10");
		builder.AddAttribute(21, "type", "range");
		builder.AddAttribute(22, "min", "0");
		builder.AddAttribute(23, "max", "1000");
		builder.AddAttribute(24, "step", "50");
		// Speed is in milliseconds, 0..1000 in steps of 50; oninput only updates the label, and
		// onchange, raised when the change is committed, persists the value.
		builder.AddAttribute(25, "value", BrainSettings.AnimationSpeed);
		builder.AddAttribute(26, "oninput", EventCallback.Factory.Create<ChangeEventArgs>(this, OnAnimationSpeedInput));
		builder.AddAttribute(27, "onchange", EventCallback.Factory.Create<ChangeEventArgs>(this, SetAnimationSpeedAsync));
		builder.CloseElement();
		builder.AddMarkupContent(28, "\n\t\t\t\t");
		builder.OpenElement(29, "div");
		builder.AddAttribute(30, "class", "pointer-events-none absolute inset-0 z-0");
		builder.OpenElement(31, "div");
		builder.AddAttribute(32, "class", "absolute -translate-x-1/2");
		// 750 on a 0..1000 track normalizes to 0.75, so left = 0.75 × 93.33 + 3.33 = 73.33%.
		builder.AddAttribute(33, "style", BuildTickLeftStyle(750, 0, 1000));
		builder.AddMarkupContent(34, tickDot);
		builder.CloseElement();
		builder.CloseElement();
		builder.CloseElement();
		builder.AddMarkupContent(35, "\n\t\t\t");
		builder.AddMarkupContent(36, "<span class=\"" + iconCellClass + "\"><i class=\"fas fa-turtle\"></i></span>");
		builder.CloseElement();
		builder.AddMarkupContent(37, "\n\t\t");
		builder.OpenElement(38, "div");
		builder.AddAttribute(39, "class", "flex flex-row gap-2");
		builder.AddMarkupContent(40, "<div class=\"w-28\"></div>\n\t\t\t<div class=\"w-8\"></div>\n\t\t\t");
		builder.OpenElement(41, "div");
		builder.AddAttribute(42, "class", "flex-1 text-center");
		builder.OpenElement(43, "span");
		builder.AddAttribute(44, "class", "text-xs text-vapp-text-muted");
		// Shows milliseconds as seconds with one decimal in the current culture, e.g. 500 shows
		// "0.5 sec".
		builder.AddContent(45, $"{_animationSpeedDisplay / 1000d:0.0} sec");
		builder.CloseElement();
		builder.CloseElement();
		builder.AddMarkupContent(46, "\n\t\t\t<div class=\"w-8\"></div>");
		builder.CloseElement();
		builder.CloseElement();
		builder.AddMarkupContent(47, "\n\n\t");

		// Wander delay
		builder.OpenElement(48, "div");
		builder.AddAttribute(49, "class", "flex flex-col gap-0");
		builder.OpenElement(50, "div");
		builder.AddAttribute(51, "class", "flex flex-row gap-2 items-center");
		builder.OpenElement(52, "label");
		builder.AddAttribute(53, "class", labelClass);
		builder.AddContent(54, Localizer["BrainPlexSettingsWidget.WanderDelay"]);
		builder.AddContent(55, ":");
		builder.CloseElement();
		builder.AddMarkupContent(56, "\n\t\t\t");
		builder.AddMarkupContent(57, "<span class=\"" + iconCellClass + "\"><i class=\"fas fa-bolt\"></i></span>\n\t\t\t");
		builder.OpenElement(58, "div");
		builder.AddAttribute(59, "class", "relative w-full flex-1 flex items-center");
		builder.OpenElement(60, "input");
		builder.AddAttribute(61, "class", "w-full relative z-10");
		builder.AddAttribute(62, "type", "range");
		builder.AddAttribute(63, "min", "500");
		builder.AddAttribute(64, "max", "4000");
		builder.AddAttribute(65, "step", "100");
		// Wander delay is also in milliseconds, 500..4000 in steps of 100, and is saved on change
		// like speed.
		builder.AddAttribute(66, "value", BrainSettings.WanderDelay);
		builder.AddAttribute(67, "oninput", EventCallback.Factory.Create<ChangeEventArgs>(this, OnWanderDelayInput));
		builder.AddAttribute(68, "onchange", EventCallback.Factory.Create<ChangeEventArgs>(this, SetWanderDelayAsync));
		builder.CloseElement();
		builder.AddMarkupContent(69, "\n\t\t\t\t");
		builder.OpenElement(70, "div");
		builder.AddAttribute(71, "class", "pointer-events-none absolute inset-0 z-0");
		builder.OpenElement(72, "div");
		builder.AddAttribute(73, "class", "absolute -translate-x-1/2");
		// 1000 on a 500..4000 track normalizes to 500 / 3500 ≈ 0.143, giving left ≈ 16.67%.
		builder.AddAttribute(74, "style", BuildTickLeftStyle(1000, 500, 4000));
		builder.AddMarkupContent(75, tickDot);
		builder.CloseElement();
		builder.CloseElement();
		builder.CloseElement();
		builder.AddMarkupContent(76, "\n\t\t\t");
		builder.AddMarkupContent(77, "<span class=\"" + iconCellClass + "\"><i class=\"fas fa-hourglass\"></i></span>");
		builder.CloseElement();
		builder.AddMarkupContent(78, "\n\t\t");
		builder.OpenElement(79, "div");
		builder.AddAttribute(80, "class", "flex flex-row gap-2");
		builder.AddMarkupContent(81, "<div class=\"w-28\"></div>\n\t\t\t<div class=\"w-8\"></div>\n\t\t\t");
		builder.OpenElement(82, "div");
		builder.AddAttribute(83, "class", "flex-1 text-center");
		builder.OpenElement(84, "span");
		builder.AddAttribute(85, "class", "text-xs text-vapp-text-muted");
		builder.AddContent(86, $"{_wanderDelayDisplay / 1000d:0.0} sec");
		builder.CloseElement();
		builder.CloseElement();
		builder.AddMarkupContent(87, "\n\t\t\t<div class=\"w-8\"></div>");
		builder.CloseElement();
		builder.CloseElement();
		builder.AddMarkupContent(88, "\n\n\t");

		// Layout
		builder.OpenElement(89, "div");
		builder.AddAttribute(90, "class", "text-base font-bold pt-1");
		builder.AddContent(91, Localizer["BrainPlexSettingsWidget.Layout"]);
		builder.CloseElement();
		builder.AddMarkupContent(92, "\n\n\t");

		// Column width
		builder.OpenElement(93, "div");
		builder.AddAttribute(94, "class", "flex flex-col gap-0");
		builder.OpenElement(95, "div");
		builder.AddAttribute(96, "class", "flex flex-row gap-2 items-center");
		builder.OpenElement(97, "label");
		builder.AddAttribute(98, "class", labelClass);
		builder.AddContent(99, Localizer["BrainPlexSettingsWidget.ColumnWidth"]);
		builder.AddContent(100, ":");
		builder.CloseElement();
		builder.AddMarkupContent(101, "\n\t\t\t");
		builder.AddMarkupContent(102, "<span class=\"" + iconCellClass + "\"><i class=\"fas fa-minus\"></i></span>\n\t\t\t");
		builder.OpenElement(103, "div");
		builder.AddAttribute(104, "class", "relative w-full flex-1 flex items-center");
		builder.OpenElement(105, "input");
		builder.AddAttribute(106, "class", "w-full relative z-10");
		builder.AddAttribute(107, "type", "range");
		builder.AddAttribute(108, "min", "40");
		builder.AddAttribute(109, "max", "600");
		builder.AddAttribute(110, "step", "10");
		builder.AddAttribute(111, "value", BrainSettings.PlexColumnWidth);
		// Column width has no onchange handler; OnPlexColumnWidthInput both previews and schedules
		// the debounced save from each input event.
		builder.AddAttribute(112, "oninput", EventCallback.Factory.Create<ChangeEventArgs>(this, OnPlexColumnWidthInput));
		builder.CloseElement();
		builder.AddMarkupContent(113, "\n\t\t\t\t");
		builder.OpenElement(114, "div");
		builder.AddAttribute(115, "class", "pointer-events-none absolute inset-0 z-0");
		builder.OpenElement(116, "div");
		builder.AddAttribute(117, "class", "absolute -translate-x-1/2");
		builder.AddAttribute(118, "style", BuildTickLeftStyle(240, 40, 600));
		builder.AddMarkupContent(119, tickDot);
		builder.CloseElement();
		builder.CloseElement();
		builder.CloseElement();
		builder.AddMarkupContent(120, "\n\t\t\t");
		builder.AddMarkupContent(121, "<span class=\"" + iconCellClass + "\"><i class=\"fas fa-plus\"></i></span>");
		builder.CloseElement();
		builder.AddMarkupContent(122, "\n\t\t");
		builder.OpenElement(123, "div");
		builder.AddAttribute(124, "class", "flex flex-row gap-2");
		builder.AddMarkupContent(125, "<div class=\"w-28\"></div>\n\t\t\t<div class=\"w-8\"></div>\n\t\t\t");
		builder.OpenElement(126, "div");
		builder.AddAttribute(127, "class", "flex-1 text-center");
		builder.OpenElement(128, "span");
		builder.AddAttribute(129, "class", "text-xs text-vapp-text-muted");
		// Truncated to whole pixels; this is the width before the font-scale multiply that the
		// live preview applies.
		builder.AddContent(130, (int)_plexWidthDisplay);
		builder.AddContent(131, " px ");
		builder.AddContent(132, Localizer["BrainPlexSettingsWidget.ColumnWidthAt100Percent"]);
		builder.CloseElement();
		builder.CloseElement();
		builder.AddMarkupContent(133, "\n\t\t\t<div class=\"w-8\"></div>");
		builder.CloseElement();
		builder.CloseElement();
		builder.AddMarkupContent(134, "\n\n\t");

		// Thought spacing
		builder.OpenElement(135, "div");
		builder.AddAttribute(136, "class", "flex flex-col gap-0");
		builder.OpenElement(137, "div");
		builder.AddAttribute(138, "class", "flex flex-row gap-2 items-center");
		builder.OpenElement(139, "label");
		builder.AddAttribute(140, "class", labelClass);
		builder.AddContent(141, Localizer["BrainPlexSettingsWidget.ThoughtSpacing"]);
		builder.AddContent(142, ":");
		builder.CloseElement();
		builder.AddMarkupContent(143, "\n\t\t\t");
		builder.AddMarkupContent(144, "<span class=\"" + iconCellClass + "\"><i class=\"fas fa-compress\"></i></span>\n\t\t\t");
		builder.OpenElement(145, "div");
		builder.AddAttribute(146, "class", "relative w-full flex-1 flex items-center");
		builder.OpenElement(147, "input");
		builder.AddAttribute(148, "class", "w-full relative z-10");
		builder.AddAttribute(149, "type", "range");
		builder.AddAttribute(150, "min", "100");
		builder.AddAttribute(151, "max", "200");
		builder.AddAttribute(152, "step", "5");
		builder.AddAttribute(153, "value", BrainSettings.PlexThoughtSpacing);
		// Same input-only pattern as column width; the value is saved by the 600 ms debounce in
		// OnPlexThoughtSpacingInput.
		builder.AddAttribute(154, "oninput", EventCallback.Factory.Create<ChangeEventArgs>(this, OnPlexThoughtSpacingInput));
		builder.CloseElement();
		builder.AddMarkupContent(155, "\n\t\t\t\t");
		builder.OpenElement(156, "div");
		builder.AddAttribute(157, "class", "pointer-events-none absolute inset-0 z-0");
		builder.OpenElement(158, "div");
		builder.AddAttribute(159, "class", "absolute -translate-x-1/2");
		builder.AddAttribute(160, "style", BuildTickLeftStyle(110, 100, 200));
		builder.AddMarkupContent(161, tickDot);
		builder.CloseElement();
		builder.CloseElement();
		builder.CloseElement();
		builder.AddMarkupContent(162, "\n\t\t\t");
		builder.AddMarkupContent(163, "<span class=\"" + iconCellClass + "\"><i class=\"fas fa-expand\"></i></span>");
		builder.CloseElement();
		builder.AddMarkupContent(164, "\n\t\t");
		builder.OpenElement(165, "div");
		builder.AddAttribute(166, "class", "flex flex-row gap-2");
		builder.AddMarkupContent(167, "<div class=\"w-28\"></div>\n\t\t\t<div class=\"w-8\"></div>\n\t\t\t");
		builder.OpenElement(168, "div");
		builder.AddAttribute(169, "class", "flex-1 text-center");
		builder.OpenElement(170, "span");
		builder.AddAttribute(171, "class", "text-xs text-vapp-text-muted");
		// Spacing is a percentage, truncated to a whole number for the label.
		builder.AddContent(172, (int)_plexSpacingDisplay);
		builder.AddContent(173, "%");
		builder.CloseElement();
		builder.CloseElement();
		builder.AddMarkupContent(174, "\n\t\t\t<div class=\"w-8\"></div>");
		builder.CloseElement();
		builder.CloseElement();
		builder.AddMarkupContent(175, "\n\n\t");

		// Display
		builder.OpenElement(176, "div");
		builder.AddAttribute(177, "class", "text-base font-bold pt-1");
		builder.AddContent(178, Localizer["BrainPlexSettingsWidget.Display"]);
		builder.CloseElement();
		builder.AddMarkupContent(179, "\n\n\t");

		// Thought sort
		builder.OpenElement(180, "div");
		builder.AddAttribute(181, "class", "flex flex-row gap-2 items-center");
		builder.OpenElement(182, "label");
		builder.AddAttribute(183, "class", labelClass);
		builder.AddContent(184, Localizer["BrainPlexSettingsWidget.ThoughtSort"]);
		builder.AddContent(185, ":");
		builder.CloseElement();
		builder.AddMarkupContent(186, "\n\t\t");
		builder.OpenComponent<SelectDropDownControl>(187);
		builder.AddComponentParameter(188, "Options", (IEnumerable<SelectDropDownControl.SelectOption<object>>)_thoughtSortOptions);
		builder.AddComponentParameter(189, "OnValueSelectedAsync", (Func<object, Task>)ThoughtSortMethodSelectedAsync);
		// The label shows the current sort method through a key built from its enum name, the same
		// key scheme InitializeAsync uses for the option labels.
		builder.AddComponentParameter(190, "Label", Localizer[$"BrainPlexSettingsWidget.{BrainSettings.ThoughtSortMethod}"]);
		builder.CloseComponent();
		builder.CloseElement();
		builder.AddMarkupContent(191, "\n\n\t");

		// Text size
		builder.OpenElement(192, "div");
		builder.AddAttribute(193, "class", "flex flex-col gap-0");
		builder.OpenElement(194, "div");
		builder.AddAttribute(195, "class", "flex flex-row gap-2 items-center");
		builder.OpenElement(196, "label");
		builder.AddAttribute(197, "class", labelClass);
		builder.AddContent(198, Localizer["BrainPlexSettingsWidget.TextSize"]);
		builder.AddContent(199, ":");
		builder.CloseElement();
		builder.AddMarkupContent(200, "\n\t\t\t");
		builder.AddMarkupContent(201, "<span class=\"" + iconCellClass + "\"><i class=\"fas fa-a text-xs\"></i></span>\n\t\t\t");
		builder.OpenElement(202, "div");
		builder.AddAttribute(203, "class", "relative w-full flex-1 flex items-center");
		builder.OpenElement(204, "input");
		builder.AddAttribute(205, "class", "w-full relative z-10");
		builder.AddAttribute(206, "type", "range");
		builder.AddAttribute(207, "min", 50);
		builder.AddAttribute(208, "max", 150);
		builder.AddAttribute(209, "step", "5");
		// Text size is a percentage, 50..150 in steps of 5; input updates the normalized label and
		// change saves the scale and its preset together.
		builder.AddAttribute(210, "value", BrainSettings.PlexFontScalePercent);
		builder.AddAttribute(211, "oninput", EventCallback.Factory.Create<ChangeEventArgs>(this, OnPlexFontScaleInput));
		builder.AddAttribute(212, "onchange", EventCallback.Factory.Create<ChangeEventArgs>(this, SetPlexFontScaleAsync));
		builder.CloseElement();
		builder.AddMarkupContent(213, "\n\t\t\t\t");
		builder.OpenElement(214, "div");
		builder.AddAttribute(215, "class", "pointer-events-none absolute inset-0 z-0");
		builder.OpenElement(216, "div");
		builder.AddAttribute(217, "class", "absolute -translate-x-1/2");
		// 100 on a 50..150 track sits exactly in the middle: 0.5 × 93.33 + 3.33 = 50%.
		builder.AddAttribute(218, "style", BuildTickLeftStyle(100, 50, 150));
		builder.AddMarkupContent(219, tickDot);
		builder.CloseElement();
		builder.CloseElement();
		builder.CloseElement();
		builder.AddMarkupContent(220, "\n\t\t\t");
		builder.AddMarkupContent(221, "<span class=\"" + iconCellClass + "\"><i class=\"fas fa-a text-base\"></i></span>");
		builder.CloseElement();
		builder.AddMarkupContent(222, "\n\t\t");
		builder.OpenElement(223, "div");
		builder.AddAttribute(224, "class", "flex flex-row gap-2");
		builder.AddMarkupContent(225, "<div class=\"w-28\"></div>\n\t\t\t<div class=\"w-8\"></div>\n\t\t\t");
		builder.OpenElement(226, "div");
		builder.AddAttribute(227, "class", "flex-1 text-center");
		builder.OpenElement(228, "span");
		builder.AddAttribute(229, "class", "text-xs text-vapp-text-muted");
		builder.AddContent(230, _plexFontScaleDisplay);
		builder.AddContent(231, "%");
		builder.CloseElement();
		builder.CloseElement();
		builder.AddMarkupContent(232, "\n\t\t\t<div class=\"w-8\"></div>");
		builder.CloseElement();
		builder.CloseElement();
		builder.AddMarkupContent(233, "\n\n\t");

		// Tag text
		builder.OpenElement(234, "div");
		builder.AddAttribute(235, "class", "flex flex-row gap-2 items-center");
		builder.OpenElement(236, "label");
		builder.AddAttribute(237, "class", labelClass);
		builder.AddContent(238, Localizer["BrainPlexSettingsWidget.TagText"]);
		builder.AddContent(239, ":");
		builder.CloseElement();
		builder.AddMarkupContent(240, "\n\t\t");
		builder.OpenComponent<SelectDropDownControl>(241);
		builder.AddComponentParameter(242, "Options", (IEnumerable<SelectDropDownControl.SelectOption<object>>)_tagTextVisibilityOptions);
		builder.AddComponentParameter(243, "OnValueSelectedAsync", (Func<object, Task>)TagTextVisibilitySelectedAsync);
		builder.AddComponentParameter(244, "Label", Localizer[$"BrainPlexSettingsWidget.{BrainSettings.TagTextVisibility}"]);
		builder.CloseComponent();
		builder.CloseElement();
		builder.AddMarkupContent(245, "\n\n\t");

		// Tag icons
		builder.OpenElement(246, "div");
		builder.AddAttribute(247, "class", "flex flex-row gap-2 items-center");
		builder.OpenElement(248, "label");
		builder.AddAttribute(249, "class", labelClass);
		builder.AddContent(250, Localizer["BrainPlexSettingsWidget.TagIcons"]);
		builder.AddContent(251, ":");
		builder.CloseElement();
		builder.AddMarkupContent(252, "\n\t\t");
		builder.OpenComponent<SelectDropDownControl>(253);
		builder.AddComponentParameter(254, "Options", (IEnumerable<SelectDropDownControl.SelectOption<object>>)_tagIconVisibilityOptions);
		builder.AddComponentParameter(255, "OnValueSelectedAsync", (Func<object, Task>)TagIconVisibilitySelectedAsync);
		builder.AddComponentParameter(256, "Label", Localizer[$"BrainPlexSettingsWidget.{BrainSettings.TagIconVisibility}"]);
		builder.CloseComponent();
		builder.CloseElement();
		builder.AddMarkupContent(257, "\n\n\t");

		// Appearance
		builder.OpenElement(258, "div");
		builder.AddAttribute(259, "class", "text-base font-bold pt-1");
		builder.AddContent(260, Localizer["BrainPlexSettingsWidget.Appearance"]);
		builder.CloseElement();
		builder.AddMarkupContent(261, "\n\n\t");

		builder.OpenElement(262, "label");
		builder.AddAttribute(263, "class", "radio-check-label");
		builder.OpenElement(264, "input");
		builder.AddAttribute(265, "type", "checkbox");
		builder.AddAttribute(266, "class", "checkbox");
		// Each checkbox carries two handlers: onclick persists the negation of the stored flag
		// through the toggle method, and the onchange binder writes the checked state straight
		// onto the BrainSettings object; SetUpdatesAttributeName tells the renderer that onchange
		// updates checked.
		builder.AddAttribute(267, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, ToggleHideNoteIconsAsync));
		builder.AddAttribute(268, "checked", BindConverter.FormatValue(BrainSettings.HideNoteIconsInPlex));
		builder.AddAttribute(269, "onchange", EventCallback.Factory.CreateBinder(this, (bool value) => BrainSettings.HideNoteIconsInPlex = value, BrainSettings.HideNoteIconsInPlex));
		builder.SetUpdatesAttributeName("checked");
		builder.CloseElement();
		builder.AddContent(270, Localizer["BrainPlexSettingsWidget.HideNoteIcons"]);
		builder.CloseElement();
		builder.AddMarkupContent(271, "\n\t");

		builder.OpenElement(272, "label");
		builder.AddAttribute(273, "class", "radio-check-label");
		builder.OpenElement(274, "input");
		builder.AddAttribute(275, "type", "checkbox");
		builder.AddAttribute(276, "class", "checkbox");
		builder.AddAttribute(277, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, ToggleHideAttachmentCountAsync));
		builder.AddAttribute(278, "checked", BindConverter.FormatValue(BrainSettings.HideAttachmentCountInPlex));
		builder.AddAttribute(279, "onchange", EventCallback.Factory.CreateBinder(this, (bool value) => BrainSettings.HideAttachmentCountInPlex = value, BrainSettings.HideAttachmentCountInPlex));
		builder.SetUpdatesAttributeName("checked");
		builder.CloseElement();
		builder.AddContent(280, Localizer["BrainPlexSettingsWidget.HideAttachmentCount"]);
		builder.CloseElement();
		builder.AddMarkupContent(281, "\n\t");

		builder.OpenElement(282, "label");
		builder.AddAttribute(283, "class", "radio-check-label");
		builder.OpenElement(284, "input");
		builder.AddAttribute(285, "type", "checkbox");
		builder.AddAttribute(286, "class", "checkbox");
		builder.AddAttribute(287, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, ToggleContextSensitiveThoughtNamesAsync));
		builder.AddAttribute(288, "checked", BindConverter.FormatValue(BrainSettings.ContextSensitiveThoughtNames));
		builder.AddAttribute(289, "onchange", EventCallback.Factory.CreateBinder(this, (bool value) => BrainSettings.ContextSensitiveThoughtNames = value, BrainSettings.ContextSensitiveThoughtNames));
		builder.SetUpdatesAttributeName("checked");
		builder.CloseElement();
		builder.AddContent(290, Localizer["BrainPlexSettingsWidget.ContextSensitiveThoughtNames"]);
		builder.CloseElement();

		builder.CloseElement();
	}

	/// <summary>
	/// A cascaded InteractionContext supplies the BrainContext directly and takes precedence even
	/// if EffectiveBrainInfo is also cascaded. Otherwise EffectiveBrainInfo is required and the
	/// context is loaded. A missing brain info or a null load result throws.
	/// </summary>
	protected override async Task InitializeAsync()
	{
		if (InteractionContext != null)
		{
			_brainContext = InteractionContext.BrainContext;
			// Only this path initializes the interaction manager; the standalone path never does.
			InteractionManager.Initialize(InteractionContext);
		}
		else
		{
			if (EffectiveBrainInfo == null)
				throw new ArgumentNullException(nameof(EffectiveBrainInfo), "EffectiveBrainInfo must be provided when InteractionContext is not set.");
			// Loaded by client id, user id and brain id; a null result throws just below.
			_brainContext = await BrainProvider.TryGetBrainContextAsync(ClientInfo.ClientId, ClientInfo.UserId, EffectiveBrainInfo.Id);
			if (_brainContext == null)
				throw new InvalidOperationException("BrainContext could not be retrieved.");
		}

		// Options follow the order of Enum.GetValues, which is sorted by underlying value, and
		// each label is localized under BrainPlexSettingsWidget.<name>.
		foreach (SortMethod sm in Enum.GetValues(typeof(SortMethod)))
			_thoughtSortOptions.Add(new SelectDropDownControl.SelectOption<object>(Localizer[$"BrainPlexSettingsWidget.{sm}"], sm));

		foreach (NavLocation nl in Enum.GetValues(typeof(NavLocation)))
		{
			// Notes is left out of the location choices.
			if (nl == NavLocation.Notes)
				continue;
			_navLocationOptions.Add(new SelectDropDownControl.SelectOption<object>(Localizer[$"BrainPlexSettingsWidget.{nl}"], nl));
		}

		foreach (TagTextVisibility ttv in Enum.GetValues(typeof(TagTextVisibility)))
			_tagTextVisibilityOptions.Add(new SelectDropDownControl.SelectOption<object>(Localizer[$"BrainPlexSettingsWidget.{ttv}"], ttv));

		foreach (TagIconVisibility tiv in Enum.GetValues(typeof(TagIconVisibility)))
			_tagIconVisibilityOptions.Add(new SelectDropDownControl.SelectOption<object>(Localizer[$"BrainPlexSettingsWidget.{tiv}"], tiv));

		// Seeds the display fields from the stored settings so the labels match the sliders on
		// first render; with no settings only the font scale gets a default of 100 and the rest
		// stay 0.
		if (BrainSettings != null)
		{
			_plexWidthDisplay = BrainSettings.PlexColumnWidth;
			_plexSpacingDisplay = BrainSettings.PlexThoughtSpacing;
			_animationSpeedDisplay = BrainSettings.AnimationSpeed;
			_wanderDelayDisplay = BrainSettings.WanderDelay;
			_plexFontScaleDisplay = BrainSettings.PlexFontScalePercent;
		}
		else
		{
			_plexFontScaleDisplay = 100;
		}
	}

	/// <summary>
	/// Runs on each parameter update and copies the stored font scale into the display, dropping
	/// any dragged value that was not yet saved; the labels of the other sliders are not refreshed
	/// here.
	/// </summary>
	protected override void OnParametersSet()
	{
		if (BrainSettings != null)
		{
			int actual = BrainSettings.PlexFontScalePercent;
			if (_plexFontScaleDisplay != actual)
			{
				_plexFontScaleDisplay = actual;
			}
		}

		base.OnParametersSet();
	}

	private async Task ToggleForceLayoutAsync()
	{
		await SetBrainSettingAsync(BrainSettingKey.Force_Layout, (!BrainSettings.ForceLayout).ToString().ToLower());
		if (OnRefreshPage != null)
			await OnRefreshPage();
	}

	private async Task ToggleGatherThoughtsAsync()
	{
		await SetBrainSettingAsync(BrainSettingKey.Gather_Thoughts, (!BrainSettings.GatherThoughts).ToString().ToLower());
		if (OnRefreshPage != null)
			await OnRefreshPage();
	}

	private async Task TagTextVisibilitySelectedAsync(object selectedValue)
	{
		// The boxed value from the drop-down is cast back to the enum and stored by its name.
		TagTextVisibility newPref = (TagTextVisibility)selectedValue;
		await SetBrainSettingAsync(BrainSettingKey.Tag_Text_Visibility, newPref.ToString());
		if (OnRefreshPage != null)
			await OnRefreshPage();
	}

	private async Task TagIconVisibilitySelectedAsync(object selectedValue)
	{
		TagIconVisibility newPref = (TagIconVisibility)selectedValue;
		await SetBrainSettingAsync(BrainSettingKey.Tag_Icon_Visibility, newPref.ToString());
		if (OnRefreshPage != null)
			await OnRefreshPage();
	}

	private async Task ToggleHideNoteIconsAsync()
	{
		// Stores the negation of the current flag as lowercase text, "true" or "false", and asks
		// the page to refresh only after the save has completed.
		await SetBrainSettingAsync(BrainSettingKey.HideNoteIconsInPlex, (!BrainSettings.HideNoteIconsInPlex).ToString().ToLower());
		if (OnRefreshPage != null)
			await OnRefreshPage();
	}

	private async Task ToggleHideAttachmentCountAsync()
	{
		await SetBrainSettingAsync(BrainSettingKey.HideAttachmentCountInPlex, (!BrainSettings.HideAttachmentCountInPlex).ToString().ToLower());
		if (OnRefreshPage != null)
			await OnRefreshPage();
	}



	private async Task ToggleContextSensitiveThoughtNamesAsync()
	{
		await SetBrainSettingAsync(BrainSettingKey.Context_Sensitive_Thought_Names, (!BrainSettings.ContextSensitiveThoughtNames).ToString().ToLower());
		if (OnRefreshPage != null)
			await OnRefreshPage();
	}

	private async Task ThoughtSortMethodSelectedAsync(object selectedValue)
	{
		SortMethod newSortMethod = (SortMethod)selectedValue;
		// Unlike the tag visibility settings, the sort method is stored as the enum's integer
		// value rather than its name.
		await SetBrainSettingAsync(BrainSettingKey.ThoughtSortMethod, ((int)newSortMethod).ToString());
		if (OnRefreshPage != null)
			await OnRefreshPage();
	}

	private async Task SetAnimationSpeedAsync(ChangeEventArgs e)
	{
		// Runs on change, not on each input; a value that fails to parse is dropped silently.
		// Parsing and formatting use the current culture, and no page refresh follows.
		if (float.TryParse(e.Value?.ToString(), out float speed))
		{
			await SetBrainSettingAsync(BrainSettingKey.Animation_Speed, speed.ToString());
		}
	}

	private async Task SetWanderDelayAsync(ChangeEventArgs e)
	{
		// Mirrors SetAnimationSpeedAsync for the wander delay key, also without a page refresh.
		if (float.TryParse(e.Value?.ToString(), out float delay))
		{
			await SetBrainSettingAsync(BrainSettingKey.Wander_Delay, delay.ToString());
		}
	}

	private void OnPlexFontScaleInput(ChangeEventArgs e)
	{
		if (!int.TryParse(e.Value?.ToString(), out int scale))
			return;
		// Only updates the label; clamping goes through NormalizePlexFontScalePercent, so the
		// label shows the same value that SetPlexFontScaleAsync would store.
		int clamped = BrainSettings.NormalizePlexFontScalePercent(scale);
		_plexFontScaleDisplay = clamped;
	}

	/// <summary>Stores the normalized percentage together with the nearest <see cref="PlexFontSize"/> preset.</summary>
	private async Task SetPlexFontScaleAsync(ChangeEventArgs e)
	{
		if (!int.TryParse(e.Value?.ToString(), out int scale))
			return;
		int clamped = BrainSettings.NormalizePlexFontScalePercent(scale);
		PlexFontSize preset = BrainSettings.GetPresetForPlexFontScalePercent(clamped);
		// Both keys go in one batch so the percentage and its preset are saved by a single
		// SetBrainSettingsAsync call; the percentage uses the invariant culture and the preset is
		// stored by enum name.
		Dictionary<BrainSettingKey, string> batch = new Dictionary<BrainSettingKey, string>
		{
			[BrainSettingKey.Plex_Font_Scale] = clamped.ToString(CultureInfo.InvariantCulture),
			[BrainSettingKey.Plex_Font_Size] = preset.ToString(),
		};
		await SetBrainSettingsAsync(batch);
		if (OnRefreshPage != null)
			await OnRefreshPage();
	}

	/// <summary>
	/// Creates the column-width preview timer once and reuses it. With AutoReset false it fires
	/// once per Start, and because OnPlexColumnWidthInput stops and restarts it on every input, the
	/// preview goes out 125 ms after the latest input rather than at a steady rate.
	/// </summary>
	private void EnsurePlexWidthThrottle()
	{
		if (_plexWidthThrottleTimer != null)
			return;
		_plexWidthThrottleTimer = new System.Timers.Timer(125d);
		_plexWidthThrottleTimer.AutoReset = false;
		_plexWidthThrottleTimer.Elapsed += async (_, _) =>
		{
			// Reads the latest pending width when the timer fires and scales it by the font
			// percent, or by 100 when settings are absent: a width of 240 at 150% sends 360.
			double pending = _plexWidthPending;
			int cardScale = BrainSettings?.PlexFontScalePercent ?? 100;
			double scaled = pending * cardScale / 100.0;
			try
			{
				// Elapsed runs on a thread-pool thread, so the JS call is marshalled onto the
				// component's dispatcher with InvokeAsync; any exception from it is swallowed by
				// the empty catch.
				await InvokeAsync(async () =>
				{
					await VulcanJS.PlexAnimatorInvokeVoidAsync("setMinColumnWidth", scaled);
				});
			}
			catch { }
		};
	}

	private void OnPlexColumnWidthInput(ChangeEventArgs e)
	{
		if (!double.TryParse(e.Value?.ToString(), out double width))
			return;
		// Clamps to the slider's 40..600 range, e.g. 700 becomes 600 and 25 becomes 40.
		double clamped = Math.Max(40, Math.Min(600, width));
		_plexWidthDisplay = clamped;

		EnsurePlexWidthThrottle();
		_plexWidthPending = clamped;
		// Stopping before starting restarts the 125 ms countdown from this input.
		_plexWidthThrottleTimer.Stop();
		_plexWidthThrottleTimer.Start();
		// Cancels the previous pending save so that only the last value in a burst is persisted;
		// each input gets its own token source, which its task captures.
		_plexWidthSaveDebounceCts?.Cancel();
		CancellationTokenSource cts = new CancellationTokenSource();
		_plexWidthSaveDebounceCts = cts;
		_ = Task.Run(async () =>
		{
			try
			{
				// Task.Delay throws TaskCanceledException when a newer input cancels within 600
				// ms, and the catch below absorbs it; the IsCancellationRequested check covers a
				// cancel that lands just after the delay completes.
				await Task.Delay(600, cts.Token);
				if (cts.IsCancellationRequested) return;
				await InvokeAsync(async () =>
				{
					// Saved on the dispatcher with the invariant culture, e.g. "250", followed by
					// a page refresh.
					await SetBrainSettingAsync(BrainSettingKey.Plex_Column_Width, clamped.ToString(CultureInfo.InvariantCulture));
					if (OnRefreshPage != null)
						await OnRefreshPage();
				});
			}
			catch (TaskCanceledException) { }
		});
	}

	/// <summary>
	/// Maps a reference value to a CSS left percentage. normalized is its 0..1 position on the
	/// track, scaled to a span of 100 minus two thirds of the 10 offset and shifted by one third of
	/// it, so min lands at 3.33% and max at 96.67%. max must differ from min; every caller passes
	/// fixed, distinct bounds. top: -14px lifts the dot above the track.
	/// </summary>
	private string BuildTickLeftStyle(double defaultValue, double min, double max)
	{
		double normalized = (defaultValue - min) / (max - min);
		int offsetPercent = 10;
		double left = normalized * (100.0 - offsetPercent * 2.0 / 3.0) + offsetPercent / 3.0;
		return $"left: {left.ToCss()}%; top: -14px;";
	}

	/// <summary>
	/// Spacing counterpart of EnsurePlexWidthThrottle; the pending value goes to setThoughtSpacing
	/// without any font-scale adjustment.
	/// </summary>
	private void EnsureSpacingThrottle()
	{
		if (_spacingThrottleTimer != null)
			return;
		_spacingThrottleTimer = new System.Timers.Timer(125d);
		_spacingThrottleTimer.AutoReset = false;
		_spacingThrottleTimer.Elapsed += async (_, _) =>
		{
			double value = _spacingPending;
			try
			{
				await InvokeAsync(async () =>
				{
					await VulcanJS.PlexAnimatorInvokeVoidAsync("setThoughtSpacing", value);
				});
			}
			catch { }
		};
	}

	private void OnPlexThoughtSpacingInput(ChangeEventArgs e)
	{
		if (!double.TryParse(e.Value?.ToString(), out double value))
			return;
		// Clamps to 100..200 percent; the preview and save then follow the same timer and debounce
		// scheme as column width.
		double clamped = Math.Max(100, Math.Min(200, value));
		_plexSpacingDisplay = clamped;
		EnsureSpacingThrottle();
		_spacingPending = clamped;
		_spacingThrottleTimer.Stop();
		_spacingThrottleTimer.Start();
		_spacingSaveDebounceCts?.Cancel();
		CancellationTokenSource cts = new CancellationTokenSource();
		_spacingSaveDebounceCts = cts;
		_ = Task.Run(async () =>
		{
			try
			{
				await Task.Delay(600, cts.Token);
				if (cts.IsCancellationRequested) return;
				await InvokeAsync(async () =>
				{
					await SetBrainSettingAsync(BrainSettingKey.Plex_Thought_Spacing, clamped.ToString(CultureInfo.InvariantCulture));
					if (OnRefreshPage != null)
						await OnRefreshPage();
				});
			}
			catch (TaskCanceledException) { }
		});
	}

	/// <summary>
	/// Display only; the value is persisted later by SetAnimationSpeedAsync on change.
	/// </summary>
	private void OnAnimationSpeedInput(ChangeEventArgs e)
	{
		if (float.TryParse(e.Value?.ToString(), out float speed))
			_animationSpeedDisplay = speed;
	}

	/// <summary>
	/// Display only; the value is persisted later by SetWanderDelayAsync on change.
	/// </summary>
	private void OnWanderDelayInput(ChangeEventArgs e)
	{
		if (float.TryParse(e.Value?.ToString(), out float delay))
			_wanderDelayDisplay = delay;
	}

	/// <summary>
	/// Single-key wrapper used by every save handler except the font-scale save, which builds its
	/// own two-key batch.
	/// </summary>
	private async Task SetBrainSettingAsync(BrainSettingKey key, string value)
	{
		await SetBrainSettingsAsync(new Dictionary<BrainSettingKey, string> { [key] = value });
	}

	/// <summary>
	/// Persists the given setting(s). When an <see cref="InteractionContext"/>
	/// is available, delegates to its <c>SetBrainSettingsAsync</c>. Otherwise falls back to
	/// <see cref="VulcanClientInfo.SetBrainSettingsAsync"/>.
	/// </summary>
	private async Task SetBrainSettingsAsync(Dictionary<BrainSettingKey, string> settings)
	{
		if (InteractionContext != null)
			await InteractionContext.SetBrainSettingsAsync(settings, false);
		else
			await ClientInfo.SetBrainSettingsAsync(BrainContext, settings, TabState, false);
	}
}
