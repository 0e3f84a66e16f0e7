using Ixlerio.View;
using Keza.Model;
using Keza.Type;
using SkiaSharp;

namespace Keza.View
{
  public partial class VisibleTextSequenceManager
  {
    /// <summary>
    /// Paints the visible sequences that meet dirtyRect. The first pass (isTopPass false) paints
    /// backgrounds and images under the table, image and cursor overlays; the second paints the
    /// text and its lines on top of them. The image being resized is left to the resize preview.
    /// </summary>
    public void Draw(SKCanvas canvas, SKRect dirtyRect, bool isTopPass, CursorState cursorState, ImageResizingState imageResizingState)
    {
      foreach (var visible in this.visibles)
      {
        if (!visible.OuterBounds.IntersectsWith(dirtyRect))
          continue;
        if (imageResizingState != null && imageResizingState.IsResizing && imageResizingState.SourceHandle.TextSequence == visible.TextSequence)
          continue;
        visible.Draw(canvas, isTopPass);
      }
    }

    public partial class VisibleTextSequence
    {
      internal void Draw(SKCanvas canvas, bool isTopPass)
      {
        if (this.ShoudSkipMainDrawing)
          return;
        var sequence = this.TextSequence;
        var paint = this.vtsm.paint;
        if (!isTopPass)
        {
          if ((sequence.BackgroundColor.Alpha != 0 || sequence.BackgroundOutlineColor.Alpha != 0) && !this.PrevVisibleHandledBackgroundDrawing)
          {
            var rect = this.bounds;
            // A run of sequences with the same background is painted once, from here to the last.
            for (var next = this; next.NextBackgroundOnSameLineMatches; next = next.NextVisibleNonSystemInLine)
              rect.Right = next.NextVisibleNonSystemInLine.bounds.Right;
            this.SetupRectForBackground(ref rect, this.TextLine.GetLargestTextSize());
            this.vtsm.shapeFillPaint.Color = sequence.BackgroundColor;
            canvas.DrawRect(rect, this.vtsm.shapeFillPaint);
            if (sequence.BackgroundOutlineColor.Alpha != 0)
            {
              this.vtsm.shapeStrokePaint.Color = sequence.BackgroundOutlineColor;
              canvas.DrawRect(rect, this.vtsm.shapeStrokePaint);
            }
          }
          if (sequence.IsImage && sequence.Image.IsLoaded)
          {
            if (sequence.Image.IsSvg && sequence.Image.GetSvg()?.Picture is SKPicture picture && picture.CullRect.Width > 0)
            {
              var matrix = SKMatrix.CreateScaleTranslation(this.OuterBounds.Width / picture.CullRect.Width, this.OuterBounds.Height / picture.CullRect.Height, this.OuterBounds.Left, this.OuterBounds.Top);
              canvas.DrawPicture(picture, in matrix);
            }
            else
            {
              using var bitmap = sequence.Image.GetScaledBitmap(this.OuterBounds.Width, this.OuterBounds.Height);
              if (bitmap != null)
                canvas.DrawBitmap(bitmap, this.OuterBounds);
            }
          }
          return;
        }
        if (sequence.IsImage || sequence.IsHorizontalRule)
          return;
        if (sequence.IsSymbols && sequence.Text.Length == 1)
        {
          // Symbol pictures are drawn in an 80-unit box around their centre.
          var symbol = this.vtsm.GetSymbolForText(sequence.Text, false);
          var scale = sequence.TextSize * KezaViewConstants.SymbolSize / 80f;
          var symbolMatrix = SKMatrix.CreateScaleTranslation(scale, scale, this.bounds.MidX, this.BaseLineY - sequence.TextSize * 0.35f);
          canvas.DrawPicture(symbol, in symbolMatrix);
          return;
        }
        paint.Typeface = TypefaceManager.Instance.GetTypeface(sequence, this.vtsm.kezaSheet.UseFixedWidthFont, out _, out bool fakeBold, out bool fakeItalic);
        paint.FakeBoldText = fakeBold;
        paint.TextSkewX = fakeItalic ? KezaViewConstants.FakeItalicSkew : 0;
        paint.TextSize = sequence.TextSize;
        paint.Color = sequence.TextColor;
        var baseline = this.BaseLineY;
        canvas.DrawText(sequence.Text, this.bounds.Left, baseline, paint);
        var lineWidth = sequence.TextSize * KezaViewConstants.UnderlineWidth;
        if (sequence.IsUnderline || sequence.IsLinkText || sequence.IsBrainLink)
          canvas.DrawRect(new SKRect(this.bounds.Left, baseline + lineWidth, this.bounds.Right, baseline + 2 * lineWidth), paint);
        if (sequence.IsStrike)
        {
          var middle = baseline - sequence.TextSize * 0.3f;
          canvas.DrawRect(new SKRect(this.bounds.Left, middle - lineWidth / 2, this.bounds.Right, middle + lineWidth / 2), paint);
        }
      }
    }
  }
}
