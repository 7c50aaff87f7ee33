// Part of the host stand-in (stubs/Terraria): a plain MonoGame game in place of the modded host.
// This file holds the tile storage, chests and WorldGen: generating the small world and changing tiles.
using Microsoft.Xna.Framework;
using Terraria.Audio;
using Terraria.DataStructures;
using Terraria.ID;

namespace Terraria;

/// <summary>One world cell: a block (or none), a background wall and some liquid.</summary>
public class Tile
{
    public bool HasTile;
    public ushort TileType;
    public ushort WallType;
    /// <summary>0 none, 255 a full cell; the liquid fills the bottom of the cell.</summary>
    public byte LiquidAmount;
    /// <summary>0 water, 1 lava.</summary>
    public byte LiquidType;

    public bool IsLava => LiquidAmount > 0 && LiquidType == 1;

    public void ClearTile()
    {
        HasTile = false;
        TileType = 0;
    }
}

/// <summary>A chest placed in the world: its top-left tile and 40 item slots.</summary>
public class Chest
{
    public const int maxItems = 40;

    public Item[] item = new Item[maxItems];
    public int x;
    public int y;

    public Chest(int x, int y)
    {
        this.x = x;
        this.y = y;
        for (int i = 0; i < maxItems; i++)
        {
            item[i] = new Item();
        }
    }
}

public static class WorldGen
{
    public const ushort DirtTile = 0;
    public const ushort StoneTile = 1;
    public const ushort GrassTile = 2;
    public const ushort ClosedDoorTile = 10;
    public const ushort OpenDoorTile = 11;
    public const ushort PlatformTile = 19;
    public const ushort ChestTile = 21;
    public const ushort CorruptGrassTile = 23;
    public const ushort EbonstoneTile = 25;
    public const ushort MeteoriteTile = 37;
    public const ushort SandTile = 53;
    public const ushort EbonsandTile = 112;
    public const ushort PressurePlateTile = 135;
    public const ushort TrapdoorClosedTile = 386;
    public const ushort TrapdoorOpenTile = 387;
    public const ushort TallGateClosedTile = 388;
    public const ushort TallGateOpenTile = 389;
    public const ushort DirtWall = 2;

    public static readonly IEntitySource Source = new EntitySource_DebugCommand("WorldGen");

    private static int[] _skyline = [];

    /// <summary>Solid for movement: a block that is not a chest, open door, platform or pressure plate. Outside the world left, right and below is solid; above is open.</summary>
    public static bool SolidTile(int x, int y)
    {
        if (y < 0)
        {
            return false;
        }

        if (x < 0 || x >= Main.maxTilesX || y >= Main.maxTilesY)
        {
            return true;
        }

        Tile t = Main.tile[x, y];
        return t.HasTile && t.TileType is not (ChestTile or OpenDoorTile or PlatformTile or PressurePlateTile or TrapdoorOpenTile or TallGateOpenTile);
    }

    /// <summary>The topmost row of a column that blocks sunlight.</summary>
    public static int Skyline(int x) => x >= 0 && x < _skyline.Length ? _skyline[x] : 0;

    /// <summary>The first solid row of a column from the top (the row a standing player's feet rest on).</summary>
    public static int SurfaceY(int x)
    {
        x = Math.Clamp(x, 0, Main.maxTilesX - 1);
        for (int y = 0; y < Main.maxTilesY; y++)
        {
            if (SolidTile(x, y))
            {
                return y;
            }
        }

        return Main.maxTilesY - 1;
    }

    private static void UpdateSkyline(int x)
    {
        if (x < 0 || x >= _skyline.Length)
        {
            return;
        }

        int y = 0;
        while (y < Main.maxTilesY && !Main.tile[x, y].HasTile)
        {
            y++;
        }

        _skyline[x] = y;
    }

    private static bool InWorld(int x, int y) => x >= 0 && y >= 0 && x < Main.maxTilesX && y < Main.maxTilesY;

