/*
 * Renders a text string onto a transparent stage as up to two text layers: a translucent shadow
 * copy on layer 0 and the foreground text on layer 1. DoRelayout sets the font size and positions,
 * and DoAddToStage draws with them. A shadow colour with zero alpha selects a fixed layout in
 * Helvetica with no shadow; any other shadow colour uses the given font, horizontal centring and a
 * shadow.
 */
using WelreLio.Graphics;
using WelreLio.OffscreenStage;
using Color = WelreLio.Graphics.Color;
using PointF = CoreFx.System.Drawing.PointF;
using SizeF = CoreFx.System.Drawing.SizeF;

namespace WelreLio.Client;

public class EmojiPngMaker : StageImageMaker
{
    /// <summary>
    /// Alpha on the 0 to 255 scale that replaces the shadow colour's own alpha when the shadow is
    /// drawn.
    /// </summary>
    public const byte SHADOW_OPACITY = 140;
    
    private string data;

    private string font;
    private float fontSize = 12;
    private Color fgCol;
    private PointF offset = new PointF(0, 0);
    
    private Color shadow;
    private PointF shadowOffset;
    
    private SizeF textSize;

    private bool IsColorfulAndNoShadow => shadow.A == 0;
    
    public EmojiPngMaker(string data, Color foreColor, Color shadow, string font, Stage stage) : base(stage)
    {
        fgCol = foreColor;
        this.shadow = shadow;
        this.data = data;
        this.font = font;
    }

    private string FontName => IsColorfulAndNoShadow ? "Helvetica" : font;

    public override void DoRelayout()
    {
        stage.BackgroundGradientEdgeColor = Color.Transparent;
        stage.BackgroundGradientCenterColor = Color.Transparent;

        if (IsColorfulAndNoShadow)
        {
            offset.X = 0;
            offset.Y = 40;
            
            textSize.Width = 256;
            textSize.Height = 256;
            
            fontSize = 240;
        }
        else
        {
            fontSize = 190;
            var size = stage.PlatformGraphics.MeasureText(data, FontName, fontSize);
            // Centres the text horizontally. For example, a stage 256 wide and a measured width of
            // 200 give X = 128 - 100 = 28.
            offset.X = stage.Width * 0.5f - size.Width * 0.5f;
            offset.Y = 50;

            textSize.Width = 256;
            textSize.Height = 256;
            
            // The shadow is shifted right and down by 3% of the stage size, for example 7.68 on a
            // 256 by 256 stage.
            shadowOffset.X = offset.X + stage.Width * 0.03f;
            shadowOffset.Y = offset.Y + stage.Height * 0.03f;
        }
    }

    public override void DoAddToStage()
    {
        stage.Clear();

        if (!IsColorfulAndNoShadow)
        {
            stage.FillColor = Color.FromArgb(SHADOW_OPACITY, shadow);
            stage.CreateText(
                    shadowOffset,
                    FontName, fontSize, data)
                .AddToLayer(0);
        }

        stage.FillColor = fgCol;
        stage.CreateText(
                offset,
                FontName, fontSize, data)
            .AddToLayer(1);
    }
}
