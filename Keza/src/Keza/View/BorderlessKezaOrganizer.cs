/*
 * Single-sheet organizer that paints the desktop in the page color, hides sheet edges, and stores
 * its own margins so they can be pushed to the master sheet.
 */
using WelreLio.SkiaCommon;
using SkiaSharp;

namespace Keza.View
{
    public class BorderlessKezaOrganizer : SimpleKezaOrganizer
    {
        private int leftMargin, rightMargin, topMargin, bottomMargin;

        public BorderlessKezaOrganizer(IKezaWrapperView kezaWrapperView)
            : base(kezaWrapperView)
        {
            kezaColors.Desktop = kezaColors.Page;
            kezaWrapperView.UpdateColors();
            SetMargins(5, 15, 0, 0);
        }

        public override void OnResized(int width, int height)
        {
            base.OnResized(width, height);

            // Set again after each base resize, with a zero fade-in delay so the sheet shows at
            // once.
            MasterKezaSheet.HideSheetEdges = true;
            MasterKezaSheet.FadeIn(0);
        }

        public override void SetMargins(int left, int right, int top, int bottom)
        {
            leftMargin = left;
            rightMargin = right;
            topMargin = top;
            bottomMargin = bottom;
            UpdateMargins();
        }

        private void UpdateMargins()
        {
            // Skipped while no master sheet exists; the fields still keep the values.
            MasterKezaSheet?.SetMargins(leftMargin, rightMargin, topMargin, bottomMargin);
            SetNeedsDisplay();
        }
    }
}
