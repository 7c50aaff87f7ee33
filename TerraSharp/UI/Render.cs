/*
 * Draws every on-screen primitive from one lazily created white pixel and Terraria's mouse-text
 * font. Rectangles, outlines, lines and corner brackets are that pixel stretched, rotated and
 * tinted, while text goes through the game's bordered string drawer. Text widths come from the
 * font's own MeasureString, reached by reflection and cached per string at scale 1. The centring
 * helpers turn those widths into positions inside a box or around a midpoint. Item icons are
 * loaded, framed and scaled down to fit their box. Every call draws into a SpriteBatch the caller
 * has already begun.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;
using Terraria;
using Terraria.GameContent;

namespace TerraSharp.UI;

/// <summary>
/// Primitive drawing: flat quads, text in Terraria's font, and item icons.  Everything the editors need is built from these.
/// </summary>
public static class Render
{
    /// <summary>1x1 white pixel, tinted to draw any flat quad.</summary>
    static Texture2D Pixel
    {
        get
        {
            // The texture is rebuilt whenever it is missing or disposed, so callers never draw
            // with a dead one.
            if (_pixel is null || _pixel.IsDisposed)
            {
                _pixel = new Texture2D(Main.instance.GraphicsDevice, 1, 1);
                _pixel.SetData(new[] { Color.White });
            }

            return _pixel;
        }
    }

    static Texture2D _pixel;

    /// <summary>
    /// The 1x1 pixel stretched to the whole rectangle.
    /// </summary>
    public static void Fill(SpriteBatch spriteBatch, Rectangle bounds, Color color) => spriteBatch.Draw(Pixel, bounds, color);

    public static void Outline(SpriteBatch spriteBatch, Rectangle bounds, Color color, int thickness = 1)
    {
        // All four strips lie inside bounds, so the outline never grows the box: 10x10 with
        // thickness 2 leaves a 6x6 interior.
        Fill(spriteBatch, new Rectangle(bounds.X, bounds.Y, bounds.Width, thickness), color);
        Fill(spriteBatch, new Rectangle(bounds.X, bounds.Bottom - thickness, bounds.Width, thickness), color);
        Fill(spriteBatch, new Rectangle(bounds.X, bounds.Y, thickness, bounds.Height), color);
        Fill(spriteBatch, new Rectangle(bounds.Right - thickness, bounds.Y, thickness, bounds.Height), color);
    }

    /// <summary>Fills a rectangle that is already smaller than the art drawn behind it, leaving a little showing around every edge.</summary>
    public static void FillSoft(SpriteBatch spriteBatch, Rectangle bounds, Color color)
    {
        // A centre block one pixel in from each side, plus side columns shortened by one at top
        // and bottom, so the four corner pixels stay unpainted. For 10x6 that is an 8x6 block at
        // X+1 and two 1x4 columns.
        Fill(spriteBatch, new Rectangle(bounds.X + 1, bounds.Y, bounds.Width - 2, bounds.Height), color);
        Fill(spriteBatch, new Rectangle(bounds.X, bounds.Y + 1, 1, bounds.Height - 2), color);
        Fill(spriteBatch, new Rectangle(bounds.Right - 1, bounds.Y + 1, 1, bounds.Height - 2), color);
    }

    /// <summary>A straight line between two points in screen coordinates.</summary>
    public static void Line(SpriteBatch spriteBatch, Vector2 start, Vector2 end, Color color, float thickness = 1f)
    {
        Vector2 delta = end - start;
        // Rotating by the angle of delta and stretching X to its length turns the pixel into the
        // segment. Origin (0, 0.5) centres the thickness on the line. From (0,0) to (3,4) that is
        // length 5 at atan2(4,3).
        spriteBatch.Draw(Pixel, start, null, color, (float)Math.Atan2(delta.Y, delta.X), new Vector2(0f, 0.5f), new Vector2(delta.Length(), thickness), SpriteEffects.None, 0f);
    }

    /// <summary>Four L-shaped brackets marking the corners of a box.</summary>
    public static void Corners(SpriteBatch spriteBatch, Vector2 topLeft, Vector2 bottomRight, Color color, float thickness)
    {
        // Each arm is a quarter of its side but never under 4 px: a 40 px wide box gets 10 px
        // arms, an 8 px one gets 4.
        float runX = Math.Max(4f, (bottomRight.X - topLeft.X) / 4f);
        float runY = Math.Max(4f, (bottomRight.Y - topLeft.Y) / 4f);
        Vector2 topRight = new(bottomRight.X, topLeft.Y);
        Vector2 bottomLeft = new(topLeft.X, bottomRight.Y);

        // Each corner gets one horizontal and one vertical arm, both pointing into the box.
        Line(spriteBatch, topLeft, topLeft + new Vector2(runX, 0f), color, thickness);
        Line(spriteBatch, topLeft, topLeft + new Vector2(0f, runY), color, thickness);
        Line(spriteBatch, topRight, topRight - new Vector2(runX, 0f), color, thickness);
        Line(spriteBatch, topRight, topRight + new Vector2(0f, runY), color, thickness);
        Line(spriteBatch, bottomLeft, bottomLeft + new Vector2(runX, 0f), color, thickness);
        Line(spriteBatch, bottomLeft, bottomLeft - new Vector2(0f, runY), color, thickness);
        Line(spriteBatch, bottomRight, bottomRight - new Vector2(runX, 0f), color, thickness);
        Line(spriteBatch, bottomRight, bottomRight - new Vector2(0f, runY), color, thickness);
    }

    /// <summary>Centred on its midpoint, which <see cref="TextCentered"/> cannot do because it is given a box to centre in.</summary>
    public static void TextCenteredAt(SpriteBatch spriteBatch, string text, float centerX, float y, Color color, float scale)
    {
        // Shifting left by half the measured width puts the text's midpoint on centerX.
        Text(spriteBatch, text, new Vector2(centerX - Measure(text, scale).X / 2f, y), color, scale);
    }

    static FieldInfo _fontField;
    static PropertyInfo _assetValue;
    static MethodInfo _measureString;
    static object _font;
    /// <summary>
    /// Unscaled sizes keyed by the exact string; Measure applies the scale afterwards.
    /// </summary>
    static readonly Dictionary<string, Vector2> Sizes = [];

    /// <summary>Terraria's own width for a string.  A character-count estimate gets every name wrong: an I is half an m.</summary>
    static Vector2 MeasureRaw(string text)
    {
        // The reflection chain is resolved once, on first use: the static FontAssets.MouseText
        // field, its asset's Value property, then MeasureString(string) on the font's type.
        if (_measureString is null)
        {
            _fontField = typeof(FontAssets).GetField(nameof(FontAssets.MouseText), BindingFlags.Static | BindingFlags.Public);
            _assetValue = _fontField.FieldType.GetProperty("Value");
            _measureString = _assetValue.PropertyType.GetMethod("MeasureString", [typeof(string)]);
        }

        // The font is read again on every call, because the asset's value can be a different
        // object later.
        object font = _assetValue.GetValue(_fontField.GetValue(null));
        // A reference change of font means every cached size belongs to the old one, so the cache
        // is dropped.
        if (font != _font)
        {
            _font = font;
            Sizes.Clear();
        }

        if (Sizes.TryGetValue(text, out Vector2 size))
        {
            return size;
        }

        // Invoke returns the Vector2 boxed, hence the cast.
        size = (Vector2)_measureString.Invoke(font, [text]);
        // Past 4096 entries the whole cache is dropped at once rather than evicting single
        // strings.
        if (Sizes.Count > 4096)
        {
            Sizes.Clear();
        }

        Sizes[text] = size;
        return size;
    }

    /// <summary>
    /// Null or empty text measures as zero without touching the font or the cache.
    /// </summary>
    public static Vector2 Measure(string text, float scale) => string.IsNullOrEmpty(text) ? Vector2.Zero : MeasureRaw(text) * scale;
    /// <summary>
    /// A fixed 22 px line at scale 1, not measured from the font.
    /// </summary>
    public static float LineHeight(float scale) => 22f * scale;

    /// <summary>
    /// Centres a line of LineHeight in the box and then nudges it 2*scale lower: Y=100, Height=30,
    /// scale 1 gives 100 + 4 + 2 = 106.
    /// </summary>
    static float CenterY(Rectangle bounds, float scale) => bounds.Y + (bounds.Height - LineHeight(scale)) / 2f + 2f * scale;

    public static void Text(SpriteBatch spriteBatch, string text, Vector2 position, Color color, float scale)
    {
        // Null or empty text draws nothing.
        if (!string.IsNullOrEmpty(text))
        {
            Utils.DrawBorderString(spriteBatch, text, position, color, scale);
        }
    }

    /// <summary>Vertically centred on the line the fixed columns were laid out against.</summary>
    public static void TextCentered(SpriteBatch spriteBatch, string text, Rectangle bounds, Color color, float scale) =>
        Text(spriteBatch, text, new(bounds.X + (bounds.Width - Measure(text, scale).X) / 2f, CenterY(bounds, scale)), color, scale);

    /// <summary>
    /// Left-aligned at bounds.X and vertically centred like TextCentered.
    /// </summary>
    public static void TextMid(SpriteBatch spriteBatch, string text, Rectangle bounds, Color color, float scale) =>
        Text(spriteBatch, text, new(bounds.X, CenterY(bounds, scale)), color, scale);

    /// <summary>
    /// The right edge of the text sits on bounds.Right, so text wider than the box runs out past
    /// its left edge.
    /// </summary>
    public static void TextRight(SpriteBatch spriteBatch, string text, Rectangle bounds, Color color, float scale) =>
        Text(spriteBatch, text, new(bounds.Right - Measure(text, scale).X, CenterY(bounds, scale)), color, scale);

    /// <summary>Truncates with an ellipsis, measuring the rendered font directly.</summary>
    public static string Ellipsize(string text, float scale, float maxWidth)
    {
        // Text that already fits comes back unchanged, with no ellipsis.
        if (Measure(text, scale).X <= maxWidth)
        {
            return text;
        }

        // Characters are dropped one at a time and each candidate is re-measured, which also fills
        // Sizes with every prefix tried. At least one character is always kept, so a very small
        // maxWidth can still get a result wider than it.
        while (text.Length > 1 && Measure(text + "...", scale).X > maxWidth)
        {
            text = text[..^1];
        }

        return text + "...";
    }

    /// <summary>
    /// An item, drawn the way Terraria's own UI draws them — <see cref="Main.GetItemDrawFrame(int, out Texture2D, out Rectangle)"/>
    /// picks the right sheet frame, so animated items don't come out as a strip-sized square.
    /// </summary>
    public static void Item(SpriteBatch spriteBatch, int type, Rectangle bounds, Color? color = null)
    {
        // Zero or negative item types draw nothing.
        if (type <= 0)
        {
            return;
        }

        // Loading first ensures the texture exists before the frame is looked up.
        Main.instance.LoadItem(type);
        Main.GetItemDrawFrame(type, out Texture2D texture, out Rectangle frame);
        if (texture is null)
        {
            return;
        }

        // The icon shrinks to fit but is never enlarged past 1: a 40x20 frame in a 20x20 box
        // scales by 0.5 to 20x10 and is drawn 5 px down so it sits centred.
        float scale = Math.Min(1f, Math.Min(bounds.Width / (float)frame.Width, bounds.Height / (float)frame.Height));
        Vector2 size = new Vector2(frame.Width, frame.Height) * scale;
        spriteBatch.Draw(texture, new Vector2(bounds.X + (bounds.Width - size.X) / 2f, bounds.Y + (bounds.Height - size.Y) / 2f),
            frame, color ?? Color.White, 0f, Vector2.Zero, scale, SpriteEffects.None, 0f);
    }

    /// <summary>A player's team colour, so members of a group read as such.</summary>
    public static Color TeamColor(Player player) => player.team > 0 ? Main.teamColor[player.team] : Color.White;

    /// <summary>A world position projected through the visible zoom, for drawing markers over actors.</summary>
    public static Vector2 ToScreen(Vector2 world) => Vector2.Transform(world - Main.screenPosition, Main.GameViewMatrix.TransformationMatrix);
}
