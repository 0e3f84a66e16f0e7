/*
 * Renders a document without any window, for PDF export, PNG files, an in-memory picture or image,
 * and text recognition. Each of these goes through UsingKezaSheet. That method builds a temporary
 * KezaSheet over the organizer's Document and copies the organizer's zoom, typeface, scale and
 * cursor state onto it. It then preloads local images and waits for background height caching,
 * hands the sheet to a callback, and disposes it once the callback returns. The paged exports draw
 * one page per pass and resume from the y that Draw returns. They stop at the document end, at a
 * page limit, or when y stops advancing.
 */
using Keza.Model;
using Keza.Type;
using SkiaSharp;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Threading;
using System.Threading.Tasks;
using WelreLio.SkiaCommon;
using WelreLio.Sys.Logging;
using Ixlerio.Model;
using Ixlerio.View;

namespace Keza.View
{
    public class OffscreenKezaOrganizer : SimpleKezaOrganizer
    {
        /// <summary>
        /// SetupMasterKezaSheet runs before the width is assigned, so the width lands on the master
        /// sheet as that call leaves it.
        /// </summary>
        public OffscreenKezaOrganizer(IKezaWrapperView kezaWrapperView) : base(kezaWrapperView)
        {
            SetupMasterKezaSheet();
            //Other (offscreen) OSes appears to have no defaults here
            MasterKezaSheet.Width = 99999;
        }

        /// <summary>
        /// The organizer comes from the wrapper view's KezaOrganizer property and is cast, so this
        /// relies on OffscreenKezaWrapperView exposing an OffscreenKezaOrganizer. Any other type
        /// makes the cast throw InvalidCastException.
        /// </summary>
        public static OffscreenKezaOrganizer ForDocument(Document document)
        {
            var wrapperView = new OffscreenKezaWrapperView();
            var organizer = (OffscreenKezaOrganizer)wrapperView.KezaOrganizer;
            organizer.Document = document;
            // Document is assigned first so the cursor check runs against the new document,
            // preferring the left direction.
            organizer.ValidateCursorPosition(DirectionPreference.Left);

            return organizer;
        }

        public override bool CreateFormattingPlaceholders => true;

        public override bool IsOffscreen => true;

        public virtual void CleanupCursorLine()
        {
            ActiveKezaSheet.CleanupCursorLine(false, ActionSource.User);
        }

        /// <summary>
        /// Shared by all instances; it records the caching wait, export stalls and exceptions
        /// caught by the background exports.
        /// </summary>
        static readonly ILogger logger = LogManager.GetLogger("Keza.View.OffscreenKezaOrganizer");

