/*
 * Holds the drawing surface's state and its display list. Callers set the colours, stroke width
 * and ClipRectangle, call a Create method that takes a pooled primitive and sets it up, may add
 * marching ants or a collider, then call AddToLayer. The one shared PrimitiveBuilder requires each
 * primitive to be added before the next is created. Draw paints the background, then the layers
 * from index 0 upward grouped by clip rectangle, and records frame timing. Collide searches the
 * collider layers top down, and Clear hands every primitive back to its pool.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using CoreFx.System.Drawing;
using WelreLio.Graphics.Primitives;
using WelreLio.Graphics.Imaging;
using WelreLio.Sys;
using WelreLio.Graphics.Interactions;
using WelreLio.Core.Model;

namespace WelreLio.Graphics
{
    public sealed class Stage
    {
        public const float HOVER_FPS = 15;
        public const float ANIMATION_FPS = 60;
        public const float BACKGROUND_ANIMATION_FPS = 10;
        public const float SMALL_NON_RETINA_ICON_RES = 64;

        /// <summary>
        /// DateTime ticks are 100 ns long, so one second is ten million ticks.
        /// </summary>
        private const long ticksPerSecond = 10000000;
		/// <summary>
		/// Size of the frame-time ring buffer, so at most 200 frames can be counted in one second.
		/// </summary>
		private const long maxFPS = 200;
        private static Hotspotter hotspotter;

        private ImageKey wallpaperImageKey;
        public ImageKey WallpaperImageKey
        {
            get 
            {
                return wallpaperImageKey;
            }
            set
            {
                // Setting a wallpaper recomputes AverageBackgroundColor from the image.
                wallpaperImageKey = value;
                CalculateAverageBackgroundColor();
            }
        }
        public ImageLocation WallpaperImageLocation { get; set; }

        private Color backgroundGradientEdgeColor;
        public Color BackgroundGradientEdgeColor 
        {
            get
            { 
                return backgroundGradientEdgeColor;
            }
            set
            {
                // An unchanged value is ignored. While a wallpaper is set, the average comes from
                // the image, so gradient changes do not recompute it.
                if (backgroundGradientEdgeColor == value) return;
                backgroundGradientEdgeColor = value;
                if (wallpaperImageKey.IsEmpty) CalculateAverageBackgroundColor();
            }
        }
        private Color backgroundGradientCenterColor;
        public Color BackgroundGradientCenterColor
        {
            get
            {
                return backgroundGradientCenterColor;
            }
            set
            {
                if (backgroundGradientCenterColor == value) return;
                backgroundGradientCenterColor = value;
                if (wallpaperImageKey.IsEmpty) CalculateAverageBackgroundColor();
            }
        }

        public PlexBackgroundGradientStyle BackgroundGradientStyle { get; set; }

        private Color averageBackgroundColor;
        public Color AverageBackgroundColor { get { return averageBackgroundColor; } }
        /// <summary>
        /// Without a wallpaper, averages each channel of the two gradient colours using integer
        /// division: centre (255,0,100) and edge (0,0,51) give (127,0,75). With a wallpaper, loads
        /// the image and asks the platform for its colour.
        /// </summary>
        private void CalculateAverageBackgroundColor()
        {
            if (wallpaperImageKey.IsEmpty)
            {
                int r = (backgroundGradientCenterColor.R + backgroundGradientEdgeColor.R) / 2;
                int g = (backgroundGradientCenterColor.G + backgroundGradientEdgeColor.G) / 2;
                int b = (backgroundGradientCenterColor.B + backgroundGradientEdgeColor.B) / 2;
                averageBackgroundColor = Color.FromArgb(r, g, b);
            }
            else
            {
                PlatformGraphics.ImageManager.LoadImage(wallpaperImageKey);
                averageBackgroundColor = PlatformGraphics.GetImageColor(wallpaperImageKey);
            }
        }

        public double? LastFps { get; private set; }

        public int LeftInset { get; set; }
        public int RightInset { get; set; }
        public int TopInset { get; set; }
        public int BottomInset { get; set; }
        public IPlatformGraphics PlatformGraphics { get; private set; }

        /// <summary>
        /// One dictionary per layer index, each mapping a clip rectangle (RectangleF.Empty means
        /// none) to its primitives in the order they were added.
        /// </summary>
        private List<Dictionary<RectangleF, List<Primitive>>> layers = new List<Dictionary<RectangleF, List<Primitive>>>();
        /// <summary>
        /// Colliders per layer index, in the order added, which Collide walks in reverse.
        /// </summary>
        private List<List<Collider>> colliderLayers = new List<List<Collider>>();
        private float renderScale = 1;
        /// <summary>
        /// Ring buffer of the UTC tick times of the last 200 drawn frames, filled by MeasureFPS.
        /// </summary>
        private long[] drawTimes = new long[maxFPS];

        public Stage(IPlatformGraphics platformGraphics, float fontPadding)
        {
            PlatformGraphics = platformGraphics;
            FontPadding = fontPadding;
            // The single builder that every Create method returns.
            primitiveBuilder = new PrimitiveBuilder(this);
        }

        public void Clear()
        {
            // Hands every primitive back through PutInPool, then drops all layers and colliders,
            // so the next frame starts from an empty stage.
            foreach (var rectLayer in layers)
            {
                foreach (var rectPrimList in rectLayer.Values)
                {
                    foreach (var prim in rectPrimList)
                    {
                        prim.PutInPool();
                    }
                }
            }
            layers.Clear();
            colliderLayers.Clear();
        }

        /// <summary>
        /// Returns the Tag of the first enabled collider the point hits, or null when nothing is
        /// hit. Later layers are searched before earlier ones, and within a layer the most recently
        /// added collider comes first.
        /// </summary>
        public object Collide(PointF testPoint, Modality modality, Provenance? provenance = null)
        {
            // the layers are rendered bottom to top
            // so this needs traversed top to bottom
            for (int l = colliderLayers.Count - 1; l >= 0; l--)
            {
                var layerColliders = colliderLayers[l];

                // hack - by backwards iteration, and bailing on first hit
                //	inside one layer we simulate a rear to front hit detection
                //	this will break if we have overlapping colliders in the same layer
                for (int c = layerColliders.Count - 1; c >= 0; c--)
                {
                    var collider = layerColliders[c];
                    if (!collider.Disabled && collider.Collide(testPoint, modality, provenance))
                    {
                        return collider.Tag;
                    }
                }
            }

            return null;
        }

        public float Density = 1; // for retina, this is 2, etc.

        public void Draw()
        {
            // Nothing is drawn or timed until Resize gives the stage at least 1×1, since a new
            // stage's Bounds is empty.
            if (Bounds.Width < 1 || Bounds.Height < 1) return;

            // enables hotspot highlighting in tools like dotTrace
            if (hotspotter == null) hotspotter = new Hotspotter();

            PlatformGraphics.BeforeDraw();

            // The plain transparent clear is used only when there is no wallpaper and both
            // gradient colours are Color.Transparent.
            if (wallpaperImageKey.IsEmpty && BackgroundGradientEdgeColor == Color.Transparent && BackgroundGradientCenterColor == Color.Transparent)
            {
                PlatformGraphics.ClearToTransparent();
            }
            else
            {
                PlatformGraphics.DrawBackground(wallpaperImageKey, backgroundGradientEdgeColor, backgroundGradientCenterColor, Bounds, PixelBounds, WallpaperImageLocation, BackgroundGradientStyle);
            }

            for (int i = 0; i < layers.Count; i++)
            {
                foreach (var pair in layers[i])
                {
                    RectangleF clipRectangle = pair.Key;
                    // An Empty key means no clip, so the whole stage is used; any other key is cut
                    // down to the part that lies inside the stage. Intersect changes only this
                    // local copy.
                    if (clipRectangle == RectangleF.Empty)
                    {
                        clipRectangle = this.Bounds;
                    }
                    else
                    {
                        clipRectangle.Intersect(this.Bounds);
                    }
                    PlatformGraphics.PreClip(clipRectangle);
                    foreach (var primitive in pair.Value)
                    {
                        // Skips primitives wholly off the stage: one at (-50,-50) sized 20×20 on
                        // an 800×600 stage is not drawn. Primitives with empty bounds are always
                        // drawn.
                        if (primitive.Bounds.IntersectsWith(Bounds) || primitive.Bounds == Bounds || primitive.Bounds == RectangleF.Empty)
                        {
                            primitive.Draw();
                        }
                    }
                    PlatformGraphics.PostClip();
                }
            }
            PlatformGraphics.AfterDraw();

            // Timed after AfterDraw, so LastFps counts completed frames.
            MeasureFPS();
        }

        private void MeasureFPS()
        {
            // Stores this frame's time, then counts the buffered frames newer than one second and
            // those between one and two seconds old.
            var now = DateTime.UtcNow.Ticks;
            drawTimes[curDrawTimeIndex] = now;
            long oneSecondAgo = now - ticksPerSecond;
            long twoSecondsAgo = now - ticksPerSecond * 2;
            double frames = 0;
            double previousFrames = 0;
            for (int f = 0; f < maxFPS; f++)
            {
                if (drawTimes[f] > oneSecondAgo) frames++;
                else if (drawTimes[f] > twoSecondsAgo) previousFrames++;
            }
            // Below 100 fps the reading is the mean of the last two seconds, so 30 and 20 frames
            // give 25. At 100 or more, the last second's count is used as it is.
            if (frames < 100)
            {
                frames = (frames + previousFrames) / 2; // try to stabilize low fps readings.
            }

            LastFps = frames;

            // Advances the slot and wraps it, so the oldest time is overwritten next.
            curDrawTimeIndex++;
            if (curDrawTimeIndex == maxFPS) curDrawTimeIndex = 0;
        }

        private object platformSpecificView;
        public object PlatformSpecificView
        {
            get { return platformSpecificView; }
            set
            {
                // Passed on to PlatformGraphics, which receives the same view.
                platformSpecificView = value;
                PlatformGraphics.PlatformSpecificView = platformSpecificView;
            }
        }

        /// <summary>
        /// Current drawing state. Circle, cubic, image and path primitives copy FillColor,
        /// StrokeColor and StrokeWidth in Init, so changes made afterwards affect only later
        /// primitives.
        /// </summary>
        public Color FillColor { get; set; }
        public Color StrokeColor { get; set; }
        public float StrokeWidth { get; set; }
        /// <summary>
        /// Read when a primitive is added to a layer, not when it is created; null groups the
        /// primitive with the unclipped ones.
        /// </summary>
        public RectangleF? ClipRectangle { get; set; }
        public string FontName { get; set; }
        public float DeviceIndependentFontSize { get; set; }
        /// <summary>
        /// Scaled by Density: 12 at density 2 gives 24.
        /// </summary>
        public float FontSize { get { return DeviceIndependentFontSize * Density; } }
        public float FontPadding { get; }
        private int curDrawTimeIndex = 0;

        public float GetDashPhase()
        {
            // Rises by one for every 60 ms of wall-clock time, so all dashes drawn in one frame
            // share one phase and move together from frame to frame.
            return (float)(DateTime.UtcNow.Subtract(DateTime.Today).TotalMilliseconds / 60);
        }

        public float Height { get { return Bounds.Height; } }
        public float Width { get { return Bounds.Width; } }
        public RectangleF Bounds { get; private set; }
        public RectangleF PixelBounds { get; private set; }
        public float RenderScale
        {
            get
            {
                return renderScale;
            }
            set
            {
                renderScale = value;
                // PixelBounds is computed from the current Bounds, so RenderScale and Resize may
                // be set in either order: 400×300 at scale 2 gives 800×600.
                PixelBounds = new RectangleF(0f, 0f, Bounds.Width * renderScale, Bounds.Height * renderScale);
            }
        }

        public void Resize(float w, float h)
        {
            Bounds = new RectangleF(0, 0, w, h);
            PixelBounds = new RectangleF(0, 0, w * renderScale, h * renderScale);
        }

        /// <summary>
        /// Holds one primitive between a Create call and AddToLayer; every Create method shares
        /// this one instance through the stage.
        /// </summary>
        public class PrimitiveBuilder
        {
            private Primitive primitive;
            private ColliderBuilder colliderBuilder;

            public Stage Stage { get; private set; }

            public PrimitiveBuilder(Stage stage)
            {
                this.Stage = stage;
                colliderBuilder = new ColliderBuilder(this);
            }

            public void Init(Primitive primitive)
            {
                // Calling a second Create before the previous primitive was added ends here with
                // an exception.
                if (this.primitive != null) throw new Exception("Builder already initialized.");
                this.primitive = primitive;
            }

            public PrimitiveBuilder WithMarchingAnts(int marchingAntsDirection, Color antColor, Color antColorSecondary)
            {
                primitive.HasMarchingAnts = true;
                primitive.MarchingAntsDirection = marchingAntsDirection;
                primitive.MarchingAntsColor = antColor;
                // Overwrites the stroke colour copied from the stage with the secondary ant
                // colour, which the dashed pass draws.
                primitive.StrokeColor = antColorSecondary;
                return this;
            }

            /// <summary>
            /// Every collider method reuses one ColliderBuilder, which throws if its previous
            /// collider was never added. After attaching a collider, finish with
            /// ColliderBuilder.AddToLayer. Calling PrimitiveBuilder.AddToLayer instead leaves the
            /// collider builder holding the old collider, and the next collider call throws.
            /// </summary>
            public ColliderBuilder WithSectorCollider(PointF center, float rad1, float rad2, float th0, float dtheta, Modality onlyModality = Modality.Any)
            {
                var collider = new SectorCollider(center, rad1, rad2, th0, dtheta, onlyModality);
                colliderBuilder.Init(primitive, collider);
                return colliderBuilder;
            }

            public ColliderBuilder WithCircleCollider(PointF center, float radius, Modality onlyModality = Modality.Any, Provenance? onlyProvenance = null)
            {
                var collider = new CircleCollider(center, radius, onlyModality, onlyProvenance);
                colliderBuilder.Init(primitive, collider);
                return colliderBuilder;
            }

            public ColliderBuilder WithCubicCollider(PointF[] points)
            {
                var collider = new CubicCollider(points);
                colliderBuilder.Init(primitive, collider);
                return colliderBuilder;
            }

            public ColliderBuilder WithRectCollider(RectangleF rect, float angle = 0, Modality onlyModality = Modality.Any)
            {
                var collider = new RectCollider(rect, angle, onlyModality);
                colliderBuilder.Init(primitive, collider);
                return colliderBuilder;
            }

            public ColliderBuilder WithCollider(Collider collider)
            {
                colliderBuilder.Init(primitive, collider);
                return colliderBuilder;
            }

            /// <summary>
            /// Adds the primitive under the stage's current ClipRectangle and frees the builder for
            /// the next Create.
            /// </summary>
            public void AddToLayer(int layer)
            {
                this.Stage.AddPrimitive(layer, primitive);
                primitive = null;
            }
        }

        public class ColliderBuilder
        {
            private PrimitiveBuilder primitiveBuilder;
            private Primitive primitive;
            private Collider collider;

            public ColliderBuilder(PrimitiveBuilder primitiveBuilder)
            {
                this.primitiveBuilder = primitiveBuilder;
            }

            public void Init(Primitive primitive, Collider collider)
            {
                if (this.primitive != null || this.collider != null) throw new Exception("Builder already initialized.");
                this.primitive = primitive;
                this.collider = collider;
            }

            public ColliderBuilder WithInteraction(object interaction)
            {
                // A null interaction, or no collider, drops the collider, so AddToLayer adds only
                // the primitive. Otherwise the interaction becomes the Tag that Collide returns.
                if (collider != null && interaction != null)
                {
                    collider.Tag = interaction;
                }
                else
                {
                    collider = null;
                }
                return this;
            }

            /// <summary>
            /// Adds the primitive and the collider to the same layer index, then resets so the next
            /// collider can be attached.
            /// </summary>
            public void AddToLayer(int layer)
            {
                primitiveBuilder.AddToLayer(layer);
                if (collider != null) primitiveBuilder.Stage.AddCollider(layer, collider);
                primitive = null;
                collider = null;
            }
        }

        /// <summary>
        /// Each Create method takes a primitive from its pool, passes this stage to the primitive's
        /// Init and loads it into the shared builder.
        /// </summary>
        public PrimitiveBuilder CreateRectangle(RectangleF rectangle, float cornerRadius, float angle = 0)
        {
            var rectPrimitive = PrimitivePool.Rectangle.Get();
            rectPrimitive.Init(this, rectangle, cornerRadius, angle);
            primitiveBuilder.Init(rectPrimitive);
            return primitiveBuilder;
        }

        public PrimitiveBuilder CreateText(PointF location, string fontName, float fontSize, string text, float angle = 0)
        {
            var tp = PrimitivePool.Text.Get();
            tp.Init(this, location, fontName, fontSize, text, angle);
            primitiveBuilder.Init(tp);
            return primitiveBuilder;
        }

        public PrimitiveBuilder CreateImage(ImageKey key, RectangleF frame, bool animatingUseFastResample = false)
        {
            var ip = PrimitivePool.Image.Get();
            ip.Init(this, key, frame, animatingUseFastResample);
            primitiveBuilder.Init(ip);
            return primitiveBuilder;
        }

        public PrimitiveBuilder CreatePath(PathData pathData)
        {
            var pp = PrimitivePool.Path.Get();
            pp.Init(this, pathData);
            primitiveBuilder.Init(pp);
            return primitiveBuilder;
        }

        public PrimitiveBuilder CreateCircle(PointF center, float radius)
        {
            var cp = PrimitivePool.Circle.Get();
            cp.Init(this, center, radius);
            primitiveBuilder.Init(cp);
            return primitiveBuilder;
        }

        public PrimitiveBuilder CreateCubic(PointF[] points)
        {
            var cp = PrimitivePool.Cubic.Get();
            cp.Init(this, points);
            primitiveBuilder.Init(cp);
            return primitiveBuilder;
        }

        private PrimitiveBuilder primitiveBuilder;
        private void AddPrimitive(int layer, Primitive primitive)
        {
            // Adding to layer 3 on an empty stage first creates empty layers 0 to 2. Primitives
            // are then grouped by clip rectangle, so Draw sets each clip once per group.
            RectangleF rect = ClipRectangle ?? RectangleF.Empty;

            // create layers in case they don't exist
            while (layers.Count < layer + 1) layers.Add(new Dictionary<RectangleF, List<Primitive>>());

            // create secondary layers for unique RectangleF's
            if (!layers[layer].ContainsKey(rect))
            {
                layers[layer].Add(rect, new List<Primitive>());
            }

            layers[layer][rect].Add(primitive);
        }

        private void AddCollider(int layer, Collider collider)
        {
            // Collider layers grow the same way as primitive layers, and their indices match.
            if (collider == null) throw (new ArgumentNullException("collider"));
            while (colliderLayers.Count < layer + 1) colliderLayers.Add(new List<Collider>());
            colliderLayers[layer].Add(collider);
        }
    }
}
