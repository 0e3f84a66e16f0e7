/*
 * Lets the user edit the plex view's theme through a cascading BrainThemePlexSettingsWidget, which
 * is the only source and target of every value shown here. BuildRenderTree draws a TabbedPanel
 * whose four tabs render the colors, wallpaper, font and options fragments, followed by two font
 * picker dialogs whose references are captured for later use. Initialize builds the font weight
 * choices and the tab list, then calls Update, which copies the current settings from the parent
 * widget into local fields. Each change handler first updates its local field, then saves through
 * ChangeSettingAsync, then re-renders. The sliders update only their display value while dragging
 * and save a clamped value when released.
 */
using VulcanShared.Model.Orion;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using WelreLio.Core;
using WelreLio.Core.Model;
using WelreLio.Sys;
using Venus;
using Venus.Controls;
using Venus.Controls.Tabs;
using Venus.Controls.Toolbar;
using Venus.Helpers;
using VulcanShared.Controls.Dialogs.Settings;
using Venus.Model;
using static Venus.Controls.SelectDropDownControl;

namespace VulcanShared.Controls;

public class CustomThemeWidget : VenusComponentBase
{
	/// <summary>
	/// Must be supplied before Initialize runs, because Update dereferences it to read every
	/// setting. All edits are written back through its ChangeSettingAsync.
	/// </summary>
	[CascadingParameter]
	public BrainThemePlexSettingsWidget BrainThemePlexSettingsWidget { get; set; }

	/// <summary>
	/// One rgb string per key in BrainSettings.ColorSettingKeys, filled by Update. The colors tab
	/// indexes it directly, so any key missing from it would throw KeyNotFoundException while
	/// rendering.
	/// </summary>
	private Dictionary<BrainSettingKey, string> _colorSettingsDict = new();

	/// <summary>
	/// Starting values only; Update overwrites both from the parent widget during Initialize.
	/// </summary>
	private string _currentFontName = "Roboto";
	private int _currentFontWeight = 400;
	/// <summary>
	/// Filled once in Initialize with the nine weights 100 to 900, each stored as a boxed int.
	/// </summary>
	private List<SelectOption<object>> _fontWeightOptions = new();

	private const string TabColors = "colors";
	private const string TabWallpaper = "wallpaper";
	private const string TabFont = "font";
	private const string TabOptions = "options";

	/// <summary>
	/// Because this field is static, the last selected tab is shared by every instance and outlives
	/// any single instance, so a newly created widget opens on the tab chosen last.
	/// </summary>
	private static string _activeTabId = TabColors;

	/// <summary>
	/// Stays null until Initialize builds it; BuildRenderTree passes it to the TabbedPanel as is.
	/// </summary>
	private List<TabInfo> _tabs;

	/// <summary>
	/// Both dialog references are set by the reference captures in BuildRenderTree, so they are
	/// null until the first render. For this reason the click handlers check them for null before
	/// use.
	/// </summary>
	private FontPickerDialog? _fontPickerDialog;
	private LocalFontPickerDialog? _localFontPickerDialog;
	/// <summary>
	/// Null or empty means no device font is chosen, and the font tab then shows a placeholder with
	/// no clear button.
	/// </summary>
	private string? _currentLocalFontName;

	/// <summary>
	/// Percent from 0 to 100. The slider's oninput handler changes it while dragging, and the value
	/// is saved only on change.
	/// </summary>
	private int _fillOpacityDisplay;
	private const int DEFAULT_FILL_OPACITY = 50;

	/// <summary>
	/// Stored in hundredths of a pixel, within 50 to 500. The label divides it by 100, so 150 shows
	/// as "1.5px".
	/// </summary>
	private int _linkThicknessDisplay;
	private const int DEFAULT_LINK_THICKNESS = 150;

	private int _linkOpacityDisplay;
	private const int DEFAULT_LINK_OPACITY = 60;

	/// <summary>
	/// True selects straight links and false selects curved ones; the two link style radios read it
	/// in opposite senses.
	/// </summary>
	private bool _straightLinks;

	private PlexBackgroundGradientStyle _backgroundGradientStyle;

	/// <summary>
	/// When IsVulcan is true, the font tab leaves out both the device font row and the explanation
	/// text.
	/// </summary>
	[Inject]
	private BackendPlatformInfo BackendPlatformInfo { get; set; } = default!;

	[Inject]
	private ILocalizer Localizer { get; set; } = default!;

	/// <summary>
	/// Sequence numbers here and in the tab fragments run on from one another and are fixed per
	/// source position, which Blazor's diffing relies on. The dialogs are rendered outside the tab
	/// panel, so they exist whichever tab is active.
	/// </summary>
	protected override void BuildRenderTree(RenderTreeBuilder builder)
	{
		builder.OpenElement(0, "div");
		builder.AddAttribute(1, "class", "flex flex-col gap-2 h-full");
		builder.OpenComponent<TabbedPanel>(2);
		builder.AddComponentParameter(3, "Tabs", _tabs);
		// The static _activeTabId is passed only as the initial tab. Later selections come back
		// through HandleTabSelected.
		builder.AddComponentParameter(4, "InitialSelectedTab", _activeTabId);
		builder.AddComponentParameter(5, "OnTabSelected", (Func<string, bool>)HandleTabSelected);
		builder.AddComponentParameter(6, "EqualWidthTabs", true);
		builder.AddComponentParameter(7, "HideLabelsAtSize", "");
		builder.AddComponentParameter(8, "HeightClass", "");
		builder.AddComponentParameter(9, "MaxWidthClass", "");
		builder.AddComponentParameter(10, "AdjustForSideBar", false);
		builder.AddComponentParameter(11, "BackgroundAttributes", "");
		builder.AddComponentParameter(12, "PaddingClass", "");
		builder.CloseComponent();
		builder.CloseElement(); // div
		builder.AddMarkupContent(13, "\n\n");

		builder.OpenComponent<FontPickerDialog>(14);
		builder.AddComponentParameter(15, "OnFontSelectedCallback", EventCallback.Factory.Create<string>(this, OnFontSelectedFromPicker));
		// This assignment runs after the render, which is why the dialog fields can be null when
		// an early click arrives.
		builder.AddComponentReferenceCapture(16, value => _fontPickerDialog = (FontPickerDialog)value);
		builder.CloseComponent();
		builder.AddMarkupContent(17, "\n\n");

		builder.OpenComponent<LocalFontPickerDialog>(18);
		builder.AddComponentParameter(19, "OnFontSelectedCallback", EventCallback.Factory.Create<string>(this, OnLocalFontSelectedFromPicker));
		builder.AddComponentReferenceCapture(20, value => _localFontPickerDialog = (LocalFontPickerDialog)value);
		builder.CloseComponent();
	}

