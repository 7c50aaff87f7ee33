// Part of the host stand-in (stubs/Terraria): a plain MonoGame game in place of the modded host.
// This file holds Dust and Gore: short-lived particles kept in Main.dust and Main.gore, drawn as small squares.
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;

namespace Terraria;

public class Dust
{
    public bool active;
    public int type;
    public Vector2 position;
    public Vector2 velocity;
    public int alpha;
    public Color color;
    public float scale;
    public bool noGravity;

    internal static Dust[] MakeArray(int length)
    {
        var array = new Dust[length];
        for (int i = 0; i < length; i++)
        {
            array[i] = new Dust();
        }

        return array;
    }

    /// <summary>A particle somewhere in the box; the slot in Main.dust, or maxDust when all are taken.</summary>
    public static int NewDust(Vector2 Position, int Width, int Height, int Type, float SpeedX = 0f, float SpeedY = 0f, int Alpha = 0, Color newColor = default, float Scale = 1f)
    {
        for (int i = 0; i < Main.maxDust; i++)
        {
            Dust d = Main.dust[i];
            if (d.active)
            {
                continue;
            }

            d.active = true;
            d.type = Type;
            d.position = Position + new Vector2(Main.rand.Next(Math.Max(1, Width)), Main.rand.Next(Math.Max(1, Height)));
            d.velocity = new Vector2(SpeedX + (Main.rand.NextFloat() - 0.5f), SpeedY + (Main.rand.NextFloat() - 0.5f));
            d.alpha = Alpha;
            d.color = newColor == default ? Placeholders.ColorOf(Type * 17 + 5) : newColor;
            d.scale = Scale * (0.8f + Main.rand.NextFloat() * 0.4f);
            d.noGravity = false;
            return i;
        }

        return Main.maxDust;
    }

    public static void UpdateDust()
    {
        for (int i = 0; i < Main.maxDust; i++)
        {
            Dust d = Main.dust[i];
            if (!d.active)
            {
                continue;
            }

            d.position += d.velocity;
            d.velocity *= 0.92f;
            if (!d.noGravity)
            {
                d.velocity.Y += 0.05f;
            }

            d.scale -= 0.03f;
            if (d.scale < 0.2f)
            {
                d.active = false;
            }
        }
    }

    /// <summary>
    /// Each active dust is drawn as a tinted square of the placeholder pixel, whereas the game
    /// draws a frame from the dust sprite sheet.
    /// </summary>
    internal static void DrawAll(SpriteBatch spriteBatch)
    {
        for (int i = 0; i < Main.maxDust; i++)
        {
            Dust d = Main.dust[i];
            if (d.active)
            {
                int size = Math.Max(1, (int)(4 * d.scale));
                Vector2 at = d.position - Main.screenPosition;
                spriteBatch.Draw(Placeholders.Pixel, new Rectangle((int)at.X, (int)at.Y, size, size), d.color * ((255 - d.alpha) / 255f));
            }
        }
    }
}

public class Gore
{
    public bool active;
    public int type;
    public Vector2 position;
    public Vector2 velocity;
    public float scale;
    public int timeLeft;

    internal static Gore[] MakeArray(int length)
    {
        var array = new Gore[length];
        for (int i = 0; i < length; i++)
        {
            array[i] = new Gore();
        }

        return array;
    }

    /// <summary>A falling piece; the slot in Main.gore, or maxGore when all are taken.</summary>
    public static int NewGore(Vector2 Position, Vector2 Velocity, int Type, float Scale = 1f)
    {
        for (int i = 0; i < Main.maxGore; i++)
        {
            Gore g = Main.gore[i];
            if (g.active)
            {
                continue;
            }

            g.active = true;
            g.type = Type;
            g.position = Position;
            g.velocity = Velocity + new Vector2(Main.rand.NextFloat() * 2f - 1f, -Main.rand.NextFloat() * 2f);
            g.scale = Scale;
            g.timeLeft = 180;
            return i;
        }

        return Main.maxGore;
    }

    public static void UpdateGore()
    {
        for (int i = 0; i < Main.maxGore; i++)
        {
            Gore g = Main.gore[i];
            if (!g.active)
            {
                continue;
            }

            g.velocity.Y = Math.Min(g.velocity.Y + 0.2f, 10f);
            g.velocity = Collision.TileCollision(g.position, g.velocity, 8, 8);
            g.position += g.velocity;
            g.velocity.X *= 0.97f;
            if (--g.timeLeft <= 0)
            {
                g.active = false;
            }
        }
    }

    /// <summary>
    /// Each active gore is drawn as a colored square that fades over its last 30 ticks, whereas the
    /// game draws the gore texture for its type.
    /// </summary>
    internal static void DrawAll(SpriteBatch spriteBatch)
    {
        for (int i = 0; i < Main.maxGore; i++)
        {
            Gore g = Main.gore[i];
            if (g.active)
            {
                Vector2 at = g.position - Main.screenPosition;
                int size = (int)(8 * g.scale);
                spriteBatch.Draw(Placeholders.Pixel, new Rectangle((int)at.X, (int)at.Y, size, size), Placeholders.ColorOf(g.type * 13 + 1) * Math.Min(1f, g.timeLeft / 30f));
            }
        }
    }
}
