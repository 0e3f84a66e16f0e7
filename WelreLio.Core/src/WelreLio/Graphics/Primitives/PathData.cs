/*
 * Pairs a path's command list with its bounding box; PathBuilder.ClosePath produces it and
 * PathPrimitive reads it.
 */
using System.Collections.Generic;
using CoreFx.System.Drawing;

namespace WelreLio.Graphics.Primitives
{
    public class PathData
    {
        public List<PathBuilder.IPathCommand> PathCommands { get; set; }
        public RectangleF Bounds { get; set; }
    }    
}
