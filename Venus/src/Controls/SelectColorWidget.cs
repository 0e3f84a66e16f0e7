using System;
using System.Collections.Generic;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Web;
using WelreLio.Sys;

namespace Venus.Controls;

/// <summary>
/// A colour input built on MenuControl. It has a swatch and an optional free-text box, and a
/// chevron opens a ColorPickerGrid dropdown. Typed text is parsed into an uppercase #RRGGBB or #RGB
/// value.
/// </summary>
public class SelectColorWidget : VenusComponentBase
{
	private MenuControl _menuControl;
	private bool        _isHovered;
	private bool        _isFocused;
	
	[Parameter]
	public string SelectedColor { get; set; }
	
	[Parameter]
	public string DefaultColor { get; set; }
	
	[Parameter]
	public EventCallback<string> OnColorSelected { get; set; }

	[Parameter]
	public EventCallback OnColorRemoved { get; set; }

	[Parameter]
	public Action OnMenuOpened { get; set; }

	[Parameter]
	public Action OnMenuClosed { get; set; }

	/// <summary>
	/// When true, border, background, controls and text are hidden until hover, focus or menu open
	/// </summary>
	[Parameter]
	public bool HideControls { get; set; } = false;

	/// <summary>
	/// When false, hide the text input and show a narrower widget with only the swatch.
	/// </summary>
	[Parameter]
	public bool ShowTextInput { get; set; } = true;

	[Parameter]
	public string Class { get; set; } = "";

	[Parameter]
	public string BgClasses { get; set; } = "hover:bg-vapp-btn-hover";

	[Parameter]
	public string BorderClasses { get; set; } = "border border-vapp-border-strong focus:border-vapp-border-focus";

	[Parameter]
	public string RingClasses { get; set; } = "focus:ring-1 focus:ring-offset-0 focus:ring-offset-vapp-border-focus focus:ring-vapp-border-focus";

	[Inject]
	private ILocalizer Localizer { get; set; }

	[Parameter]
	public bool Disabled { get; set; } = false;

	private bool HasError { get; set; }
	
	// Helper property to compute whether controls should be shown
	private bool ShowControls => !(HideControls && !_isHovered && !_isFocused) || (_menuControl?.IsMenuShowing ?? false);

	// Helper property to get formatted color for display
	private string FormattedColor => FormatColor(SelectedColor);

