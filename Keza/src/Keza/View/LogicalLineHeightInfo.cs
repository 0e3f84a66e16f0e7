using System.Collections.Generic;

namespace Keza.View
{
	/// <summary>
	/// Contains the height information of a logical line.
	/// </summary>
	public class LineYInfo
	{
		/// <summary>
		/// Y is the top of the logical line; Bottom is Y plus its total height, or Y alone when
		/// HeightInfo is null.
		/// </summary>
		public float Y;
		public LogicalLineHeightInfo HeightInfo;
		/// <summary>
		/// Marks a height that was estimated, not measured.
		/// </summary>
		public readonly bool IsGuess;
		public float RowHeights;

		public float Height { get => HeightInfo == null ? 0 : HeightInfo.TotalHeight; }
		public float Bottom { get => Y + Height; }

		public LineYInfo(float y, LogicalLineHeightInfo heightInfo, bool isGuess)
		{
			Y = y;
			HeightInfo = heightInfo;
			IsGuess = isGuess;
		}
	}

	/// <summary>
	/// Contains the underlying heights of a logical line.  This will be updated when the corresponding LogicalLine gets measured to a max width.
	/// </summary>
	public class LogicalLineHeightInfo
	{
		/// <summary>
		/// One entry per wrapped text row, in row order. TotalHeight adds them up each time it is
		/// read, so rows 15, 15 and 18 give 48, and no rows give 0.
		/// </summary>
		private List<float> textLineHeights;

		public LogicalLineHeightInfo()
		{
			textLineHeights = new List<float>();
		}

		public float TotalHeight
		{
			get
			{
				float totalHeight = 0;
				foreach (var textLineHeight in textLineHeights)
					totalHeight += textLineHeight;

				return totalHeight;
			}
		}

		public int TextLineCount
		{
			get
			{
				return textLineHeights.Count;
			}
		}

		public void AddTextLineHeight(float lineHeight)
		{
			textLineHeights.Add(lineHeight);
		}

		/// <summary>
		/// row must be in the range 0 to TextLineCount - 1; any other value throws from the list
		/// indexer.
		/// </summary>
		internal float GetTextLineHeight(int row)
		{
			return textLineHeights[row];
		}
	}
}
