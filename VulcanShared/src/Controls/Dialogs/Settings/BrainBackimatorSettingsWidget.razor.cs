/*
 * Backs a settings panel that edits the backimator configuration held in the brain settings of the
 * cascading interaction context. Nearly every handler follows one sequence: it reads
 * BrainSettings.BackimatorConfig, changes one field or replaces the whole object, sets
 * ActivePresetName, serializes the result to JSON and stores it under Backimator_Settings through
 * SetBrainSettingAsync. It then raises OnBackimatorSettingsChanged and awaits OnRefreshPage.
 * Storing comes before both callbacks, so they run only after the stored value has been updated.
 * Initialize builds the dropdown option lists, export streams the current configuration to a
 * browser download as JSON, and import is handled in the other part of this partial class.
 */
using System;
using Microsoft.AspNetCore.Components;
using Venus;
using Venus.Controls;
using Venus.Model;
using System.Collections.Generic;
using System.Threading.Tasks;
using System.Text.Json;
using WelreLio.Core.Model;
using static WelreLio.Core.BrainSettings.BackimatorSettings;
using Microsoft.Maui.Storage;
using Microsoft.Maui.Devices;
using VulcanShared.Model;
using WelreLio.Sys.Logging;
using System.IO;
using Venus.Controls.Toolbar;
using System.Text;
using Microsoft.JSInterop;
using Venus.Controls.Dialogs;
using WelreLio.Sys;
using static WelreLio.Core.BrainSettings;

namespace VulcanShared.Controls.Dialogs.Settings
{
	public partial class BrainBackimatorSettingsWidget : VenusComponentBase
	{
		/// <summary>
		/// Source of BrainSettings: every read and every write in this component goes through it,
		/// so it must be cascaded before Initialize runs.
		/// </summary>
		[CascadingParameter] public IInteractionContext InteractionContext { get; set; }

		[Inject] private VulcanConfiguration VulcanConfiguration { get; set; }

		/// <summary>
		/// Raised after each change to the backimator configuration has been stored, but not by
		/// ToggleBackimatorAsync.
		/// </summary>
		[Parameter] public Action OnBackimatorSettingsChanged { get; set; }
		/// <summary>
		/// Awaited last by each handler, after the change is stored and the change callback has
		/// run; when null it is skipped.
		/// </summary>
		[Parameter] public Func<Task> OnRefreshPage { get; set; }

		[Parameter] public Func<PickOptions, bool, bool, Task<string[]>> OnFilePickerOverrideAsync { get; set; }

		private readonly static ILogger logger = LogManager.GetLogger("Venus.Controls.BrainBackimatorSettingsWidget");

		/// <summary>
		/// Menus hosting the five trail color pickers. Each color handler hides its own menu after
		/// storing, so these must be set before a color handler runs, or HideMenu throws
		/// NullReferenceException.
		/// </summary>
		private MenuControl _trailColor1MenuControl;
		private MenuControl _trailColor2MenuControl;
		private MenuControl _trailColor3MenuControl;
		private MenuControl _trailColor4MenuControl;
		private MenuControl _trailColor5MenuControl;
		/// <summary>
		/// Upload dialog that the import path hides both on success and on failure.
		/// </summary>
		private AttachmentUploadDialog _uploadBackimatorSettingsDialog;

		[Inject] VenusJS VenusJS { get; set; }

		[Inject] ILocalizer Localizer { get; set; }

		/// <summary>
		/// Reads through to the context on each access, so nothing is cached here and each read
		/// sees the context's current settings object.
		/// </summary>
		private WelreLio.Core.BrainSettings BrainSettings
		{
			get
			{
				return InteractionContext.BrainSettings;
			}
		}

		/// <summary>
		/// Option lists for the three dropdowns, filled by Initialize; each option pairs a display
		/// label with the object handed back to the matching Selected handler.
		/// </summary>
		private List<SelectDropDownControl.SelectOption<object>> _presetOptions = new();
		private List<SelectDropDownControl.SelectOption<object>> _waveTypeOptions = new();
		private List<SelectDropDownControl.SelectOption<object>> _waveCountOptions = new();

