/*
 * Builds the widget's interface in code with a RenderTreeBuilder, not markup. A checkbox turns the
 * animation on and off. Only while it is on, a block follows with the preset and wave dropdowns,
 * five colour pickers, the sliders, the export, reset and import buttons, and any upload error.
 * The upload dialog is always rendered after that block. Each row helper wraps its output in a
 * region numbered by the caller. The sliders and the checkbox use two-way binding: an onchange
 * binder writes into the shared settings object, and a separate onclick handler in the other part
 * of the class persists the result. The captured menu and dialog references are the state those
 * handlers rely on.
 */
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using Venus;
using Venus.Controls;
using Venus.Controls.Toolbar;
using Venus.Model;
using static WelreLio.Core.BrainSettings;
using static WelreLio.Core.BrainSettings.BackimatorSettings;

namespace VulcanShared.Controls.Dialogs.Settings
{
	public partial class BrainBackimatorSettingsWidget : VenusComponentBase
	{
		/// <summary>
		/// Shared by the colour and slider rows. Select rows build their own class string without
		/// place-items-center.
		/// </summary>
		private const string RowClass = "flex flex-row place-items-center gap-1";
		/// <summary>
		/// Used by every row label through BuildRowLabel. The min-w-32 gives labels a common
		/// minimum width, so the controls in different rows start at the same place.
		/// </summary>
		private const string LabelClass = "radio-check-label min-w-32 break-words";
		/// <summary>
		/// Fixed width shared by the export, reset and import buttons.
		/// </summary>
		private const string ButtonClass = "btn m-auto w-24";

		/// <summary>
		/// Sequence numbers are fixed literals so the diff can match elements between renders.
		/// Helper methods open their own regions, which lets each one restart numbering at 0.
		/// </summary>
		protected override void BuildRenderTree(RenderTreeBuilder builder)
		{
			// Outer column container. It is closed after the options block, so the options sit
			// inside it and the upload dialog is its sibling.
			builder.OpenElement(0, "div");
			builder.AddAttribute(1, "class", "flex flex-col gap-2");

			// The input sits inside the label, so clicking the text also toggles the checkbox.
			builder.OpenElement(2, "label");
			builder.AddAttribute(3, "class", "radio-check-label");
			builder.OpenElement(4, "input");
			builder.AddAttribute(5, "type", "checkbox");
			builder.AddAttribute(6, "class", "checkbox");
			// The click handler persists the negation of the current value. The onchange binder
			// also writes the flag locally, so the order in which the two events run decides what
			// gets negated.
			builder.AddAttribute(7, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, ToggleBackimatorAsync));
			// Read from the live setting on each render. If the value changes elsewhere, the next
			// render shows it.
			builder.AddAttribute(8, "checked", BindConverter.FormatValue(BrainSettings.Backimator));
			builder.AddAttribute(9, "onchange", EventCallback.Factory.CreateBinder(this, (bool value) => BrainSettings.Backimator = value, BrainSettings.Backimator));
			// Marks "checked" as owned by the onchange binder, the same way the slider rows mark
			// "value".
			builder.SetUpdatesAttributeName("checked");
			builder.CloseElement();
			// Added after the input is closed, so the localized text follows the box inside the
			// same label.
			builder.AddContent(10, Localizer["BrainBackimatorSettingsWidget.BackgroundAnimation"]);
			builder.CloseElement();

			// The options block is rendered only while the animation is on. Colour menu references
			// are captured only then, and the colour handlers depend on them.
			if (BrainSettings.Backimator)
			{
				// When the flag turns off, the region is removed. When it turns on again, the
				// region is built anew, so its MenuControl instances are new and their references
				// are captured again.
				builder.OpenRegion(11);
				BuildBackimatorOptions(builder);
				builder.CloseRegion();
			}

			// Closes the column container opened at sequence 0.
			builder.CloseElement();