	/// <summary>
	/// Draws one MenuControl per color key. Its button shows the localized label and a swatch, and
	/// its menu holds a ColorControl whose callback goes to SetColorAsync.
	/// </summary>
	private RenderFragment _colorsTabContent => builder =>
	{
		builder.OpenElement(21, "div");
		builder.AddAttribute(22, "class", "flex flex-col bg-vapp-elevated-1 grow border border-vapp-border-strong/75 h-full rounded-xl overflow-hidden");

		// Each iteration gets its own settingKey variable, so each lambda below binds the key of
		// its own row.
		foreach (var settingKey in BrainSettings.ColorSettingKeys)
		{
			// The background colours (centre and edges) are hidden while a wallpaper is set. Their
			// stored values are still loaded by Update and left untouched.
			if (!(BrainThemePlexSettingsWidget.IsWallpaperSet &&
			    (settingKey is BrainSettingKey.Plex_Color_BackgroundCenter or BrainSettingKey.Plex_Color_BackgroundTopBottom)))
			{
				// Every iteration reuses the same sequence numbers, so rows are matched by
				// position when the tree is diffed.
				builder.OpenComponent<MenuControl>(23);
				builder.AddComponentParameter(24, nameof(MenuControl.ButtonAnchorPoint), AnchorPoint.Bottom);
				builder.AddComponentParameter(25, nameof(MenuControl.MenuAnchorPoint), AnchorPoint.Top);
				builder.AddAttribute(26, nameof(MenuControl.ButtonFragment), (RenderFragment)(builder2 =>
				{
					builder2.OpenElement(27, "div");
					builder2.AddAttribute(28, "class",
						"flex flex-row place-items-center px-4 py-1 w-full hover:bg-vapp-elevated-2 transition duration-150 ease-out");
					builder2.AddAttribute(29, "role", "menuitem");
					builder2.AddAttribute(30, "tabindex", "-1");
					builder2.OpenElement(31, "div");
					builder2.AddAttribute(32, "class", "grow");
					builder2.AddContent(33, GetSettingLabel(settingKey));
					builder2.CloseElement();
					builder2.AddMarkupContent(34, "\n\t\t\t\t\t\t");
					builder2.OpenElement(35, "div");
					builder2.AddAttribute(36, "class", "grow-0 rounded w-8 h-4 border border-vapp-border");
					// The swatch colour is the stored rgb string written straight into an inline
					// style.
					builder2.AddAttribute(37, "style", "background-color: " + _colorSettingsDict[settingKey]);
					builder2.CloseElement();
					builder2.CloseElement();
				}));
				builder.AddAttribute(38, nameof(MenuControl.MenuFragment), (RenderFragment)(builder2 =>
				{
					builder2.OpenElement(39, "div");
					builder2.AddAttribute(40, "class",
						"w-fit px-2 py-1 popup-window divide-y divide-vapp-border focus:outline-none");
					builder2.AddAttribute(41, "role", "none");
					builder2.OpenComponent<ColorControl>(42);
					builder2.AddComponentParameter(43, "CurrentColor", _colorSettingsDict[settingKey]);
					// The ColorControl passes the chosen colour and its close flag, and both are
					// forwarded to SetColorAsync unchanged.
					builder2.AddComponentParameter(44, "OnColorSetAsync", (Func<string, bool, Task>)(async (col, shouldClose) =>
					{
						await SetColorAsync(settingKey, col, shouldClose);
					}));
					builder2.CloseComponent();
					builder2.CloseElement(); // div
				}));
				builder.CloseComponent();
			}
		}

		builder.CloseElement(); // div
	};

	private RenderFragment _wallpaperTabContent => builder =>
	{
		// The cascading widget is passed on explicitly as a parameter.
		builder.OpenComponent<BrainThemeWallpaperOptionsWidget>(45);
		builder.AddComponentParameter(46, nameof(BrainThemeWallpaperOptionsWidget.BrainThemePlexSettingsWidget), BrainThemePlexSettingsWidget);
		builder.CloseComponent();
	};

