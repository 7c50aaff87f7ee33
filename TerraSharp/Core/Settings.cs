/*
 * Holds every user toggle and value as a public static field that features read on each use, so a
 * change takes effect at once. Load reads TerraSharp.json in the game's save folder and Flush writes
 * it: the plain fields by name, the two item lists, the waypoints, the learned flight models, the
 * window positions and the hotkey bindings. A missing or unreadable file leaves the defaults. The
 * item lists and the binding table are never replaced, because windows hold those instances.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text.Json;
using System.Text.Json.Serialization;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Input;
using Terraria;
using TerraSharp.Features;
using TerraSharp.Simulation;
using TerraSharp.UI;

namespace TerraSharp.Core;

public static class Settings
{
    // Player.
    public static bool GodMode, InfHealth, InfMana, InfBreath, InfFlight, InfItems, InstantRespawn;
    public static bool NoFallDamage, NoKnockback, LavaImmune, WaterWalk, GravityFlip, NoManaCost, GhostMode;
    public static bool SuperSpeed, HighJump, Fly, ExtendedReach, DefenseBoost, AutoHeal, AutoMana;
    public static float SpeedMult = 2f, FlySpeed = 10f, DefenseMult = 1.5f;
    /// <summary>Tile reach; written straight to the game's int ranges.</summary>
    public static int ReachX = 20, ReachY = 15;
    /// <summary>Percent of maximum life or mana below which a potion is drunk.</summary>
    public static float AutoHealAt = 40f, AutoManaAt = 40f;
    /// <summary>Length of buffs given from the buff browser, in whole minutes 1..60.</summary>
    public static float BuffMinutes = 10f;

    // Combat.
    public static bool DamageBoost, RapidAttack, InstantBreak, AutoSwing, ShotPreview, AutoDodge, MagicBullets;
    public static float DamageMult = 2f;
    public static bool DamageMelee, DamageRanged, DamageMagic, DamageSummon;
    public static Color ColDamageMelee = new(255, 140, 40), ColDamageRanged = new(90, 220, 90),
        ColDamageMagic = new(190, 100, 255), ColDamageSummon = new(80, 200, 255);
    public static bool ShowStats, StatIcons = true, PartyFrames, PartySelf;
    public static StatLine StatLines = StatLine.Dps | StatLine.PeakDps | StatLine.Damage | StatLine.BestHit | StatLine.Kills | StatLine.Time;

    // World.
    public static bool FreezeTime, ItemVacuum, MapTeleport, SpawnRateBoost;
    public static float SpawnRateMult = 2f;

    // Vision. FullBright is read by injected IL, so it must stay a plain field.
    public static bool FullBright, ExtendedZoom, Spelunker, Hunter, NightOwl, DangerSense, BiomeSight, Sonar, Shine;

    // Items.
    public static bool AutoSell, AutoDeposit, ChestFinder, AutoFish, AutoRecast, FishEnemies;
    public static readonly HashSet<int> SellList = [];
    public static readonly HashSet<int> ChestList = [];

    /// <summary>Key for each hotkey name; Keys.None is unbound.</summary>
    public static readonly Dictionary<string, Keys> HotkeyBindings = new()
    {
        ["Menu"] = Keys.F10,
        ["Teleport to cursor"] = Keys.None,
    };

    /// <summary>
    /// The plain settings: every public static field that is not readonly. Colours are stored
    /// packed and enums as numbers.
    /// </summary>
    private static readonly FieldInfo[] Values =
        typeof(Settings).GetFields(BindingFlags.Public | BindingFlags.Static).Where(field => !field.IsInitOnly).ToArray();

    /// <summary>A null where the file's parts or a waypoint's name belong fails the parse.</summary>
    private static readonly JsonSerializerOptions Options = new()
    {
        WriteIndented = true, RespectNullableAnnotations = true, Converters = { new JsonStringEnumConverter() },
    };

    private static string FilePath => Path.Combine(Main.SavePath, "TerraSharp.json");

    private sealed class Saved
    {
        public Dictionary<string, JsonElement> Values { get; set; } = [];
        public List<int> SellList { get; set; } = [];
        public List<int> ChestList { get; set; } = [];
        public Dictionary<string, List<Waypoints.SavedWaypoint>> Waypoints { get; set; } = [];
        public Dictionary<int, Ballistics.SavedModel> FlightModels { get; set; } = [];
        public Dictionary<string, float[]> Windows { get; set; } = [];
        public Dictionary<string, Keys> Hotkeys { get; set; } = [];
    }

    public static void Load()
    {
        // Everything is parsed before anything is applied, so a broken file changes nothing.
        Saved saved;
        List<(FieldInfo Field, object Value)> values = [];
        try
        {
            saved = JsonSerializer.Deserialize<Saved>(File.ReadAllText(FilePath), Options);
            // Null entries inside the lists and tables are not checked by the parse, so they are here.
            if (saved.Waypoints.Values.Any(list => list is null || list.Contains(null)) || saved.FlightModels.ContainsValue(null)
                || saved.Windows.ContainsValue(null))
                throw new JsonException("A settings entry is null.");
            foreach (FieldInfo field in Values)
                if (saved.Values.TryGetValue(field.Name, out JsonElement element))
                    values.Add((field, field.FieldType == typeof(Color) ? new Color { PackedValue = element.GetUInt32() }
                        : field.FieldType.IsEnum ? Enum.ToObject(field.FieldType, element.GetInt64())
                        : element.Deserialize(field.FieldType)));
        }
        catch (Exception exception)
        {
            Log.Error("Load settings", exception);
            return;
        }

        foreach (var (field, value) in values)
            field.SetValue(null, value);
        SellList.Clear();
        SellList.UnionWith(saved.SellList);
        ChestList.Clear();
        ChestList.UnionWith(saved.ChestList);
        foreach (var (world, list) in saved.Waypoints)
            Waypoints.Load(world, list);
        foreach (var (type, model) in saved.FlightModels)
            Ballistics.Load(type, model);
        foreach (Window window in WindowManager.All)
            if (saved.Windows.TryGetValue(window.Id, out float[] position) && position.Length == 2)
                window.Pos = new Vector2(position[0], position[1]);
        foreach (var (name, key) in saved.Hotkeys)
            if (HotkeyBindings.ContainsKey(name))
                HotkeyBindings[name] = key;
    }

    public static void Flush()
    {
        var saved = new Saved
        {
            Values = Values.ToDictionary(field => field.Name, field => JsonSerializer.SerializeToElement(field.GetValue(null) switch
            {
                Color color => color.PackedValue,
                Enum value => Convert.ToInt64(value),
                var value => value,
            })),
            SellList = [.. SellList],
            ChestList = [.. ChestList],
            Waypoints = Waypoints.Save(),
            FlightModels = Ballistics.Save(),
            Windows = WindowManager.All.ToDictionary(window => window.Id, window => new[] { window.Pos.X, window.Pos.Y }),
            Hotkeys = new(HotkeyBindings),
        };
        Directory.CreateDirectory(Main.SavePath);
        File.WriteAllText(FilePath, JsonSerializer.Serialize(saved, Options));
    }
}

/// <summary>The rows of the stats overlay, in the order StatsWindow.Lines draws them.</summary>
[Flags]
public enum StatLine
{
    None = 0,
    Dps = 1 << 0,
    PeakDps = 1 << 1,
    Damage = 1 << 2,
    BestHit = 1 << 3,
    Kills = 1 << 4,
    Time = 1 << 5,
    Deaths = 1 << 6,
    Minions = 1 << 7,
    Sentries = 1 << 8,
    Defense = 1 << 9,
    DamageReduction = 1 << 10,
    Crit = 1 << 11,
    LifeRegen = 1 << 12,
    Speed = 1 << 13,
    Luck = 1 << 14,
}
