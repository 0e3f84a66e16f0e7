/*
 * Helper extensions turn SkiaSharp colours into CSS strings, packed red-green-blue-alpha integers
 * and hex strings, and compute luminance and linear blends. KezaColors builds a palette from three
 * core colours: Page, NormalText and LinkTextText. Setting Page only forces it opaque, sets the
 * dark-background flag and updates Fade. The many derived fields are recomputed only when
 * CalculateColorsFromCoreColors runs, so it must be called again after any core colour changes.
 * Cursor and selection colours are recomputed whenever CursorAndSelectionBase is assigned. The
 * light/dark pairs behind Newline, MarkedText, LineHighlight and the table control fills are
 * picked fresh on every read.
 */
using System.Globalization;
using SkiaSharp;

namespace Keza.View
{
    public static class SKColorExtensions
    {        
        /// <summary>A CSS colour: "#rrggbb" when opaque, else "rgba(r,g,b,alpha)" with alpha in 0..1.</summary>
        public static string GetStringForHtml(this SKColor color)
        {
            // An opaque colour becomes a lowercase hex triplet, e.g. (17,100,149) gives "#116495".
            if (color.Alpha == 255)
                return $"#{color.Red:x2}{color.Green:x2}{color.Blue:x2}";
            // Invariant culture keeps the decimal point a '.', so an alpha of 128 gives 128/255 =
            // 0.50196, written as "0.502".
            return string.Create(CultureInfo.InvariantCulture, $"rgba({color.Red},{color.Green},{color.Blue},{color.Alpha / 255.0:0.###})");
        }

        /// <summary>
        /// Rec. 709 luma weights that sum to 1, so the result stays within 0..255. White gives 255
        /// and black gives 0. The Page setter compares this against 128.
        /// </summary>
        public static byte Brightness(this SKColor color)
        {
            // Worked example: (17,100,149) gives 3.614 + 71.52 + 10.758 = 85.89, which rounds to
            // 86.
            return (byte)Math.Round((((int)color.Red) * 0.2126) + (((int)color.Green) * 0.7152) + (((int)color.Blue) * 0.0722));
        }
            
        
        /// <summary>
        /// Per-channel linear interpolation, alpha included. An amount of 0 returns this colour and
        /// 1 returns otherColor. Adding 0.5 before the truncating byte cast rounds to nearest.
        /// Example: (0,0,0,195) blended with white at 0.5 gives red 127.5+0.5 → 128 and alpha
        /// 97.5+127.5+0.5 → 225.
        /// </summary>
        public static SKColor BlendWith(this SKColor color, SKColor otherColor, double otherColorAmount)
        {
            return new SKColor((byte)((color.Red * (1 - otherColorAmount)) + (otherColor.Red * otherColorAmount) + 0.5),
                (byte)((color.Green * (1 - otherColorAmount)) + (otherColor.Green * otherColorAmount) + 0.5),
                (byte)((color.Blue * (1 - otherColorAmount)) + (otherColor.Blue * otherColorAmount) + 0.5),
                (byte)((color.Alpha * (1 - otherColorAmount)) + (otherColor.Alpha * otherColorAmount) + 0.5));
        }

        /// <summary>
        /// The packing puts red in the high byte and alpha in the low byte. The mask 0xff000000 is
        /// a uint, so the expression is evaluated as long and a negative input (red ≥ 128) still
        /// yields the right byte.
        /// </summary>
        public static SKColor FromRGBAInt(int rgbaInt)
        {
            byte R = (byte)((rgbaInt & 0xff000000) >> 24);
            byte G = (byte)((rgbaInt & 0xff0000) >> 16);
            byte B = (byte)((rgbaInt & 0xff00) >> 8);
            byte A = (byte)(rgbaInt & 0xff);

            return new SKColor(R, G, B, A);
        }
        /// <summary>
        /// The inverse of FromRGBAInt. The value is assembled as uint and reinterpreted, so any
        /// colour with red ≥ 128 comes out as a negative int.
        /// </summary>
        public static int ToRGBAInt(this SKColor color)
        {
            uint value =
                ((uint)color.Red << 24) +
                ((uint)color.Green << 16) +
                ((uint)color.Blue << 8) +
                ((uint)color.Alpha);
            return (int)value;
        }
        public static string ToRGBAString(this SKColor color)
        {
            int rgbaInt = color.ToRGBAInt();
            // "X8" gives exactly eight uppercase hex digits using the int's bit pattern, e.g.
            // opaque red is "FF0000FF" even though the int is negative.
            return rgbaInt.ToString("X8");
        }

