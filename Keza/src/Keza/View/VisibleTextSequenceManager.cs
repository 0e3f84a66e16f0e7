/*
 * Tracks the text sequences laid out on a sheet and the Skia resources used to draw them. Add
 * builds a VisibleTextSequence for each laid-out sequence, links it to the previous one on the
 * same visual line, and keeps it in a list until Clear. Icons for video overlays, links and the
 * '*', '-' and '+' markers are recorded once into SKPictures on an 80-by-80 canvas centred on the
 * origin, then reused. UpdatePaintColors disposes them so the next access records them again with
 * current colors. The recorders share the manager's paint objects and change their colors as they
 * draw.
 */
using SkiaSharp;
using System;
using System.Collections.Generic;
using Ixlerio.View;
using Keza.Model;

namespace Keza.View
{
  public partial class VisibleTextSequenceManager
  {
    private KezaSheet kezaSheet;
    /// <summary>
    /// Paints are built once here and recoloured just before each use, so any recorder must set the
    /// color it needs rather than rely on what an earlier drawing left.
    /// </summary>
    private SKPaint shapeFillPaint, shapeStrokePaint, checkStrokePaint, attributeStrokePaint, videoOverlayStrokePaint, translucentPaint;
    /// <summary>
    /// Read through the sheet on every access, so recordings made after UpdatePaintColors pick up
    /// the sheet's current colors.
    /// </summary>
    private KezaColors kezaColors => kezaSheet.KezaColors;

    public VisibleTextSequenceManager(KezaSheet kezaSheet)
    {
      this.kezaSheet = kezaSheet;

      shapeFillPaint = new () { IsAntialias = true, Style = SKPaintStyle.Fill };
      shapeStrokePaint = new () { IsAntialias = true, Style = SKPaintStyle.Stroke, StrokeWidth = KezaViewConstants.ShapeStrokeWidth };
      checkStrokePaint = new () { IsAntialias = true, Style = SKPaintStyle.Stroke, StrokeCap = SKStrokeCap.Round, StrokeJoin = SKStrokeJoin.Round, StrokeWidth = KezaViewConstants.CheckStrokeWidth };
      attributeStrokePaint = new() { IsAntialias = true, Style = SKPaintStyle.Stroke, StrokeWidth = KezaViewConstants.AttributeStrokeWidth };
      videoOverlayStrokePaint = new() { IsAntialias = true, Style = SKPaintStyle.Stroke, StrokeWidth = KezaViewConstants.VideoOverlayStrokeWidth };
      translucentPaint = new() { Color = new SKColor(255, 255, 255, 128) };
    }

    public void Clear()
    {
      this.visibles.Clear();
    }

    /// <summary>
    /// Filled by Add in layout order and emptied only by Clear.
    /// </summary>
    private List<VisibleTextSequence> visibles = new ();
    private SKPaint paint = new SKPaint() { SubpixelText = true, IsAntialias = true };

    /// <summary>
    /// Colors are baked into each recorded picture, so every cached picture is disposed and
    /// dropped; the lazy getters and GetSymbolForText record fresh ones on next use.
    /// </summary>
    public void UpdatePaintColors()
    {
      this.videoOverlayPicture?.Dispose();
      this.videoOverlayPicture = null;

      this.brainLinkPicture?.Dispose();
      this.brainLinkPicture = null;

      this.linkPicture?.Dispose();
      this.linkPicture = null;

      foreach (var key in this.textSymbols.Keys)
      {
        this.textSymbols[key].Dispose();
      }
      // Clearing after disposing keeps the cache from handing out disposed pictures.
      this.textSymbols.Clear();
    }