			// Kept outside the options block so the import dialog reference exists even when the
			// options are hidden.
			builder.OpenComponent<AttachmentUploadDialog>(12);
			// Folder the dialog uploads into. ImportBackimatorSettingsAsync gets the resulting
			// paths and reads only the first.
			builder.AddComponentParameter(13, "UploadPath", VulcanConfiguration.UploadTempDirectory);
			builder.AddComponentParameter(14, "OnFilePickerClickedOverrideAsync", OnFilePickerOverrideAsync);
			// AddComponentParameter takes an object, so the method group must be wrapped in a
			// concrete delegate type. The bool parameter carries the folder flag, which the import
			// ignores.
			builder.AddComponentParameter(15, "OnUploadsCompletedAsync", new Func<List<string>, bool, Task>(ImportBackimatorSettingsAsync));
			// The getter builds a new PickOptions and file-type map on every render.
			builder.AddComponentParameter(16, "FilePickOptions", BackimatorFilePickOptions);
			// Extension list [".json"], paired with the platform filters above.
			builder.AddComponentParameter(17, "FileTypeLimits", BackimatorSettingFileTypes);
			// These three flags limit the dialog to a single non-photo file. This matches the
			// import, which uses uploadPaths[0] only.
			builder.AddComponentParameter(18, "AllowFolderAttachmentsUpload", false);
			builder.AddComponentParameter(19, "AllowMultipleAttachmentsUpload", false);
			builder.AddComponentParameter(20, "DisablePhotoUpload", true);
			// The capture delivers an object, so it is cast before it is stored in the field the
			// import and the Import button use.
			builder.AddComponentReferenceCapture(21, value => _uploadBackimatorSettingsDialog = (AttachmentUploadDialog)value);
			builder.CloseComponent();
		}