    /// <summary>Builds the small world: hills of grass, dirt and stone, a pond, a lava pocket, chests with items, dropped items, slimes and the players.</summary>
    public static void GenerateWorld(bool multiplayer, int width = 400, int height = 150, int seed = 0)
    {
        Main.gameMenu = true;
        var random = new Random(seed == 0 ? Environment.TickCount : seed);
        Main.maxTilesX = width;
        Main.maxTilesY = height;
        Main.worldID = random.Next(1, int.MaxValue);
        Main.worldName = "Stand-in World";
        Main.tile = new Tile[width, height];
        _skyline = new int[width];
        for (int x = 0; x < width; x++)
        {
            for (int y = 0; y < height; y++)
            {
                Main.tile[x, y] = new Tile();
            }
        }

        const int pondLeft = 150;
        const int pondRight = 186;
        const int pondLevel = 52;
        for (int x = 0; x < width; x++)
        {
            int surface = 50 + (int)(4 * Math.Sin(x / 23.0) + 2 * Math.Sin(x / 7.0));
            if (x >= pondLeft - 12 && x <= pondRight + 12)
            {
                surface = pondLevel;
            }

            int top = surface;
            if (x >= pondLeft && x <= pondRight)
            {
                top = pondLevel + 1 + (int)(6 * Math.Sin(Math.PI * (x - pondLeft) / (pondRight - pondLeft)));
                for (int y = pondLevel; y < top; y++)
                {
                    Main.tile[x, y].LiquidAmount = 255;
                }
            }

            for (int y = top; y < height; y++)
            {
                Tile t = Main.tile[x, y];
                t.HasTile = true;
                t.TileType = y == top ? GrassTile : y < surface + 12 ? DirtTile : StoneTile;
                if (y > top + 2)
                {
                    t.WallType = DirtWall;
                }
            }
        }

        // A cave with a lava floor, and a sandy patch.
        for (int x = 290; x < 320; x++)
        {
            for (int y = 108; y < 118; y++)
            {
                double dx = (x - 305) / 15.0;
                double dy = (y - 113) / 5.0;
                if (dx * dx + dy * dy < 1.0)
                {
                    Main.tile[x, y].ClearTile();
                    if (y >= 115)
                    {
                        Main.tile[x, y].LiquidAmount = 255;
                        Main.tile[x, y].LiquidType = 1;
                    }
                }
            }
        }

        for (int x = 345; x < 365; x++)
        {
            int y = SurfaceYRaw(x);
            for (int d = 0; d < 4; d++)
            {
                Main.tile[x, y + d].TileType = SandTile;
            }
        }

        for (int x = 0; x < width; x++)
        {
            UpdateSkyline(x);
        }

        Main.spawnTileX = 120;
        Main.spawnTileY = SurfaceY(Main.spawnTileX);
        Main.Map = new WorldMap(width, height);
        Array.Clear(Main.chest);
        Main.time = 13500.0;
        Main.dayTime = true;

        PlaceChest(60, [ItemID.HealingPotion, ItemID.ManaPotion, ItemID.IronBroadsword, ItemID.GoldCoin, ItemID.Torch]);
        PlaceChest(230, [ItemID.WoodenBow, ItemID.WoodenArrow, ItemID.HermesBoots, ItemID.SilverCoin, ItemID.Wood]);
        PlaceChest(330, [ItemID.Musket, ItemID.MusketBall, ItemID.WoodFishingPole, ItemID.Worm, ItemID.LesserHealingPotion]);

        int[] drops = [ItemID.Gel, ItemID.CopperCoin, ItemID.Wood, ItemID.Lens, ItemID.Torch];
        for (int i = 0; i < drops.Length; i++)
        {
            int x = 100 + i * 9;
            Item.NewItem(Source, x * 16, (SurfaceY(x) - 2) * 16, 16, 16, drops[i], drops[i] == ItemID.CopperCoin ? 25 : 3);
        }

        NPC.NewNPC(Source, 90 * 16, (SurfaceY(90) - 1) * 16, NPCID.BlueSlime);
        NPC.NewNPC(Source, 255 * 16, (SurfaceY(255) - 1) * 16, NPCID.BlueSlime);

        SetUpPlayers(multiplayer);
        Main.gameMenu = false;
    }

    private static int SurfaceYRaw(int x)
    {
        int y = 0;
        while (y < Main.maxTilesY - 1 && !Main.tile[x, y].HasTile)
        {
            y++;
        }

        return y;
    }

    private static void PlaceChest(int x, int[] contents)
    {
        int ground = SurfaceY(x);
        for (int dx = 0; dx < 2; dx++)
        {
            for (int y = ground - 2; y < ground; y++)
            {
                Main.tile[x + dx, y].HasTile = true;
                Main.tile[x + dx, y].TileType = ChestTile;
            }

            Main.tile[x + dx, ground].HasTile = true;
            UpdateSkyline(x + dx);
        }

        int slot = Array.IndexOf(Main.chest, null);
        var chest = new Chest(x, ground - 2);
        for (int i = 0; i < contents.Length; i++)
        {
            chest.item[i].SetDefaults(contents[i]);
            chest.item[i].stack = Math.Min(chest.item[i].maxStack, contents[i] is ItemID.WoodenArrow or ItemID.MusketBall or ItemID.Torch ? 50 : 2);
        }

        Main.chest[slot] = chest;
    }

