/*
 * Tracks each document line's outline state: whether it is collapsed, how many collapsed headers
 * cover it (HiddenLevel) and when its hide/show animation ends. Collapsing or expanding a line
 * changes HiddenLevel on the lines after it. Lines whose visibility flips are either refreshed at
 * once or queued with a staggered delay. The animation handler registered on the view refreshes
 * queued lines once their time passes. Document edit events keep the status list aligned with the
 * document's lines and expand collapses that an edit invalidates.
 */
using System;
using System.Collections.Generic;
using Ixlerio.Model;

namespace Keza.Model
{
	public class DocumentOutlineStatus
	{
		Document Document;
		Keza.View.IKezaWrapperView KezaWrapperView;

		const float AnimationAdjust = 0.6f;
		/// <summary>
		/// Holds one entry per document line, indexed by line number; Reset and the insert/remove
		/// handlers keep its count matching Document.LineCount.
		/// </summary>
		List<LineStatus> lineStatuses = new List<LineStatus>();
		/// <summary>
		/// Holds the line numbers waiting for OnTimer to refresh them after their AnimateTime.
		/// </summary>
		HashSet<int> linesPendingAnimate = new HashSet<int>();


		void InitTimers()
		{
			KezaWrapperView.AddAnimationHandler(OnTimer);
		}

		void OnTimer(object sender, System.EventArgs e)
		{
			if (linesPendingAnimate.Count == 0)
			{
				return;
			}
			// Finished lines are collected here first, because removing from the HashSet while
			// enumerating it would throw.
			List<int> animationsDone = new List<int>();
			foreach (var line in this.linesPendingAnimate)
			{
				if (this.lineStatuses[line].AnimateTime < DateTime.UtcNow)
				{
					animationsDone.Add(line);
					this.RefreshLine(line);
				}
			}
			foreach (var done in animationsDone)
			{
				this.linesPendingAnimate.Remove(done);
			}
		}

		/// <summary>
		/// An offset of 0 refreshes the line immediately and cancels any pending animation. A
		/// nonzero offset sets a future AnimateTime, and OnTimer refreshes the line after that
		/// time.
		/// </summary>
		void LineHiddenStatusChanged(int lineNum,  int animationOffset)
		{
			if (animationOffset == 0)
			{
				this.RefreshLine(lineNum);
				if (this.linesPendingAnimate.Contains(lineNum))
				{
					this.linesPendingAnimate.Remove(lineNum);
				}
			}
			else
			{
				int offset = this.GetTimeOffset(animationOffset);
				this.lineStatuses[lineNum].AnimateTime = DateTime.UtcNow + TimeSpan.FromMilliseconds(33 * offset);
				if (this.linesPendingAnimate.Contains(lineNum) == false)
				{
					this.linesPendingAnimate.Add(lineNum);
				}
			}
		}

		/// <summary>
		/// Maps the running count of flipped lines to a delay step, with thresholds that double.
		/// Offsets 1, 2, 3 and 10 give 1, 2, 3 and 5 steps, which are 33, 66, 99 and 165 ms, so a
		/// long block finishes in about 300 ms rather than growing linearly.
		/// </summary>
		int GetTimeOffset(int animationOffset)
		{
			if (animationOffset < 1.2f)
				return 1;
			if (animationOffset < 2.4f)
				return 2;
			if (animationOffset < 4.8)
				return 3;
			if (animationOffset < 9.6)
				return 4;
			if (animationOffset < 19.2)
				return 5;
			if (animationOffset < 38.4)
				return 6;
			if (animationOffset < 76.8)
				return 7;
			if (animationOffset < 153.6)
				return 8;
			return 9;
		}

		~DocumentOutlineStatus()
		{
			KezaWrapperView.RemoveAnimationHandler(OnTimer);
		}

		public DocumentOutlineStatus(Document document, Keza.View.IKezaWrapperView kezaWrapperView)
		{
			this.Document = document;
			this.KezaWrapperView = kezaWrapperView;
			this.Document.UpdateCacheLinesInserted += UpdateCacheLinesInsertedHandler;
			this.Document.UpdateCachePreLinesInserted += this.UpdateCachePreLinesInsertedHandler;
			this.Document.UpdateCacheLinesRemoved += this.UpdateCacheLinesRemovedHandler;
			this.Document.UpdateCacheLineModified += this.UpdateCacheLineModifiedHandler;
			this.Reset();
			InitTimers();
		}

		public void Reset()
		{
			this.lineStatuses.Clear();
			for (int ind = 0; ind < this.Document.LineCount; ind++)
			{
				this.lineStatuses.Add(new LineStatus());
			}
		}

		public void Status()
		{
			int x = 0;
			foreach(var line in this.lineStatuses)
			{
				var y = line.HiddenLevel;
				x++;
			}
		}

		private void RefreshLine(int lineNum)
		{
			if (lineNum < this.Document.LineCount)
			{
				this.Document.RefreshLine(lineNum, ActionSource.System, new CursorState(new CursorInfo()));
			}
		}