	/// <summary>
	/// Builds the universal font row, the device font row and the weight row. The device font row
	/// and the explanation are left out when IsVulcan is true.
	/// </summary>
	private RenderFragment _fontTabContent => builder =>
	{
		builder.OpenElement(47, "div");
		builder.AddAttribute(48, "class", "flex flex-col gap-5 pt-2");

		// Font selection row
		builder.OpenElement(49, "div");
		builder.AddAttribute(50, "class", "flex flex-row gap-2 items-center");
		builder.OpenElement(51, "label");
		builder.AddAttribute(52, "class", "text-sm w-28 text-right");
		builder.AddContent(53, Localizer["BrainThemePlexSettingsWidget.UniversalFont"]);
		builder.AddContent(54, ":");
		builder.CloseElement();
		builder.AddMarkupContent(55, "\n\t\t\t");
		builder.OpenElement(56, "span");
		builder.AddAttribute(57, "class", "text-sm flex-1");
		// The name is rendered in its own typeface as a preview.
		builder.AddAttribute(58, "style", "font-family: '" + _currentFontName + "'");
		builder.AddContent(59, _currentFontName);
		builder.CloseElement();
		builder.AddMarkupContent(60, "\n\t\t\t");
		builder.OpenComponent<CompactButton>(61);
		builder.AddComponentParameter(62, "Label", Localizer["BrainThemePlexSettingsWidget.FontSelect"]);
		builder.AddComponentParameter(63, "ShowLabel", true);
		builder.AddComponentParameter(64, "ShowOutline", true);
		builder.AddComponentParameter(65, "OnClickCallback", EventCallback.Factory.Create(this, OnFontClick));
		builder.CloseComponent();
		builder.CloseElement();

		// Local device font selection row
		if (!BackendPlatformInfo.IsVulcan)
		{
			builder.OpenElement(66, "div");
			builder.AddAttribute(67, "class", "flex flex-row gap-2 items-center");
			builder.OpenElement(68, "label");
			builder.AddAttribute(69, "class", "text-sm w-28 text-right");
			builder.AddContent(70, Localizer["BrainThemePlexSettingsWidget.DeviceFont"]);
			builder.AddContent(71, ":");
			builder.CloseElement();
			// One check picks the font name or the placeholder. The second check below adds the
			// clear button only when a device font is set.
			if (!string.IsNullOrEmpty(_currentLocalFontName))
			{
				builder.OpenElement(72, "span");
				builder.AddAttribute(73, "class", "text-sm flex-1");
				builder.AddAttribute(74, "style", "font-family: '" + _currentLocalFontName + "'");
				builder.AddContent(75, _currentLocalFontName);
				builder.CloseElement();
			}
			else
			{
				builder.OpenElement(76, "span");
				builder.AddAttribute(77, "class", "text-sm text-vapp-text-dim italic flex-1");
				builder.AddContent(78, Localizer["BrainThemePlexSettingsWidget.DeviceFontNone"]);
				builder.CloseElement();
			}
			if (!string.IsNullOrEmpty(_currentLocalFontName))
			{
				builder.OpenComponent<CompactButton>(79);
				builder.AddComponentParameter(80, "FAIcon", "xmark");
				builder.AddComponentParameter(81, "Tooltip", Localizer["BrainThemePlexSettingsWidget.DeviceFontClear"]);
				builder.AddComponentParameter(82, "ShowOutline", true);
				builder.AddComponentParameter(83, "OnClickCallback", EventCallback.Factory.Create(this, OnClearLocalFont));
				builder.CloseComponent();
			}
			builder.OpenComponent<CompactButton>(84);
			builder.AddComponentParameter(85, "Label", Localizer["BrainThemePlexSettingsWidget.FontSelect"]);
			builder.AddComponentParameter(86, "ShowLabel", true);
			builder.AddComponentParameter(87, "ShowOutline", true);
			builder.AddComponentParameter(88, "OnClickCallback", EventCallback.Factory.Create(this, OnLocalFontClick));
			builder.CloseComponent();
			builder.CloseElement();
		}

		// Weight selection row
		builder.OpenElement(89, "div");
		builder.AddAttribute(90, "class", "flex flex-row gap-2 items-center");
		builder.OpenElement(91, "label");
		builder.AddAttribute(92, "class", "text-sm w-28 text-right");
		builder.AddContent(93, Localizer["BrainThemePlexSettingsWidget.FontWeight"]);
		builder.AddContent(94, ":");
		builder.CloseElement();
		builder.AddMarkupContent(95, "\n\t\t\t");
		builder.OpenComponent<SelectDropDownControl>(96);
		// The options carry boxed ints, and OnFontWeightChanged relies on that when it casts the
		// selected value.
		builder.AddComponentParameter(97, "Options", _fontWeightOptions);
		builder.AddComponentParameter(98, "OnValueSelectedAsync", (Func<object, Task>)OnFontWeightChanged);
		// The label is worked out from the current weight each render, so 400 shows "400 -
		// Regular".
		builder.AddComponentParameter(99, "Label", GetFontWeightLabel(_currentFontWeight));
		builder.CloseComponent();
		builder.CloseElement();

		// Explanation text
		if (!BackendPlatformInfo.IsVulcan)
		{
			builder.OpenElement(100, "div");
			builder.AddAttribute(101, "class", "text-xs text-vapp-text-muted leading-relaxed");
			builder.AddContent(102, Localizer["BrainThemePlexSettingsWidget.FontExplanation"]);
			builder.CloseElement();
		}

		builder.CloseElement(); // div
	};