    private static void SetUpPlayers(bool multiplayer)
    {
        Main.netMode = multiplayer ? NetmodeID.MultiplayerClient : NetmodeID.SinglePlayer;
        Main.myPlayer = 0;
        Player local = Main.player[0];
        local.name = "Player";
        local.active = true;
        local.team = multiplayer ? 1 : 0;
        local.Spawn(PlayerSpawnContext.SpawningIntoWorld);
        if (!multiplayer)
        {
            return;
        }

        for (int i = 1; i <= 2; i++)
        {
            Player mate = Main.player[i];
            mate.name = "Teammate " + i;
            mate.active = true;
            mate.team = local.team;
            mate.Spawn(PlayerSpawnContext.SpawningIntoWorld);
            mate.position.X += i * 48;
        }
    }

    /// <summary>Breaks the block at (i, j): dust, a sound and the block's item, unless it only cracks (fail).</summary>
    public static void KillTile(int i, int j, bool fail = false, bool effectOnly = false, bool noItem = false)
    {
        if (!InWorld(i, j) || !Main.tile[i, j].HasTile)
        {
            return;
        }

        Tile t = Main.tile[i, j];
        SoundEngine.PlaySound(SoundID.Dig, i * 16, j * 16);
        for (int d = 0; d < (fail ? 2 : 6); d++)
        {
            Dust.NewDust(new Vector2(i * 16, j * 16), 16, 16, t.TileType, 0f, 0f, 0, Main.TileColor(t.TileType));
        }

        if (fail || effectOnly)
        {
            return;
        }

        // Chest blocks are never removed here, even when empty. In Terraria an empty chest breaks
        // and drops its chest item; only a chest that still holds items refuses to break.
        if (t.TileType == ChestTile)
        {
            return;
        }

        // Only dirt, grass and stone drop an item here; every other block, sand included, vanishes
        // without one. In Terraria most blocks drop their own item, sand its sand block.
        int drop = t.TileType switch
        {
            DirtTile or GrassTile => ItemID.DirtBlock,
            StoneTile => ItemID.StoneBlock,
            _ => 0,
        };
        t.ClearTile();
        UpdateSkyline(i);
        if (!noItem && drop > 0)
        {
            Item.NewItem(Source, i * 16, j * 16, 16, 16, drop);
        }
    }

    /// <summary>Puts a block of the given type on an empty cell; doors are three tall.</summary>
    public static bool PlaceTile(int i, int j, int Type, bool mute = false, bool forced = false, int plr = -1, int style = 0)
    {
        // The style and plr arguments are ignored, so every block or door is placed in its first
        // look. Terraria uses style to choose the variant of a placed tile.
        int height = Type == ClosedDoorTile ? 3 : 1;
        for (int y = j; y < j + height; y++)
        {
            if (!InWorld(i, y) || Main.tile[i, y].HasTile && !forced)
            {
                return false;
            }
        }

        for (int y = j; y < j + height; y++)
        {
            Main.tile[i, y].HasTile = true;
            Main.tile[i, y].TileType = (ushort)Type;
        }

        UpdateSkyline(i);
        if (!mute)
        {
            SoundEngine.PlaySound(SoundID.Dig, i * 16, j * 16);
        }

        return true;
    }

    /// <summary>Turns the blocks around (i, j) to the corruption (conversionType 1) or back to purity (0).</summary>
    public static void Convert(int i, int j, int conversionType = 0, int size = 4)
    {
        for (int x = i - size; x <= i + size; x++)
        {
            for (int y = j - size; y <= j + size; y++)
            {
                if (!InWorld(x, y) || !Main.tile[x, y].HasTile)
                {
                    continue;
                }

                Tile t = Main.tile[x, y];
                // Only the three block pairs listed here change, and walls are left alone.
                // Terraria's conversion also turns walls and many other blocks, such as ice and
                // hardened sand.
                t.TileType = (conversionType, t.TileType) switch
                {
                    (1, GrassTile) => CorruptGrassTile,
                    (1, StoneTile) => EbonstoneTile,
                    (1, SandTile) => EbonsandTile,
                    (0, CorruptGrassTile) => GrassTile,
                    (0, EbonstoneTile) => StoneTile,
                    (0, EbonsandTile) => SandTile,
                    _ => t.TileType,
                };
            }
        }
    }

