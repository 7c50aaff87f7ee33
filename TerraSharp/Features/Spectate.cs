/*
 * Holds the index of the player the camera follows, with -1 meaning none; Toggle follows an index
 * or stops if that index is already followed, and starting does nothing outside multiplayer.
 */
using Terraria;

namespace TerraSharp.Features;

/// <summary>Which other player the camera follows; only available in multiplayer.
/// Toggling the followed player again stops it.</summary>
public static class Spectate
{
    public static int Target { get; private set; } = -1;
    public static bool Available => NpcSpawner.Multiplayer;

    public static void Toggle(int who)
    {
        if (Target == who) { Stop(); return; }
        Start(who);
    }

    private static void Start(int who)
    {
        if (!Available) return;
        Target = who;
    }

    public static void Stop() => Target = -1;
}
