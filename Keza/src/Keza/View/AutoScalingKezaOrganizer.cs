/*
 * Multi-column organizer variant that brings up a single column scaled to the view width; the
 * first resize creates and centers it at once, and later resizes only relayout.
 */
using WelreLio.SkiaCommon;
using SkiaSharp;
using System.Collections.Concurrent;

namespace Keza.View
{
    public class AutoScalingKezaOrganizer : MultiColumnKezaOrganizer
    {
        private bool firstResize = true;

        public AutoScalingKezaOrganizer(IKezaWrapperView kezaWrapperView)
            : base(kezaWrapperView)
        {
        }

        public override void OnResized(int width, int height)
        {
            Width = width;
            Height = height;
            // Width 1200 over a column width of 600 gives Scale 2.
            Scale = (float)Width / ColumnWidth;

            if (firstResize)
            {
                firstResize = false;
                AdjustSheetStatuses(1);
                CenterColumns(1, 0);
                PositionSheets();
            }
            else
            {
                LayoutColumns();
            }
        }
    }
}
