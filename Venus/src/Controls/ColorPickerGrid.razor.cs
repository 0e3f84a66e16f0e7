/*
 * Renders a Blazor color picker with three parts: a 10-by-7 grid of fixed swatches, a native color
 * input for any other color, and a button that either applies a default color or clears the color.
 * The component keeps no selection of its own. It reads CurrentColor from the parent and reports
 * choices through OnColorSetAsync (swatch or custom input) and OnColorRemovedAsync (default or
 * none button), so every checkmark follows CurrentColor and DefaultColor. The palette list, the
 * render loop, GetColorName and HandleKeyDown all share the index rule 7 × column + row, so the
 * list must stay ordered column by column. Element references captured while rendering let the
 * arrow keys move focus between swatches.
 */
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using System.Drawing;
using System.Linq;
using WelreLio.Sys;

namespace Venus.Controls
{
    /// <summary>
    /// A color picker component that displays a grid of 70 colors
    /// arranged in 7 rows by 10 columns, including a custom color option.
    /// </summary>
    public class ColorPickerGrid : ComponentBase
    {
        #region Constants

        private const int RowsCount = 7;
        private const int ColumnsCount = 10;
        /// <summary>
        /// TotalColors must equal RowsCount × ColumnsCount and the palette's length, because it
        /// sizes swatchRefs and bounds GetColorName.
        /// </summary>
        private const int TotalColors = 70;

        #endregion

        #region Color Palette

        /// <summary>
        /// Each grid column is seven consecutive entries, lightest first, so index 7 × column + row
        /// picks a cell. For example, column 3, row 2 gives entry 23.
        /// </summary>
        public static class ColorPalette
        {
            // 10 columns x 7 rows, stored column by column
            // Columns: Brown, Red, Orange, Yellow, Green, Cyan, Blue, Purple, Magenta, Gray
            // Rows: Lightest, Lighter, Light, Medium, Dark, Darker, Darkest
            private static readonly List<Color> Colors = new List<Color>
            {
                Color.FromArgb(255, 227, 187), // Lightest Brown (Tan)
                Color.FromArgb(241, 196, 130),
                Color.FromArgb(200, 164, 109),
                Color.FromArgb(156, 118, 69),
                Color.FromArgb(127, 89, 38),
                Color.FromArgb(110, 80, 35),
                Color.FromArgb(91, 55, 21),

                Color.FromArgb(255, 224, 224),
                Color.FromArgb(255, 176, 176),
                Color.FromArgb(255, 112, 112),
                Color.FromArgb(255, 0, 0),
                Color.FromArgb(204, 0, 0),
                Color.FromArgb(128, 0, 0),
                Color.FromArgb(64, 0, 0),

                Color.FromArgb(255, 240, 170),
                Color.FromArgb(255, 224, 80),
                Color.FromArgb(255, 187, 22),
                Color.FromArgb(255, 128, 0),
                Color.FromArgb(221, 88, 0),
                Color.FromArgb(170, 61, 0),
                Color.FromArgb(102, 41, 0),

                Color.FromArgb(255, 255, 208),
                Color.FromArgb(255, 255, 160),
                Color.FromArgb(255, 255, 0),
                Color.FromArgb(224, 224, 0),
                Color.FromArgb(192, 192, 0),
                Color.FromArgb(144, 144, 0),
                Color.FromArgb(96, 96, 0),

                Color.FromArgb(208, 255, 208),
                Color.FromArgb(160, 255, 160),
                Color.FromArgb(0, 255, 0),
                Color.FromArgb(0, 224, 0),
                Color.FromArgb(0, 192, 0),
                Color.FromArgb(0, 144, 0),
                Color.FromArgb(0, 96, 0),

                Color.FromArgb(208, 255, 255),
                Color.FromArgb(160, 255, 255),
                Color.FromArgb(0, 255, 255),
                Color.FromArgb(0, 224, 224), // Medium Cyan
                Color.FromArgb(0, 192, 192),
                Color.FromArgb(0, 144, 144),
                Color.FromArgb(0, 96, 96),

                Color.FromArgb(216, 224, 255),
                Color.FromArgb(160, 192, 255),
                Color.FromArgb(128, 152, 255),
                Color.FromArgb(96, 112, 255),
                Color.FromArgb(80, 88, 255),
                Color.FromArgb(0, 0, 255),
                Color.FromArgb(0, 0, 128), // Blue
                Color.FromArgb(218, 184, 255), // Purple
                Color.FromArgb(208, 152, 255),
                Color.FromArgb(192, 64, 255),
                Color.FromArgb(152, 48, 255),
                Color.FromArgb(112, 32, 208),
                Color.FromArgb(56, 0, 184),
                Color.FromArgb(32, 0, 96),

                Color.FromArgb(255, 204, 255),
                Color.FromArgb(255, 144, 255),
                Color.FromArgb(255, 0, 255),
                Color.FromArgb(208, 0, 208),
                Color.FromArgb(160, 0, 160),
                Color.FromArgb(112, 0, 112),
                Color.FromArgb(64, 0, 64),

                Color.FromArgb(255, 255, 255), // White
                Color.FromArgb(230, 230, 230), // Light Gray
                Color.FromArgb(192, 192, 192), // Gray
                Color.FromArgb(126, 126, 126), // Dark Gray
                Color.FromArgb(90, 90, 90), // Darker Gray
                Color.FromArgb(52, 52, 52), // Darkest Gray
                Color.FromArgb(0, 0, 0) // Black
            };
            