		private void BuildBackimatorOptions(RenderTreeBuilder builder)
		{
			// The label shows ActivePresetName, which can be "Custom" or "Default" even though
			// neither is in the option list.
			BuildSelectRow(builder, 0, "BrainBackimatorSettingsWidget.Preset", _presetOptions, PresetSelectedAsync,
				BrainSettings.BackimatorConfig.ActivePresetName);

			// The getter lambda is passed rather than the value, so each fragment reads the
			// current int when it renders. The capture lambda stores this row's MenuControl in
			// _trailColor1MenuControl. Rows 2 to 5 follow the same shape with their own fields.
			BuildColorRow(builder, 1, "BrainBackimatorSettingsWidget.TrailColor1", () => BrainSettings.BackimatorConfig.TrailColor1,
				_defaultTrail1Color, OnTrailColor1ChangedAsync, OnTrailColor1RemovedAsync, menu => _trailColor1MenuControl = menu);
			BuildColorRow(builder, 2, "BrainBackimatorSettingsWidget.TrailColor2", () => BrainSettings.BackimatorConfig.TrailColor2,
				_defaultTrail2Color, OnTrailColor2ChangedAsync, OnTrailColor2RemovedAsync, menu => _trailColor2MenuControl = menu);
			BuildColorRow(builder, 3, "BrainBackimatorSettingsWidget.TrailColor3", () => BrainSettings.BackimatorConfig.TrailColor3,
				_defaultTrail3Color, OnTrailColor3ChangedAsync, OnTrailColor3RemovedAsync, menu => _trailColor3MenuControl = menu);
			BuildColorRow(builder, 4, "BrainBackimatorSettingsWidget.TrailColor4", () => BrainSettings.BackimatorConfig.TrailColor4,
				_defaultTrail4Color, OnTrailColor4ChangedAsync, OnTrailColor4RemovedAsync, menu => _trailColor4MenuControl = menu);
			BuildColorRow(builder, 5, "BrainBackimatorSettingsWidget.TrailColor5", () => BrainSettings.BackimatorConfig.TrailColor5,
				_defaultTrail5Color, OnTrailColor5ChangedAsync, OnTrailColor5RemovedAsync, menu => _trailColor5MenuControl = menu);

			// The label uses the same localizer key pattern as the options built in Initialize, so
			// the closed dropdown shows the same text as the chosen option.
			BuildSelectRow(builder, 6, "BrainBackimatorSettingsWidget.WaveType", _waveTypeOptions, WaveTypeSelectedAsync,
				Localizer["BrainBackimatorSettingsWidget." + BrainSettings.BackimatorConfig.WaveType.ToString()]);
			// Shown as plain digits, matching the "1" to "10" option texts. A stored count outside
			// that range still shows its number.
			BuildSelectRow(builder, 7, "BrainBackimatorSettingsWidget.WaveCount", _waveCountOptions, WaveCountSelectedAsync,
				BrainSettings.BackimatorConfig.WaveCount.ToString());

			// Each slider passes its min, max and step as HTML attribute strings. For example,
			// Pace runs from 0 to 0.01 in steps of 0.00001, which is 1000 positions. Values loaded
			// from presets or imports are not clamped to these ranges here.
			BuildSliderRow(builder, 8, "BrainBackimatorSettingsWidget.Pace", "BrainBackimatorSettingsWidget.SlowAnimation", "BrainBackimatorSettingsWidget.FastAnimation",
				"0", "0.01", "0.00001", ChangeBackimatorPaceAsync,
				BrainSettings.BackimatorConfig.Pace, value => BrainSettings.BackimatorConfig.Pace = value);
			// 0 to 100 in steps of 1 gives 101 positions.
			BuildSliderRow(builder, 9, "BrainBackimatorSettingsWidget.MaxVelocity", "BrainBackimatorSettingsWidget.SlowAnimation", "BrainBackimatorSettingsWidget.FastAnimation",
				"0", "100", "1", ChangeBackimatorMaxVelAsync,
				BrainSettings.BackimatorConfig.MaxVelocity, value => BrainSettings.BackimatorConfig.MaxVelocity = value);
			// 0 to 1000 in steps of 1 gives 1001 positions.
			BuildSliderRow(builder, 10, "BrainBackimatorSettingsWidget.ChangeTime", "BrainBackimatorSettingsWidget.SlowAnimation", "BrainBackimatorSettingsWidget.FastAnimation",
				"0", "1000", "1", ChangeBackimatorChangeTimeAsync,
				BrainSettings.BackimatorConfig.ChangeTime, value => BrainSettings.BackimatorConfig.ChangeTime = value);
			// Range 0.8 to 1.2 in steps of 0.01 gives 41 positions. It is the only slider whose
			// minimum is above zero and whose range is centred on 1.
			BuildSliderRow(builder, 11, "BrainBackimatorSettingsWidget.Friction", "BrainBackimatorSettingsWidget.Less", "BrainBackimatorSettingsWidget.More",
				"0.8", "1.2", "0.01", ChangeBackimatorFrictionAsync,
				BrainSettings.BackimatorConfig.Friction, value => BrainSettings.BackimatorConfig.Friction = value);
			// Starts at 1, not 0, so the slider cannot reach zero history.
			BuildSliderRow(builder, 12, "BrainBackimatorSettingsWidget.MaxHistory", "BrainBackimatorSettingsWidget.Less", "BrainBackimatorSettingsWidget.More",
				"1", "2000", "1", ChangeBackimatorMaxHistoryAsync,
				BrainSettings.BackimatorConfig.MaxHistory, value => BrainSettings.BackimatorConfig.MaxHistory = value);
			// Starts at 1, like MaxHistory. 1 to 10 gives ten positions.
			BuildSliderRow(builder, 13, "BrainBackimatorSettingsWidget.HistoryInterval", "BrainBackimatorSettingsWidget.SlowAnimation", "BrainBackimatorSettingsWidget.FastAnimation",
				"1", "10", "1", ChangeBackimatorHistoryIntervalAsync,
				BrainSettings.BackimatorConfig.HistoryInterval, value => BrainSettings.BackimatorConfig.HistoryInterval = value);
			// 0 to 1 in steps of 0.01 gives 101 positions.
			BuildSliderRow(builder, 14, "BrainBackimatorSettingsWidget.TrailAlpha", "BrainBackimatorSettingsWidget.Less", "BrainBackimatorSettingsWidget.More",
				"0", "1", "0.01", ChangeBackimatorTrailAlphaAsync,
				BrainSettings.BackimatorConfig.TrailAlpha, value => BrainSettings.BackimatorConfig.TrailAlpha = value);
			// TrailBlur and MainBlur share the range 0 to 10 in whole steps.
			BuildSliderRow(builder, 15, "BrainBackimatorSettingsWidget.TrailBlur", "BrainBackimatorSettingsWidget.Less", "BrainBackimatorSettingsWidget.More",
				"0", "10", "1", ChangeBackimatorTrailBlurAsync,
				BrainSettings.BackimatorConfig.TrailBlur, value => BrainSettings.BackimatorConfig.TrailBlur = value);
			BuildSliderRow(builder, 16, "BrainBackimatorSettingsWidget.MainBlur", "BrainBackimatorSettingsWidget.Less", "BrainBackimatorSettingsWidget.More",
				"0", "10", "1", ChangeBackimatorMainBlurAsync,
				BrainSettings.BackimatorConfig.MainBlur, value => BrainSettings.BackimatorConfig.MainBlur = value);
			// 0 to 50 in steps of 1 gives 51 positions.
			BuildSliderRow(builder, 17, "BrainBackimatorSettingsWidget.TrailWidth", "BrainBackimatorSettingsWidget.Less", "BrainBackimatorSettingsWidget.More",
				"0", "50", "1", ChangeBackimatorTrailWidthAsync,
				BrainSettings.BackimatorConfig.TrailWidth, value => BrainSettings.BackimatorConfig.TrailWidth = value);

			// Only one of the Wave or Circle slider groups appears at a time. Each has its own
			// region sequence numbers (18–19 and 20–28), so switching type never reuses a sequence
			// for a different slider.
			if (BrainSettings.BackimatorConfig.WaveType == BackimatorWaveType.Wave)
			{
				// The Wave drifts are the only sliders with a negative minimum. -10 to 10 in steps
				// of 1 gives 21 positions, with 0 in the middle.
				BuildSliderRow(builder, 18, "BrainBackimatorSettingsWidget.XDrift", "BrainBackimatorSettingsWidget.Less", "BrainBackimatorSettingsWidget.More",
					"-10", "10", "1", ChangeBackimatorXDriftAsync,
					BrainSettings.BackimatorConfig.XDrift, value => BrainSettings.BackimatorConfig.XDrift = value);
				BuildSliderRow(builder, 19, "BrainBackimatorSettingsWidget.YDrift", "BrainBackimatorSettingsWidget.Less", "BrainBackimatorSettingsWidget.More",
					"-10", "10", "1", ChangeBackimatorYDriftAsync,
					BrainSettings.BackimatorConfig.YDrift, value => BrainSettings.BackimatorConfig.YDrift = value);
			}
			if (BrainSettings.BackimatorConfig.WaveType == BackimatorWaveType.Circle)
			{
				// The Circle drifts start at 0, unlike the Wave drifts, so they cannot go negative
				// from this slider.
				BuildSliderRow(builder, 20, "BrainBackimatorSettingsWidget.CircleXDrift", "BrainBackimatorSettingsWidget.Less", "BrainBackimatorSettingsWidget.More",
					"0", "10", "1", ChangeBackimatorCircleXDriftAsync,
					BrainSettings.BackimatorConfig.CircleXDrift, value => BrainSettings.BackimatorConfig.CircleXDrift = value);
				BuildSliderRow(builder, 21, "BrainBackimatorSettingsWidget.CircleYDrift", "BrainBackimatorSettingsWidget.Less", "BrainBackimatorSettingsWidget.More",
					"0", "10", "1", ChangeBackimatorCircleYDriftAsync,
					BrainSettings.BackimatorConfig.CircleYDrift, value => BrainSettings.BackimatorConfig.CircleYDrift = value);
				// 1 to 10 slices, so zero cannot be chosen here.
				BuildSliderRow(builder, 22, "BrainBackimatorSettingsWidget.CircleSlices", "BrainBackimatorSettingsWidget.Less", "BrainBackimatorSettingsWidget.More",
					"1", "10", "1", ChangeBackimatorCircleSlicesAsync,
					BrainSettings.BackimatorConfig.CircleSlices, value => BrainSettings.BackimatorConfig.CircleSlices = value);
				// 0 to 500 in steps of 10 gives 51 positions.
				BuildSliderRow(builder, 23, "BrainBackimatorSettingsWidget.CircleRadius", "BrainBackimatorSettingsWidget.Less", "BrainBackimatorSettingsWidget.More",
					"0", "500", "10", ChangeBackimatorCircleRadiusAsync,
					BrainSettings.BackimatorConfig.CircleRadius, value => BrainSettings.BackimatorConfig.CircleRadius = value);
				// CircleExpand and CircleDeform both run from 0 to 1 in tenths, which is 11
				// positions each.
				BuildSliderRow(builder, 24, "BrainBackimatorSettingsWidget.CircleExpand", "BrainBackimatorSettingsWidget.Less", "BrainBackimatorSettingsWidget.More",
					"0", "1", "0.1", ChangeBackimatorCircleExpandAsync,
					BrainSettings.BackimatorConfig.CircleExpand, value => BrainSettings.BackimatorConfig.CircleExpand = value);
				// The localizer key says CircleSquareness, but it reads and writes the Squareness
				// field. 0 to 2 in tenths gives 21 positions.
				BuildSliderRow(builder, 25, "BrainBackimatorSettingsWidget.CircleSquareness", "BrainBackimatorSettingsWidget.Less", "BrainBackimatorSettingsWidget.More",
					"0", "2", "0.1", ChangeBackimatorSquarenessAsync,
					BrainSettings.BackimatorConfig.Squareness, value => BrainSettings.BackimatorConfig.Squareness = value);
				BuildSliderRow(builder, 26, "BrainBackimatorSettingsWidget.CircleDeformation", "BrainBackimatorSettingsWidget.Less", "BrainBackimatorSettingsWidget.More",
					"0", "1", "0.1", ChangeBackimatorCircleDeformAsync,
					BrainSettings.BackimatorConfig.CircleDeform, value => BrainSettings.BackimatorConfig.CircleDeform = value);
				// 0 to 0.1 in steps of 0.01 gives 11 positions.
				BuildSliderRow(builder, 27, "BrainBackimatorSettingsWidget.CircleTrailRotation", "BrainBackimatorSettingsWidget.Less", "BrainBackimatorSettingsWidget.More",
					"0", "0.1", "0.01", ChangeBackimatorCircleTrailRotationAsync,
					BrainSettings.BackimatorConfig.CircleTrailRotation, value => BrainSettings.BackimatorConfig.CircleTrailRotation = value);
				// 0 to 0.01 in steps of 0.0005 gives 21 positions.
				BuildSliderRow(builder, 28, "BrainBackimatorSettingsWidget.CircleRotation", "BrainBackimatorSettingsWidget.Less", "BrainBackimatorSettingsWidget.More",
					"0", "0.01", "0.0005", ChangeBackimatorCircleRotationAsync,
					BrainSettings.BackimatorConfig.CircleRotation, value => BrainSettings.BackimatorConfig.CircleRotation = value);
			}

			// Sequence 29 follows the highest slider sequence, so the button row keeps its number
			// whichever slider group is shown.
			builder.OpenElement(29, "div");
			builder.AddAttribute(30, "class", "flex flex-row gap-1 pt-8");
			// ExportBackimatorValues returns void, so this overload wraps a plain Action. The
			// download it starts is not awaited by the click.
			BuildButton(builder, 31, "BrainBackimatorSettingsWidget.ExportBackimatorValues",
				EventCallback.Factory.Create<MouseEventArgs>(this, ExportBackimatorValues));
			// A Func<Task> overload, so the click awaits the reset, its save and the page refresh.
			BuildButton(builder, 32, "BrainBackimatorSettingsWidget.ResetBackimator",
				EventCallback.Factory.Create<MouseEventArgs>(this, ResetBackimatorValuesAsync));
			// Uses the captured dialog reference, which is set because the dialog is rendered on
			// every pass.
			BuildButton(builder, 33, "BrainBackimatorSettingsWidget.ImportBackimatorValues",
				EventCallback.Factory.Create<MouseEventArgs>(this, () => _uploadBackimatorSettingsDialog.Show()));
			// Closes the button row.
			builder.CloseElement();

			// Shown only while ClearError's five-second window is running.
			if (_showBackimatorUploadErrorMessage)
			{
				// Sits after the buttons inside the options block. The error is shown only while
				// the animation is on.
				builder.OpenElement(34, "div");
				builder.AddAttribute(35, "class", "text-center text-vapp-accent-danger");
				builder.AddContent(36, _backimatorUploadErrorMessage);
				builder.CloseElement();
			}
		}