    private SKPicture videoOverlayPicture = null;
    /// <summary>
    /// Records on first access a triangle with vertices (-15,-20), (25,0) and (-15,20) inside a
    /// circle of radius 35. Under even-odd filling the triangle becomes a hole in the disc, and the
    /// fill and stroke both trace both outlines.
    /// </summary>
    private SKPicture VideoOverlayPicture
    {
      get
      {
        if (this.videoOverlayPicture != null)
        {
          return this.videoOverlayPicture;
        }
        using (var recorder = new SKPictureRecorder())
        {
          using (var canvas = recorder.BeginRecording(new SKRect(-40, -40, 40, 40)))
          {
            using (var path = new SKPath { FillType = SKPathFillType.EvenOdd })
            {
              path.MoveTo(-15, -20);
              path.LineTo(25, 0);
              path.LineTo(-15, 20);
              path.LineTo(-15, -20);
              path.Close();

              path.AddOval(new SKRect(-35, -35, 35, 35));

              this.shapeFillPaint.Color = this.kezaColors.VideoOverlayFill;
              this.videoOverlayStrokePaint.Color = this.kezaColors.VideoOverlayStroke;

              canvas.DrawPath(path, this.shapeFillPaint);
              canvas.DrawPath(path, this.videoOverlayStrokePaint);

              this.videoOverlayPicture = recorder.EndRecording();
            }
          }
        }
        return this.videoOverlayPicture;
      }
    }

    private SKPicture brainLinkPicture = null;
    /// <summary>
    /// Same even-odd scheme: a triangle with its point at (-13,0) and its base at x=7 is cut out of
    /// a 64-unit rounded square with 15-unit corners. This one is filled only, with no stroke.
    /// </summary>
    private SKPicture BrainLinkPicture
    {
      get
      {
        if (this.brainLinkPicture != null)
        {
          return this.brainLinkPicture;
        }
        using (var recorder = new SKPictureRecorder())
        {
          using (var canvas = recorder.BeginRecording(new SKRect(-40, -40, 40, 40)))
          {
            using (var path = new SKPath { FillType = SKPathFillType.EvenOdd })
            {
              // Right arrow.
              path.MoveTo(7, -20);
              path.LineTo(-13, 0);
              path.LineTo(7, 20);
              path.LineTo(7, -20);
              path.Close();

              path.AddRoundRect(new SKRoundRect(new SKRect(-32, -32, 32, 32), 15, 15));

              this.shapeFillPaint.Color = this.kezaColors.LinkIcon;

              canvas.DrawPath(path, this.shapeFillPaint);

              this.brainLinkPicture = recorder.EndRecording();
            }
          }
        }
        return this.brainLinkPicture;
      }
    }

    private SKPicture linkPicture = null;
    /// <summary>
    /// The arrow head's base at x=7 continues as a bar 8 units tall out to x=55. Shifting left by
    /// 15 puts the bar's end at x=40, and rotating 135 degrees about the origin moves the point
    /// from (-28,0) to about (20,-20), so the arrow runs diagonally. The bar reaches past the
    /// square's 32-unit half-width, so under even-odd the part outside the square is filled while
    /// the part inside is cut out.
    /// </summary>
    private SKPicture LinkPicture
    {
      get
      {
        if (this.linkPicture != null)
        {
          return this.linkPicture;
        }
        using (var recorder = new SKPictureRecorder())
        {
          using (var canvas = recorder.BeginRecording(new SKRect(-40, -40, 40, 40)))
          {
            using (var path = new SKPath { FillType = SKPathFillType.EvenOdd })
            {
              // Right arrow.
              path.MoveTo(7, -20);
              path.LineTo(-13, 0);
              path.LineTo(7, 20);
              path.LineTo(7, 4);
              // Stem.
              path.LineTo(55, 4);
              // And bottom.
              path.LineTo(55, -4);
              path.LineTo(7, -4);
              path.LineTo(7, -20);
              path.Close();

              // Both transforms apply to the arrow alone; the rounded square is added afterwards,
              // so it stays centred and unrotated.
              var m = SKMatrix.CreateTranslation(-15, 0);
              path.Transform(ref m);

              m = SKMatrix.CreateRotationDegrees(135);
              path.Transform(ref m);

              path.AddRoundRect(new SKRoundRect(new SKRect(-32, -32, 32, 32), 15, 15));

              this.shapeFillPaint.Color = this.kezaColors.LinkIcon;

              canvas.DrawPath(path, this.shapeFillPaint);

              this.linkPicture = recorder.EndRecording();
            }
          }
        }
        return this.linkPicture;
      }
    }