            /// <summary>
            /// An out-of-range index, negative or 70 and above, returns black instead of throwing.
            /// </summary>
            public static Color GetColor(int index)
            {
                if (index < 0 || index >= Colors.Count)
                    return Color.Black;
                    
                return Colors[index];
            }
            
            /// <summary>
            /// Builds each entry's "#RRGGBB" text with uppercase hex digits and compares it
            /// ignoring case. So "#ff0000" matches, but three-digit forms such as "#f00" or names
            /// such as "red" do not. Null or empty returns false, and each call scans the whole
            /// list.
            /// </summary>
            public static bool IsStandardColor(string colorHex)
            {
                if (string.IsNullOrEmpty(colorHex))
                    return false;
                    
                return Colors.Any(c => 
                    $"#{c.R:X2}{c.G:X2}{c.B:X2}".Equals(colorHex, StringComparison.OrdinalIgnoreCase));
            }
        }

        #endregion

        #region Parameters

        /// <summary>
        /// Receives the chosen hex string, with the flag set to true for a grid swatch and false
        /// for the custom input. When this is unset, swatch clicks and custom picks do nothing.
        /// </summary>
        [Parameter]
        public Func<string, bool, Task>? OnColorSetAsync { get; set; }

        /// <summary>
        /// Invoked by both the default and none buttons with no argument, so the parent decides
        /// what removing the color means.
        /// </summary>
        [Parameter]
        public Func<Task>? OnColorRemovedAsync { get; set; }

        /// <summary>
        /// Compared by exact string equality with each swatch's uppercase "#RRGGBB" text and with
        /// DefaultColor, so the letter case of its hex digits affects which checkmark appears.
        /// </summary>
        [Parameter]
        public string? CurrentColor { get; set; }

        /// <summary>
        /// When this is null or empty, the second button renders as "None" instead of as a swatch
        /// of this color.
        /// </summary>
        [Parameter]
        public string? DefaultColor { get; set; }

        #endregion

        [Inject]
        private ILocalizer Localizer { get; set; } = default!;

        #region Private State

        /// <summary>
        /// The color shown in the custom swatch and written back into the hidden color input. It is
        /// overwritten from CurrentColor each time parameters are set.
        /// </summary>
        private string? CustomColor { get; set; }

        /// <summary>
        /// Filled by element-reference captures during rendering, one slot per swatch at its
        /// palette index, so HandleKeyDown can move focus to a neighbour.
        /// </summary>
        private readonly ElementReference[] swatchRefs = new ElementReference[TotalColors];
        