        /// <summary>
        /// HexNumber parses up to eight bare hex digits, so ToRGBAString output round-trips,
        /// including values that wrap to negative. A leading '#' or "0x" is rejected with a
        /// FormatException.
        /// </summary>
        public static SKColor FromRGBAString(string colorString)
        {
            return FromRGBAInt(int.Parse(colorString, System.Globalization.NumberStyles.HexNumber));
        }
    }

    /// <summary>
    /// Holds the editor's palette. Most fields are derived from NormalText, LinkTextText and Page
    /// by CalculateColorsFromCoreColors. Fixed light/dark variants are chosen by isDarkBackground.
    /// </summary>
    public class KezaColors
    {
        /// <summary>
        /// Written only by the Page setter and false for the default white page. It is read by the
        /// cursor/selection computation and by every light/dark getter.
        /// </summary>
        private bool isDarkBackground;

        #region Intrinsic Colors 
        // Colors relative to the background color of the paper:
        
        public SKColor Page
        {
            get => page;
            set
            {
                // The page is forced opaque, so the brightness test and Fade never depend on an
                // incoming alpha.
                page = value.WithAlpha(255);  
                // Example: a page of (30,30,30) has brightness 30, which counts as dark, and white
                // gives 255, which counts as light.
                isDarkBackground = page.Brightness() < 128;
                // Only Fade follows Page immediately. Derived fields and the cursor base keep
                // their old values until CalculateColorsFromCoreColors is called.
                Fade = page.WithAlpha(128);
            }
        }
        // A color used to fade backgrounds: the page color at half opacity.
        public SKColor Fade { get; private set; } = new SKColor(255,255,255,128);

        /// <summary>
        /// The default white page matches Fade's initial value and a false isDarkBackground.
        /// </summary>
        private SKColor page = new SKColor(255, 255, 255);

        #endregion
        
        #region Absolute Colors
        
        /// <summary>
        /// The main source for derived colours. Most of them replace its alpha of 195 through
        /// WithAlpha.
        /// </summary>
        public SKColor NormalText = new SKColor(0, 0, 0, 195);
        public SKColor HeadingText;
        public SKColor HeadingLine;
        public SKColor Heading1Text;
        public SKColor Heading2Text;
        public SKColor Heading3Text;
        public SKColor Heading4Text;
        public SKColor Heading5Text;
        public SKColor Heading6Text;
        public SKColor LinkIcon;
        public SKColor LinkText;

        /// <summary>
        /// The source for LinkText and BrainLinkOutline. It has the same RGB as the light default
        /// cursor base.
        /// </summary>
        public SKColor LinkTextText = new SKColor(17, 100, 149);

        public SKColor SystemText;
        
        public SKColor Desktop = new SKColor(200, 200, 200, 255);
        public SKColor PaperEdge = new SKColor(153, 153, 153, 255);
        public SKColor Border = new SKColor(164, 164, 164);
        
        
        public SKColor CodeText;
        public SKColor CodeTextBackground;
        public SKColor CodeTextBackgroundOutline;
        
        public SKColor MathSourceText;
        public SKColor MathSourceTextBackground;

        public SKColor TableCellHeaderText;
        public SKColor TableCellHeader;
        public SKColor TableCellHeaderOutline;
        public SKColor TableCellEven;
        public SKColor TableCellOdd;
        public SKColor TableCellOutline;

        public SKColor HRuleLine;
        
        public SKColor PageBreakLine;
        
        public readonly SKColor EmojiText = new SKColor(0, 0, 0, 255);

        public SKColor ImagePlaceholder;

        public SKColor CollapseButtonStroke;

        public SKColor BrainLinkOutline;
        public SKColor PreviewBubbleOutline;
        public SKColor PreviewBubbleBackground;

        /// <summary>
        /// Set only through CursorAndSelectionBase so that the six dependent cursor/selection
        /// colours are recomputed with it.
        /// </summary>
        private SKColor cursorAndSelectionBase;
        #endregion

        /// <summary>
        /// Fills every derived field from the defaults. Because isDarkBackground is still false,
        /// the light cursor base is selected.
        /// </summary>
        public KezaColors()
        {
            CalculateColorsFromCoreColors();
        }

