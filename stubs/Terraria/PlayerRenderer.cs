// Part of the host stand-in (stubs/Terraria): a plain MonoGame game in place of the modded host.
// This file holds the player renderer: a player as hair, head, shirt and legs blocks, with the held item while it is used.
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;

namespace Terraria.Graphics.Renderers;

public class LegacyPlayerRenderer
{
    /// <summary>Draws into Main.spriteBatch (already begun) at the player's world position seen through the camera, scaled about the box centre.</summary>
    public void DrawPlayer(Camera camera, Player drawPlayer, Vector2 position, float rotation, Vector2 rotationOrigin, float shadow = 0f, float scale = 1f)
    {
        SpriteBatch batch = Main.spriteBatch;
        float alpha = (255 - drawPlayer.immuneAlpha) / 255f * (1f - shadow);
        var size = new Vector2(drawPlayer.width, drawPlayer.height);
        Vector2 center = position - camera.UnscaledPosition + size / 2f;
        Vector2 topLeft = center - size * scale / 2f;
        Color light = Color.White;
        if (!Main.gameMenu)
        {
            Color tile = Lighting.GetColor((int)((position.X + size.X / 2f) / 16f), (int)((position.Y + size.Y / 2f) / 16f));
            // Each light channel is raised to at least 70, so the player never goes fully dark,
            // unlike Terraria, where a player in an unlit spot is drawn dark.
            light = new Color(Math.Max(tile.R, (byte)70), Math.Max(tile.G, (byte)70), Math.Max(tile.B, (byte)70));
        }

        Color shirt = drawPlayer.team > 0 ? Main.teamColor[drawPlayer.team] : new Color(60, 120, 200);
        float w = size.X * scale;
        float h = size.Y * scale;
        // Draws the body as four flat coloured blocks and an eye, unlike Terraria, which draws the
        // player's sprite layers.
        Part(batch, topLeft, 0f, 0f, w, h * 0.12f, Placeholders.HairColor(drawPlayer), light, alpha);
        Part(batch, topLeft, 0f, h * 0.12f, w, h * 0.26f, new Color(255, 200, 160), light, alpha);
        float eye = drawPlayer.direction >= 0 ? w * 0.65f : w * 0.2f;
        Part(batch, topLeft, eye, h * 0.2f, w * 0.15f, h * 0.06f, Color.Black, light, alpha);
        Part(batch, topLeft, 0f, h * 0.38f, w, h * 0.34f, shirt, light, alpha);
        Part(batch, topLeft, 0f, h * 0.72f, w, h * 0.28f, new Color(50, 50, 90), light, alpha);

        Item held = drawPlayer.HeldItem;
        if (drawPlayer.itemAnimation > 0 && held != null && !held.IsAir)
        {
            Main.GetItemDrawFrame(held.type, out Texture2D texture, out Rectangle frame);
            float progress = 1f - drawPlayer.itemAnimation / (float)Math.Max(1, drawPlayer.itemAnimationMax);
            float angle = (-2.2f + 2.6f * progress) * drawPlayer.direction;
            Vector2 hand = new(center.X + drawPlayer.direction * w * 0.3f, center.Y - h * 0.05f);
            Vector2 origin = drawPlayer.direction >= 0 ? new Vector2(0, frame.Height) : new Vector2(frame.Width, frame.Height);
            batch.Draw(texture, hand, frame, light * alpha, angle, origin, scale * 24f / Math.Max(frame.Width, frame.Height),
                drawPlayer.direction >= 0 ? SpriteEffects.None : SpriteEffects.FlipHorizontally, 0f);
        }
    }

    private static void Part(SpriteBatch batch, Vector2 topLeft, float x, float y, float width, float height, Color color, Color light, float alpha)
    {
        var tinted = new Color(color.R * light.R / 255, color.G * light.G / 255, color.B * light.B / 255);
        batch.Draw(Placeholders.Pixel, topLeft + new Vector2(x, y), null, tinted * alpha, 0f, Vector2.Zero, new Vector2(width, height), SpriteEffects.None, 0f);
    }
}