        /// <summary>
        /// True only for a non-empty color that is outside the palette and also differs from
        /// DefaultColor, for example "#123456" with a default of "#FFFFFF". Palette colors and the
        /// default get their checkmarks on their own elements instead.
        /// </summary>
        private bool IsCustomColorSelected => 
            !string.IsNullOrEmpty(CurrentColor) && 
            !ColorPalette.IsStandardColor(CurrentColor) &&
            CurrentColor != DefaultColor;

        #endregion

        #region Lifecycle Methods

        protected override void OnParametersSet()
        {
            // Runs on every parameter update, so a value picked in the custom input lasts only
            // until the parent supplies CurrentColor again. Null falls back to black because a
            // color input needs a valid hex value.
            CustomColor = CurrentColor ?? "#000000";
        }

        #endregion

        #region Rendering

        protected override void BuildRenderTree(RenderTreeBuilder builder)
        {
            builder.OpenElement(0, "div");
            builder.AddAttribute(1, "class", "bg-vapp-elevated-1 rounded-md flex flex-col items-center mx-auto");

            // Swatch grid
            builder.OpenElement(2, "div");
            // With grid-rows-7 and grid-flow-col, the CSS grid fills each column top to bottom
            // before moving right. This matches the column-outer, row-inner loop below and the
            // palette order.
            builder.AddAttribute(3, "class", "grid grid-rows-7 grid-flow-col w-full h-[8.325rem] mx-auto mb-0");
            builder.AddAttribute(4, "role", "grid");
            builder.AddAttribute(5, "aria-label", Localizer["ColorPickerGrid.ColorPalette", 0]);

            for (int columnIndex = 0; columnIndex < ColumnsCount; columnIndex++)
            {
                for (int rowIndex = 0; rowIndex < RowsCount; rowIndex++)
                {
                    // Copies the loop counters because the click and key lambdas capture
                    // variables. Capturing the for-loop counters directly would make every handler
                    // see their final values.
                    int column = columnIndex;
                    int row = rowIndex;
                    // For example, column 2, row 3 gives index 17, the fourth entry of the third
                    // seven-entry group.
                    int index = RowsCount * column + row;
                    Color color = ColorPalette.GetColor(index);
                    // Uppercase "#RRGGBB"; HandleKeyDown and IsStandardColor build the same
                    // format, so all three must stay in step.
                    string colorHex = $"#{color.R:X2}{color.G:X2}{color.B:X2}";
                    // A case-sensitive comparison, so a swatch is marked only when CurrentColor is
                    // written with uppercase hex digits.
                    bool isSelected = CurrentColor == colorHex;
                    string borderClass = GetBorderClass(column, row);
                    string colorName = GetColorName(index);
                    string contrastColor = GetContrastColor(color);

                    builder.OpenElement(6, "div");
                    builder.AddAttribute(7, "class", GetColorSwatchClass(isSelected, borderClass));
                    builder.AddAttribute(8, "style", "background-color: " + colorHex);
                    builder.AddAttribute(9, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => SelectColorAsync(colorHex)));
                    builder.AddAttribute(10, "onkeydown", EventCallback.Factory.Create<KeyboardEventArgs>(this, e => HandleKeyDown(e, column, row)));
                    builder.AddAttribute(11, "aria-label", colorName);
                    builder.AddAttribute(12, "aria-pressed", isSelected);
                    builder.AddAttribute(13, "role", "button");
                    // Only the selected swatch is a Tab stop; the other swatches are reached with
                    // the arrow keys through HandleKeyDown.
                    builder.AddAttribute(14, "tabindex", isSelected ? 0 : -1);
                    // Stores this swatch's element at its palette index; the closure captures the
                    // per-cell copy of index.
                    builder.AddElementReferenceCapture(14, r => swatchRefs[index] = r);

                    // The checkmark takes black or white from GetContrastColor so it stays visible
                    // on the swatch behind it.
                    if (isSelected)
                    {
                        builder.OpenElement(15, "i");
                        builder.AddAttribute(16, "class", "fas fa-check text-xs absolute top-1/2 left-1/2 transform -translate-x-1/2 -translate-y-1/2");
                        builder.AddAttribute(17, "style", "color: " + contrastColor);
                        builder.AddAttribute(18, "aria-hidden", "true");
                        builder.CloseElement();
                    }

                    builder.CloseElement();
                }
            }