		/// <summary>
		/// Colors restored when a trail color is removed. They are parsed to integers the same way
		/// as picked colors, so each must stay a # followed by hex digits.
		/// </summary>
		private string _defaultTrail1Color = "#d1e751";
		private string _defaultTrail2Color = "#4dbce9";
		private string _defaultTrail3Color = "#26ade4";
		private string _defaultTrail4Color = "#0000ff";
		private string _defaultTrail5Color = "#0088ff";

		/// <summary>
		/// Error text and visibility flag for a failed import; they are set together on failure and
		/// cleared together by ClearError.
		/// </summary>
		private string _backimatorUploadErrorMessage = "";
		private bool _showBackimatorUploadErrorMessage = false;

		/// <summary>
		/// Builds the dropdown options from the current configuration's presets, every
		/// BackimatorWaveType value and the counts 1 to 10. The lists are appended to and never
		/// cleared, so a second run would duplicate every entry.
		/// </summary>
		protected override void Initialize()
		{
			foreach (var p in BrainSettings.BackimatorConfig.Presets)
			{
				// Each preset is a name/JSON tuple: Item1 becomes the label and the whole tuple
				// becomes the option value that PresetSelectedAsync later unpacks.
				_presetOptions.Add(new SelectDropDownControl.SelectOption<object>(p.Item1, p));
			}
			foreach (var opt in Enum.GetValues(typeof(BackimatorWaveType)))
			{
				// Labels come from localizer keys built from the enum member name, so a new wave
				// type needs a matching BrainBackimatorSettingsWidget.<Name> entry.
				_waveTypeOptions.Add(new SelectDropDownControl.SelectOption<object>(Localizer["BrainBackimatorSettingsWidget." + ((BackimatorWaveType)opt).ToString()], opt));
			}
			for (int i = 1; i <= 10; i++)
			{
				// Values are boxed ints, which WaveCountSelectedAsync unboxes with a direct cast.
				_waveCountOptions.Add(new SelectDropDownControl.SelectOption<object>(i.ToString(), i));
			}
		}

		private string[] BackimatorSettingFileTypes
		{
			get
			{
				return [".json"];
			}
		}

		/// <summary>
		/// MAUI picker filter for JSON files, rebuilt on each read. Each platform names the type
		/// its own way: a file extension on Windows, a MIME type on Android and the public.json
		/// type identifier on the Apple platforms.
		/// </summary>
		private PickOptions BackimatorFilePickOptions
		{
			get
			{
				FilePickerFileType jsonFileType = new(new Dictionary<DevicePlatform, IEnumerable<string>> {
				{
					DevicePlatform.WinUI,
					[ ".json" ] },
				{
					DevicePlatform.Android,
					["application/json"]
				},
				{
					DevicePlatform.iOS,
					["public.json"]
				},
				{
					DevicePlatform.macOS,
					["public.json"]
				},
				{
					DevicePlatform.MacCatalyst,
					["public.json"]
				}
			});
				return new PickOptions
				{
					FileTypes = jsonFileType
				};
			}
		}

		/// <summary>
		/// Flips the on/off flag and stores it under the Backimator key, outside the serialized
		/// configuration. Unlike the other handlers, it refreshes the page without raising
		/// OnBackimatorSettingsChanged.
		/// </summary>
		private async Task ToggleBackimatorAsync()
		{
			// bool.ToString gives "True" or "False", so ToLower stores "true" or "false".
			await SetBrainSettingAsync(BrainSettingKey.Backimator, (!BrainSettings.Backimator).ToString().ToLower());
			if (OnRefreshPage != null)
			{
				await OnRefreshPage();
			}
		}

