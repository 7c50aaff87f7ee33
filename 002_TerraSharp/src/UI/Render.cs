/*
 * Wraps SpriteBatch drawing of filled and outlined rectangles, lines, reticle corners, bordered
 * text and item icons, plus world-to-screen conversion. Every shape is made by stretching and
 * tinting one shared 1x1 white texture from Pixel. All text placement goes through Measure, which
 * asks the game's mouse-text font for sizes through reflection and caches them per string. Every
 * drawing call expects a SpriteBatch the caller has already begun.
 */
using System;
using System.Reflection;
using System.Collections.Generic;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;
using Terraria;
using Terraria.GameContent;

namespace TerraSharp.UI;

/// <summary>
/// Thin sprite-batch drawing helpers: each widget is one tidy call instead of a
/// dozen with colour, origin and depth spelled out by hand.
/// </summary>
public static class Render
{
    /// <summary>
    /// Shared 1x1 white texture; read it through Pixel, which rebuilds it when missing or disposed.
    /// </summary>
    private static Texture2D _pixel;
    /// <summary>
    /// Sizes at scale 1 keyed by text; emptied when the font object changes or the cache passes
    /// 4096 entries.
    /// </summary>
    private static readonly Dictionary<string, Vector2> Sizes = new();
    /// <summary>
    /// Reflection handles for FontAssets.MouseText, its Value property and the font's
    /// MeasureString(string), resolved together on the first measure and reused after.
    /// </summary>
    private static FieldInfo _fontField;
    private static PropertyInfo _assetValue;
    private static MethodInfo _measureString;
    /// <summary>
    /// Font object that the cached Sizes were measured with, compared by reference on every
    /// measure.
    /// </summary>
    private static object _font;

    private static Texture2D Pixel
    {
        get
        {
            // A disposed texture cannot be drawn, so a null or disposed one is replaced.
            if (_pixel == null || _pixel.IsDisposed)
            {
                _pixel = new Texture2D(Main.instance.GraphicsDevice, 1, 1);
                // White, so the colour passed to Draw tints it to exactly that colour.
                _pixel.SetData(new[] { Color.White });
            }
            return _pixel;
        }
    }

    // -- shapes ----------------------------------------------------------------

    public static void Fill(SpriteBatch spriteBatch, Rectangle bounds, Color color)
    {
        spriteBatch.Draw(Pixel, bounds, color);
    }

    /// <summary>
    /// Four strips of the given thickness, all inside bounds, so the outline never grows the
    /// rectangle.
    /// </summary>
    public static void Outline(SpriteBatch spriteBatch, Rectangle bounds, Color color, int thickness = 1)
    {
        Fill(spriteBatch, new Rectangle(bounds.X, bounds.Y, bounds.Width, thickness), color);
        Fill(spriteBatch, new Rectangle(bounds.X, bounds.Bottom - thickness, bounds.Width, thickness), color);
        Fill(spriteBatch, new Rectangle(bounds.X, bounds.Y, thickness, bounds.Height), color);
        Fill(spriteBatch, new Rectangle(bounds.Right - thickness, bounds.Y, thickness, bounds.Height), color);
    }

    /// <summary>A fill with its corner pixels left out, so it looks slightly rounded.</summary>
    public static void FillSoft(SpriteBatch spriteBatch, Rectangle bounds, Color color)
    {
        // The middle band skips the first and last column; the two edge columns skip the top and
        // bottom pixel, leaving the four corners empty. Example: 10x6 bounds gives an 8x6 band
        // plus two 1x4 columns.
        Fill(spriteBatch, new Rectangle(bounds.X + 1, bounds.Y, bounds.Width - 2, bounds.Height), color);
        Fill(spriteBatch, new Rectangle(bounds.X, bounds.Y + 1, 1, bounds.Height - 2), color);
        Fill(spriteBatch, new Rectangle(bounds.Right - 1, bounds.Y + 1, 1, bounds.Height - 2), color);
    }