        /// <summary>
        /// using statement wrapper 
        /// </summary>
        /// <param name="callback">This method will be called INSIDE the using and brackets in which the KezaSheet is valid. </param>
        void UsingKezaSheet(int marginLeft, int marginRight, int width, int loadImagesUpToLine, Action<KezaSheet> callback)
        {
            // The sheet is disposed when this method returns, which is right after the callback.
            // Anything the callback needs from the sheet has to be produced inside the callback.
            using var kezaSheet = new KezaSheet(
                this,
                KezaWrapperView,
                Document,
                null,
                ViewTypefaceInfo,
                true
            );

            // Stays true for a sheet whose IsForDisplay is false, because it is switched back only
            // inside the IsForDisplay branch below.
            kezaSheet.PauseCalculationOfHeightWhileMultipleSettingsAreModified = true; //Don't update height each time a setting is set
            // Half the normal line spacing, truncated by the cast: 20 gives 10 and 15 gives 7. It
            // is passed to SetMargins next to the left and right margins.
            var extraVerticalSpaceAroundBlocks = (int)(kezaSheet.NormalLineSpacing * 0.5f);
            kezaSheet.SetMargins(marginLeft, marginRight, extraVerticalSpaceAroundBlocks, 0);
            kezaSheet.SetWidth(width); //InitialSheetWidth will be 0 for offscreen
            kezaSheet.Init(IsOffscreen);
            kezaSheet.UseFixedWidthFont = UseFixedWidthFont;
            kezaSheet.ZoomLevel = ZoomLevel;
            kezaSheet.ViewTypefaceInfo = ViewTypefaceInfo;
            kezaSheet.Scale = Scale;
            kezaSheet.FadeIn(0); //Don't bother with animation
            kezaSheet.HideSystemText = true; //Used in ValidateView
            kezaSheet.HideCursor = true;
            kezaSheet.HideSheetEdges = true;

            // Only a sheet reporting IsForDisplay resumes height calculation, preloads images and
            // waits for caching. Any other sheet goes straight to the cursor setup.
            if (kezaSheet.IsForDisplay)
            {
                kezaSheet.PauseCalculationOfHeightWhileMultipleSettingsAreModified = false;

                // Zero or a negative count skips preloading, as GetRecognizedTextInfos does by
                // passing 0. The loop also stops at Document.LineCount, so SaveToPdf passing the
                // full line count covers every line and nothing more.
                if (loadImagesUpToLine > 0)
                {
                    for (var i = 0; i < loadImagesUpToLine && i < Document.LineCount; i++)
                    {
                        var loadImages = new Action<TextLine>(
                            textLine =>
                            {
                                foreach (var textSequence in textLine.GetTextSequences())
                                {
                                    // Only images that are not yet loaded and whose address is not
                                    // a URL get loaded here. The completion action notifies the
                                    // Document about each image.
                                    if (textSequence.IsImage && !textSequence.Image.IsLoaded && !KezaUtilities.IsUrl(textSequence.Image.ImageAddress))
                                    {
                                        var task = textSequence.Image.LoadAsync(() => Document.ImageLoaded(textSequence.Image));
                                        if (!task.IsCompleted)
                                            task.RunSynchronously();
                                    }
                                }
                            });

                        // These groups are built only to reach the images on line i, and they are
                        // cleared once their lines have been visited.
                        var textLineGroups = kezaSheet.GetTextLineGroups(i, true);
                        foreach (var textLineGroup in textLineGroups)
                        {
                            foreach (TextLine textLine in textLineGroup)
                            {
                                loadImages(textLine);
                            }
                            textLineGroup.Clear();
                        }
                    }
                }

                // Each poll sleeps 10 ms, and the do loop sleeps at least once even if caching has
                // already ended. The loop has no time limit and ends only when
                // IsBackgroundHeightCaching turns false.
                var waitingStarted = DateTime.UtcNow;

                int messageLogging = 0;
                do
                {
                    Thread.Sleep(10);

                    messageLogging++;
                    // One log line per 20 polls, about every 200 ms plus the time spent checking.
                    // The counter is reset each time a message is written.
                    if (messageLogging > 19)
                    {
                        messageLogging = 0;
                        var secondsWaitedSoFar = (DateTime.UtcNow - waitingStarted).TotalSeconds;
                        logger.Info("Waiting for BackgroundHeightCaching to finish (" + secondsWaitedSoFar.ToString("N1") + " seconds ellapsed).");
                    }
                } while (kezaSheet.IsBackgroundHeightCaching);
            }

            // The position comes from the organizer's selection start and is set before the full
            // cursor state. This way the temporary sheet mirrors the organizer's selection before
            // the callback draws.
            kezaSheet.SetCursorPosition(CursorState.SelectionStart);
            kezaSheet.SetCursorState(CursorState);

            // Runs synchronously on the calling thread, so the callers' captured variables are
            // filled in by the time this method returns.
            callback(kezaSheet);
        }

        /// <summary>
        /// Read once per process; SaveToPdf stops after this many pages even if content remains.
        /// </summary>
        static readonly int maxDrawCalls = KezaViewConstants.MaxPagesToOutput;