		/// <summary>
		/// Replaces the whole configuration with the chosen preset; fields missing from the preset
		/// JSON keep the values a new BackimatorSettings starts with.
		/// </summary>
		private async Task PresetSelectedAsync(object selectedValue)
		{
			// Throws InvalidCastException if the option value is not the Tuple<string, string>
			// that Initialize stored.
			var b = (Tuple<string, string>)selectedValue;
			var bv = BrainSettings.BackimatorConfig;
			bv = JsonSerializer.Deserialize<BackimatorSettings>(b.Item2);
			// The name inside the preset JSON is overwritten with the tuple's label, so
			// ActivePresetName matches the option's label.
			bv.ActivePresetName = b.Item1;
			await SetBrainSettingAsync(BrainSettingKey.Backimator_Settings, JsonSerializer.Serialize(bv));
			OnBackimatorSettingsChanged?.Invoke();
			if (OnRefreshPage != null)
			{
				await OnRefreshPage();
			}
		}
		/// <summary>
		/// Wave type and count changes edit one field of the current configuration and mark it
		/// Custom, since it no longer matches a named preset.
		/// </summary>
		private async Task WaveTypeSelectedAsync(object selectedValue)
		{
			// Unboxes the enum value that Initialize placed in the option.
			var wt = (BackimatorWaveType)selectedValue;
			var bv = BrainSettings.BackimatorConfig;
			bv.WaveType = wt;
			bv.ActivePresetName = "Custom";
			await SetBrainSettingAsync(BrainSettingKey.Backimator_Settings, JsonSerializer.Serialize(bv));
			OnBackimatorSettingsChanged?.Invoke();
			if (OnRefreshPage != null)
			{
				await OnRefreshPage();
			}
		}
		/// <summary>
		/// Throws InvalidCastException if the value is not a boxed int; for example, a boxed long
		/// fails.
		/// </summary>
		private async Task WaveCountSelectedAsync(object selectedValue)
		{
			var wc = (int)selectedValue;
			var bv = BrainSettings.BackimatorConfig;
			bv.WaveCount = wc;
			bv.ActivePresetName = "Custom";
			await SetBrainSettingAsync(BrainSettingKey.Backimator_Settings, JsonSerializer.Serialize(bv));
			OnBackimatorSettingsChanged?.Invoke();
			if (OnRefreshPage != null)
			{
				await OnRefreshPage();
			}
		}