    public static void Line(SpriteBatch spriteBatch, Vector2 start, Vector2 end, Color color, float thickness = 1f)
    {
        Vector2 edge = end - start;
        float angle = (float)Math.Atan2(edge.Y, edge.X);
        // Stretches the pixel to the segment length along x and to thickness along y, rotated by
        // the segment angle; origin y 0.5 centres the thickness on the line.
        spriteBatch.Draw(Pixel, start, null, color, angle, new Vector2(0f, 0.5f),
            new Vector2(edge.Length(), thickness), SpriteEffects.None, 0f);
    }

    /// <summary>L-shaped corner brackets, like a game client's target reticle.</summary>
    public static void Corners(SpriteBatch spriteBatch, Vector2 topLeft, Vector2 bottomRight,
        Color color, float thickness)
    {
        // Each arm is a quarter of the box side, never under 4: a 40px wide box gets 10px arms, a
        // 12px one gets 4.
        float runX = Math.Max(4f, (bottomRight.X - topLeft.X) / 4f);
        float runY = Math.Max(4f, (bottomRight.Y - topLeft.Y) / 4f);
        Vector2 topRight = new Vector2(bottomRight.X, topLeft.Y);
        Vector2 bottomLeft = new Vector2(topLeft.X, bottomRight.Y);

        Line(spriteBatch, topLeft, topLeft + new Vector2(runX, 0f), color, thickness);
        Line(spriteBatch, topLeft, topLeft + new Vector2(0f, runY), color, thickness);
        Line(spriteBatch, topRight, topRight - new Vector2(runX, 0f), color, thickness);
        Line(spriteBatch, topRight, topRight + new Vector2(0f, runY), color, thickness);
        Line(spriteBatch, bottomLeft, bottomLeft + new Vector2(runX, 0f), color, thickness);
        Line(spriteBatch, bottomLeft, bottomLeft - new Vector2(0f, runY), color, thickness);
        Line(spriteBatch, bottomRight, bottomRight - new Vector2(runX, 0f), color, thickness);
        Line(spriteBatch, bottomRight, bottomRight - new Vector2(0f, runY), color, thickness);
    }

    public static void TextCenteredAt(SpriteBatch spriteBatch, string text, float centerX, float y,
        Color color, float scale)
    {
        // Shifts left by half the measured width; y is the top of the text, not its centre.
        Text(spriteBatch, text, new Vector2(centerX - Measure(text, scale).X / 2f, y), color, scale);
    }

    // -- text ------------------------------------------------------------------

    /// <summary>Measured with the game's own font, cached per string.</summary>
    private static Vector2 MeasureRaw(string text)
    {
        if (_measureString == null)
        {
            _fontField = typeof(FontAssets).GetField("MouseText", BindingFlags.Public | BindingFlags.Static);
            _assetValue = _fontField.FieldType.GetProperty("Value");
            _measureString = _assetValue.PropertyType.GetMethod("MeasureString", new[] { typeof(string) });
        }

        // The font is fetched every call; a different object than last time means every cached
        // size is stale, so the cache is emptied.
        object font = _assetValue.GetValue(_fontField.GetValue(null), null);
        if (font != _font)
        {
            _font = font;
            Sizes.Clear();
        }

        if (Sizes.TryGetValue(text, out Vector2 size))
        {
            return size;
        }

        size = (Vector2)_measureString.Invoke(font, new object[] { text });
        // Past 4096 strings the whole cache is dropped instead of evicting single entries,
        // bounding memory when text changes every frame.
        if (Sizes.Count > 4096)
        {
            Sizes.Clear();
        }
        Sizes[text] = size;

        return size;
    }

    public static Vector2 Measure(string text, float scale)
    {
        // Null or empty text measures as zero and never reaches the font; other text scales
        // linearly from the scale-1 size.
        return string.IsNullOrEmpty(text) ? Vector2.Zero : MeasureRaw(text) * scale;
    }

    /// <summary>Vertical advance of one text line at this scale.</summary>
    public static float LineHeight(float scale)
    {
        // Fixed advance, not measured from the font, so vertical layout does not depend on the
        // string.
        return 22f * scale;
    }

