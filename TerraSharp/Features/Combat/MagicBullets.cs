/*
 * Bends the local player's shots onto the hostile NPC nearest the cursor. Update runs once per
 * tick: each flying projectile of the local player (Sandbox.CanFly, friendly) is turned toward
 * where the target will be when the shot arrives, led by NpcMotion.Offset, keeping its speed.
 * Steered remembers which slots hold a turned projectile, so Ballistics.Observe can stop learning
 * from those flights. The game reuses Projectile objects, so a flight is known by its slot staying
 * active with the same type from tick to tick; a new projectile in a freed or retyped slot counts
 * as unsteered.
 */
using System;

using Microsoft.Xna.Framework;

using Terraria;
using TerraSharp.Core;
using TerraSharp.Simulation;

namespace TerraSharp.Features.Combat;

public static class MagicBullets
{
    /// <summary>The lead is read at most this far ahead, NpcMotion's own horizon.</summary>
    private const int MaxLead = 180;

    private static readonly bool[] Steered = new bool[Main.maxProjectiles];
    private static readonly int[] SteeredTypes = new int[Main.maxProjectiles];

    public static bool IsSteered(int slot)
        => Steered[slot] && Main.projectile[slot].active && Main.projectile[slot].type == SteeredTypes[slot];

    public static void Update()
    {
        // While off nothing is steered; flights bent earlier were already cut off by Observe.
        if (!Settings.MagicBullets) { Array.Clear(Steered); return; }
        using Profiler.Scope scope = Profiler.Measure(Feature.MagicBullets);

        // A slot found empty or holding another type since it was steered forgets it.
        for (int i = 0; i < Main.maxProjectiles; i++)
            if (!IsSteered(i)) Steered[i] = false;

        NPC? target = null;
        float nearest = float.MaxValue;
        for (int i = 0; i < Main.maxNPCs; i++)
        {
            NPC npc = Main.npc[i];
            if (!npc.active || npc.friendly || npc.lifeMax <= 5) continue;
            float distance = Vector2.DistanceSquared(npc.Center, Main.MouseWorld);
            if (distance < nearest) { nearest = distance; target = npc; }
        }
        if (target is null) return;

        for (int i = 0; i < Main.maxProjectiles; i++)
        {
            Projectile projectile = Main.projectile[i];
            if (!projectile.active || projectile.owner != Main.myPlayer || !projectile.friendly || !Sandbox.CanFly(projectile))
                continue;
            float speed = projectile.velocity.Length();
            if (speed <= 0f) continue;

            // The shot covers speed times one plus its extra updates per tick. Two passes: the
            // time to the target now, then the time to where that lead put it.
            Vector2 aim = target.Center;
            for (int pass = 0; pass < 2; pass++)
            {
                float ticks = Vector2.Distance(projectile.Center, aim) / (speed * (1 + projectile.extraUpdates));
                aim = target.Center + NpcMotion.Offset(target, (int)Math.Min(MaxLead, ticks));
            }
            if (aim == projectile.Center) continue;
            projectile.velocity = Vector2.Normalize(aim - projectile.Center) * speed;
            Steered[i] = true;
            SteeredTypes[i] = projectile.type;
        }
    }
}