		/// <summary>
		/// The numeric-field handlers from here on share one shape. They take no argument and store
		/// whatever value BackimatorConfig already holds, so a new value must be on the
		/// configuration before they run.
		/// </summary>
		private async Task ChangeBackimatorPaceAsync()
		{
			var bv = BrainSettings.BackimatorConfig;
			// Reads Pace from BackimatorConfig and sets it on bv. What this call adds to storage
			// is the Custom name and a freshly serialized copy.
			bv.Pace = BrainSettings.BackimatorConfig.Pace;
			bv.ActivePresetName = "Custom";
			// The whole configuration is serialized, not just Pace, so every field is rewritten
			// under the single Backimator_Settings key on each change.
			await SetBrainSettingAsync(BrainSettingKey.Backimator_Settings, JsonSerializer.Serialize(bv));
			OnBackimatorSettingsChanged?.Invoke();
			if (OnRefreshPage != null)
			{
				await OnRefreshPage();
			}
		}
		private async Task ChangeBackimatorMaxVelAsync()
		{
			var bv = BrainSettings.BackimatorConfig;
			bv.MaxVelocity = BrainSettings.BackimatorConfig.MaxVelocity;
			bv.ActivePresetName = "Custom";
			await SetBrainSettingAsync(BrainSettingKey.Backimator_Settings, JsonSerializer.Serialize(bv));
			OnBackimatorSettingsChanged?.Invoke();
			if (OnRefreshPage != null)
			{
				await OnRefreshPage();
			}
		}
		private async Task ChangeBackimatorChangeTimeAsync()
		{
			var bv = BrainSettings.BackimatorConfig;
			bv.ChangeTime = BrainSettings.BackimatorConfig.ChangeTime;
			bv.ActivePresetName = "Custom";
			await SetBrainSettingAsync(BrainSettingKey.Backimator_Settings, JsonSerializer.Serialize(bv));
			OnBackimatorSettingsChanged?.Invoke();
			if (OnRefreshPage != null)
			{
				await OnRefreshPage();
			}
		}
		private async Task ChangeBackimatorFrictionAsync()
		{
			var bv = BrainSettings.BackimatorConfig;
			bv.Friction = BrainSettings.BackimatorConfig.Friction;
			bv.ActivePresetName = "Custom";
			await SetBrainSettingAsync(BrainSettingKey.Backimator_Settings, JsonSerializer.Serialize(bv));
			OnBackimatorSettingsChanged?.Invoke();
			if (OnRefreshPage != null)
			{
				await OnRefreshPage();
			}
		}
		private async Task ChangeBackimatorMaxHistoryAsync()
		{
			var bv = BrainSettings.BackimatorConfig;
			bv.MaxHistory = BrainSettings.BackimatorConfig.MaxHistory;
			bv.ActivePresetName = "Custom";
			await SetBrainSettingAsync(BrainSettingKey.Backimator_Settings, JsonSerializer.Serialize(bv));
			OnBackimatorSettingsChanged?.Invoke();
			if (OnRefreshPage != null)
			{
				await OnRefreshPage();
			}
		}
		private async Task ChangeBackimatorHistoryIntervalAsync()
		{
			var bv = BrainSettings.BackimatorConfig;
			bv.HistoryInterval = BrainSettings.BackimatorConfig.HistoryInterval;
			bv.ActivePresetName = "Custom";
			await SetBrainSettingAsync(BrainSettingKey.Backimator_Settings, JsonSerializer.Serialize(bv));
			OnBackimatorSettingsChanged?.Invoke();
			if (OnRefreshPage != null)
			{
				await OnRefreshPage();
			}
		}
		private async Task ChangeBackimatorTrailAlphaAsync()
		{
			var bv = BrainSettings.BackimatorConfig;
			bv.TrailAlpha = BrainSettings.BackimatorConfig.TrailAlpha;
			bv.ActivePresetName = "Custom";
			await SetBrainSettingAsync(BrainSettingKey.Backimator_Settings, JsonSerializer.Serialize(bv));
			OnBackimatorSettingsChanged?.Invoke();
			if (OnRefreshPage != null)
			{
				await OnRefreshPage();
			}
		}
		private async Task ChangeBackimatorXDriftAsync()
		{
			var bv = BrainSettings.BackimatorConfig;
			bv.XDrift = BrainSettings.BackimatorConfig.XDrift;
			bv.ActivePresetName = "Custom";
			await SetBrainSettingAsync(BrainSettingKey.Backimator_Settings, JsonSerializer.Serialize(bv));
			OnBackimatorSettingsChanged?.Invoke();
			if (OnRefreshPage != null)
			{
				await OnRefreshPage();
			}
		}
		private async Task ChangeBackimatorYDriftAsync()
		{
			var bv = BrainSettings.BackimatorConfig;
			bv.YDrift = BrainSettings.BackimatorConfig.YDrift;
			bv.ActivePresetName = "Custom";
			await SetBrainSettingAsync(BrainSettingKey.Backimator_Settings, JsonSerializer.Serialize(bv));
			OnBackimatorSettingsChanged?.Invoke();
			if (OnRefreshPage != null)
			{
				await OnRefreshPage();
			}
		}
		private async Task ChangeBackimatorTrailBlurAsync()
		{
			var bv = BrainSettings.BackimatorConfig;
			bv.TrailBlur = BrainSettings.BackimatorConfig.TrailBlur;
			bv.ActivePresetName = "Custom";
			await SetBrainSettingAsync(BrainSettingKey.Backimator_Settings, JsonSerializer.Serialize(bv));
			OnBackimatorSettingsChanged?.Invoke();
			if (OnRefreshPage != null)
			{
				await OnRefreshPage();
			}
		}
		private async Task ChangeBackimatorMainBlurAsync()
		{
			var bv = BrainSettings.BackimatorConfig;
			bv.MainBlur = BrainSettings.BackimatorConfig.MainBlur;
			bv.ActivePresetName = "Custom";
			await SetBrainSettingAsync(BrainSettingKey.Backimator_Settings, JsonSerializer.Serialize(bv));
			OnBackimatorSettingsChanged?.Invoke();
			if (OnRefreshPage != null)
			{
				await OnRefreshPage();
			}
		}
		private async Task ChangeBackimatorTrailWidthAsync()
		{
			var bv = BrainSettings.BackimatorConfig;
			bv.TrailWidth = BrainSettings.BackimatorConfig.TrailWidth;
			bv.ActivePresetName = "Custom";
			await SetBrainSettingAsync(BrainSettingKey.Backimator_Settings, JsonSerializer.Serialize(bv));
			OnBackimatorSettingsChanged?.Invoke();
			if (OnRefreshPage != null)
			{
				await OnRefreshPage();
			}
		}
		/// <summary>
		/// Converts the picker's #RRGGBB text to an int and stores it as trail color 1. For
		/// "#d1e751" the hash is stripped, and "d1e751" parses as hex 0xD1E751 = 13756241.
		/// </summary>
		private async Task OnTrailColor1ChangedAsync(string colorString, bool closeOnSelection)
		{
			colorString = colorString.Replace("#", "");
			// Text that is not hex digits throws FormatException before anything is stored or the
			// menu is hidden.
			int color = int.Parse(colorString, System.Globalization.NumberStyles.HexNumber);
			var bv = BrainSettings.BackimatorConfig;
			bv.TrailColor1 = color;
			bv.ActivePresetName = "Custom";
			await SetBrainSettingAsync(BrainSettingKey.Backimator_Settings, JsonSerializer.Serialize(bv));
			// The menu is hidden only after the store completes, so if the store throws, the
			// picker stays open.
			_trailColor1MenuControl.HideMenu();
			OnBackimatorSettingsChanged?.Invoke();
			if (OnRefreshPage != null)
			{
				await OnRefreshPage();
			}
		}
		/// <summary>
		/// Removing a color resets it to _defaultTrail1Color rather than clearing it, so the field
		/// is given a color instead of being left empty.
		/// </summary>
		private async Task OnTrailColor1RemovedAsync()
		{
			int color = int.Parse(_defaultTrail1Color.Replace("#", ""), System.Globalization.NumberStyles.HexNumber);
			var bv = BrainSettings.BackimatorConfig;
			bv.TrailColor1 = color;
			bv.ActivePresetName = "Custom";
			await SetBrainSettingAsync(BrainSettingKey.Backimator_Settings, JsonSerializer.Serialize(bv));
			_trailColor1MenuControl.HideMenu();
			OnBackimatorSettingsChanged?.Invoke();
			if (OnRefreshPage != null)
			{
				await OnRefreshPage();
			}
		}
		/// <summary>
		/// Trail colors 2 to 5 repeat the pattern of color 1, each using its own field, default and
		/// menu control.
		/// </summary>
		private async Task OnTrailColor2ChangedAsync(string colorString, bool closeOnSelection)
		{
			colorString = colorString.Replace("#", "");
			int color = int.Parse(colorString, System.Globalization.NumberStyles.HexNumber);
			var bv = BrainSettings.BackimatorConfig;
			bv.TrailColor2 = color;
			bv.ActivePresetName = "Custom";
			await SetBrainSettingAsync(BrainSettingKey.Backimator_Settings, JsonSerializer.Serialize(bv));
			_trailColor2MenuControl.HideMenu();
			OnBackimatorSettingsChanged?.Invoke();
			if (OnRefreshPage != null)
			{
				await OnRefreshPage();
			}
		}
		private async Task OnTrailColor2RemovedAsync()
		{
			int color = int.Parse(_defaultTrail2Color.Replace("#", ""), System.Globalization.NumberStyles.HexNumber);
			var bv = BrainSettings.BackimatorConfig;
			bv.TrailColor2 = color;
			bv.ActivePresetName = "Custom";
			await SetBrainSettingAsync(BrainSettingKey.Backimator_Settings, JsonSerializer.Serialize(bv));
			_trailColor2MenuControl.HideMenu();
			OnBackimatorSettingsChanged?.Invoke();
			if (OnRefreshPage != null)
			{
				await OnRefreshPage();
			}
		}
		private async Task OnTrailColor3ChangedAsync(string colorString, bool closeOnSelection)
		{
			colorString = colorString.Replace("#", "");
			int color = int.Parse(colorString, System.Globalization.NumberStyles.HexNumber);
			var bv = BrainSettings.BackimatorConfig;
			bv.TrailColor3 = color;
			bv.ActivePresetName = "Custom";
			await SetBrainSettingAsync(BrainSettingKey.Backimator_Settings, JsonSerializer.Serialize(bv));
			_trailColor3MenuControl.HideMenu();
			OnBackimatorSettingsChanged?.Invoke();
			if (OnRefreshPage != null)
			{
				await OnRefreshPage();
			}
		}
		private async Task OnTrailColor3RemovedAsync()
		{
			int color = int.Parse(_defaultTrail3Color.Replace("#", ""), System.Globalization.NumberStyles.HexNumber);
			var bv = BrainSettings.BackimatorConfig;
			bv.TrailColor3 = color;
			bv.ActivePresetName = "Custom";
			await SetBrainSettingAsync(BrainSettingKey.Backimator_Settings, JsonSerializer.Serialize(bv));
			_trailColor3MenuControl.HideMenu();
			OnBackimatorSettingsChanged?.Invoke();
			if (OnRefreshPage != null)
			{
				await OnRefreshPage();
			}
		}
		private async Task OnTrailColor4ChangedAsync(string colorString, bool closeOnSelection)
		{
			colorString = colorString.Replace("#", "");
			int color = int.Parse(colorString, System.Globalization.NumberStyles.HexNumber);
			var bv = BrainSettings.BackimatorConfig;
			bv.TrailColor4 = color;
			bv.ActivePresetName = "Custom";
			await SetBrainSettingAsync(BrainSettingKey.Backimator_Settings, JsonSerializer.Serialize(bv));
			_trailColor4MenuControl.HideMenu();
			OnBackimatorSettingsChanged?.Invoke();
			if (OnRefreshPage != null)
			{
				await OnRefreshPage();
			}
		}
		private async Task OnTrailColor4RemovedAsync()
		{
			int color = int.Parse(_defaultTrail4Color.Replace("#", ""), System.Globalization.NumberStyles.HexNumber);
			var bv = BrainSettings.BackimatorConfig;
			bv.TrailColor4 = color;
			bv.ActivePresetName = "Custom";
			await SetBrainSettingAsync(BrainSettingKey.Backimator_Settings, JsonSerializer.Serialize(bv));
			_trailColor4MenuControl.HideMenu();
			OnBackimatorSettingsChanged?.Invoke();
			if (OnRefreshPage != null)
			{
				await OnRefreshPage();
			}
		}
		private async Task OnTrailColor5ChangedAsync(string colorString, bool closeOnSelection)
		{
			colorString = colorString.Replace("#", "");
			int color = int.Parse(colorString, System.Globalization.NumberStyles.HexNumber);
			var bv = BrainSettings.BackimatorConfig;
			bv.TrailColor5 = color;
			bv.ActivePresetName = "Custom";
			await SetBrainSettingAsync(BrainSettingKey.Backimator_Settings, JsonSerializer.Serialize(bv));
			_trailColor5MenuControl.HideMenu();
			OnBackimatorSettingsChanged?.Invoke();
			if (OnRefreshPage != null)
			{
				await OnRefreshPage();
			}
		}
		private async Task OnTrailColor5RemovedAsync()
		{
			int color = int.Parse(_defaultTrail5Color.Replace("#", ""), System.Globalization.NumberStyles.HexNumber);
			var bv = BrainSettings.BackimatorConfig;
			bv.TrailColor5 = color;
			bv.ActivePresetName = "Custom";
			await SetBrainSettingAsync(BrainSettingKey.Backimator_Settings, JsonSerializer.Serialize(bv));
			_trailColor5MenuControl.HideMenu();
			OnBackimatorSettingsChanged?.Invoke();
			if (OnRefreshPage != null)
			{
				await OnRefreshPage();
			}
		}
		/// <summary>
		/// The circle-shape handlers below follow the same no-argument pattern as the numeric
		/// fields above, with one field each.
		/// </summary>
		private async Task ChangeBackimatorCircleSlicesAsync()
		{
			var bv = BrainSettings.BackimatorConfig;
			bv.CircleSlices = BrainSettings.BackimatorConfig.CircleSlices;
			bv.ActivePresetName = "Custom";
			await SetBrainSettingAsync(BrainSettingKey.Backimator_Settings, JsonSerializer.Serialize(bv));
			OnBackimatorSettingsChanged?.Invoke();
			if (OnRefreshPage != null)
			{
				await OnRefreshPage();
			}
		}
		private async Task ChangeBackimatorCircleRadiusAsync()
		{
			var bv = BrainSettings.BackimatorConfig;
			bv.CircleRadius = BrainSettings.BackimatorConfig.CircleRadius;
			bv.ActivePresetName = "Custom";
			await SetBrainSettingAsync(BrainSettingKey.Backimator_Settings, JsonSerializer.Serialize(bv));
			OnBackimatorSettingsChanged?.Invoke();
			if (OnRefreshPage != null)
			{
				await OnRefreshPage();
			}
		}
		private async Task ChangeBackimatorCircleExpandAsync()
		{
			var bv = BrainSettings.BackimatorConfig;
			bv.CircleExpand = BrainSettings.BackimatorConfig.CircleExpand;
			bv.ActivePresetName = "Custom";
			await SetBrainSettingAsync(BrainSettingKey.Backimator_Settings, JsonSerializer.Serialize(bv));
			OnBackimatorSettingsChanged?.Invoke();
			if (OnRefreshPage != null)
			{
				await OnRefreshPage();
			}
		}
		private async Task ChangeBackimatorSquarenessAsync()
		{
			var bv = BrainSettings.BackimatorConfig;
			bv.Squareness = BrainSettings.BackimatorConfig.Squareness;
			bv.ActivePresetName = "Custom";
			await SetBrainSettingAsync(BrainSettingKey.Backimator_Settings, JsonSerializer.Serialize(bv));
			OnBackimatorSettingsChanged?.Invoke();
			if (OnRefreshPage != null)
			{
				await OnRefreshPage();
			}
		}
		private async Task ChangeBackimatorCircleDeformAsync()
		{
			var bv = BrainSettings.BackimatorConfig;
			bv.CircleDeform = BrainSettings.BackimatorConfig.CircleDeform;
			bv.ActivePresetName = "Custom";
			await SetBrainSettingAsync(BrainSettingKey.Backimator_Settings, JsonSerializer.Serialize(bv));
			OnBackimatorSettingsChanged?.Invoke();
			if (OnRefreshPage != null)
			{
				await OnRefreshPage();
			}
		}
		private async Task ChangeBackimatorCircleTrailRotationAsync()
		{
			var bv = BrainSettings.BackimatorConfig;
			bv.CircleTrailRotation = BrainSettings.BackimatorConfig.CircleTrailRotation;
			bv.ActivePresetName = "Custom";
			await SetBrainSettingAsync(BrainSettingKey.Backimator_Settings, JsonSerializer.Serialize(bv));
			OnBackimatorSettingsChanged?.Invoke();
			if (OnRefreshPage != null)
			{
				await OnRefreshPage();
			}
		}
		private async Task ChangeBackimatorCircleRotationAsync()
		{
			var bv = BrainSettings.BackimatorConfig;
			bv.CircleRotation = BrainSettings.BackimatorConfig.CircleRotation;
			bv.ActivePresetName = "Custom";
			await SetBrainSettingAsync(BrainSettingKey.Backimator_Settings, JsonSerializer.Serialize(bv));
			OnBackimatorSettingsChanged?.Invoke();
			if (OnRefreshPage != null)
			{
				await OnRefreshPage();
			}
		}
		private async Task ChangeBackimatorCircleXDriftAsync()
		{
			var bv = BrainSettings.BackimatorConfig;
			bv.CircleXDrift = BrainSettings.BackimatorConfig.CircleXDrift;
			bv.ActivePresetName = "Custom";
			await SetBrainSettingAsync(BrainSettingKey.Backimator_Settings, JsonSerializer.Serialize(bv));
			OnBackimatorSettingsChanged?.Invoke();
			if (OnRefreshPage != null)
			{
				await OnRefreshPage();
			}
		}
		private async Task ChangeBackimatorCircleYDriftAsync()
		{
			var bv = BrainSettings.BackimatorConfig;
			bv.CircleYDrift = BrainSettings.BackimatorConfig.CircleYDrift;
			bv.ActivePresetName = "Custom";
			await SetBrainSettingAsync(BrainSettingKey.Backimator_Settings, JsonSerializer.Serialize(bv));
			OnBackimatorSettingsChanged?.Invoke();
			if (OnRefreshPage != null)
			{
				await OnRefreshPage();
			}
		}