    private Dictionary<string, SKPicture> textSymbols = new ();
    /// <summary>
    /// Cached by text alone, so the isPdfOutput and scale in effect at the first recording decide
    /// the corners until UpdatePaintColors empties the cache. Text other than "*", "-" or "+"
    /// records and caches an empty picture.
    /// </summary>
    private SKPicture GetSymbolForText(string text, bool isPdfOutput)
    {
      if (this.textSymbols.ContainsKey(text))
      {
        return this.textSymbols[text];
      }
      using (var recorder = new SKPictureRecorder())
      {
        using (var canvas = recorder.BeginRecording(new SKRect(-40, -40, 40, 40)))
        {
          using (var path = new SKPath { FillType = SKPathFillType.EvenOdd })
          {
            if (text == "*")
            {
              // '*' becomes a filled dot of radius 12.
              path.AddCircle(0, 0, 12);
              this.shapeFillPaint.Color = this.kezaColors.NormalText;
              canvas.DrawPath(path, this.shapeFillPaint);
            }
            else if (text == "-" || text == "+")
            {
              // A half-side of 24 makes the box 48 units across. Corners are rounded by 12 only
              // for PDF output or when SkiaToLogicalScale is at least 2; a scale of 1.5, for
              // example, gives square corners.
              var rightAngle = 24;
              var rounding = (isPdfOutput || this.kezaSheet.KezaWrapperView.SkiaToLogicalScale >= 2.0f) ? 12 : 0;
              path.AddRoundRect(new SKRect(-rightAngle, -rightAngle, rightAngle, rightAngle), rounding, rounding);

              this.shapeStrokePaint.Color = this.kezaColors.NormalText;
              canvas.DrawPath(path, this.shapeStrokePaint);

              // '+' fills the same box, then draws a check mark over it in the page color, so the
              // mark reads as cut out of the box.
              if (text == "+")
              {
                this.shapeFillPaint.Color = this.kezaColors.NormalText;
                canvas.DrawPath(path, this.shapeFillPaint);

                // Reset drops the box outline so that only the two check strokes are drawn.
                path.Reset();
                path.MoveTo(-15, -1);
                path.LineTo(-5, 9);
                path.LineTo(15, -11);

                this.checkStrokePaint.Color = this.kezaColors.Page;
                canvas.DrawPath(path, this.checkStrokePaint);
              }
            }
          }

          var newPicture = recorder.EndRecording();

          this.textSymbols[text] = newPicture;
        }
      }
      return this.textSymbols[text];
    }

    // Called when we are creating the TextView
    // Keep track of visibles so text field can be clicked on
    public VisibleTextSequence Add(TextSequence textSequence, float x, float y, TextLine textLine, VisibleTextSequence prevVisible)
    {
      // The new visible links itself to prevVisible, so callers pass the previous visible on the
      // same line, or null to start a new line.
      var newVisible = new VisibleTextSequence(this,  textSequence, x, y, textLine, prevVisible);
      this.visibles.Add(newVisible);

      return newVisible;
    }

    public partial class VisibleTextSequence
    {
      public readonly TextSequence TextSequence;
      public VisibleTextSequence NextVisibleInLine { get; private set; } = null;
      public VisibleTextSequence PrevVisibleInLine { get; private set; } = null;
      /// <summary>
      /// Follows next links recursively past system sequences and yields the first non-system
      /// neighbour, or null at the end of the line.
      /// </summary>
      private VisibleTextSequence NextVisibleNonSystemInLine => this.NextVisibleInLine == null ? null : (this.NextVisibleInLine.TextSequence.IsSystem ? this.NextVisibleInLine.NextVisibleNonSystemInLine : this.NextVisibleInLine);
      private VisibleTextSequence PrevVisibleNonSystemInLine => this.PrevVisibleInLine == null ? null : (this.PrevVisibleInLine.TextSequence.IsSystem ? this.PrevVisibleInLine.PrevVisibleNonSystemInLine : this.PrevVisibleInLine);
      private readonly VisibleTextSequenceManager vtsm;
      private readonly SKRect bounds;
      /// <summary>The baseline the sequence was placed on: the bottom of its bounds.</summary>
      private float BaseLineY => this.bounds.Bottom;
      public float Width => this.bounds.Width;
      private readonly TextLine TextLine;
      public readonly SKRect OuterBounds;
      /// <summary>
      /// True only when a non-system neighbour follows, this sequence has a visible background or
      /// outline (non-zero alpha), and the neighbour's background and outline colors both equal
      /// these. A fully transparent background never reports a match.
      /// </summary>
      public bool NextBackgroundOnSameLineMatches => this.NextVisibleNonSystemInLine != null && ( this.TextSequence.BackgroundColor.Alpha != 0 || this.TextSequence.BackgroundOutlineColor.Alpha != 0 )
                                                                                              ? this.NextVisibleNonSystemInLine.TextSequence.BackgroundColor == this.TextSequence.BackgroundColor && this.NextVisibleNonSystemInLine.TextSequence.BackgroundOutlineColor == this.TextSequence.BackgroundOutlineColor 
                                                                                              : false;