		/// <summary>
		/// Uses its own sequences 0 to 3. Every caller wraps it in a region so these never collide
		/// with the caller's numbers.
		/// </summary>
		private void BuildRowLabel(RenderTreeBuilder builder, string labelKey)
		{
			// The label text and the trailing colon are added as two separate content nodes.
			builder.OpenElement(0, "label");
			builder.AddAttribute(1, "class", LabelClass);
			builder.AddContent(2, Localizer[labelKey]);
			builder.AddContent(3, ":");
			builder.CloseElement();
		}

		/// <summary>
		/// The label parameter is the text shown on the closed dropdown. It is passed in rather
		/// than looked up from the options, so it can show values that are not among them.
		/// </summary>
		private void BuildSelectRow(RenderTreeBuilder builder, int sequence, string labelKey,
			List<SelectDropDownControl.SelectOption<object>> options, Func<object, Task> onValueSelected, string label)
		{
			// The caller's sequence opens the region, so rows differ by region number and share
			// the inner numbers 0 to 8.
			builder.OpenRegion(sequence);
			builder.OpenElement(0, "div");
			builder.AddAttribute(1, "class", "flex flex-row gap-1");
			// A nested region isolates BuildRowLabel's sequences from this row's own 3 to 8.
			builder.OpenRegion(2);
			BuildRowLabel(builder, labelKey);
			builder.CloseRegion();
			builder.OpenElement(3, "div");
			builder.AddAttribute(4, "class", "mx-auto");
			// SelectDropDownControl calls onValueSelected with the option's object value, which is
			// why each handler casts it back.
			builder.OpenComponent<SelectDropDownControl>(5);
			builder.AddComponentParameter(6, "Options", options);
			builder.AddComponentParameter(7, "OnValueSelectedAsync", onValueSelected);
			builder.AddComponentParameter(8, "Label", label);
			builder.CloseComponent();
			builder.CloseElement();
			builder.CloseElement();
			builder.CloseRegion();
		}