	protected override void BuildRenderTree(Microsoft.AspNetCore.Components.Rendering.RenderTreeBuilder __builder)
	{
		__builder.OpenComponent<MenuControl>(0);
		__builder.AddComponentParameter(1, "OnMenuOpenedCallback", EventCallback.Factory.Create<bool>(this, OnMenuOpened));
		__builder.AddComponentParameter(2, "OnMenuClosedCallback", EventCallback.Factory.Create<bool>(this, OnMenuClosed));
		__builder.AddAttribute(3, "ButtonFragment", (RenderFragment)(buttonBuilder =>
		{
			buttonBuilder.OpenElement(4, "div");
			buttonBuilder.AddAttribute(5, "class",
				$"{Class} relative inline-flex items-center border {BorderClasses} {BgClasses} rounded-md {(HideControls && !ShowControls ? "shadow-none" : "shadow-sm")} {RingClasses} transition-all duration-200 {GetControlWidthClass()} h-8 {(HideControls && !ShowControls ? "border-opacity-0" : "")} {(Disabled ? "opacity-60" : "")}");
			buttonBuilder.AddAttribute(6, "onmouseenter", EventCallback.Factory.Create<MouseEventArgs>(this, () =>
			{
				if (!Disabled)
				{
					_isHovered = true;
					StateHasChanged();
				}
			}));
			buttonBuilder.AddAttribute(7, "onmouseleave", EventCallback.Factory.Create<MouseEventArgs>(this, () =>
			{
				if (!Disabled)
				{
					_isHovered = false;
					StateHasChanged();
				}
			}));

			buttonBuilder.OpenElement(8, "div");
			buttonBuilder.AddAttribute(9, "class", $"flex items-center {GetPaddingClass()} w-full h-full");

			buttonBuilder.OpenElement(10, "div");
			buttonBuilder.AddAttribute(11, "class", $"w-4 h-4 border border-vapp-border rounded {GetSwatchMarginClass()} flex-shrink-0");
			buttonBuilder.AddAttribute(12, "style", "background-color: " + (SelectedColor ?? "transparent"));
			buttonBuilder.CloseElement();

			if (ShowTextInput)
			{
				buttonBuilder.OpenElement(13, "input");
				buttonBuilder.AddAttribute(14, "type", "text");
				buttonBuilder.AddAttribute(15, "spellcheck", "false");
				buttonBuilder.AddAttribute(16, "class",
					$"bg-transparent outline-none border-none focus:border-none focus:ring-0 focus:shadow-none flex-1 h-full {(HasError ? "text-vapp-accent-danger" : "")} {(Disabled ? "cursor-not-allowed" : "")}");
				buttonBuilder.AddAttribute(17, "onblur", EventCallback.Factory.Create<FocusEventArgs>(this, OnInputBlur));
				buttonBuilder.AddAttribute(18, "onfocus", EventCallback.Factory.Create<FocusEventArgs>(this, () =>
				{
					if (!Disabled)
					{
						_isFocused = true;
						StateHasChanged();
					}
				}));
				buttonBuilder.AddAttribute(19, "onkeydown", EventCallback.Factory.Create<KeyboardEventArgs>(this, OnKeyDown));
				buttonBuilder.AddAttribute(20, "placeholder", Localizer["Calendar.ColorPlaceholder", 0]);
				buttonBuilder.AddAttribute(21, "disabled", Disabled);
				buttonBuilder.AddAttribute(22, "value", BindConverter.FormatValue(_colorInputText));
				buttonBuilder.AddAttribute(23, "oninput", EventCallback.Factory.CreateBinder(this, (string value) => _colorInputText = value, _colorInputText));
				buttonBuilder.SetUpdatesAttributeName("value");
				buttonBuilder.CloseElement();
			}

			buttonBuilder.CloseElement();
			buttonBuilder.AddMarkupContent(24, "\n\t\t\t");

			buttonBuilder.OpenElement(25, "button");
			buttonBuilder.AddAttribute(26, "type", "button");
			buttonBuilder.AddAttribute(27, "class",
				$"absolute right-2 p-0 bg-transparent border-0 transition-opacity duration-200 {(HideControls && !ShowControls ? "opacity-0" : "")} {(Disabled ? "cursor-not-allowed opacity-50" : "cursor-pointer")}");
			buttonBuilder.AddAttribute(28, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, ShowColorPicker));
			buttonBuilder.AddEventStopPropagationAttribute(29, "onclick", true);
			buttonBuilder.AddAttribute(30, "aria-label", Localizer["Calendar.AriaOpenColorPicker", 0]);
			buttonBuilder.AddAttribute(31, "disabled", Disabled);
			buttonBuilder.AddMarkupContent(32, "<i class=\"fas fa-fw fa-chevron-down fa-xs\" aria-hidden=\"true\"></i>");
			buttonBuilder.CloseElement();

			buttonBuilder.CloseElement();
		}));
		__builder.AddAttribute(33, "MenuFragment", (RenderFragment)(menuBuilder =>
		{
			menuBuilder.OpenElement(34, "div");
			menuBuilder.AddAttribute(35, "class", "border border-vapp-border rounded-md");
			menuBuilder.OpenComponent<ColorPickerGrid>(36);
			menuBuilder.AddComponentParameter(37, "CurrentColor", SelectedColor);
			menuBuilder.AddComponentParameter(38, "DefaultColor", DefaultColor);
			menuBuilder.AddComponentParameter(39, "OnColorSetAsync", new Func<string, bool, Task>(OnColorSetInternal));
			menuBuilder.AddComponentParameter(40, "OnColorRemovedAsync", new Func<Task>(OnColorRemovedInternal));
			menuBuilder.CloseComponent();
			menuBuilder.CloseElement();
		}));
		__builder.AddComponentReferenceCapture(41, value => _menuControl = (MenuControl)value);
		__builder.CloseComponent();
	}
	
	/// <summary>
	/// A parent re-render must not overwrite text the user typed that failed to parse, so the box
	/// is only resynced while there is no error.
	/// </summary>
	protected override void OnParametersSet()
	{
		// Only update input if there's no error
		if (ShowTextInput && _colorInputText != FormattedColor && !HasError)
		{
			_colorInputText = FormattedColor;
		}
	}
	
	/// <summary>
	/// Gets the width class based on whether text input is shown
	/// </summary>
	private string GetControlWidthClass()
	{
		return ShowTextInput ? "w-40" : "w-16";
	}

	/// <summary>
	/// Gets the padding class based on whether text input is shown
	/// </summary>
	private string GetPaddingClass()
	{
		// Left padding + right space for chevron
		return ShowTextInput ? "pl-3 pr-6" : "px-3";
	}

	/// <summary>
	/// Gets the margin class for the swatch based on whether text input is shown
	/// </summary>
	private string GetSwatchMarginClass()
	{
		return ShowTextInput ? "mr-2" : "";
	}
	
	private string _colorInputText;
	
	/// <summary>
	/// Formats a color value for display, adding # prefix if needed
	/// </summary>
	private string FormatColor(string color)
	{
		if (string.IsNullOrEmpty(color))
		{
			return "";
		}
		
		// If it's a valid hex color without #, add the #
		if (IsValidHexColor(color))
		{
			// Hex values are shown uppercase with a leading '#'; for example "ff8800" is displayed
			// as "#FF8800".
			return color.StartsWith("#") ? color.ToUpper() : "#" + color.ToUpper();
		}
		
		// Otherwise return as-is
		return color;
	}

	/// <summary>
	/// Handles the onblur event for the color input, applying the typed color
	/// or flagging an error
	/// </summary>
	private void OnInputBlur()
	{
		// Focus is cleared even when the text box is hidden, so HideControls can hide the controls
		// again.
		_isFocused = false;
		if (!ShowTextInput)
		{
			return;
		}

		string parsedColor;
		// TryParseColor also succeeds on blank input, with a null colour. In that case this branch
		// runs instead of the empty-input branch below, and clears the colour through the same
		// path.
		if (TryParseColor(_colorInputText, out parsedColor))
		{
			// Valid color - update and clear error
			if (parsedColor != SelectedColor)
			{
				// The parameter is assigned locally so the display updates straight away, before
				// the parent passes the value back. The callback is not awaited.
				SelectedColor = parsedColor;
				OnColorSelected.InvokeAsync(parsedColor);
			}
			// This replaces what the user typed with the canonical form, so "rgb(255,0,0)" or
			// "red" becomes "#FF0000".
			_colorInputText = FormattedColor;
			HasError = false;
		}
		else if (!string.IsNullOrWhiteSpace(_colorInputText))
		{
			// Invalid non-empty input - show error state but keep text
			HasError = true;
		}
		else
		{
			// Empty input - clear everything
			if (SelectedColor != null)
			{
				SelectedColor = null;
				OnColorSelected.InvokeAsync(null);
			}
			_colorInputText = "";
			HasError = false;
		}

		StateHasChanged();
	}

	private void OnKeyDown(KeyboardEventArgs e)
	{
		if (!ShowTextInput)
		{
			return;
		}

		if (e.Key == "Enter")
		{
			// Enter only applies text that differs from the displayed colour, which avoids raising
			// the selection callback again for an unchanged value.
			if (_colorInputText != FormattedColor)
			{
				OnInputBlur();
			}
			
			// Close the menu on Enter
			_menuControl?.HideMenu();
		}
	}

	/// <summary>
	/// Attempts to parse a color from various formats: named colors, hex, or rgb()
	/// </summary>
	/// <param name="input">The input string to parse</param>
	/// <param name="color">The parsed hex color (always uppercase with # prefix)</param>
	/// <returns>True if parsing succeeded</returns>
	private bool TryParseColor(string input, out string color)
	{
		color = null;

		if (string.IsNullOrWhiteSpace(input))
		{
			return true; // Empty is valid (clears the color)
		}

		// Trimming happens before the lookups, so " red " and " #abc " are accepted.
		input = input.Trim();

		// Try named colors first (stored as #RRGGBB)
		if (TryParseColorName(input, out color))
		{
			return true;
		}

		// Try hex format (3 glyphs or 6 glyphs)
		if (IsValidHexColor(input))
		{
			// Three-digit hex is kept short rather than expanded, so "abc" becomes "#ABC", not
			// "#AABBCC".
			color = input.StartsWith("#") ? input.ToUpper() : "#" + input.ToUpper();
			return true;
		}

		// Try rgb() format
		if (TryParseRgbColor(input, out color))
		{
			return true;
		}

		return false;
	}

	/// <summary>
	/// Attempts to parse a named color like "red", "blue", etc.
	/// </summary>
	private bool TryParseColorName(string input, out string color)
	{
		color = null;

		// The lookup ignores case, so "Red" and "RED" both match. This dictionary is rebuilt on
		// every call.
		var namedColors = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase)
		{
			{ "red", "#FF0000" },
			{ "green", "#008000" },
			{ "blue", "#0000FF" },
			{ "white", "#FFFFFF" },
			{ "black", "#000000" },
			{ "yellow", "#FFFF00" },
			{ "cyan", "#00FFFF" },
			{ "magenta", "#FF00FF" },
			{ "orange", "#FFA500" },
			{ "purple", "#800080" },
			{ "brown", "#A52A2A" },
			{ "pink", "#FFC0CB" },
			{ "gray", "#808080" },
			{ "grey", "#808080" }
		};

		if (namedColors.TryGetValue(input, out color))
		{
			return true;
		}

		return false;
	}

	/// <summary>
	/// Checks if a string is a valid hex color (3 or 6 hex digits, with optional # prefix)
	/// </summary>
	private bool IsValidHexColor(string input)
	{
		if (string.IsNullOrEmpty(input))
		{
			return false;
		}

		// Remove # if present
		if (input.StartsWith("#"))
		{
			// Only a single leading '#' is removed, so "##abc" has four characters and is
			// rejected.
			input = input.Substring(1);
		}

		// Check length and hex characters
		if (input.Length != 3 && input.Length != 6)
		{
			return false;
		}

		// The length has already been limited to 3 or 6, so this only checks that every character
		// is a hex digit.
		return Regex.IsMatch(input, "^[0-9A-Fa-f]+$");
	}

	/// <summary>
	/// Attempts to parse an rgb() color format
	/// </summary>
	private bool TryParseRgbColor(string input, out string color)
	{
		color = null;

		// Match rgb(r, g, b) format
		var match = Regex.Match(input, @"rgb\s*\(\s*(\d+)\s*,\s*(\d+)\s*,\s*(\d+)\s*\)", RegexOptions.IgnoreCase);
	
		// The pattern is not anchored, so text around a match such as "xrgb(1,2,3)y" is still
		// accepted. Very long digit runs fail int.TryParse and are rejected.
		if (match.Success &&
		    int.TryParse(match.Groups[1].Value, out int r) &&
		    int.TryParse(match.Groups[2].Value, out int g) &&
		    int.TryParse(match.Groups[3].Value, out int b))
		{
			// Validate RGB range (0-255)
			if (r >= 0 && r <= 255 && g >= 0 && g <= 255 && b >= 0 && b <= 255)
			{
				// Each channel becomes two uppercase hex digits; rgb(255, 128, 0) gives "#FF8000".
				color = $"#{r:X2}{g:X2}{b:X2}";
				return true;
			}
		}

		return false;
	}
	
	/// <summary>
	/// Handles the OnColorSet event from ColorPickerGrid
	/// </summary>
	private async Task OnColorSetInternal(string colorHex, bool isStandardColor)
	{
		// A pick from the grid replaces any invalid typed text and clears the error state.
		SelectedColor = colorHex;
		_colorInputText = FormattedColor;
		HasError = false;
		await OnColorSelected.InvokeAsync(colorHex);
		
		// Close menu if it was a standard color
		if (isStandardColor)
		{
			// Only standard swatches close the menu. Other picks leave it open so the user can
			// keep adjusting the colour.
			_menuControl.HideMenu();
		}
		StateHasChanged();
	}
	
	/// <summary>
	/// Handles the OnColorRemoved event from ColorPickerGrid
	/// </summary>
	private async Task OnColorRemovedInternal()
	{
		// Removing a colour goes back to DefaultColor, which may be null and so leave the swatch
		// transparent. OnColorRemoved is raised instead of OnColorSelected.
		SelectedColor = DefaultColor;
		_colorInputText = FormattedColor;
		HasError = false;
		await OnColorRemoved.InvokeAsync();
		
		// Close the menu
		_menuControl.HideMenu();
		StateHasChanged();
	}

	/// <summary>
	/// Handles the onclick event for the color picker chevron
	/// </summary>
	private void ShowColorPicker()
	{
		if (!Disabled)
		{
			_menuControl?.ShowMenu(null);
		}
	}
	
	/// <summary>
	/// Closes the color picker menu
	/// </summary>
	public void Close()
	{
		_menuControl?.HideMenu();
	}
}
