// Part of the host stand-in (stubs/Terraria): a plain MonoGame game in place of the modded host.
// This file holds the placeholder font: one block per character with a fixed advance, measured the same way.
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;
using Terraria;

namespace ReLogic.Graphics;

public sealed class DynamicSpriteFont
{
    public const float Advance = 9f;
    public const float LineSpacing = 22f;

    /// <summary>Width of the longest line by Advance, height by LineSpacing per line.</summary>
    public Vector2 MeasureString(string text)
    {
        if (string.IsNullOrEmpty(text))
        {
            return Vector2.Zero;
        }

        string[] lines = text.Split('\n');
        return new Vector2(lines.Max(line => line.Length) * Advance, lines.Length * LineSpacing);
    }

    public void DrawString(SpriteBatch spriteBatch, string text, Vector2 position, Color color, float scale = 1f)
    {
        if (string.IsNullOrEmpty(text))
        {
            return;
        }

        float x = 0f;
        float y = 0f;
        foreach (char c in text)
        {
            if (c == '\n')
            {
                x = 0f;
                y += LineSpacing;
                continue;
            }

            if (!char.IsWhiteSpace(c))
            {
                bool tall = char.IsUpper(c) || char.IsDigit(c) || "bdfhklt".Contains(c);
                float top = tall ? 5f : 9f;
                var block = new Vector2(position.X + (x + 1f) * scale, position.Y + (y + top) * scale);
                spriteBatch.Draw(Placeholders.Pixel, block, null, color, 0f, Vector2.Zero, new Vector2((Advance - 2f) * scale, (18f - top) * scale), SpriteEffects.None, 0f);
            }

            x += Advance;
        }
    }
}
