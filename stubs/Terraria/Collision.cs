// Part of the host stand-in (stubs/Terraria): a plain MonoGame game in place of the modded host.
// This file holds Collision: boxes against solid tiles, platforms, liquids and pressure plates.
using Microsoft.Xna.Framework;
using Terraria.Audio;

namespace Terraria;

/// <summary>
/// Checks boxes against a grid of 16-pixel cells, treating each cell WorldGen.SolidTile reports as
/// a full square. TileCollision sweeps X first, then sweeps Y from the moved X; the other checks
/// scan the cells a box covers. Terraria's Collision also follows slopes and half bricks, which
/// this stub does not.
/// </summary>
public static class Collision
{
    private const float Epsilon = 0.01f;

    private static int Cell(float pixels) => (int)Math.Floor(pixels / 16f);

    /// <summary>The velocity a box may move by this tick: each axis is swept through the tiles and stops at the first solid one.
    /// Platforms stop a fall unless fallThrough is set.</summary>
    public static Vector2 TileCollision(Vector2 Position, Vector2 Velocity, int Width, int Height, bool fallThrough = false, bool fall2 = false, int gravDir = 1)
    {
        Vector2 result = Velocity;
        result.X = SweepX(Position, Velocity.X, Width, Height);
        result.Y = SweepY(new Vector2(Position.X + result.X, Position.Y), Velocity.Y, Width, Height, fallThrough || fall2, gravDir);
        return result;
    }

    private static float SweepX(Vector2 position, float velocity, int width, int height)
    {
        if (velocity == 0f)
        {
            return 0f;
        }

        int top = Cell(position.Y);
        int bottom = Cell(position.Y + height - Epsilon);
        if (velocity > 0f)
        {
            float edge = position.X + width;
            for (int x = Cell(edge - Epsilon) + 1; x <= Cell(edge + velocity - Epsilon); x++)
            {
                if (AnySolid(x, top, bottom, vertical: true))
                {
                    return Math.Max(0f, x * 16f - edge);
                }
            }
        }
        else
        {
            float edge = position.X;
            for (int x = Cell(edge) - 1; x >= Cell(edge + velocity); x--)
            {
                if (AnySolid(x, top, bottom, vertical: true))
                {
                    return Math.Min(0f, (x + 1) * 16f - edge);
                }
            }
        }

        return velocity;
    }

    private static float SweepY(Vector2 position, float velocity, int width, int height, bool fallThrough, int gravDir)
    {
        if (velocity == 0f)
        {
            return 0f;
        }

        int left = Cell(position.X);
        int right = Cell(position.X + width - Epsilon);
        if (velocity > 0f)
        {
            float edge = position.Y + height;
            for (int y = Cell(edge - Epsilon) + 1; y <= Cell(edge + velocity - Epsilon); y++)
            {
                if (AnySolid(y, left, right, vertical: false) || !fallThrough && gravDir == 1 && AnyPlatform(y, left, right))
                {
                    return Math.Max(0f, y * 16f - edge);
                }
            }
        }
        else
        {
            float edge = position.Y;
            for (int y = Cell(edge) - 1; y >= Cell(edge + velocity); y--)
            {
                if (AnySolid(y, left, right, vertical: false) || !fallThrough && gravDir == -1 && AnyPlatform(y, left, right))
                {
                    return Math.Min(0f, (y + 1) * 16f - edge);
                }
            }
        }

        return velocity;
    }

    /// <summary>Whether a line of cells is solid: the column `line` from `from` to `to` rows, or the row `line` across columns.</summary>
    private static bool AnySolid(int line, int from, int to, bool vertical)
    {
        for (int k = from; k <= to; k++)
        {
            if (vertical ? WorldGen.SolidTile(line, k) : WorldGen.SolidTile(k, line))
            {
                return true;
            }
        }

        return false;
    }

    private static bool AnyPlatform(int y, int left, int right)
    {
        for (int x = left; x <= right; x++)
        {
            if (x >= 0 && y >= 0 && x < Main.maxTilesX && y < Main.maxTilesY && Main.tile[x, y].HasTile
                && Main.tile[x, y].TileType is WorldGen.PlatformTile or WorldGen.TrapdoorClosedTile)
            {
                return true;
            }
        }

        return false;
    }

    /// <summary>True when the box overlaps a solid tile.</summary>
    public static bool SolidCollision(Vector2 position, int width, int height)
    {
        for (int x = Cell(position.X); x <= Cell(position.X + width - Epsilon); x++)
        {
            for (int y = Cell(position.Y); y <= Cell(position.Y + height - Epsilon); y++)
            {
                if (y >= 0 && WorldGen.SolidTile(x, y))
                {
                    return true;
                }
            }
        }

        return false;
    }

    /// <summary>True when the box touches water.</summary>
    public static bool WetCollision(Vector2 position, int width, int height) => LiquidCollision(position, width, height, lava: false);

    /// <summary>True when the box touches lava.</summary>
    public static bool LavaCollision(Vector2 position, int width, int height) => LiquidCollision(position, width, height, lava: true);

    private static bool LiquidCollision(Vector2 position, int width, int height, bool lava)
    {
        var box = new Rectangle((int)position.X, (int)position.Y, width, height);
        for (int x = Math.Max(0, Cell(position.X)); x <= Math.Min(Main.maxTilesX - 1, Cell(position.X + width - Epsilon)); x++)
        {
            for (int y = Math.Max(0, Cell(position.Y)); y <= Math.Min(Main.maxTilesY - 1, Cell(position.Y + height - Epsilon)); y++)
            {
                Tile t = Main.tile[x, y];
                if (t.LiquidAmount == 0 || t.IsLava != lava)
                {
                    continue;
                }

                int level = Math.Max(1, t.LiquidAmount * 16 / 255);
                if (box.Intersects(new Rectangle(x * 16, y * 16 + 16 - level, 16, level)))
                {
                    return true;
                }
            }
        }

        return false;
    }

    /// <summary>A box stepping onto a pressure plate it was not on before presses it: a click, and true.</summary>
    public static bool SwitchTiles(Vector2 Position, int Width, int Height, Vector2 oldPosition, int objType)
    {
        bool pressed = false;
        for (int x = Math.Max(0, Cell(Position.X)); x <= Math.Min(Main.maxTilesX - 1, Cell(Position.X + Width - Epsilon)); x++)
        {
            for (int y = Math.Max(0, Cell(Position.Y)); y <= Math.Min(Main.maxTilesY - 1, Cell(Position.Y + Height + 1 - Epsilon)); y++)
            {
                Tile t = Main.tile[x, y];
                if (!t.HasTile || t.TileType != WorldGen.PressurePlateTile)
                {
                    continue;
                }

                var plate = new Rectangle(x * 16, y * 16, 16, 16);
                bool now = new Rectangle((int)Position.X, (int)Position.Y, Width, Height + 1).Intersects(plate);
                bool before = new Rectangle((int)oldPosition.X, (int)oldPosition.Y, Width, Height + 1).Intersects(plate);
                if (now && !before)
                {
                    // Only a click is played here, while Terraria's SwitchTiles also trips the
                    // plate's wiring.
                    SoundEngine.PlaySound(28, x * 16, y * 16, 0);
                    pressed = true;
                }
            }
        }

        return pressed;
    }
}