      /// <summary>
      /// Mirrors the check above toward the previous neighbour, with one more condition. That
      /// neighbour must draw itself, or its own previous neighbour must have handled the
      /// background, so the answer chains back along a run of equally coloured sequences.
      /// </summary>
      public bool PrevVisibleHandledBackgroundDrawing => this.PrevVisibleNonSystemInLine != null && ( this.TextSequence.BackgroundColor.Alpha != 0 || this.TextSequence.BackgroundOutlineColor.Alpha != 0 )
                                                                                              ? this.PrevVisibleNonSystemInLine.TextSequence.BackgroundColor == this.TextSequence.BackgroundColor && this.PrevVisibleNonSystemInLine.TextSequence.BackgroundOutlineColor == this.TextSequence.BackgroundOutlineColor 
                                                                                              && (!this.PrevVisibleNonSystemInLine.ShoudSkipMainDrawing || this.PrevVisibleNonSystemInLine.PrevVisibleHandledBackgroundDrawing)
                                                                                              : false;

      private float originY = 0;

      /// <summary>
      /// y arrives as the baseline, and bounds span one TextSize above it, so bounds.Bottom is the
      /// baseline again; y=100 with TextSize 20 gives bounds from 80 to 100. OuterBounds starts as
      /// a copy of bounds and is widened below according to the kind of sequence.
      /// </summary>
      public VisibleTextSequence(VisibleTextSequenceManager visibleTextSequenceManager, TextSequence textSequence, float x, float y, TextLine textLine, VisibleTextSequence prevVisibleInLine)
      {
        this.vtsm = visibleTextSequenceManager;
        this.TextSequence = textSequence;
        var width = this.vtsm.kezaSheet.MeasureText(textSequence, textLine, -1);
        this.TextLine = textLine;
        this.PrevVisibleInLine = prevVisibleInLine;
        // Setting the back link and the forward link together keeps both directions in step on
        // every Add.
        if (this.PrevVisibleInLine != null)
        {
          this.PrevVisibleInLine.NextVisibleInLine = this;
        }

        y -= textSequence.TextSize;
        
        this.originY = y;
        var height = textSequence.TextSize;
        this.bounds = new SKRect(x, y, x + width, y + height);

        this.OuterBounds = this.bounds;
        
        if ( textSequence.IsImage )
        {
          // Unloaded images are registered with the document. A load starts only when
          // NeedsToBeLoaded is set, and its callback notifies both the document and the sheet at
          // this sequence's position.
          if (!textSequence.Image.IsLoaded)
          {
            this.vtsm.kezaSheet.Document.TrackUnloadedImage(textSequence.Image, textSequence.Position);
            if (textSequence.Image.NeedsToBeLoaded)
            {
              textSequence.Image.LoadAsync(() =>
              {
                this.vtsm.kezaSheet.Document.ImageLoaded(textSequence.Image);
                this.vtsm.kezaSheet.ImageLoaded(textSequence.Position);
              });
            }
          }
          // The width is truncated to whole units, and the height follows from the image for that
          // width.
          var constrainAspectWidth = (int) this.bounds.Width;
          var constrainAspectHeight = textSequence.Image.GetHeightForWidth(constrainAspectWidth);

          this.OuterBounds = this.bounds;
          
          if (this.TextSequence.Image.IsSizeRelativeToTextHeight)
          {
            // If size relative to text height, shift up by half the difference between height of image at text height width, vs height of text
            var heightDifference = constrainAspectHeight - this.TextSequence.TextSize;
            this.OuterBounds.Bottom += heightDifference / 2;
            
            // Shift up relative to amount all text is automatically shifted up in TextSheet, because it seems natural for the image to rest on the text's baseline.
            this.OuterBounds.Bottom += this.TextSequence.TextSize * KezaViewConstants.ImageVerticalCenterOffset;
          }
          
          // Top is set from the final Bottom, so the outer box is exactly the image's height.
          this.OuterBounds.Top = this.OuterBounds.Bottom - constrainAspectHeight;

          // Default justification falls back to the preference; any value other than Left, Center
          // or Right leaves Left unchanged.
          var justification = textLine.Justification;
          if (justification == Justification.Default)
          {
            justification = KezaPreferences.DefaultImageJustification;
          }
          switch (justification)
          {
            case Justification.Left:
            {
              this.OuterBounds.Left = this.OuterBounds.Left;
              break;
            }
            case Justification.Center:
            {
              // Because the width was truncated, centring can move the box by a fraction: bounds
              // from 100 to 250.6 give MidX 175.3, so Left becomes 100.3 and Right 250.3.
              this.OuterBounds.Left = this.OuterBounds.MidX - constrainAspectWidth * 0.5f;
              break;
            }
            case Justification.Right:
            {
              this.OuterBounds.Left = this.OuterBounds.Right - constrainAspectWidth;
              break;
            }
          }

          this.OuterBounds.Right = this.OuterBounds.Left + constrainAspectWidth;
        } else if ( textSequence.IsHeading )
        {
          // Headings extend below the baseline by a size-scaled offset plus the width of the
          // heading line.
          this.OuterBounds.Bottom += textSequence.TextSize * KezaViewConstants.HeadingLineBottomOffset + KezaViewConstants.HeadingLineWidth;
        }
        else
        {
          // Plain text extends one more text size below the baseline, so the outer box is twice
          // TextSize tall: with TextSize 20 and baseline 100, it spans 80 to 120.
          this.OuterBounds.Bottom += textSequence.TextSize;
        }
      }

