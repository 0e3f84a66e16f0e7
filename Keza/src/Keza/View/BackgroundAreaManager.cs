using System;
using System.Collections.Generic;
using Keza.Model;
using SkiaSharp;

namespace Keza.View
{
    /// <summary>
    /// Collects the background areas found while a sheet lays out its lines (code paragraphs,
    /// table cells, sections) and paints them under the text.
    /// </summary>
    public class BackgroundAreaManager
    {
        readonly Document document;
        public KezaColors kezaColors;
        readonly List<Area> areas = new List<Area>();

        struct Area
        {
            public SKRect Rect;
            public Guid? SectionId;
            public ParagraphType ParagraphType;
            public TableCellType TableCellType;
            public bool IsOutOfBounds;
            public bool IsCutAtBottom;
            public SKColor? BackgroundColor;
            public SKColor? LineColor;
        }

        public BackgroundAreaManager(Document document, KezaColors kezaColors)
        {
            this.document = document;
            this.kezaColors = kezaColors;
        }

        public void Clear() => areas.Clear();

        public void AddBackgroundArea(SKRect rect, Guid sectionId) => areas.Add(new Area { Rect = rect, SectionId = sectionId });

        public void AddBackgroundArea(SKRect rect, ParagraphType paragraphType) => areas.Add(new Area { Rect = rect, ParagraphType = paragraphType });

        public void AddBackgroundArea(SKRect rect, TableCellType tableCellType, int column, bool isOutOfBounds, bool isCutAtBottom, SKColor? backgroundColor, SKColor? lineColor)
        {
            areas.Add(new Area { Rect = rect, TableCellType = tableCellType, IsOutOfBounds = isOutOfBounds, IsCutAtBottom = isCutAtBottom, BackgroundColor = backgroundColor, LineColor = lineColor });
        }

        /// <summary>
        /// Paints the areas that meet dirtyRect. Section areas only mark where sections lie; with
        /// hideOutOfBounds, table cells outside the editable text are left out.
        /// </summary>
        public void Draw(SKCanvas canvas, SKRect dirtyRect, bool hideOutOfBounds)
        {
            using var fill = new SKPaint { IsAntialias = true, Style = SKPaintStyle.Fill };
            using var stroke = new SKPaint { IsAntialias = true, Style = SKPaintStyle.Stroke, StrokeWidth = KezaViewConstants.BackgroundStrokeWidth };
            foreach (var area in areas)
            {
                if (area.SectionId != null || !area.Rect.IntersectsWith(dirtyRect))
                    continue;
                if (area.TableCellType != TableCellType.None)
                {
                    if (hideOutOfBounds && area.IsOutOfBounds)
                        continue;
                    bool isHeader = area.TableCellType == TableCellType.HeaderRow || area.TableCellType == TableCellType.EmptyHeaderRow;
                    fill.Color = area.BackgroundColor ?? (isHeader ? kezaColors.TableCellHeader : area.TableCellType == TableCellType.EvenRow ? kezaColors.TableCellEven : kezaColors.TableCellOdd);
                    stroke.Color = area.LineColor ?? (isHeader ? kezaColors.TableCellHeaderOutline : kezaColors.TableCellOutline);
                    canvas.DrawRect(area.Rect, fill);
                    if (area.IsCutAtBottom)
                    {
                        canvas.DrawLine(area.Rect.Left, area.Rect.Top, area.Rect.Left, area.Rect.Bottom, stroke);
                        canvas.DrawLine(area.Rect.Left, area.Rect.Top, area.Rect.Right, area.Rect.Top, stroke);
                        canvas.DrawLine(area.Rect.Right, area.Rect.Top, area.Rect.Right, area.Rect.Bottom, stroke);
                    }
                    else
                        canvas.DrawRect(area.Rect, stroke);
                }
                else if (area.ParagraphType == ParagraphType.Code)
                {
                    fill.Color = kezaColors.CodeTextBackground;
                    stroke.Color = kezaColors.CodeTextBackgroundOutline;
                    canvas.DrawRoundRect(area.Rect, 3, 3, fill);
                    canvas.DrawRoundRect(area.Rect, 3, 3, stroke);
                }
            }
        }
    }
}