        /// <summary>
        /// Returns at once and does the work on a thread pool task, so both callbacks run on a
        /// background thread. FinishedCallback is invoked on success and again in the catch after
        /// an exception is logged.
        /// </summary>
        public void SaveToPdf(string path, string title, string creatorApp, PageSize pageSize, int zoomLevel, bool pageNumberFooter, Action<int, float> ProgressCallback, Action FinishedCallback)
        {
            Task.Run(() =>
            {
                try
                {
                    // The page margin is used for both sides and the page width in points becomes
                    // the sheet width. Passing the full line count preloads images on every line
                    // before drawing.
                    UsingKezaSheet(pageSize.MarginInPixels, pageSize.MarginInPixels, pageSize.WidthInPoints, Document.LineCount, kezaSheet =>
                    {
                        // Replaces the organizer's zoom that UsingKezaSheet copied, but only on
                        // this temporary sheet.
                        kezaSheet.ZoomLevel = zoomLevel;

                        var metadata = new SKDocumentPdfMetadata(rasterDpi: KezaPreferences.PdfRasterDpi)
                        {
                            Title = title,
                            Creator = creatorApp
                        };

                        using (var document = SKDocument.CreatePdf(path, metadata))
                        {
                            var y = 0f;
                            var displayCounter = 0;
                            using var background = new SKPaint();
                            using var paint = new SKPaint();
                            background.Color = this.CurrentTheme.BackgroundColor;
                            // Besides these two bounds, the loop also exits on end-of-document or
                            // when y fails to advance.
                            while (y < kezaSheet.TotalHeight && displayCounter < maxDrawCalls)
                            {
                                var previousY = y;
                                bool? endOfDocument;

                                using (var canvas = document.BeginPage(pageSize.WidthInPoints, pageSize.HeightInPoints))
                                {
                                    canvas.DrawRect(0, 0, pageSize.WidthInPoints, pageSize.HeightInPoints, background);

                                    // With y = 700 and a margin of 40, the canvas shifts by -660,
                                    // so sheet content at y 700 appears 40 units from the page
                                    // top. The shift is undone after Draw so the footer uses page
                                    // coordinates.
                                    var compensation = -y + pageSize.MarginInPixels;
                                    canvas.Translate(0, compensation);

                                    // The clip is one page tall minus both margins. A page 842
                                    // high with 36-unit margins yields a clip from y to y + 770.
                                    var clip = new SKRect(0, y, pageSize.WidthInPoints, y + pageSize.HeightInPoints - (pageSize.MarginInPoints + pageSize.MarginInPoints));
                                    // Draw returns the sheet y at which the next page should start
                                    // and reports through endOfDocument whether the end was
                                    // reached. Widow, orphan and orphan-header protection follow
                                    // the preferences.
                                    y = kezaSheet.Draw(canvas, clip, true, KezaPreferences.EnableWidowAndOrphanProtection, KezaPreferences.EnableOrphanHeaderProtection, out endOfDocument, false);
                                    canvas.Translate(0, -compensation);

                                    if (pageNumberFooter)
                                    {
                                        // Page numbers start at 1 and use N0 formatting, so large
                                        // numbers get the current culture's group separators.
                                        var s = (displayCounter + 1).ToString("N0");
                                        var ts = new TextSequence(s, new FormatStatus(), ParagraphType.Normal, TextPosition.Undefined, null, null, zoomLevel, null, 0, this.KezaColors, kezaSheet.ViewTypefaceInfo, Document, LineSpacing);
                                        var tsw = kezaSheet.MeasureTextUsingSequenceSettings(s, ts, out var _, -1);

                                        var typeface = TypefaceManager.Instance.GetTypeface(ts, false, out _, out _, out _);

                                        paint.Typeface = typeface;
                                        paint.TextSize = ts.TextSize;
                                        paint.Color = ts.TextColor;

                                        // Centered horizontally by subtracting half the measured
                                        // width. Vertically, with a page height of 842, a margin
                                        // of 36 and text size 12, the text is drawn at 842 - 18 -
                                        // 6 = 818.
                                        canvas.DrawText(s, pageSize.WidthInPoints * 0.5f - tsw * 0.5f, pageSize.HeightInPoints - pageSize.MarginInPoints * 0.5f - ts.TextSize * 0.5f, paint);
                                    }

                                    document.EndPage();
                                }
                                displayCounter++;

                                // Throwing here abandons the export, and the outer catch logs it
                                // and calls FinishedCallback.
                                if (endOfDocument is null)
                                    throw new Exception("Could not determine if document end has been reached.");

                                if (endOfDocument == true)
                                {
                                    ProgressCallback?.Invoke(displayCounter, 1f);
                                    break;
                                }
                                // Reports pages written so far and the fraction of total height
                                // consumed; the end-of-document branch reports exactly 1.
                                ProgressCallback?.Invoke(displayCounter, y / kezaSheet.TotalHeight);
                                //Depending on z-axis rasterization and other factors, returned Y might not be advancing
                                if (y < previousY + 10)
                                {
                                    logger.Error($"Stopping output at {displayCounter} due to failure to advance Y ({y} is too close to {previousY})");
                                    break;
                                }
                            }

                            // Closed before FinishedCallback runs, so the PDF is written out by
                            // the time the caller is notified.
                            document.Close();
                        }
                        FinishedCallback?.Invoke();
                    });
                }
                catch (Exception ex)
                {
                    logger.Error($"Exception while attempting to export PDF: {ex}");
                    FinishedCallback?.Invoke();
                }
            });
        }

