// Part of the host stand-in (stubs/Terraria): a plain MonoGame game in place of the modded host.
// This file holds the placeholder art: solid-colour textures (atlases sized for the frames the code cuts).
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;
using ReLogic.Content;
using Terraria.GameContent;
using Terraria.ModLoader;

namespace Terraria;

internal static class Placeholders
{
    /// <summary>A white pixel, stretched for every plain block the stand-in draws.</summary>
    public static Texture2D Pixel;

    /// <summary>A stable, fairly bright colour for a number.</summary>
    public static Color ColorOf(int seed)
    {
        uint h = (uint)seed * 2654435761u;
        return new Color(80 + (int)(h >> 8 & 0x7F) + 40, 80 + (int)(h >> 16 & 0x7F), 80 + (int)(h >> 24 & 0x7F) + 20);
    }

    public static Color HairColor(Player player) => ColorOf(player.whoAmI * 3 + 101);

    public static Texture2D Solid(GraphicsDevice device, int width, int height, Color color)
    {
        var texture = new Texture2D(device, width, height);
        texture.SetData(Enumerable.Repeat(color, width * height).ToArray());
        return texture;
    }

    /// <summary>A border of the given thickness around a fill.</summary>
    public static Texture2D Frame(GraphicsDevice device, int width, int height, Color fill, Color border, int thickness)
    {
        var data = new Color[width * height];
        for (int y = 0; y < height; y++)
        {
            for (int x = 0; x < width; x++)
            {
                bool edge = x < thickness || y < thickness || x >= width - thickness || y >= height - thickness;
                data[y * width + x] = edge ? border : fill;
            }
        }

        var texture = new Texture2D(device, width, height);
        texture.SetData(data);
        return texture;
    }

    /// <summary>A horizontal atlas of equal cells, one colour each.</summary>
    public static Texture2D Strip(GraphicsDevice device, int cellWidth, int cellHeight, Color[] cells)
    {
        int width = cellWidth * cells.Length;
        var data = new Color[width * cellHeight];
        for (int y = 0; y < cellHeight; y++)
        {
            for (int x = 0; x < width; x++)
            {
                data[y * width + x] = cells[x / cellWidth];
            }
        }

        var texture = new Texture2D(device, width, cellHeight);
        texture.SetData(data);
        return texture;
    }

    /// <summary>A grid atlas (columns x rows cells), each cell a framed square of its own colour.</summary>
    private static Texture2D Grid(GraphicsDevice device, int cell, int columns, int rows, int seed)
    {
        int width = cell * columns;
        int height = cell * rows;
        var data = new Color[width * height];
        for (int y = 0; y < height; y++)
        {
            for (int x = 0; x < width; x++)
            {
                int cx = x % cell;
                int cy = y % cell;
                bool inside = cx >= 2 && cy >= 2 && cx < cell - 2 && cy < cell - 2;
                data[y * width + x] = inside ? ColorOf(seed + x / cell + 7 * (y / cell)) : Color.Transparent;
            }
        }

        var texture = new Texture2D(device, width, height);
        texture.SetData(data);
        return texture;
    }

    private static Asset<Texture2D> Named(string name, Texture2D texture) => new(name, texture);

    /// <summary>
    /// Every texture here is drawn in code as flat colour at load time. Terraria requests these
    /// assets from its content files instead.
    /// </summary>
    public static void Load(GraphicsDevice device)
    {
        Pixel = Solid(device, 1, 1, Color.White);
        TextureAssets.ColorBar = Named("ColorBar", Frame(device, 177, 20, new Color(30, 30, 60), new Color(10, 10, 20), 2));
        TextureAssets.Heart = Named("Heart", Solid(device, 22, 22, new Color(230, 40, 60)));
        TextureAssets.InventoryBack = Named("InventoryBack", Frame(device, 52, 52, new Color(63, 82, 151), new Color(30, 40, 80), 2));
        TextureAssets.InventoryBack3 = Named("InventoryBack3", Frame(device, 52, 52, new Color(60, 120, 80), new Color(30, 60, 40), 2));
        TextureAssets.InventoryBack8 = Named("InventoryBack8", Frame(device, 52, 52, new Color(120, 90, 60), new Color(60, 45, 30), 2));
        TextureAssets.InventoryBack12 = Named("InventoryBack12", Frame(device, 52, 52, new Color(90, 60, 130), new Color(45, 30, 65), 2));
        TextureAssets.InventoryBack14 = Named("InventoryBack14", Frame(device, 52, 52, new Color(200, 180, 80), new Color(120, 100, 30), 2));
        TextureAssets.InventoryBack15 = Named("InventoryBack15", Frame(device, 52, 52, new Color(90, 110, 190), new Color(50, 60, 120), 2));
        TextureAssets.InventoryTickOff = Named("InventoryTickOff", Solid(device, 14, 14, new Color(130, 130, 130)));
        TextureAssets.InventoryTickOn = Named("InventoryTickOn", Solid(device, 14, 14, new Color(90, 220, 90)));

        TextureAssets.Buff = new Asset<Texture2D>[BuffLoader.BuffCount];
        for (int i = 1; i < TextureAssets.Buff.Length; i++)
        {
            TextureAssets.Buff[i] = Named("Buff_" + i, Frame(device, 32, 32, ColorOf(i * 5 + 3), Color.Black, 2));
        }

        TextureAssets.Item = new Asset<Texture2D>[ItemLoader.ItemCount];
        TextureAssets.Npc = new Asset<Texture2D>[NPCLoader.NPCCount];
        TextureAssets.Extra = new Asset<Texture2D>[60];
        // Only Extra slots 54 and 58 are filled, and the other Extra entries stay null. Terraria
        // loads every Extra texture.
        TextureAssets.Extra[54] = Named("Extra_54", Grid(device, 34, 3, 4, 54));
        TextureAssets.Extra[58] = Named("Extra_58", Grid(device, 22, 3, 2, 58));
    }

    public static void LoadItem(GraphicsDevice device, int type)
    {
        if (type >= 0 && type < TextureAssets.Item.Length && TextureAssets.Item[type] == null)
        {
            TextureAssets.Item[type] = Named("Item_" + type, Frame(device, 24, 24, ColorOf(type * 7 + 1), new Color(20, 20, 20), 2));
        }
    }

    /// <summary>An NPC sheet: one column of Main.npcFrameCount frames.</summary>
    public static void LoadNpc(GraphicsDevice device, int type)
    {
        if (type >= 0 && type < TextureAssets.Npc.Length && TextureAssets.Npc[type] == null)
        {
            int frames = type < Main.npcFrameCount.Length ? Math.Max(1, Main.npcFrameCount[type]) : 1;
            TextureAssets.Npc[type] = Named("NPC_" + type, Grid(device, 32, 1, frames, type * 11));
        }
    }
}
