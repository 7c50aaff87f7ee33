/*
 * Update runs outside the menu. While FreezeTime is on, it writes back the clock and day flag
 * captured when freezing began, and it pulls items to the player when the vacuum is on. SetTime
 * changes both the clock and the captured values, so a frozen clock holds the new time. The other
 * methods start or stop weather, invasions and a meteor through the game's own methods, calling
 * the sandstorm methods by reflection.
 */
using System.Reflection;
using Terraria;
using Sandstorm = Terraria.GameContent.Events.Sandstorm;

namespace TerraSharp.Features;

/// <summary>World controls: a frozen clock, setting the time, rain, sandstorm, slime rain,
/// invasions, a meteor drop, and the item vacuum.</summary>
public static class WorldFeatures
{
    private static bool _freezing;
    /// <summary>
    /// Time and day flag captured on the first frozen update.
    /// </summary>
    private static double _time;
    private static bool _day;
    public static readonly IReadOnlyList<string> MoonPhases = ["Full Moon", "Waning Gibbous", "Third Quarter", "Waning Crescent", "New Moon", "Waxing Crescent", "First Quarter", "Waxing Gibbous"];
    public static readonly IReadOnlyList<(string Name, int Id)> Invasions = [("Frost Legion", 2), ("Goblin Army", 1), ("Martian Madness", 4), ("Pirates", 3)];

    public static void Update()
    {
        // Leaving a world releases the freeze, so the next world captures its own time.
        if (Main.gameMenu)
        {
            _freezing = false;
            return;
        }
        if (Core.Settings.FreezeTime)
        {
            if (!_freezing)
            {
                _time = Main.time;
                _day = Main.dayTime;
                _freezing = true;
            }
            Main.time = _time;
            Main.dayTime = _day;
        }
        else
        {
            _freezing = false;
        }
        if (Core.Settings.ItemVacuum) ItemFeatures.PullAll();
    }

    public static void SetTime(double time, bool day)
    {
        Main.dayTime = day;
        Main.time = time;
        _time = time;
        _day = day;
    }

    /// <summary>
    /// Sets cloud cover equal to maxRaining.
    /// </summary>
    public static void StartRain() { Main.StartRain(); Main.cloudAlpha = Main.maxRaining; }
    /// <summary>
    /// Also zeroes the rain amount and cloud cover.
    /// </summary>
    public static void StopRain() { Main.StopRain(); Main.maxRaining = 0f; Main.cloudAlpha = 0f; }

    // tModLoader's Sandstorm has no visible setter, only the Private start/stop methods it calls internally.
    private static readonly Action StartSandstorm = (Action)Delegate.CreateDelegate(typeof(Action), typeof(Sandstorm).GetMethod("StartSandstorm", BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Static)!);
    private static readonly Action StopSandstorm = (Action)Delegate.CreateDelegate(typeof(Action), typeof(Sandstorm).GetMethod("StopSandstorm", BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Static)!);
    public static bool SandstormActive => Sandstorm.Happening;
    /// <summary>
    /// Picks one of the two delegates and calls it.
    /// </summary>
    public static void SetSandstorm(bool start) => (start ? StartSandstorm : StopSandstorm)();

    public static void SetSlimeRain(bool start)
    {
        if (start) Main.StartSlimeRain(true);
        else Main.StopSlimeRain(true);
    }

    public static void DropMeteor() => WorldGen.dropMeteor();

    public static void StartInvasion(int id) => Main.StartInvasion(id);

    public static void StopInvasion()
    {
        // Clearing the type and size directly makes InvasionName return null.
        Main.invasionType = 0;
        Main.invasionSize = 0;
    }

    public static string? InvasionName
    {
        get
        {
            if (Main.invasionType == 0) return null;
            foreach (var (name, id) in Invasions)
                if (id == Main.invasionType) return name;
            // An invasion type that is not in the list gets a generic name.
            return "Invasion";
        }
    }
}
