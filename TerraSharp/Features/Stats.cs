/*
 * Compares each NPC slot's life with its value on the previous update to sum the damage this
 * player dealt, and keeps a 180-entry ring of per-update damage for DPS. Every total resets when
 * the world id changes.
 */
using Terraria;
using TerraSharp.UI;

namespace TerraSharp.Features;

/// <summary>Session damage meter derived from NPC life changes, so every source counts (crits,
/// summon tags, projectiles) and overkill is capped at the remaining life. A rolling three-second
/// window gives the DPS readout. Kills count NPCs that died on hits this player caused;
/// deaths count the times the player died this session.</summary>
public static class Stats
{
    private const int DpsTicks = 180; // 3 seconds, smoothing the one-hit spikes
    /// <summary>
    /// Per-slot snapshot from the previous update; a type of 0 means nothing is tracked in that
    /// slot.
    /// </summary>
    private static readonly int[] LastLife = new int[Main.maxNPCs];
    private static readonly int[] LastType = new int[Main.maxNPCs]; // tracking a slot across different NPCs ends the hit
    private static readonly int[] Recent = new int[DpsTicks];
    private static int _recentIndex;
    private static int _recentSum;
    private static int _world = -1;
    private static bool _wasDead;

    public static long Damage { get; private set; }
    public static int BestHit { get; private set; }
    public static int Kills { get; private set; }
    public static int Deaths { get; private set; }
    public static int Ticks { get; private set; }
    /// <summary>
    /// The window sum is scaled to a per-second rate at 60 updates a second: 900 damage in the
    /// window gives 900 * 60 / 180 = 300.
    /// </summary>
    public static float Dps => _recentSum * 60f / DpsTicks;
    public static float PeakDps { get; private set; }

    public static void Reset()
    {
        Array.Clear(Recent, 0, Recent.Length);
        _recentIndex = 0;
        _recentSum = 0;
        Damage = 0;
        BestHit = 0;
        Kills = 0;
        Deaths = 0;
        Ticks = 0;
        PeakDps = 0;
    }

    public static void Update(Player player)
    {
        if (Main.worldID != _world)
        {
            _world = Main.worldID;
            Reset();
        }
        Ticks++;

        // A death is counted only on the update where dead turns on.
        if (player.dead && !_wasDead) Deaths++;
        _wasDead = player.dead;

        var dealt = 0;
        for (var i = 0; i < Main.maxNPCs; i++)
        {
            var npc = Main.npc[i];
            var life = npc.active ? Math.Max(0, npc.life) : 0;
            var died = !npc.active && npc.life <= 0; // gone with no life left: slain, not despawned
            // Damage counts only if the slot holds the same type as before, this player made the
            // last interaction, and the NPC owns its own life, so segments sharing life count
            // once. Life must also have fallen: 200 to 150 is a hit of 50.
            if (LastType[i] != 0 && LastType[i] == npc.type && npc.lastInteraction == Main.myPlayer
                && (npc.realLife < 0 || npc.realLife == i) && (npc.active || died) && life < LastLife[i])
            {
                var hit = LastLife[i] - life;
                dealt += hit;
                BestHit = Math.Max(BestHit, hit);
                // A kill needs life at 0 and a hostile, non-town NPC with lifeMax above 5.
                if (life == 0 && !npc.friendly && !npc.townNPC && npc.lifeMax > 5) Kills++;
            }
            (LastType[i], LastLife[i]) = npc.active ? (npc.type, life) : (0, 0);
        }
        Damage += dealt;
        // The entry being overwritten is the damage from 180 updates ago, so the running sum drops
        // it and adds the new value.
        _recentSum += dealt - Recent[_recentIndex];
        Recent[_recentIndex] = dealt;
        _recentIndex = (_recentIndex + 1) % DpsTicks;
        PeakDps = Math.Max(PeakDps, Dps);
    }
}