	/// <summary>
	/// Builds the gradient style radios, the fill opacity slider, the link thickness and link
	/// opacity sliders, and the link style radios.
	/// </summary>
	private RenderFragment _optionsTabContent => builder =>
	{
		builder.OpenElement(103, "div");
		builder.AddAttribute(104, "class", "flex flex-col gap-3 pt-2");

		// Background Gradient Style section
		builder.OpenElement(105, "div");
		builder.AddAttribute(106, "class", "text-base font-bold pt-1");
		builder.AddContent(107, Localizer["BrainThemePlexSettingsWidget.BackgroundGradient"]);
		builder.CloseElement();
		builder.AddMarkupContent(108, "\n\t\t");


		builder.OpenElement(109, "div");
		builder.AddAttribute(110, "class", "flex flex-row gap-2 items-center");
		builder.OpenElement(111, "label");
		builder.AddAttribute(112, "class", "flex items-center gap-1 cursor-pointer ml-2");
		builder.OpenElement(113, "input");
		builder.AddAttribute(114, "type", "radio");
		// Radios sharing a name form one group. Their checked state is worked out from
		// _backgroundGradientStyle each render, so a re-render always shows the stored style.
		builder.AddAttribute(115, "name", "background-gradient-style");
		builder.AddAttribute(116, "checked", _backgroundGradientStyle == PlexBackgroundGradientStyle.Radial);
		// The lambda ignores the event arguments. It fires when this radio becomes checked, so the
		// style it passes is always the one the radio stands for.
		builder.AddAttribute(117, "onchange", EventCallback.Factory.Create<ChangeEventArgs>(this, () => SetBackgroundGradientStyleAsync(PlexBackgroundGradientStyle.Radial)));
		builder.CloseElement();
		builder.AddMarkupContent(118, "\n\t\t\t\t");
		builder.OpenElement(119, "span");
		builder.AddAttribute(120, "class", "text-sm");
		builder.AddContent(121, Localizer["BrainThemePlexSettingsWidget.BackgroundGradientRadial"]);
		builder.CloseElement();
		builder.CloseElement();
		builder.AddMarkupContent(122, "\n\t\t\t");
		builder.OpenElement(123, "label");
		builder.AddAttribute(124, "class", "flex items-center gap-1 cursor-pointer ml-3");
		builder.OpenElement(125, "input");
		builder.AddAttribute(126, "type", "radio");
		builder.AddAttribute(127, "name", "background-gradient-style");
		builder.AddAttribute(128, "checked", _backgroundGradientStyle == PlexBackgroundGradientStyle.Horizontal);
		builder.AddAttribute(129, "onchange", EventCallback.Factory.Create<ChangeEventArgs>(this, () => SetBackgroundGradientStyleAsync(PlexBackgroundGradientStyle.Horizontal)));
		builder.CloseElement();
		builder.AddMarkupContent(130, "\n\t\t\t\t");
		builder.OpenElement(131, "span");
		builder.AddAttribute(132, "class", "text-sm");
		builder.AddContent(133, Localizer["BrainThemePlexSettingsWidget.BackgroundGradientHorizontal"]);
		builder.CloseElement();
		builder.CloseElement();
		builder.CloseElement(); // div row

		builder.AddMarkupContent(134, "\n\n\t\t");

		// Plex Visuals Section
		builder.OpenElement(135, "div");
		builder.AddAttribute(136, "class", "text-base font-bold pt-1");
		builder.AddContent(137, Localizer["BrainThemePlexSettingsWidget.FillOpacity"]);
		builder.CloseElement();
		builder.AddMarkupContent(138, "\n\t\t");

		// Fill Opacity Slider
		builder.OpenElement(139, "div");
		builder.AddAttribute(140, "class", "flex flex-col gap-0");
		builder.OpenElement(141, "div");
		builder.AddAttribute(142, "class", "flex flex-row gap-2 items-center");
		builder.OpenElement(143, "label");
		builder.AddAttribute(144, "class", "text-sm w-20 text-right");
		builder.AddContent(145, Localizer["BrainThemePlexSettingsWidget.FillOpacityLabel"]);
		builder.AddContent(146, ":");
		builder.CloseElement();
		builder.AddMarkupContent(147, "\n\t\t\t\t");
		builder.AddMarkupContent(148, "<span class=\"w-8 flex items-center justify-center\"><i class=\"fas fa-eye-slash text-xs\"></i></span>\n\t\t\t\t");
		builder.OpenElement(149, "div");
		builder.AddAttribute(150, "class", "relative w-full flex-1 flex items-center");
		builder.OpenElement(151, "input");
		builder.AddAttribute(152, "class", "w-full relative z-10");
		builder.AddAttribute(153, "type", "range");
		builder.AddAttribute(154, "min", "0");
		builder.AddAttribute(155, "max", "100");
		builder.AddAttribute(156, "step", "5");
		// The value is bound one way. oninput updates _fillOpacityDisplay so the percent label
		// follows the drag, and onchange, fired on release, saves the value.
		builder.AddAttribute(157, "value", _fillOpacityDisplay);
		builder.AddAttribute(158, "oninput", EventCallback.Factory.Create<ChangeEventArgs>(this, OnFillOpacityInput));
		builder.AddAttribute(159, "onchange", EventCallback.Factory.Create<ChangeEventArgs>(this, SetFillOpacityAsync));
		builder.CloseElement();
		builder.AddMarkupContent(160, "\n\t\t\t\t\t");
		builder.OpenElement(161, "div");
		builder.AddAttribute(162, "class", "pointer-events-none absolute inset-0 z-0");
		builder.OpenElement(163, "div");
		builder.AddAttribute(164, "class", "absolute -translate-x-1/2");
		// Places a dot on the track at the default of 50 within 0 to 100; BuildTickLeftStyle turns
		// this into 50%.
		builder.AddAttribute(165, "style", BuildTickLeftStyle(50, 0, 100));
		builder.AddMarkupContent(166, "<div class=\"bg-vapp-text-muted rounded-full\" style=\"width:6px;height:6px;\"></div>");
		builder.CloseElement();
		builder.CloseElement();
		builder.CloseElement();
		builder.AddMarkupContent(167, "\n\t\t\t\t");
		builder.AddMarkupContent(168, "<span class=\"w-8 flex items-center justify-center\"><i class=\"fas fa-eye\"></i></span>");
		builder.CloseElement();
		builder.AddMarkupContent(169, "\n\t\t\t");
		builder.OpenElement(170, "div");
		builder.AddAttribute(171, "class", "flex flex-row gap-2");
		builder.AddMarkupContent(172, "<div class=\"w-20\"></div>\n\t\t\t\t<div class=\"w-8\"></div>\n\t\t\t\t");
		builder.OpenElement(173, "div");
		builder.AddAttribute(174, "class", "flex-1 text-center");
		builder.OpenElement(175, "span");
		builder.AddAttribute(176, "class", "text-xs text-vapp-text-muted");
		builder.AddContent(177, _fillOpacityDisplay);
		builder.AddContent(178, "%");
		builder.CloseElement();
		builder.CloseElement();
		builder.AddMarkupContent(179, "\n\t\t\t\t<div class=\"w-8\"></div>");
		builder.CloseElement();
		builder.CloseElement(); // div

		builder.AddMarkupContent(180, "\n\n\t\t");

		// Plex Links Section
		builder.OpenElement(181, "div");
		builder.AddAttribute(182, "class", "text-base font-bold pt-1");
		builder.AddContent(183, Localizer["BrainThemePlexSettingsWidget.Links"]);
		builder.CloseElement();
		builder.AddMarkupContent(184, "\n\t\t");

		// Link Thickness Slider
		builder.OpenElement(185, "div");
		builder.AddAttribute(186, "class", "flex flex-col gap-0");
		builder.OpenElement(187, "div");
		builder.AddAttribute(188, "class", "flex flex-row gap-2 items-center");
		builder.OpenElement(189, "label");
		builder.AddAttribute(190, "class", "text-sm w-20 text-right");
		builder.AddContent(191, Localizer["BrainThemePlexSettingsWidget.LinkThickness"]);
		builder.AddContent(192, ":");
		builder.CloseElement();
		builder.AddMarkupContent(193, "\n\t\t\t\t");
		builder.AddMarkupContent(194, "<span class=\"w-8 flex items-center justify-center\"><i class=\"fas fa-dash text-xs\"></i></span>\n\t\t\t\t");
		builder.OpenElement(195, "div");
		builder.AddAttribute(196, "class", "relative w-full flex-1 flex items-center");
		builder.OpenElement(197, "input");
		builder.AddAttribute(198, "class", "w-full relative z-10");
		builder.AddAttribute(199, "type", "range");
		builder.AddAttribute(200, "min", "50");
		builder.AddAttribute(201, "max", "500");
		builder.AddAttribute(202, "step", "25");
		builder.AddAttribute(203, "value", _linkThicknessDisplay);
		builder.AddAttribute(204, "oninput", EventCallback.Factory.Create<ChangeEventArgs>(this, OnLinkThicknessInput));
		builder.AddAttribute(205, "onchange", EventCallback.Factory.Create<ChangeEventArgs>(this, SetLinkThicknessAsync));
		builder.CloseElement();
		builder.AddMarkupContent(206, "\n\t\t\t\t\t");
		builder.OpenElement(207, "div");
		builder.AddAttribute(208, "class", "pointer-events-none absolute inset-0 z-0");
		builder.OpenElement(209, "div");
		builder.AddAttribute(210, "class", "absolute -translate-x-1/2");
		// The default dot for thickness sits at 150 within 50 to 500, which works out to about
		// 24.07% across the track.
		builder.AddAttribute(211, "style", BuildTickLeftStyle(150, 50, 500));
		builder.AddMarkupContent(212, "<div class=\"bg-vapp-text-muted rounded-full\" style=\"width:6px;height:6px;\"></div>");
		builder.CloseElement();
		builder.CloseElement();
		builder.CloseElement();
		builder.AddMarkupContent(213, "\n\t\t\t\t");
		builder.AddMarkupContent(214, "<span class=\"w-8 flex items-center justify-center\"><i class=\"fas fa-rectangle text-xs\"></i></span>");
		builder.CloseElement();
		builder.AddMarkupContent(215, "\n\t\t\t");
		builder.OpenElement(216, "div");
		builder.AddAttribute(217, "class", "flex flex-row gap-2");
		builder.AddMarkupContent(218, "<div class=\"w-20\"></div>\n\t\t\t\t<div class=\"w-8\"></div>\n\t\t\t\t");
		builder.OpenElement(219, "div");
		builder.AddAttribute(220, "class", "flex-1 text-center");
		builder.OpenElement(221, "span");
		builder.AddAttribute(222, "class", "text-xs text-vapp-text-muted");
		// The "0.##" format drops trailing zeros, so 150 shows "1.5", 125 shows "1.25" and 200
		// shows "2".
		builder.AddContent(223, (_linkThicknessDisplay / 100.0).ToString("0.##"));
		builder.AddContent(224, "px");
		builder.CloseElement();
		builder.CloseElement();
		builder.AddMarkupContent(225, "\n\t\t\t\t<div class=\"w-8\"></div>");
		builder.CloseElement();
		builder.CloseElement(); // div

		builder.AddMarkupContent(226, "\n\t\t");

		// Link Opacity Slider
		builder.OpenElement(227, "div");
		builder.AddAttribute(228, "class", "flex flex-col gap-0");
		builder.OpenElement(229, "div");
		builder.AddAttribute(230, "class", "flex flex-row gap-2 items-center");
		builder.OpenElement(231, "label");
		builder.AddAttribute(232, "class", "text-sm w-20 text-right");
		builder.AddContent(233, Localizer["BrainThemePlexSettingsWidget.LinkOpacity"]);
		builder.AddContent(234, ":");
		builder.CloseElement();
		builder.AddMarkupContent(235, "\n\t\t\t\t");
		builder.AddMarkupContent(236, "<span class=\"w-8 flex items-center justify-center\"><i class=\"fas fa-eye-slash text-xs\"></i></span>\n\t\t\t\t");
		builder.OpenElement(237, "div");
		builder.AddAttribute(238, "class", "relative w-full flex-1 flex items-center");
		builder.OpenElement(239, "input");
		builder.AddAttribute(240, "class", "w-full relative z-10");
		builder.AddAttribute(241, "type", "range");
		builder.AddAttribute(242, "min", "0");
		builder.AddAttribute(243, "max", "100");
		builder.AddAttribute(244, "step", "5");
		builder.AddAttribute(245, "value", _linkOpacityDisplay);
		builder.AddAttribute(246, "oninput", EventCallback.Factory.Create<ChangeEventArgs>(this, OnLinkOpacityInput));
		builder.AddAttribute(247, "onchange", EventCallback.Factory.Create<ChangeEventArgs>(this, SetLinkOpacityAsync));
		builder.CloseElement();
		builder.AddMarkupContent(248, "\n\t\t\t\t\t");
		builder.OpenElement(249, "div");
		builder.AddAttribute(250, "class", "pointer-events-none absolute inset-0 z-0");
		builder.OpenElement(251, "div");
		builder.AddAttribute(252, "class", "absolute -translate-x-1/2");
		// The default dot for link opacity sits at 60 within 0 to 100, which gives about 59.33%.
		builder.AddAttribute(253, "style", BuildTickLeftStyle(60, 0, 100));
		builder.AddMarkupContent(254, "<div class=\"bg-vapp-text-muted rounded-full\" style=\"width:6px;height:6px;\"></div>");
		builder.CloseElement();
		builder.CloseElement();
		builder.CloseElement();
		builder.AddMarkupContent(255, "\n\t\t\t\t");
		builder.AddMarkupContent(256, "<span class=\"w-8 flex items-center justify-center\"><i class=\"fas fa-eye\"></i></span>");
		builder.CloseElement();
		builder.AddMarkupContent(257, "\n\t\t\t");
		builder.OpenElement(258, "div");
		builder.AddAttribute(259, "class", "flex flex-row gap-2");
		builder.AddMarkupContent(260, "<div class=\"w-20\"></div>\n\t\t\t\t<div class=\"w-8\"></div>\n\t\t\t\t");
		builder.OpenElement(261, "div");
		builder.AddAttribute(262, "class", "flex-1 text-center");
		builder.OpenElement(263, "span");
		builder.AddAttribute(264, "class", "text-xs text-vapp-text-muted");
		builder.AddContent(265, _linkOpacityDisplay);
		builder.AddContent(266, "%");
		builder.CloseElement();
		builder.CloseElement();
		builder.AddMarkupContent(267, "\n\t\t\t\t<div class=\"w-8\"></div>");
		builder.CloseElement();
		builder.CloseElement(); // div

		builder.AddMarkupContent(268, "\n\t\t");

		// Link Style (curved vs straight)
		builder.OpenElement(269, "div");
		builder.AddAttribute(270, "class", "flex flex-row gap-2 items-center");
		builder.OpenElement(271, "label");
		builder.AddAttribute(272, "class", "text-sm w-20 text-right");
		builder.AddContent(273, Localizer["BrainThemePlexSettingsWidget.StyleLabel"]);
		builder.CloseElement();
		builder.AddMarkupContent(274, "\n\t\t\t");
		builder.OpenElement(275, "label");
		builder.AddAttribute(276, "class", "flex items-center gap-1 cursor-pointer ml-2");
		builder.OpenElement(277, "input");
		builder.AddAttribute(278, "type", "radio");
		builder.AddAttribute(279, "name", "link-style");
		// The curved radio is checked when _straightLinks is false, and the straight radio further
		// down is checked when it is true.
		builder.AddAttribute(280, "checked", !_straightLinks);
		builder.AddAttribute(281, "onchange", EventCallback.Factory.Create<ChangeEventArgs>(this, () => SetStraightLinksAsync(false)));
		builder.CloseElement();
		builder.AddMarkupContent(282, "\n\t\t\t\t");
		builder.OpenElement(283, "span");
		builder.AddAttribute(284, "class", "text-sm");
		builder.AddContent(285, Localizer["BrainThemePlexSettingsWidget.LinkStyleCurved"]);
		builder.CloseElement();
		builder.CloseElement();
		builder.AddMarkupContent(286, "\n\t\t\t");
		builder.OpenElement(287, "label");
		builder.AddAttribute(288, "class", "flex items-center gap-1 cursor-pointer ml-3");
		builder.OpenElement(289, "input");
		builder.AddAttribute(290, "type", "radio");
		builder.AddAttribute(291, "name", "link-style");
		builder.AddAttribute(292, "checked", _straightLinks);
		builder.AddAttribute(293, "onchange", EventCallback.Factory.Create<ChangeEventArgs>(this, () => SetStraightLinksAsync(true)));
		builder.CloseElement();
		builder.AddMarkupContent(294, "\n\t\t\t\t");
		builder.OpenElement(295, "span");
		builder.AddAttribute(296, "class", "text-sm");
		builder.AddContent(297, Localizer["BrainThemePlexSettingsWidget.LinkStyleStraight"]);
		builder.CloseElement();
		builder.CloseElement();
		builder.CloseElement(); // div

		builder.CloseElement(); // div
	};