		/// <summary>
		/// getColor is a delegate, so the swatch and picker read the current config value each time
		/// the fragments render. The stored int is formatted back to "#RRGGBB", for example
		/// 13756241 becomes "#D1E751".
		/// </summary>
		private void BuildColorRow(RenderTreeBuilder builder, int sequence, string labelKey, Func<int> getColor, string defaultColor,
			Func<string, bool, Task> onColorSet, Func<Task> onColorRemoved, Action<MenuControl> captureMenu)
		{
			// Same region pattern as the select rows, with inner sequences 0 to 10.
			builder.OpenRegion(sequence);
			builder.OpenElement(0, "div");
			builder.AddAttribute(1, "class", RowClass);
			builder.OpenRegion(2);
			BuildRowLabel(builder, labelKey);
			builder.CloseRegion();
			builder.OpenElement(3, "div");
			builder.AddAttribute(4, "class", "mx-auto");
			builder.OpenComponent<MenuControl>(5);
			// The two anchor points place the menu's top-right corner at the swatch button's
			// bottom-right corner.
			builder.AddComponentParameter(6, "ButtonAnchorPoint", AnchorPoint.BottomRight);
			builder.AddComponentParameter(7, "MenuAnchorPoint", AnchorPoint.TopRight);
			// The swatch shows the stored colour. X6 pads to six uppercase hex digits, so 255
			// (0x0000FF) becomes "#0000FF".
			builder.AddComponentParameter(8, "ButtonFragment", (RenderFragment)(button =>
			{
				button.OpenElement(0, "div");
				button.AddAttribute(1, "class", "w-12 h-6 mx-auto border border-vapp-border rounded cursor-pointer");
				button.AddAttribute(2, "style", "background-color: " + $"#{getColor():X6}");
				button.CloseElement();
			}));
			// The menu body wraps a ColorControl. Its set and remove callbacks are the row's
			// handlers, which persist the colour and then hide this menu.
			builder.AddComponentParameter(9, "MenuFragment", (RenderFragment)(menu =>
			{
				menu.OpenElement(0, "div");
				menu.AddAttribute(1, "class", "w-fit px-1 py-1 popup-window divide-y divide-vapp-border focus:outline-none");
				menu.OpenElement(2, "div");
				menu.AddAttribute(3, "class", "py-1");
				menu.AddAttribute(4, "role", "none");
				menu.OpenComponent<ColorControl>(5);
				// Same "#RRGGBB" formatting as the swatch, so the picker opens on the stored
				// colour.
				menu.AddComponentParameter(6, "CurrentColor", $"#{getColor():X6}");
				// The lowercase default string from the widget's fields. The remove handler parses
				// that same string itself instead of reading it from the picker.
				menu.AddComponentParameter(7, "DefaultColor", defaultColor);
				menu.AddComponentParameter(8, "OnColorSetAsync", onColorSet);
				menu.AddComponentParameter(9, "OnColorRemovedAsync", onColorRemoved);
				menu.CloseComponent();
				menu.CloseElement();
				menu.CloseElement();
			}));
			// The setter lambda stores each row's MenuControl in the field matching its trail
			// index.
			builder.AddComponentReferenceCapture(10, value => captureMenu((MenuControl)value));
			builder.CloseComponent();
			builder.CloseElement();
			builder.CloseElement();
			builder.CloseRegion();
		}