        /// <summary>
        /// Reads NormalText, LinkTextText and Page in their current state. Rerun it after changing
        /// any of them, or the derived colours stay stale.
        /// </summary>
        public void CalculateColorsFromCoreColors()
        {
            HeadingText = NormalText.WithAlpha(255);
            Heading1Text = Heading2Text = Heading3Text = Heading4Text = Heading5Text = Heading6Text =  NormalText.WithAlpha(255);
            
            HeadingLine = NormalText.WithAlpha(128);
            
            LinkIcon = NormalText.WithAlpha(128);
            LinkText = LinkTextText.WithAlpha(128);
            SystemText = NormalText.WithAlpha(96);
            
            CodeText = NormalText.WithAlpha(255);
            // With the defaults, black text at alpha 195 blended half-way with white gives
            // (128,128,128,225). The alpha is then replaced by 32.
            CodeTextBackground = (NormalText.BlendWith(Page, 0.5)).WithAlpha(32);
            CodeTextBackgroundOutline = NormalText.BlendWith(Page, 0.5).WithAlpha(196);


            MathSourceText = Page.WithAlpha(255);
            MathSourceTextBackground = NormalText.WithAlpha(96);

            TableCellHeaderText = Page.WithAlpha(255);
            TableCellHeader = NormalText.BlendWith(Page, 0.4).WithAlpha(128);
            TableCellHeaderOutline = NormalText.BlendWith(Page, 0.4).WithAlpha(255);
            TableCellEven = Page.BlendWith(NormalText, 0.25).WithAlpha(32);
            // The second WithAlpha wins, so the result is the page colour at alpha 32.
            TableCellOdd = Page.WithAlpha(255).WithAlpha(32);
            TableCellOutline = NormalText.BlendWith(Page, 0.5).WithAlpha(255);
            HRuleLine = NormalText.WithAlpha(128);
            PageBreakLine = NormalText.WithAlpha(64);

            ImagePlaceholder = NormalText.WithAlpha(190);
            CollapseButtonStroke = NormalText.WithAlpha(64);
            // No WithAlpha here, so the alpha is blended too. With the defaults, (17,100,149,255)
            // and white give (136,178,202,255).
            BrainLinkOutline = LinkTextText.BlendWith(page, 0.5);
            // A weight of 0.975 leaves only a trace of text colour in an opaque, nearly
            // page-coloured bubble.
            PreviewBubbleBackground = NormalText.BlendWith(Page, 0.975).WithAlpha(255);
            PreviewBubbleOutline = NormalText.BlendWith(Page, 0.5).WithAlpha(255);
            // Runs last so the cursor base matches the current background. It replaces any custom
            // base set earlier through CursorAndSelectionBase.
            AutoSetCursorColor();
        }
        #region CursorAndSelection
        public static SKColor DefaultCursorColor => L_DefaultCursorAndSelectionBase;
        public static SKColor DefaultDarkCursorColor => D_DefaultCursorAndSelectionBase;
        
        private static SKColor L_DefaultCursorAndSelectionBase = new SKColor(17, 100, 149, 255);
        private static SKColor D_DefaultCursorAndSelectionBase = new SKColor(30, 104, 255,  255);

        /// <summary>
        /// Picks the light or dark default base. Assigning it through the property also recomputes
        /// the selection and cursor colours.
        /// </summary>
        public void AutoSetCursorColor()
        {
            CursorAndSelectionBase = isDarkBackground ? D_DefaultCursorAndSelectionBase : L_DefaultCursorAndSelectionBase;
        }
        
        public SKColor CursorAndSelectionBase
        {
            get => cursorAndSelectionBase;
            // The alphas derived here depend on isDarkBackground at the moment of assignment, not
            // at the moment of reading.
            set
            {
                cursorAndSelectionBase = value;
                CalculateCursorAndSelectionColors();
            }
        }

        /// <summary>
        /// Dark backgrounds use stronger alphas, e.g. Selection is 64 on light and 192 on dark.
        /// Cursor keeps the base colour's own alpha.
        /// </summary>
        private void CalculateCursorAndSelectionColors()
        {
            if (!isDarkBackground)
            {
                Selection = cursorAndSelectionBase.WithAlpha(64);
                SelectionNotFocussed = cursorAndSelectionBase.WithAlpha(24);

                Cursor = cursorAndSelectionBase;
                Cursor2 = cursorAndSelectionBase.WithAlpha(128);

                CursorHighlight = cursorAndSelectionBase.WithAlpha(64);

                AnalogCursor = cursorAndSelectionBase.WithAlpha(192);
            }
            else
            {
                Selection = cursorAndSelectionBase.WithAlpha(192);
                SelectionNotFocussed = cursorAndSelectionBase.WithAlpha(96);

                Cursor = cursorAndSelectionBase;
                Cursor2 = cursorAndSelectionBase.WithAlpha(192);

                CursorHighlight = cursorAndSelectionBase.WithAlpha(128);

                AnalogCursor = cursorAndSelectionBase.WithAlpha(208);
            }
        }
         /// <summary>
         /// These are written only by CalculateCursorAndSelectionColors, which the constructor
         /// reaches through AutoSetCursorColor.
         /// </summary>
         public SKColor Selection{ get; private set; }
         public SKColor SelectionNotFocussed{ get; private set; }
         public SKColor Cursor{ get; private set; }
         public SKColor Cursor2{ get; private set; }
         public SKColor CursorHighlight{ get; private set; }
         public SKColor AnalogCursor{ get; private set; }

