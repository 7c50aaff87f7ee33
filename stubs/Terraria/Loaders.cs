// Part of the host stand-in (stubs/Terraria): the mod loader's hook points and content lookups.
// No other mods are loaded, so the hook bodies are empty and no content belongs to a mod.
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
    public static int NPCCount => NPCID.Count;

    public static ModNPC GetNPC(int type) => null;

    /// <summary>Lets mods change the spawn rate (ticks per spawn chance) and the most enemies near a player.</summary>
    public static void EditSpawnRate(Player player, ref int spawnRate, ref int maxSpawns)
    {
    }
}

public static class ItemLoader
{
    public static int ItemCount => ItemID.Count;

    public static ModItem GetItem(int type) => null;
}

public static class BuffLoader
{
    public static int BuffCount => BuffID.Count;

    public static ModBuff GetBuff(int type) => null;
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
