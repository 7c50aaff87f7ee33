// Part of the host stand-in (stubs/Terraria): a plain MonoGame game in place of the modded host.
// This file holds the world map (Main.Map): the brightest light each tile has been seen in.
using Microsoft.Xna.Framework;

namespace Terraria;

public class WorldMap
{
    public readonly int MaxWidth;
    public readonly int MaxHeight;
    private readonly byte[,] _light;

    /// <summary>Set when a tile's light rose since the fullscreen map last read the map.</summary>
    public bool Dirty;

    public WorldMap(int maxWidth, int maxHeight)
    {
        MaxWidth = maxWidth;
        MaxHeight = maxHeight;
        _light = new byte[maxWidth, maxHeight];
    }

    /// <summary>Records that (x, y) was seen in the given light; true when that revealed more than before.</summary>
    public bool Update(int x, int y, byte light)
    {
        if (x < 0 || y < 0 || x >= MaxWidth || y >= MaxHeight || light <= _light[x, y])
        {
            return false;
        }

        _light[x, y] = light;
        Dirty = true;
        return true;
    }

    public byte GetLight(int x, int y) => x < 0 || y < 0 || x >= MaxWidth || y >= MaxHeight ? (byte)0 : _light[x, y];

    public bool IsRevealed(int x, int y) => GetLight(x, y) > 0;

    /// <summary>One pixel per tile: what is there, darkened by the stored light; unrevealed tiles are clear.</summary>
    public Color[] ToColors()
    {
        var colors = new Color[Math.Max(1, MaxWidth * MaxHeight)];
        for (int y = 0; y < MaxHeight; y++)
        {
            for (int x = 0; x < MaxWidth; x++)
            {
                byte light = _light[x, y];
                if (light == 0)
                {
                    continue;
                }

                Tile t = Main.tile[x, y];
                Color color = t.HasTile ? Main.TileColor(t.TileType)
                    : t.LiquidAmount > 0 ? (t.IsLava ? new Color(250, 110, 20) : new Color(40, 90, 220))
                    : t.WallType > 0 ? new Color(70, 50, 35)
                    : new Color(110, 160, 240);
                colors[y * MaxWidth + x] = new Color(color.R * light / 255, color.G * light / 255, color.B * light / 255);
            }
        }

        return colors;
    }
}