            builder.CloseElement();
            builder.AddMarkupContent(19, "\n\t");

            // Custom and default/none options
            builder.OpenElement(20, "div");
            builder.AddAttribute(21, "class", "bg-transparent my-1 flex flex-row items-center justify-center gap-5 text-sm mx-auto");

            builder.OpenElement(22, "div");
            builder.AddAttribute(23, "class", "flex flex-row items-center");
            builder.OpenElement(24, "div");
            builder.AddAttribute(25, "class", "relative");
            // The native color input is transparent and laid over the visible swatch, which
            // ignores pointer events, so clicking the swatch opens the browser's color dialog.
            builder.OpenElement(26, "input");
            builder.AddAttribute(27, "type", "color");
            builder.AddAttribute(28, "class", "opacity-0 absolute inset-0 w-[20px] h-[20px] cursor-pointer z-10");
            builder.AddAttribute(29, "id", "custom-color-picker");
            builder.AddAttribute(30, "name", "customcolor");
            builder.AddAttribute(31, "value", CustomColor);
            // Both the change and input events route here, so OnColorSetAsync can fire many times
            // while the user drags inside the dialog, each time with the flag false.
            builder.AddAttribute(32, "onchange", EventCallback.Factory.Create<ChangeEventArgs>(this, e => CustomColorSelectedAsync(e.Value?.ToString())));
            builder.AddAttribute(33, "oninput", EventCallback.Factory.Create<ChangeEventArgs>(this, e => CustomColorSelectedAsync(e.Value?.ToString())));
            builder.AddAttribute(34, "aria-label", Localizer["Button.Custom", 0] + " color picker");
            builder.CloseElement();
            builder.AddMarkupContent(35, "\n\t\t\t\t");
            builder.OpenElement(36, "div");
            builder.AddAttribute(37, "class", "w-[20px] h-[20px] border border-vapp-border transition-all duration-150 cursor-pointer rounded relative pointer-events-none");
            builder.AddAttribute(38, "style", "background-color: " + CustomColor);

            // The custom swatch shows a check only for colors that neither the grid nor the
            // default button claims.
            if (IsCustomColorSelected)
            {
                builder.OpenElement(39, "i");
                builder.AddAttribute(40, "class", "fas fa-check text-xs absolute top-1/2 left-1/2 transform -translate-x-1/2 -translate-y-1/2 pointer-events-none");
                builder.AddAttribute(41, "style", "color: " + GetContrastColor(CustomColor));
                builder.AddAttribute(42, "aria-hidden", "true");
                builder.CloseElement();
            }

            builder.CloseElement();
            builder.CloseElement();
            builder.AddMarkupContent(43, "\n\t\t\t");
            builder.OpenElement(44, "label");
            builder.AddAttribute(45, "for", "custom-color-picker");
            builder.AddAttribute(46, "class", "font-normal ml-1 cursor-pointer");
            builder.AddContent(47, Localizer["Button.Custom", 0]);
            builder.CloseElement();
            builder.CloseElement();
            builder.AddMarkupContent(48, "\n\t\t");

            builder.OpenElement(49, "div");
            builder.AddAttribute(50, "class", "flex flex-row items-center");

            // A default color replaces the "None" button with a swatch of that color; both buttons
            // call SetDefaultColorAsync.
            if (!string.IsNullOrEmpty(DefaultColor))
            {
                builder.OpenElement(51, "div");
                builder.AddAttribute(52, "class", GetDefaultColorButtonClass());
                builder.AddAttribute(53, "style", "background-color: " + DefaultColor);
                builder.AddAttribute(54, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, SetDefaultColorAsync));
                builder.AddAttribute(55, "role", "button");
                builder.AddAttribute(56, "tabindex", "0");
                builder.AddAttribute(57, "aria-label", Localizer["Button.Default", 0] + " color");

