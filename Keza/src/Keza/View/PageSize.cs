namespace Keza.View
{
    /// <summary>A printed page: its size and its margin, in points (1/72 inch).</summary>
    public class PageSize
    {
        public PageSize(int widthInPoints, int heightInPoints, float marginInPoints)
        {
            WidthInPoints = widthInPoints;
            HeightInPoints = heightInPoints;
            MarginInPoints = marginInPoints;
        }

        public int WidthInPoints { get; }
        public int HeightInPoints { get; }
        public float MarginInPoints { get; }
        /// <summary>The sheet is laid out at one pixel per point.</summary>
        public int MarginInPixels => (int)MarginInPoints;
    }
}