        /// <summary>
        /// Background wrapper around the synchronous overload that discards the resulting height.
        /// FinishedCallback runs on success and after a logged exception.
        /// </summary>
        public void SaveToPng(string path, int pixelWidth, int maxHeight, int margins, int maxPages, byte backgroundAlpha, Action<int, float> ProgressCallback, Action FinishedCallback)
        {
            Task.Run(() =>
            {
                try
                {
                    SaveToPng(path, pixelWidth, maxHeight, margins, maxPages, backgroundAlpha, out var _, ProgressCallback);
                    FinishedCallback?.Invoke();
                }
                catch (Exception ex)
                {
                    logger.Error($"Exception while attempting to save to PNG: {ex}");
                    FinishedCallback?.Invoke();
                }
            });
        }

        /// <summary>
        /// Images are preloaded for an estimated number of lines: maxHeight over NormalFontSize,
        /// truncated, times maxPages. For example, 1000 / 16 = 62.5 gives 62 lines per page, and 3
        /// pages give 186 lines.
        /// </summary>
        public void SaveToPng(string path, int pixelWidth, int maxHeight, int margins, int maxPages, byte backgroundAlpha, out int height, Action<int, float> ProgressCallback = null)
        {
            UsingKezaSheet(margins, margins, pixelWidth, (int)(maxHeight / NormalFontSize) * maxPages, kezaSheet =>
            {
                var y = 0f;

                y -= 2; //i don't know why. This was fixed in the old code by adding a small vertical border to the image 

                var pageCount = 0;
                using var background = new SKPaint();
                using var paperEdge = new SKPaint();
                background.Color = this.CurrentTheme.BackgroundColor.WithAlpha(backgroundAlpha);
                paperEdge.Color = this.CurrentTheme.PaperEdgeColor;
                paperEdge.Style = SKPaintStyle.Stroke;
                paperEdge.StrokeWidth = 2;

                //smaller occupied page: adjust iamge size. Cannot be done in UsingKezaSheet because then the expensive IsBackgroundHeightCaching loop runs twice.
                if (maxHeight > kezaSheet.TotalHeight + margins * 2)
                    maxHeight = (int)kezaSheet.TotalHeight + margins * 2;

                // Each pass writes one PNG file; at most maxPages files are produced.
                while (y < kezaSheet.TotalHeight && pageCount < maxPages)
                {
                    var previousY = y;
                    bool? endOfDocument;

                    using (var baseBitmap = new SKBitmap(pixelWidth, maxHeight))
                    using (var canvas = new SKCanvas(baseBitmap))
                    {
                        // With backgroundAlpha 0 neither the background fill nor the paper edge
                        // stroke is drawn.
                        if (backgroundAlpha != 0)
                        {
                            canvas.DrawRect(0, 0, pixelWidth, maxHeight, background);
                            canvas.DrawRect(0, 0, pixelWidth, maxHeight, paperEdge);
                        }

                        // Same scheme as the PDF export: sheet y lands at the top margin, and the
                        // clip spans the bitmap height minus both margins.
                        canvas.Translate(0, -y + margins);
                        var clip = new SKRect(0, y, pixelWidth, y + maxHeight - margins * 2);
                        // Widow and orphan protection are both turned off for image pages, unlike
                        // the PDF export.
                        y = kezaSheet.Draw(canvas, clip, true, false, false, out endOfDocument, true);

                        using (var image = SKImage.FromBitmap(baseBitmap))
                            using (var data = image.Encode(SKEncodedImageFormat.Png, 100))
                            {
                                // The first page keeps the given name, later pages get a space and
                                // a 1-based number before the extension: out.png, out 2.png, out
                                // 3.png. If the path has no extension, the extension is empty and
                                // the whole path is kept.
                                var extension = Path.GetExtension(path);
                                var pathWithoutExtension = path[0..^extension.Length];
                                var p = pageCount > 0 ? $"{pathWithoutExtension} {pageCount + 1}{extension}" : pathWithoutExtension + extension;
                                // Create truncates any file already at this path, so no trailing
                                // bytes remain.
                                using (var stream = File.Create(p))
                                    data.SaveTo(stream);
                            }
                    }

                    // Counted after the file is written, so progress and log messages report pages
                    // already saved.
                    pageCount++;

                    if (endOfDocument is null)
                        throw new Exception("Could not determine if document end has been reached.");

                    if (endOfDocument == true)
                    {
                        ProgressCallback?.Invoke(pageCount, 1f);
                        break;
                    }
                    ProgressCallback?.Invoke(pageCount, y / kezaSheet.TotalHeight);
                    //Depending on z-axis rasterization and other factors, returned Y might not be advancing
                    if (y < previousY + 10)
                    {
                        logger.Error($"Stopping output at {pageCount} due to failure to advance Y ({y} is too close to {previousY})");
                        break;
                    }
                }
            });
            // Set after the sheet is gone and reflects any trimming to the content height; it does
            // not multiply by the number of pages.
            height = maxHeight;
        }

