/*
 * Base for the table controls that the manager builds. It keeps the cell location, text position,
 * orientation, hover state and control type, and passes no text sequence and an empty source
 * rectangle to InteractionControl. Subclasses supply a picture, and Draw scales it into the visual
 * rectangle.
 */
using Ixlerio.Model;
using SkiaSharp;
using Keza;
using Keza.Model;

namespace Ixlerio.View
{
    public abstract class TableControl : InteractionControl
    {
        public TableCellLocation Location { get; protected set; }
        public bool IsHovered { get; protected set; }
        public TextPosition TextPosition { get; protected set; }
        public TableControlType TableControlType { get; protected set; }
        public bool IsColumnControl { get; protected set; }

        public TableControl(InteractionControlsManager interactionControlsManager, SKRect rectVisual, SKRect rectInteract, TableCellLocation tableControlLocation, TextPosition textPosition, bool isColumnControl, bool isHovered) : base(interactionControlsManager, null, rectVisual, rectInteract, SKRect.Empty)
        {
            Location = tableControlLocation;
            IsHovered = isHovered;
            TextPosition = textPosition;
            // Starts as Undefined, and each subclass constructor overwrites it with its own type.
            TableControlType = TableControlType.Undefined;
            IsColumnControl = isColumnControl;
        }

        protected virtual SKPicture GetHoveredControlPicture()
        {
            return null;
        }

        protected abstract SKPicture GetControlPicture();

        public override void Draw(SKCanvas canvas)
        {
            // When hovered, it tries the hovered picture and falls back to the normal one, because
            // the base hovered picture is null. A null result from both makes DrawPicture return
            // without painting.
            DrawPicture(canvas, IsHovered ? GetHoveredControlPicture() ?? GetControlPicture() : GetControlPicture());
        }

        public override bool IsDraggable => false;
    }
}