	/// <summary>
	/// The order matters: the weight options and the tab list are built before Update runs. The tab
	/// fragments read the fields at render time, so values loaded by Update show up without
	/// rebuilding the tabs.
	/// </summary>
	protected override void Initialize()
	{
		// Produces nine options, 100 through 900 in steps of 100, each labelled by
		// GetFontWeightLabel.
		for (var i = 100; i <= 900; i += 100)
		{
			_fontWeightOptions.Add(new SelectOption<object>(GetFontWeightLabel(i), i));
		}

		_tabs = new List<TabInfo>
		{
			new()
			{
				CustomId = TabColors,
				Label = Localizer["BrainThemePlexSettingsWidget.Colors"],
				Content = _colorsTabContent
			},
			new()
			{
				CustomId = TabWallpaper,
				Label = Localizer["BrainThemePlexSettingsWidget.Wallpaper"],
				Content = _wallpaperTabContent
			},
			new()
			{
				CustomId = TabFont,
				Label = Localizer["BrainThemePlexSettingsWidget.Font"],
				Content = _fontTabContent
			},
			new()
			{
				CustomId = TabOptions,
				Label = Localizer["BrainThemePlexSettingsWidget.Options"],
				Content = _optionsTabContent
			}
		};

		// Loads the real settings over the field defaults before the first render.
		Update();
	}