        /// <summary>
        /// Builds text lines for startLineNum through endLineNum inclusive and runs the recognizer
        /// on each, appending results in line order. If start exceeds end, an empty list is
        /// returned. No images are preloaded and the margins are zero.
        /// </summary>
        public List<RecognizedTextInfo> GetRecognizedTextInfos(TextRecognizer recognizer, int startLineNum, int endLineNum, TextRecognizer.CacheMode cacheMode)
        {
            var stopwatch = Stopwatch.StartNew();
            var result = new List<RecognizedTextInfo>();
            UsingKezaSheet(0, 0, 99999, 0, kezaSheet =>
            {
                for (var i = startLineNum; i <= endLineNum; i++)
                {
                    var textLineGroups = kezaSheet.GetTextLineGroups(i, true, int.MaxValue);
                    foreach (var textLineGroup in textLineGroups)
                    {
                        foreach (TextLine textLine in textLineGroup)
                        {
                            // Recognition runs before RecognizedTextInfos is read, so each line's
                            // results are fresh for this call under the given cache mode.
                            textLine.RecognizeText(recognizer, cacheMode);
                            result.AddRange(textLine.RecognizedTextInfos);
                        }
                    }
                }
            });
            stopwatch.Stop();

            // The elapsed time covers sheet creation, the height caching wait and recognition
            // together.
            logger.Debug($"Built and recognized textLines in {stopwatch.ElapsedMilliseconds} ms");

            return result;
        }