    public static void KillWall(int i, int j, bool fail = false)
    {
        if (!InWorld(i, j) || Main.tile[i, j].WallType == 0)
        {
            return;
        }

        SoundEngine.PlaySound(SoundID.Dig, i * 16, j * 16);
        Dust.NewDust(new Vector2(i * 16, j * 16), 16, 16, 7);
        // A broken wall drops no item here, unlike Terraria, where breaking a wall drops the
        // matching wall item.
        if (!fail)
        {
            Main.tile[i, j].WallType = 0;
        }
    }

    /// <summary>The rows of the door column that contains (i, j).</summary>
    private static (int Top, int Bottom) DoorRows(int i, int j, ushort type)
    {
        int top = j;
        while (InWorld(i, top - 1) && Main.tile[i, top - 1].HasTile && Main.tile[i, top - 1].TileType == type)
        {
            top--;
        }

        int bottom = j;
        while (InWorld(i, bottom + 1) && Main.tile[i, bottom + 1].HasTile && Main.tile[i, bottom + 1].TileType == type)
        {
            bottom++;
        }

        return (top, bottom);
    }

    private static bool SwitchDoor(int i, int j, ushort from, ushort to, int sound)
    {
        if (!InWorld(i, j) || !Main.tile[i, j].HasTile || Main.tile[i, j].TileType != from)
        {
            return false;
        }

        (int top, int bottom) = DoorRows(i, j, from);
        for (int y = top; y <= bottom; y++)
        {
            Main.tile[i, y].TileType = to;
        }

        SoundEngine.PlaySound(sound, i * 16, j * 16);
        return true;
    }

    /// <summary>
    /// The direction argument is ignored; only the door's own column is switched, to the open type.
    /// In Terraria an opening door swings into the neighbouring column on the side that direction
    /// picks.
    /// </summary>
    public static bool OpenDoor(int i, int j, int direction) => SwitchDoor(i, j, ClosedDoorTile, OpenDoorTile, 8);

    public static bool CloseDoor(int i, int j, bool forced = false)
    {
        if (!forced && InWorld(i, j))
        {
            (int top, int bottom) = DoorRows(i, j, OpenDoorTile);
            var box = new Rectangle(i * 16, top * 16, 16, (bottom - top + 1) * 16);
            foreach (Player p in Main.player)
            {
                if (p.active && p.Hitbox.Intersects(box))
                {
                    return false;
                }
            }
        }

        return SwitchDoor(i, j, OpenDoorTile, ClosedDoorTile, 9);
    }

    public static bool ShiftTallGate(int x, int y, bool closing, bool forced = false) =>
        closing ? SwitchDoor(x, y, TallGateOpenTile, TallGateClosedTile, 9) : SwitchDoor(x, y, TallGateClosedTile, TallGateOpenTile, 8);

    public static bool ShiftTrapdoor(int x, int y, bool playerAbove, int onlyCloseOrOpen = -1)
    {
        if (!InWorld(x, y) || !Main.tile[x, y].HasTile)
        {
            return false;
        }

        ushort type = Main.tile[x, y].TileType;
        if (type == TrapdoorClosedTile && onlyCloseOrOpen != 0)
        {
            Main.tile[x, y].TileType = TrapdoorOpenTile;
        }
        else if (type == TrapdoorOpenTile && onlyCloseOrOpen != 1)
        {
            Main.tile[x, y].TileType = TrapdoorClosedTile;
        }
        else
        {
            return false;
        }

        SoundEngine.PlaySound(playerAbove ? 8 : 9, x * 16, y * 16);
        return true;
    }

    /// <summary>A meteorite lands at a random surface spot away from the spawn.</summary>
    public static void dropMeteor()
    {
        int x;
        do
        {
            x = Main.rand.Next(20, Main.maxTilesX - 20);
        }
        while (Math.Abs(x - Main.spawnTileX) < 40);

        int y = SurfaceY(x);
        const int radius = 4;
        for (int dx = -radius; dx <= radius; dx++)
        {
            for (int dy = -radius; dy <= radius; dy++)
            {
                if (dx * dx + dy * dy > radius * radius || !InWorld(x + dx, y + dy))
                {
                    continue;
                }

                Tile t = Main.tile[x + dx, y + dy];
                t.LiquidAmount = 0;
                if (dy >= -1 || t.HasTile)
                {
                    t.HasTile = true;
                    t.TileType = MeteoriteTile;
                }
            }

            UpdateSkyline(x + dx);
        }

        SoundEngine.PlaySound(SoundID.Item, x * 16, y * 16, 89);
    }
}