      /// <summary>
      /// Keeps the caller's Left and Right and rewrites top and bottom from this sequence's
      /// baseline and the line's largest text size, so neighbours of different sizes share one
      /// band. The rect is changed in place through ref.
      /// </summary>
      private void SetupRectForBackground(ref SKRect rect, float maxTextSize)
      {
        // Use constant position offset from baseline regardless of text size or which font, because they looked botched, and
        // Exaggerate, because we want to see it next to the text.
        rect.Top = this.BaseLineY - maxTextSize;
        rect.Bottom = this.BaseLineY;
        rect.Inflate(0, maxTextSize * KezaViewConstants.OutlinedTextTopBottomPadding);
        rect.Bottom += maxTextSize * KezaViewConstants.OutlinedTextBottomPadding;

        // Round before insetting by a half dot to make sure inset rects generate inset outlines (outline is always on y + 0.5f or x + 0.5f boundaries)
        rect.Left = (float)Math.Round(rect.Left); rect.Left += 0.5f;
        rect.Top = (float)Math.Round(rect.Top); rect.Top += 0.5f;
        rect.Right = (float)Math.Round(rect.Right); rect.Right -= 0.5f;
        rect.Bottom = (float)Math.Round(rect.Bottom); rect.Bottom -= 0.5f;
      }

      /// <summary>
      /// Commands, empty text and hidden placeholders are never drawn; system text is skipped only
      /// when the sheet hides system text or the sequence is out of bounds.
      /// </summary>
      private bool ShoudSkipMainDrawing =>
        (this.TextSequence.IsSystem && (this.vtsm.kezaSheet.HideSystemText || this.TextSequence.IsOutOfBounds)) ||
        this.TextSequence.IsCommand || this.TextSequence.Text.Length == 0 || this.TextSequence.IsHiddenPlaceholder;

      /// <summary>
      /// Draws OuterBounds in translucent green through the shared manager paint, which is left
      /// with that color.
      /// </summary>
      private void DrawBoundsDebugRect(SKCanvas canvas)
      {
        this.vtsm.paint.Color = new SKColor(0, 100, 0, 64);
        canvas.DrawRect(this.OuterBounds, this.vtsm.paint);
      }

      /// <summary>
      /// Logical line ends come from the TextSequence links, unlike the visible links above, which
      /// follow layout.
      /// </summary>
      private bool IsLastSequenceInLogicalLine => this.TextSequence.NextSequence == null;
      private bool IsFirstSequenceInLogicalLine => this.TextSequence.PrevSequence == null;
    }
  }
}