                // The default counts as selected when no color is set or when the current color
                // equals it exactly.
                if (string.IsNullOrEmpty(CurrentColor) || CurrentColor == DefaultColor)
                {
                    builder.OpenElement(58, "i");
                    builder.AddAttribute(59, "class", "fas fa-check text-sm absolute top-1/2 left-1/2 transform -translate-x-1/2 -translate-y-1/2");
                    builder.AddAttribute(60, "style", "color: " + GetContrastColor(DefaultColor));
                    builder.AddAttribute(61, "aria-hidden", "true");
                    builder.CloseElement();
                }

                builder.CloseElement();
                builder.AddMarkupContent(62, "\n\t\t\t\t");
                builder.OpenElement(63, "span");
                builder.AddAttribute(64, "class", "font-normal ml-1");
                builder.AddContent(65, Localizer["Button.Default", 0]);
                builder.CloseElement();
            }
            else
            {
                builder.OpenElement(66, "div");
                builder.AddAttribute(67, "class", GetUnsetButtonClass());
                builder.AddAttribute(68, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, SetDefaultColorAsync));
                builder.AddAttribute(69, "role", "button");
                builder.AddAttribute(70, "tabindex", "0");
                builder.AddAttribute(71, "aria-label", Localizer["Button.None", 0] + " color");

                // With no default, an empty color shows a check and any other value shows a cross
                // icon.
                if (string.IsNullOrEmpty(CurrentColor))
                {
                    builder.AddMarkupContent(72, "<i class=\"fas fa-check text-sm absolute top-1/2 left-1/2 transform -translate-x-1/2 -translate-y-1/2 text-vapp-text-primary\" aria-hidden=\"true\"></i>");
                }
                else
                {
                    builder.AddMarkupContent(73, "<i class=\"fas fa-times text-sm absolute top-1/2 left-1/2 transform -translate-x-1/2 -translate-y-1/2 text-vapp-text-primary\" aria-hidden=\"true\"></i>");
                }