    /// <summary>
    /// Screen-space text with the game's own shaded border.
    /// </summary>
    public static void Text(SpriteBatch spriteBatch, string text, Vector2 position, Color color, float scale)
    {
        if (string.IsNullOrEmpty(text))
        {
            return;
        }
        Utils.DrawBorderString(spriteBatch, text, position, color, scale);
    }

    public static void TextCentered(SpriteBatch spriteBatch, string text, Rectangle bounds, Color color, float scale)
    {
        // Text wider than bounds starts left of bounds.X and overflows both sides.
        Text(spriteBatch, text, new Vector2(bounds.X + (bounds.Width - Measure(text, scale).X) / 2f, CenterY(bounds, scale)), color, scale);
    }

    /// <summary>Vertically centred, left-aligned in the given rectangle.</summary>
    public static void TextMid(SpriteBatch spriteBatch, string text, Rectangle bounds, Color color, float scale)
    {
        Text(spriteBatch, text, new Vector2(bounds.X, CenterY(bounds, scale)), color, scale);
    }

    /// <summary>Vertically centred, right-aligned in the given rectangle.</summary>
    public static void TextRight(SpriteBatch spriteBatch, string text, Rectangle bounds, Color color, float scale)
    {
        Text(spriteBatch, text, new Vector2(bounds.Right - Measure(text, scale).X, CenterY(bounds, scale)), color, scale);
    }

    private static float CenterY(Rectangle bounds, float scale)
    {
        // Top of a text line centred in bounds, nudged down by 2*scale. Example: Y 100, height 30,
        // scale 1 gives 100 + (30 - 22) / 2 + 2 = 106.
        return bounds.Y + (bounds.Height - LineHeight(scale)) / 2f + 2f * scale;
    }

    /// <summary>Shortens text with an ellipsis so it fits the width.</summary>
    public static string Ellipsize(string text, float scale, float maxWidth)
    {
        // Text that already fits comes back unchanged, with no ellipsis.
        if (Measure(text, scale).X <= maxWidth)
        {
            return text;
        }
        // Drops one trailing character at a time, re-measuring with the ellipsis attached; once a
        // single character remains it is returned with the ellipsis even if still too wide.
        while (text.Length > 1 && Measure(text + "...", scale).X > maxWidth)
        {
            text = text.Substring(0, text.Length - 1);
        }
        return text + "...";
    }

    // -- items and players -----------------------------------------------------

    /// <summary>Draws an inventory item centred and scaled to fit the rectangle.</summary>
    public static void Item(SpriteBatch spriteBatch, int type, Rectangle bounds, Color? color = null)
    {
        // Zero or negative item types draw nothing.
        if (type <= 0)
        {
            return;
        }

        // The item texture is loaded before its draw frame is requested.
        Main.instance.LoadItem(type);
        Main.GetItemDrawFrame(type, out Texture2D texture, out Rectangle frame);
        if (texture == null)
        {
            return;
        }

        // Fit scale capped at 1, so icons shrink but never grow. Example: a 40x32 frame in a 20x20
        // box gives min(0.5, 0.625) = 0.5, drawn 20x16 with a 2px gap above.
        float scale = Math.Min(1f, Math.Min((float)bounds.Width / frame.Width, (float)bounds.Height / frame.Height));
        Vector2 size = new Vector2(frame.Width, frame.Height) * scale;
        spriteBatch.Draw(texture,
            new Vector2(bounds.X + (bounds.Width - size.X) / 2f, bounds.Y + (bounds.Height - size.Y) / 2f),
            frame, color ?? Color.White, 0f, Vector2.Zero, scale, SpriteEffects.None, 0f);
    }

    /// <summary>Team colour for nameplates, white when not on a team.</summary>
    public static Color TeamColor(Player player)
    {
        // Positive teams index Main.teamColor directly; team 0 and below give white.
        return player.team > 0 ? Main.teamColor[player.team] : Color.White;
    }

    /// <summary>World position to screen pixels, for overlays that stay in the world.</summary>
    public static Vector2 ToScreen(Vector2 world)
    {
        // Removes the camera offset, then applies the game view matrix so zoom is included.
        return Vector2.Transform(world - Main.screenPosition, Main.GameViewMatrix.TransformationMatrix);
    }
}