	/// <summary>
	/// Only records the id in the static field so that the next instance opens on the same tab.
	/// </summary>
	private bool HandleTabSelected(string tabId)
	{
		_activeTabId = tabId;
		return true;
	}

	/// <summary>
	/// Public so that callers can bring the widget back in step with the parent. It overwrites any
	/// local values, including slider positions that have not been saved.
	/// </summary>
	public void Update()
	{
		// Grab the current settings to the widget

		_colorSettingsDict.Clear();
		foreach (var colorKey in BrainSettings.ColorSettingKeys)
			_colorSettingsDict.Add(colorKey, BrainThemePlexSettingsWidget.GetSettingColor(colorKey).ToRgbString());

		_currentFontName = BrainThemePlexSettingsWidget.GetFontName();
		_currentLocalFontName = BrainThemePlexSettingsWidget.GetLocalFontName();
		_currentFontWeight = BrainThemePlexSettingsWidget.GetFontWeight();

		_fillOpacityDisplay = BrainThemePlexSettingsWidget.GetFillOpacity();
		_linkThicknessDisplay = BrainThemePlexSettingsWidget.GetLinkThickness();
		_linkOpacityDisplay = BrainThemePlexSettingsWidget.GetLinkOpacity();
		_straightLinks = BrainThemePlexSettingsWidget.GetStraightLinks();
		_backgroundGradientStyle = BrainThemePlexSettingsWidget.GetPlexBackgroundGradientStyle();

		// StateHasChanged is called directly rather than through InvokeAsync, so callers must
		// already be on the component's dispatcher.
		base.StateHasChanged();
	}

