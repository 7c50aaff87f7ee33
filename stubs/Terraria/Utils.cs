// Part of the host stand-in (stubs/Terraria): a plain MonoGame game in place of the modded host.
// This file holds Utils (text with a border, the inventory box, colour gradients) and IngameOptions' value bar.
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;
using Terraria.GameContent;

namespace Terraria;

public static class Utils
{
    /// <summary>A colour along a gradient, for percent in 0..1.</summary>
    public delegate Color ColorLerpMethod(float percent);

    public static Color ColorLerp_BlackToWhite(float percent) => Color.Lerp(Color.Black, Color.White, percent);

    public static Vector2 Floor(Vector2 vec) => new(MathF.Floor(vec.X), MathF.Floor(vec.Y));

    /// <summary>Text with a black border in the mouse-text font; anchors 0..1 shift it by its own size. Returns the size.</summary>
    public static Vector2 DrawBorderString(SpriteBatch sb, string text, Vector2 pos, Color color, float scale = 1f, float anchorx = 0f, float anchory = 0f, int maxCharactersDisplayed = -1)
    {
        if (maxCharactersDisplayed >= 0 && text.Length > maxCharactersDisplayed)
        {
            text = text[..maxCharactersDisplayed];
        }

        var font = FontAssets.MouseText.Value;
        Vector2 size = font.MeasureString(text) * scale;
        pos -= new Vector2(anchorx, anchory) * size;
        Color border = Color.Black * (color.A / 255f);
        for (int dx = -1; dx <= 1; dx++)
        {
            for (int dy = -1; dy <= 1; dy++)
            {
                if (dx != 0 || dy != 0)
                {
                    font.DrawString(sb, text, pos + new Vector2(dx, dy) * 1.5f, border, scale);
                }
            }
        }

        font.DrawString(sb, text, pos, color, scale);
        return size;
    }

    /// <summary>The game's blue inventory box: a fill with a darker edge.</summary>
    public static void DrawInvBG(SpriteBatch sb, Rectangle R, Color c = default)
    {
        if (c == default)
        {
            c = new Color(63, 65, 151, 255) * 0.785f;
        }

        Texture2D pixel = Placeholders.Pixel;
        sb.Draw(pixel, R, c);
        Color edge = new Color(c.R / 2, c.G / 2, c.B / 2, c.A);
        sb.Draw(pixel, new Rectangle(R.X, R.Y, R.Width, 2), edge);
        sb.Draw(pixel, new Rectangle(R.X, R.Bottom - 2, R.Width, 2), edge);
        sb.Draw(pixel, new Rectangle(R.X, R.Y, 2, R.Height), edge);
        sb.Draw(pixel, new Rectangle(R.Right - 2, R.Y, 2, R.Height), edge);
    }
}

public static class IngameOptions
{
    /// <summary>Right end and vertical middle of the next value bar.</summary>
    public static Vector2 valuePosition;

    /// <summary>Draws the colour bar ending at valuePosition with a marker at perc, and returns where the mouse is along it (0..1).
    /// lockState 1 highlights (being dragged), 2 dims (another control has the mouse).</summary>
    public static float DrawValueBar(SpriteBatch sb, float scale, float perc, int lockState = 0, Utils.ColorLerpMethod colorMethod = null)
    {
        colorMethod ??= Utils.ColorLerp_BlackToWhite;
        Texture2D bar = TextureAssets.ColorBar.Value;
        float width = bar.Width * scale;
        float height = bar.Height * scale;
        var left = new Vector2(valuePosition.X - width, valuePosition.Y - height / 2f);
        sb.Draw(bar, left, null, lockState == 2 ? Color.Gray : Color.White, 0f, Vector2.Zero, scale, SpriteEffects.None, 0f);
        const int steps = 20;
        float inner = width - 8f * scale;
        for (int i = 0; i < steps; i++)
        {
            var cell = new Rectangle((int)(left.X + 4f * scale + inner * i / steps), (int)(left.Y + 4f * scale),
                (int)Math.Ceiling(inner / steps), (int)(height - 8f * scale));
            sb.Draw(Placeholders.Pixel, cell, colorMethod(i / (float)(steps - 1)) * (lockState == 2 ? 0.6f : 1f));
        }

        var marker = new Rectangle((int)(left.X + 4f * scale + inner * MathHelper.Clamp(perc, 0f, 1f)) - 2, (int)left.Y - 2, 5, (int)height + 4);
        sb.Draw(Placeholders.Pixel, marker, lockState == 1 ? Color.Yellow : Color.White);
        float mouse = Main.mouseX;
        return MathHelper.Clamp((mouse - (left.X + 4f * scale)) / inner, 0f, 1f);
    }
}