		/// <summary>
		/// The first line whose visibility flips gets offset 0 from the post-increment and is
		/// refreshed at once; later ones are staggered.
		/// </summary>
		public void CollapseLine(int lineNum, bool doAnimate)
		{
			if (this.Document.LineCanCollapseOthers(lineNum))
			{
				if (this.lineStatuses[lineNum].IsCollapsed)
				{
					return;
				}
				this.lineStatuses[lineNum].IsCollapsed = true;
				this.RefreshLine(lineNum);
				var outlineLevel = this.Document.GetOutlineLevel(lineNum);
				int animationOffsetUsed = 0;
				// Covers the block of following lines that are deeper in the outline than lineNum.
				// Each gains one HiddenLevel, and only a line going from 0 to 1 actually becomes
				// hidden.
				for (int ind = lineNum + 1; ind < this.Document.LineCount; ind++)
				{
					if (this.Document.GetOutlineLevel(ind) <= outlineLevel)
					{
						break;
					}
					this.lineStatuses[ind].HiddenLevel++;
					if (this.lineStatuses[ind].HiddenLevel == 1)
					{
						this.LineHiddenStatusChanged(ind, doAnimate ? animationOffsetUsed++ : 0);
					}
				}
			}
		}
		/// <summary>
		/// Walks forward through the contiguous run of lines with HiddenLevel above 0, removing one
		/// level from each. A line that reaches 0 becomes visible.
		/// </summary>
		public void ExpandLine(int lineNum, bool doAnimate)
		{
			this.lineStatuses[lineNum].IsCollapsed = false;
			this.RefreshLine(lineNum);

			int animationOffsetUsed = 0;
			for (int ind = lineNum + 1; ind < this.lineStatuses.Count; ind++)
			{
				if (this.lineStatuses[ind].HiddenLevel == 0)
				{
					break;
				}
				this.lineStatuses[ind].HiddenLevel--;

				if (this.lineStatuses[ind].HiddenLevel == 0)
				{
					this.LineHiddenStatusChanged(ind, doAnimate ? animationOffsetUsed++ : 0);
				}
			}
		}

		public bool IsCollapsed(int lineNum)
		{
			if (lineNum >= this.lineStatuses.Count)
			{
				return false;
			}
			return this.lineStatuses[lineNum].IsCollapsed;
		}

		public int GetMaxHiddenLineForCollapsedLine(int lineNum)
		{
			int maxLine = lineNum;
			for (int ind = lineNum + 1; ind < this.lineStatuses.Count; ind++)
			{
				if (this.lineStatuses[ind].HiddenLevel == 0)
				{
					break;
				}
				maxLine = ind;
			}
			return maxLine;
		}

		/// <summary>
		/// While a line's animation is still pending, the accountForAnimation mode reports its
		/// previous visibility. AnimateTime defaults to DateTime.MinValue, so a line that was never
		/// animated is unaffected.
		/// </summary>
		public bool IsHidden(int lineNum, bool accountForAnimation)
		{
			if (lineNum >= this.lineStatuses.Count)
			{
				return false;
			}
			bool isHidden = this.lineStatuses[lineNum].HiddenLevel > 0;
			if (accountForAnimation
				&& this.lineStatuses[lineNum].AnimateTime > DateTime.UtcNow)
			{
				isHidden = !isHidden;
			}

			return isHidden;
		}

		void UpdateCacheLinesInsertedHandler(object sender, TextModifiedEventArgs e)
		{
			int at = e.lineModified;
			for (int ind = 0; ind < e.count; ind++)
			{
				this.lineStatuses.Insert(at, new LineStatus());
			}
		}

		/// <summary>
		/// If text is inserted inside a hidden region, this walks backward and expands the nearest
		/// visible collapsed header, so the new text shows.
		/// </summary>
		void UpdateCachePreLinesInsertedHandler(object sender, TextModifiedEventArgs e)
		{
			int at = e.lineModified;
			if (this.IsHidden(at, false))
			{
				for (int ind = at - 1; ind >= 0; ind--)
				{
					if (this.IsCollapsed(ind))
					{
						if (!this.IsHidden(ind, false))
						{
							this.ExpandLine(ind, false);
							break;
						}
					}
				}
			}
		}

		void UpdateCacheLinesRemovedHandler(object sender, TextModifiedEventArgs e)
		{
			// Line indices shift after a removal, so pending animations are dropped rather than
			// refreshing the wrong lines.
			this.linesPendingAnimate.Clear();

			int at = e.lineModified - 1;
			this.lineStatuses.RemoveRange(at, e.count);
		}

		/// <summary>
		/// Expands a collapsed line that, after the edit, can no longer collapse others or has no
		/// hidden line after it.
		/// </summary>
		void UpdateCacheLineModifiedHandler(object sender, TextModifiedEventArgs e)
		{
			var nextLineIsHidden = e.lineModified < this.lineStatuses.Count - 1 && this.lineStatuses[e.lineModified + 1].HiddenLevel > 0;
			if (this.lineStatuses[e.lineModified].IsCollapsed)
			{
				if (!this.Document.LineCanCollapseOthers(e.lineModified) || !nextLineIsHidden)
				{
					this.ExpandLine(e.lineModified, false);
				}
			}
		}

		/// <summary>
		/// Returns true if any line in lineNum's outline block falls within the range startLine to
		/// endLine, inclusive.
		/// </summary>
		internal bool WillCollapse(int lineNum, int startLine, int endLine)
		{
			var outlineLevel = this.Document.GetOutlineLevel(lineNum);
			for (int ind = lineNum + 1; ind < this.Document.LineCount; ind++)
			{
				if (this.Document.GetOutlineLevel(ind) <= outlineLevel)
				{
					break;
				}
				if (ind >= startLine && ind <= endLine)
				{
					return true;
				}
			}
			return false;
		}

		class LineStatus
		{
			public bool IsCollapsed;
			public int HiddenLevel;
			public DateTime AnimateTime;

		}
	}
}