	/// <summary>
	/// Named labels exist only for the nine multiples of 100. Any other weight, such as 450, falls
	/// back to its plain number.
	/// </summary>
	private string GetFontWeightLabel(int weight)
	{
		return weight switch
		{
			100 => "100 - Thin",
			200 => "200 - Extra Light",
			300 => "300 - Light",
			400 => "400 - Regular",
			500 => "500 - Medium",
			600 => "600 - Semi Bold",
			700 => "700 - Bold",
			800 => "800 - Extra Bold",
			900 => "900 - Black",
			_ => weight.ToString()
		};
	}

	/// <summary>
	/// The dictionary is updated before saving so that the swatch shows the new colour on the next
	/// render, even while the save is still pending.
	/// </summary>
	private async Task SetColorAsync(BrainSettingKey settingKey, string colorString, bool closeOnSelection)
	{
		_colorSettingsDict[settingKey] = colorString;

		await BrainThemePlexSettingsWidget.ChangeSettingAsync(settingKey, colorString);
		await InvokeAsync(StateHasChanged);
	}

	/// <summary>
	/// The localization key is built from the enum name. For example, Plex_Color_BackgroundCenter
	/// looks up "BrainThemePlexSettingsWidget.Color.Plex_Color_BackgroundCenter".
	/// </summary>
	private string GetSettingLabel(BrainSettingKey settingKey)
	{
		return Localizer[$"BrainThemePlexSettingsWidget.Color.{settingKey.ToString()}"];
	}

	/// <summary>
	/// Sets the dialog's starting font and sample text before showing it. The choice comes back
	/// through OnFontSelectedFromPicker.
	/// </summary>
	private async Task OnFontClick()
	{
		// Open the font picker dialog
		if (_fontPickerDialog != null)
		{
			_fontPickerDialog.InitialFontFamily = _currentFontName;
			_fontPickerDialog.PreviewText = "The quick brown fox jumps over a lazy dog.";
			await _fontPickerDialog.ShowAsync();
		}
	}

	private async Task OnFontSelectedFromPicker(string selectedFont)
	{
		_currentFontName = selectedFont;
		await BrainThemePlexSettingsWidget.ChangeSettingAsync(BrainSettingKey.Plex_Font_Name, selectedFont);
		await InvokeAsync(StateHasChanged);
	}

	/// <summary>
	/// Opens with the current device font preselected, which may be null.
	/// </summary>
	private async Task OnLocalFontClick()
	{
		if (_localFontPickerDialog != null)
			await _localFontPickerDialog.ShowAsync(_currentLocalFontName);
	}

	/// <summary>
	/// The picker uses an empty string for "no font". That becomes null locally and is stored as
	/// "", the same value OnClearLocalFont writes.
	/// </summary>
	private async Task OnLocalFontSelectedFromPicker(string selectedFont)
	{
		_currentLocalFontName = string.IsNullOrEmpty(selectedFont) ? null : selectedFont;
		await BrainThemePlexSettingsWidget.ChangeSettingAsync(BrainSettingKey.Plex_Font_Local_Name, selectedFont ?? "");
		await InvokeAsync(StateHasChanged);
	}