        /// <summary>
        /// Records a single clip of the sheet, starting at yOffset, into an SKPicture. The picture
        /// is produced inside the callback and returned after the sheet is disposed.
        /// </summary>
        public SKPicture GetPicture(int maxWidth, int maxHeight, int margins, float yOffset, byte backgroundAlpha, bool trim)
        {
            SKPicture picture = null;
            UsingKezaSheet(margins, margins, maxWidth, (int)(maxHeight / NormalFontSize), kezaSheet =>
            {
                // Trimming caps maxHeight at the content remaining below yOffset plus both
                // margins, and sets maxWidth to the widest measured table or line. With
                // TotalHeight 500, yOffset 100 and margins of 10, maxHeight becomes at most 420.
                if (trim)
                {
                    if (maxHeight > kezaSheet.TotalHeight - yOffset + margins * 2)
                        maxHeight = (int)(kezaSheet.TotalHeight - yOffset + margins * 2);

                    var yPosition = yOffset;
                    float yScraped = 0;
                    var maxScrapedWidth = 0f;
                    while (yScraped < maxHeight)
                    {
                        // Maps the sheet y to a logical line; a line number at or past LineCount
                        // ends the scan.
                        var lineNumber = kezaSheet.ViewInfoCache.GetLogicalLineNumberAtY(yPosition, out var normalizedY, true);
                        if (lineNumber >= Document.LineCount)
                            break;
                        yScraped = kezaSheet.ViewInfoCache.GetLineHeight(lineNumber);
                        yPosition += yScraped;

                        // Tables are measured through their cached table width. Other lines are
                        // measured through the first text line group's lines.
                        if (Document.IsTable(lineNumber))
                        {
                            var tableInfo = kezaSheet.ViewInfoCache.GetTableInfo(lineNumber);
                            maxScrapedWidth = Math.Max(maxScrapedWidth, tableInfo.GetTableWidth());
                        }
                        else
                        {
                            var textLineGroups = kezaSheet.GetTextLineGroups(lineNumber, false);
                            if (textLineGroups.Count > 0)
                            {
                                var textLineGroup = textLineGroups[0];
                                foreach (var textLine in textLineGroup)
                                {
                                    var scrapedWidth = kezaSheet.MeasureText(textLine);
                                    maxScrapedWidth = Math.Max(maxScrapedWidth, scrapedWidth);
                                }
                            }
                        }

                        if (lineNumber >= Document.LineCount - 1)
                            break;
                    }
                    // Rounds to the nearest whole pixel: 212.4 gives 212 and 212.6 gives 213.
                    maxWidth = (int)(maxScrapedWidth + 0.5f);
                }
                using (var recorder = new SKPictureRecorder())
                using (var canvas = recorder.BeginRecording(new SKRect(0, 0, margins * 2 + maxWidth, maxHeight)))
                {
                    var y = yOffset;

                    using var background = new SKPaint();
                    using var paperEdge = new SKPaint { IsAntialias = true };
                    background.Color = this.CurrentTheme.BackgroundColor.WithAlpha(backgroundAlpha);
                    paperEdge.Color = this.CurrentTheme.PaperEdgeColor;
                    paperEdge.Style = SKPaintStyle.Stroke;
                    paperEdge.StrokeWidth = 2;

                    if (backgroundAlpha != 0)
                    {
                        canvas.DrawRect(0, 0, maxWidth, maxHeight, background);
                        canvas.DrawRect(0, 0, maxWidth, maxHeight, paperEdge);
                    }

                    canvas.Translate(0, -y + margins);
                    var clip = new SKRect(0, y, maxWidth, y + maxHeight - margins * 2);
                    // Only one clip is drawn, so the end-of-document flag and the returned y are
                    // not used further.
                    y = kezaSheet.Draw(canvas, clip, false, false, false, out var _, true);
                    picture = recorder.EndRecording();
                }
            });
            return picture;
        }
        /// <summary>
        /// Draws a single bitmap of pixelWidth by maxHeight starting at sheet y yOffset. When
        /// trimHeight is set, the height is capped the same way as in GetPicture.
        /// </summary>
        public SKImage GetImage(int pixelWidth, int maxHeight, int margins, float yOffset, byte backgroundAlpha, bool trimHeight)
        {
            SKImage result = null;
            UsingKezaSheet(margins, margins, pixelWidth, (int)(maxHeight / NormalFontSize), kezaSheet =>
            {
                var y = yOffset;

                using var background = new SKPaint();
                using var paperEdge = new SKPaint();
                background.Color = this.CurrentTheme.BackgroundColor.WithAlpha(backgroundAlpha);
                paperEdge.Color = this.CurrentTheme.PaperEdgeColor;
                paperEdge.Style = SKPaintStyle.Stroke;
                paperEdge.StrokeWidth = 2;

                //smaller occupied page: adjust iamge size. Cannot be done in UsingKezaSheet because then the expensive IsBackgroundHeightCaching loop runs twice.
                if (trimHeight && maxHeight > kezaSheet.TotalHeight - yOffset + margins * 2)
                    maxHeight = (int)(kezaSheet.TotalHeight - yOffset + margins * 2);

                using var baseBitmap = new SKBitmap(pixelWidth, maxHeight);
                using (var canvas = new SKCanvas(baseBitmap))
                {
                    if (backgroundAlpha != 0)
                    {
                        canvas.DrawRect(0, 0, pixelWidth, maxHeight, background);
                        canvas.DrawRect(0, 0, pixelWidth, maxHeight, paperEdge);
                    }

                    canvas.Translate(0, -y + margins);
                    var clip = new SKRect(0, y, pixelWidth, y + maxHeight - margins * 2);
                    y = kezaSheet.Draw(canvas, clip, true, false, false, out var _, true);
                    // Created inside the callback while the sheet and bitmap still exist, then
                    // returned to the caller.
                    result = SKImage.FromBitmap(baseBitmap);
                }
            });
            return result;
        }
        /// <summary>
        /// Left empty, so the base class gets no canvas coverage work from this organizer.
        /// </summary>
        protected override void EnsureFullCanvasCoverage() { } //We do not even know if we have a wrapper, which we don't have for offscreen organizer

        /// <summary>
        /// Display requests are ignored; output is produced only through the export methods.
        /// </summary>
        public override void SetNeedsDisplay() { }
    }
}