		/// <summary>
		/// Public, unlike the field handlers. It stores a configuration built with default values
		/// and named Default, then raises the same callbacks as a field change.
		/// </summary>
		public async Task ResetBackimatorValuesAsync()
		{
			var bv = new BackimatorSettings() { ActivePresetName = "Default" }; // This will create all new values.
			await SetBrainSettingAsync(BrainSettingKey.Backimator_Settings, JsonSerializer.Serialize(bv));
			OnBackimatorSettingsChanged?.Invoke();
			if (OnRefreshPage != null)
			{
				await OnRefreshPage();
			}
		}

		/// <summary>
		/// Serializes the configuration as it is now and starts the download without awaiting it.
		/// The task goes to EnableExceptionLogging, so this method can return while the download is
		/// still running.
		/// </summary>
		public void ExportBackimatorValues()
		{
			var content = JsonSerializer.Serialize(BrainSettings.BackimatorConfig);
			DownloadFileFromStreamAsync(content).EnableExceptionLogging("BrainBackimatorSettingsWidget.ExportBackimatorValues");
		}

		/// <summary>
		/// Wraps the UTF-8 bytes of the JSON in a memory stream and passes it to the JavaScript
		/// helper downloadFileFromStream through a DotNetStreamReference, which lets the browser
		/// read the stream over JS interop.
		/// </summary>
		private async Task DownloadFileFromStreamAsync(string content)
		{
			byte[] data = Encoding.UTF8.GetBytes(content);
			using var stream = new MemoryStream(data);
			// Every export uses the name settings.json, whatever preset is active.
			var filename = $"settings.json";

			// Both using declarations keep the stream and its reference alive until the JS call
			// completes, then dispose them when the method exits.
			using var streamRef = new DotNetStreamReference(stream: stream);
			await VenusJS.VenusUtilsInvokeVoidAsync("downloadFileFromStream", filename, streamRef);

		}

		/// <summary>
		/// Single path for writing brain settings in this class; the third argument passed here is
		/// always false.
		/// </summary>
		private async Task SetBrainSettingAsync(BrainSettingKey key, string value)
		{
			await InteractionContext.SetBrainSettingAsync(key, value, false);
		}
	}
}