	private async Task OnClearLocalFont()
	{
		_currentLocalFontName = null;
		await BrainThemePlexSettingsWidget.ChangeSettingAsync(BrainSettingKey.Plex_Font_Local_Name, "");
		await InvokeAsync(StateHasChanged);
	}

	/// <summary>
	/// The cast works only because every option was created with a boxed int; any other value type
	/// would throw InvalidCastException.
	/// </summary>
	private async Task OnFontWeightChanged(object weightValue)
	{
		_currentFontWeight = (int)weightValue;
		await BrainThemePlexSettingsWidget.ChangeSettingAsync(BrainSettingKey.Plex_Font_Weight, _currentFontWeight);
		await InvokeAsync(StateHasChanged);
	}

	/// <summary>
	/// Updates only the display value while dragging and saves nothing. Input that is not a number
	/// leaves the value unchanged.
	/// </summary>
	private void OnFillOpacityInput(ChangeEventArgs e)
	{
		if (int.TryParse(e.Value?.ToString(), out var val))
			_fillOpacityDisplay = Math.Clamp(val, 0, 100);
	}

	/// <summary>
	/// Runs on release. The value is clamped to 0 to 100 before it is both shown and saved.
	/// </summary>
	private async Task SetFillOpacityAsync(ChangeEventArgs e)
	{
		if (int.TryParse(e.Value?.ToString(), out var val))
		{
			var clamped = Math.Clamp(val, 0, 100);
			_fillOpacityDisplay = clamped;
			await BrainThemePlexSettingsWidget.ChangeSettingAsync(BrainSettingKey.Plex_Fill_Opacity, clamped);
			await InvokeAsync(StateHasChanged);
		}
	}

	/// <summary>
	/// Same live-update pattern as fill opacity, but clamped to the thickness range of 50 to 500.
	/// </summary>
	private void OnLinkThicknessInput(ChangeEventArgs e)
	{
		if (int.TryParse(e.Value?.ToString(), out var val))
			_linkThicknessDisplay = Math.Clamp(val, 50, 500);
	}

	/// <summary>
	/// Saves the thickness in hundredths of a pixel, so 275 is saved as 275 and shown as "2.75px".
	/// </summary>
	private async Task SetLinkThicknessAsync(ChangeEventArgs e)
	{
		if (int.TryParse(e.Value?.ToString(), out var val))
		{
			var clamped = Math.Clamp(val, 50, 500);
			_linkThicknessDisplay = clamped;
			await BrainThemePlexSettingsWidget.ChangeSettingAsync(BrainSettingKey.Plex_Link_Thickness, clamped);
			await InvokeAsync(StateHasChanged);
		}
	}

	/// <summary>
	/// Same live-update pattern, clamped to 0 to 100.
	/// </summary>
	private void OnLinkOpacityInput(ChangeEventArgs e)
	{
		if (int.TryParse(e.Value?.ToString(), out var val))
			_linkOpacityDisplay = Math.Clamp(val, 0, 100);
	}

	/// <summary>
	/// Runs on release. The clamped percent is shown and saved; input that is not a number does
	/// nothing.
	/// </summary>
	private async Task SetLinkOpacityAsync(ChangeEventArgs e)
	{
		if (int.TryParse(e.Value?.ToString(), out var val))
		{
			var clamped = Math.Clamp(val, 0, 100);
			_linkOpacityDisplay = clamped;
			await BrainThemePlexSettingsWidget.ChangeSettingAsync(BrainSettingKey.Plex_Link_Opacity, clamped);
			await InvokeAsync(StateHasChanged);
		}
	}

	/// <summary>
	/// Called by the link style radios with the value each one stands for.
	/// </summary>
	private async Task SetStraightLinksAsync(bool straight)
	{
		_straightLinks = straight;
		await BrainThemePlexSettingsWidget.ChangeSettingAsync(BrainSettingKey.Straight_Links, _straightLinks);
		await InvokeAsync(StateHasChanged);
	}

	/// <summary>
	/// Called by the gradient radios. The enum value is passed to ChangeSettingAsync as is.
	/// </summary>
	private async Task SetBackgroundGradientStyleAsync(PlexBackgroundGradientStyle style)
	{
		_backgroundGradientStyle = style;
		await BrainThemePlexSettingsWidget.ChangeSettingAsync(BrainSettingKey.Plex_Background_Gradient_Style, style);
		await InvokeAsync(StateHasChanged);
	}

	/// <summary>
	/// Converts a default value into a CSS left percentage for the slider's tick dot. Callers must
	/// pass distinct min and max values, otherwise the fraction divides by zero.
	/// </summary>
	private string BuildTickLeftStyle(double defaultValue, double min, double max)
	{
		var fraction = (defaultValue - min) / (max - min);

		const double sidebarWidth = 10;

		// Narrows the usable width to 100 - 10*2/3, about 93.33%. Combined with the 3.33% offset
		// below, positions run from about 3.33% at min to 96.67% at max.
		var pixelsPerHalfPercent = 100.0 - sidebarWidth * 2.0 / 3.0;

		// For 50 in 0 to 100 this gives 0.5*93.33 + 3.33 = 50%. For 150 in 50 to 500 it gives
		// 0.222*93.33 + 3.33, about 24.07%.
		var leftPos = fraction * pixelsPerHalfPercent + sidebarWidth / 3.0;

		// The number is formatted with ToCss. The fixed top offset lifts the dot above the
		// slider's baseline.
		return $"left: {leftPos.ToCss()}%; top: -14px;";
	}
}
