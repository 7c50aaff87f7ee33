// Part of the host stand-in (stubs/Terraria): the mod loader's hook points and content lookups.
// Besides the plug-in, one small content mod is loaded (ExampleMod below): it owns a few items, an
// NPC and a buff, but hooks nothing, so the hook bodies are empty.
using Terraria.ID;

namespace Terraria.ModLoader;

public sealed class Mod(string name)
{
    public string Name { get; } = name;

    public string DisplayNameClean => Name;
}

public abstract class ModType
{
    public Mod Mod { get; set; }
}

public class ModNPC : ModType;

public class ModItem : ModType;

public class ModBuff : ModType;

/// <summary>The one content mod the host loads. Its content takes the ids after the vanilla counts;
/// names and stats are in the content table (ContentData) beside the vanilla ones.</summary>
internal static class ExampleMod
{
    public static readonly Mod Mod = new("Example Mod");

    public const int EmberBlade = ItemID.Count;
    public const int MossGel = ItemID.Count + 1;
    public const int GlowTonic = ItemID.Count + 2;
    public const int MossSlime = NPCID.Count;
    public const int Glowing = BuffID.Count;

    public static readonly Dictionary<int, ModItem> Items = Own<ModItem>(EmberBlade, MossGel, GlowTonic);
    public static readonly Dictionary<int, ModNPC> Npcs = Own<ModNPC>(MossSlime);
    public static readonly Dictionary<int, ModBuff> Buffs = Own<ModBuff>(Glowing);

    private static Dictionary<int, T> Own<T>(params int[] types) where T : ModType, new() =>
        types.ToDictionary(type => type, _ => new T { Mod = Mod });
}

public static class PlayerLoader
{
    public static void PreUpdate(Player player)
    {
    }

    public static void PreUpdateMovement(Player player)
    {
    }

    public static void PostUpdate(Player player)
    {
    }

    public static bool PreItemCheck(Player player) => true;
}

public static class NPCLoader
{
    public static int NPCCount => NPCID.Count + ExampleMod.Npcs.Count;

    public static ModNPC GetNPC(int type) => ExampleMod.Npcs.GetValueOrDefault(type);

    /// <summary>Lets mods change the spawn rate (ticks per spawn chance) and the most enemies near a player.</summary>
    public static void EditSpawnRate(Player player, ref int spawnRate, ref int maxSpawns)
    {
    }
}

public static class ItemLoader
{
    public static int ItemCount => ItemID.Count + ExampleMod.Items.Count;

    public static ModItem GetItem(int type) => ExampleMod.Items.GetValueOrDefault(type);
}

public static class BuffLoader
{
    public static int BuffCount => BuffID.Count + ExampleMod.Buffs.Count;

    public static ModBuff GetBuff(int type) => ExampleMod.Buffs.GetValueOrDefault(type);
}

/// <summary>A damage type; every class counts as Generic.</summary>
public class DamageClass
{
    public static readonly DamageClass Default = new();
    public static readonly DamageClass Generic = new();
    public static readonly DamageClass Melee = new();
    public static readonly DamageClass Ranged = new();
    public static readonly DamageClass Magic = new();
    public static readonly DamageClass Summon = new();

    public bool CountsAsClass(DamageClass damageClass) =>
        damageClass == this || damageClass == Generic && this != Default;
}