         /// <summary>
         /// Unlike the derived fields, this getter and the similar ones below choose between light
         /// and dark variants on each read, so they follow a Page change at once.
         /// </summary>
         public SKColor Newline
         {
             get
             {
                 return isDarkBackground ? D_Newline : L_Newline;
             }
         }

         SKColor L_LineHighlight = new SKColor(149,149,149, 32);
         public SKColor MarkedText
         {
             get
             {
                 return isDarkBackground ? D_MarkedText : L_MarkedText;
             }
         }
         public SKColor MarkedTextUnderline
         {
             get
             {
                 return isDarkBackground ? D_MarkedTextUnderline : L_MarkedTextUnderline;
             }
         }
         public SKColor SearchResultHighlight
         {
             get
             {
                 return isDarkBackground ? D_SearchResultHighlight : L_SearchResultHighlight;
             }
         }
         public SKColor LineHighlight
         {
             get { return isDarkBackground ? D_LineHighlight : L_LineHighlight; }
         }
         SKColor L_Newline = new SKColor(255,255,255, 192);
        SKColor L_MarkedText = new SKColor(149,100,17, 64);
        SKColor L_MarkedTextUnderline = new SKColor(0,0,0);
        
        SKColor L_SearchResultHighlight = new SKColor(255, 255, 0, 128);
        
        SKColor D_LineHighlight = new SKColor(81, 81, 81, 64);
        SKColor D_Newline = new SKColor(0,0,0, 192);
        SKColor D_MarkedText = new SKColor(255,171, 29, 128);
        SKColor D_MarkedTextUnderline = new SKColor(255,255, 255);
        SKColor D_SearchResultHighlight = new SKColor(255, 255, 0, 128);

        #endregion

        
        #region Table Colors
        
        /// <summary>
        /// The table control fills are translucent black on light pages and translucent white on
        /// dark ones, at alpha 90, or 160 when hovered.
        /// </summary>
        public SKColor L_TableControlFill = new SKColor(0, 0, 0, 90);
        public SKColor D_TableControlFill = new SKColor(255, 255, 255, 90);
        public SKColor L_TableControlHoveredFill = new SKColor(0, 0, 0, 160);
        public SKColor D_TableControlHoveredFill = new SKColor(255, 255, 255, 160);
        public SKColor TableControlFill
        {
            get { return isDarkBackground ? D_TableControlFill : L_TableControlFill; }
        }
        public SKColor TableControlHoveredFill
        {
            get { return isDarkBackground ? D_TableControlHoveredFill : L_TableControlHoveredFill; }
        }
        #endregion
        
        #region Intrinsic UI Colors
        
        // UI colors not related to the BackgroundColor of the Page
        
        public SKColor Transparent = new SKColor(0, 0, 0, 0);
        /// <summary>
        /// An alpha of 0 makes these text backgrounds invisible unless reassigned.
        /// </summary>
        public SKColor TextBackground = new SKColor(255, 255, 255, 0);
        public SKColor TextBackgroundOutline = new SKColor(255, 255, 255, 0);

        public SKColor CurrentLineBackground = new SKColor(240, 240, 240, 0);
                
        public SKColor EmptyTableCellBackground = new SKColor(0, 0, 0, 0);
                        
        public SKColor Misspelling = new SKColor(236, 77, 61);
        
        public SKColor Resizing = new SKColor(255,255,255);
        public SKColor ResizingAlt = new SKColor(0,0,0);
        
        public SKColor ResizeHandleStroke = new SKColor(0,0,0,128);
        public SKColor ResizeHandleFill = new SKColor(255,255,255,128);
        
        public SKColor VideoOverlayFill = new SKColor(255, 255,255,192);
        public SKColor VideoOverlayStroke = new SKColor(0,0,0,192);

        /// <summary>
        /// Both handle colours read Cursor, so they follow the cursor base and the background.
        /// </summary>
        public SKColor SelectionHandleStroke
        {
            get => Cursor;
        }
        public SKColor SelectionHandleFill
        {
            get => Cursor;
        }

        #endregion
    }
}