                builder.CloseElement();
                builder.AddMarkupContent(74, "\n\t\t\t\t");
                builder.OpenElement(75, "span");
                builder.AddAttribute(76, "class", "font-normal ml-1");
                builder.AddContent(77, Localizer["Button.None", 0]);
                builder.CloseElement();
            }

            builder.CloseElement();
            builder.CloseElement();
            builder.CloseElement();
        }

        #endregion

        #region Event Handlers

        /// <summary>
        /// Swatch picks always pass true as the flag; the parent must update CurrentColor for the
        /// checkmark to move.
        /// </summary>
        private async Task SelectColorAsync(string colorHex)
        {
            if (OnColorSetAsync != null)
            {
                await OnColorSetAsync(colorHex, true);
            }
        }

        /// <summary>
        /// Ignores null or empty values. It sets CustomColor before awaiting the parent, so the
        /// custom swatch shows the chosen color when this component re-renders after the event.
        /// </summary>
        private async Task CustomColorSelectedAsync(string? colorHex)
        {
            if (OnColorSetAsync != null && !string.IsNullOrEmpty(colorHex))
            {
                CustomColor = colorHex;
                await OnColorSetAsync(colorHex, false);
            }
        }

        /// <summary>
        /// Does not touch CustomColor; the next parameter update resets it from CurrentColor.
        /// </summary>
        private async Task SetDefaultColorAsync()
        {
            if (OnColorRemovedAsync != null)
            {
                await OnColorRemovedAsync();
            }
        }

        #endregion

        #region UI Helper Methods

        private string GetColorSwatchClass(bool isSelected, string borderClass)
        {
            return $"relative w-[20px] h-full cursor-pointer transition-all duration-150 {borderClass}";
        }
        
        private string GetDefaultColorButtonClass()
        {
            return $"relative w-[20px] h-[20px] border border-vapp-border transition-all duration-150 cursor-pointer rounded focus:outline-none focus:ring-0 focus:border-vapp-border";
        }
        
        private string GetUnsetButtonClass()
        {
            return $"relative w-[20px] h-[20px] border border-vapp-border transition-all duration-150 cursor-pointer rounded focus:outline-none focus:ring-0 focus:border-vapp-border bg-vapp-elevated-1";
        }
        
        /// <summary>
        /// Rounds only the two top corners of the grid. Column 9 is the last of the ColumnsCount
        /// columns, so this check must change if ColumnsCount does.
        /// </summary>
        private string GetBorderClass(int column, int row)
        {
            // Top-left corner
            if (column == 0 && row == 0)
                return "rounded-tl-md";
                
            // Top-right corner
            if (column == 9 && row == 0)
                return "rounded-tr-md";
                
            // No border for other cells
            return "";
        }
        
        private string GetColorName(int index)
        {
            // Row and column names for better accessibility
            int column = index / RowsCount;
            // Inverts the 7 × column + row rule. For example, index 17 gives column 2 and row 3,
            // which yields "Orange - Medium".
            int row = index % RowsCount;
            
            // Hue names (columns)
            string[] hueNames = { "Brown", "Red", "Orange", "Yellow", "Green", "Cyan", "Blue", "Purple", "Magenta", "Gray" };
            
            // Row descriptors (lightness)
            string[] rowDescriptors = { "Lightest", "Lighter", "Light", "Medium", "Dark", "Darker", "Darkest" };
            
            // An index of 70 or more falls back to the generic label "Color".
            if (index < TotalColors && column < hueNames.Length)
                return $"{hueNames[column]} - {rowDescriptors[row]}";
            
            return "Color";
        }

        private string GetContrastColor(Color color)
        {
            // Calculate luminance using the formula for contrast
            double r = color.R / 255.0;
            // Uses the 0–255 channels scaled to 0–1 with no gamma linearisation, weighted most
            // heavily toward green.
            double g = color.G / 255.0;
            double b = color.B / 255.0;
            
            // Standard luminance formula
            double luminance = 0.2126 * r + 0.7152 * g + 0.0722 * b;
            
            // Return white for dark colors, black for light colors
            return luminance > 0.5 ? "#000000" : "#FFFFFF";
        }
        
        /// <summary>
        /// Null, empty or unparsable text gives black; ColorTranslator.FromHtml throws on bad
        /// input, so the catch is what keeps rendering going.
        /// </summary>
        private string GetContrastColor(string? colorHex)
        {
            if (string.IsNullOrEmpty(colorHex))
                return "#000000";
                
            try
            {
                var color = System.Drawing.ColorTranslator.FromHtml(colorHex);
                return GetContrastColor(color);
            }
            catch
            {
                return "#000000"; // Default to black on error
            }
        }

        /// <summary>
        /// The column and row come from the cell that received the key event and are changed only
        /// locally. Keys other than the ones below are ignored.
        /// </summary>
        private async Task HandleKeyDown(KeyboardEventArgs e, int column, int row)
        {
            // Handle Enter or Space as selection actions
            switch (e.Key)
            {
                // Enter and Space rebuild the same hex string as rendering, so the parent receives
                // identical values from a click or a key.
                case "Enter":
                case " ":
                    // Select the current color
                    var color = ColorPalette.GetColor((RowsCount * column) + row);
                    string colorHex = $"#{color.R:X2}{color.G:X2}{color.B:X2}";
                    await SelectColorAsync(colorHex);
                    break;
                    
                case "ArrowLeft":
                    // Arrow moves clamp at the grid edges, so ArrowLeft in column 0 refocuses the
                    // same swatch. Similarly, ArrowDown at column 4, row 6 stays on index 34.
                    column = Math.Max(0, column - 1);
                    await swatchRefs[(RowsCount * column) + row].FocusAsync();
                    break;
                    
                case "ArrowRight":
                    column = Math.Min(ColumnsCount - 1, column + 1);
                    await swatchRefs[(RowsCount * column) + row].FocusAsync();
                    break;
                    
                case "ArrowUp":
                    // Up and down stay within one seven-entry column group; left and right jump by
                    // seven entries in swatchRefs.
                    row = Math.Max(0, row - 1);
                    await swatchRefs[(RowsCount * column) + row].FocusAsync();
                    break;
                    
                case "ArrowDown":
                    row = Math.Min(RowsCount - 1, row + 1);
                    await swatchRefs[(RowsCount * column) + row].FocusAsync();
                    break;
            }
        }

        #endregion
    }
}