		/// <summary>
		/// value sets the displayed position. The binder writes changes through setValue in T's
		/// type, while onClick persists the result.
		/// </summary>
		private void BuildSliderRow<T>(RenderTreeBuilder builder, int sequence, string labelKey, string lowKey, string highKey,
			string min, string max, string step, Func<Task> onClick, T value, Action<T> setValue)
		{
			// Inner sequences run from 0 to 16. Each slider is told apart from the others by its
			// region number.
			builder.OpenRegion(sequence);
			builder.OpenElement(0, "div");
			builder.AddAttribute(1, "class", RowClass);
			builder.OpenRegion(2);
			BuildRowLabel(builder, labelKey);
			builder.CloseRegion();
			builder.OpenElement(3, "span");
			builder.AddAttribute(4, "class", "text-xs w-12 text-right");
			builder.AddContent(5, Localizer[lowKey]);
			builder.CloseElement();
			// A native range input. The browser keeps positions within min, max and step, but a
			// bound value outside them is only displayed, not written back.
			builder.OpenElement(6, "input");
			builder.AddAttribute(7, "type", "range");
			// min, max and step arrive as ready strings, so no number formatting is applied to
			// them.
			builder.AddAttribute(8, "min", min);
			builder.AddAttribute(9, "max", max);
			builder.AddAttribute(10, "step", step);
			// onclick, not onchange, starts persistence. The binder at sequence 13 has already
			// stored the new value in the shared config by the time the handler serialises it.
			builder.AddAttribute(11, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, onClick));
			// Reflects the shared config's current value on each render.
			builder.AddAttribute(12, "value", BindConverter.FormatValue(value));
			// SetUpdatesAttributeName tells the renderer that this binder updates "value", so the
			// diff does not overwrite the user's drag.
			builder.AddAttribute(13, "onchange", EventCallback.Factory.CreateBinder(this, setValue, value));
			// Must follow the binder attribute, because it applies to the frame just added.
			builder.SetUpdatesAttributeName("value");
			builder.CloseElement();
			builder.OpenElement(14, "span");
			builder.AddAttribute(15, "class", "text-xs w-12 text-left");
			builder.AddContent(16, Localizer[highKey]);
			builder.CloseElement();
			builder.CloseElement();
			builder.CloseRegion();
		}

		/// <summary>
		/// Renders a div with a click handler rather than a button element. It is wrapped in a
		/// region like the row helpers.
		/// </summary>
		private void BuildButton(RenderTreeBuilder builder, int sequence, string textKey, EventCallback<MouseEventArgs> onClick)
		{
			builder.OpenRegion(sequence);
			builder.OpenElement(0, "div");
			builder.AddAttribute(1, "class", ButtonClass);
			// The prebuilt EventCallback is attached directly, so sync and async handlers are both
			// handled by the caller's choice of factory overload.
			builder.AddAttribute(2, "onclick", onClick);
			builder.AddContent(3, Localizer[textKey]);
			builder.CloseElement();
			builder.CloseRegion();
		}
	}
}
