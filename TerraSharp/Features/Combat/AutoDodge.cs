/*
 * Steps the local player out of the way of what is about to touch them. Steer runs before the
 * player moves and looks Horizon ticks ahead: hostile projectiles fly along Ballistics.Path from
 * their observed velocity, hostile NPCs move by NpcMotion.Offset. The first threat to reach the
 * player's hitbox decides: the control away from its point of contact is pressed and the other
 * released, and jump is pressed as well when it arrives level with the player.
 */
using System;

using Microsoft.Xna.Framework;

using Terraria;
using TerraSharp.Core;
using TerraSharp.Simulation;

namespace TerraSharp.Features.Combat;

public static class AutoDodge
{
    private const int Horizon = 30;

    /// <summary>
    /// NPCs whose centres are farther than this are skipped, so NpcMotion's few fresh simulations
    /// per tick go to the ones that can arrive within Horizon.
    /// </summary>
    private const float Reach = 640f;

    private static readonly Vector2[] Points = new Vector2[Horizon + 1];

    public static void Steer(Player player)
    {
        if (!Settings.AutoDodge) return;
        using Profiler.Scope scope = Profiler.Measure(Feature.AutoDodge);

        Rectangle body = new((int)player.position.X, (int)player.position.Y, player.width, player.height);
        // soonest is the earliest tick of contact found so far; later threats only need to be
        // traced up to it.
        int soonest = Horizon + 1;
        Vector2 contact = Vector2.Zero;

        for (int i = 0; i < Main.maxProjectiles; i++)
        {
            Projectile projectile = Main.projectile[i];
            if (!projectile.active || !projectile.hostile) continue;
            // A projectile with no observed step yet moves by its velocity once per update.
            if (!Ballistics.Current(i, out Vector2 velocity, out int age))
                velocity = projectile.velocity * (1 + projectile.extraUpdates);
            int count = Ballistics.Path(Ballistics.Get(projectile.type), projectile.Center, velocity, age, Horizon, Points);
            int width = Math.Max(1, projectile.width), height = Math.Max(1, projectile.height);
            for (int tick = 0; tick < count && tick < soonest; tick++)
            {
                Rectangle box = new((int)(Points[tick].X - width / 2f), (int)(Points[tick].Y - height / 2f), width, height);
                if (box.Intersects(body)) { soonest = tick; contact = Points[tick]; }
            }
        }

        for (int i = 0; i < Main.maxNPCs; i++)
        {
            NPC npc = Main.npc[i];
            if (!npc.active || npc.friendly || npc.lifeMax <= 5 || Vector2.Distance(npc.Center, player.Center) > Reach)
                continue;
            for (int tick = 0; tick < soonest; tick++)
            {
                Rectangle box = npc.Hitbox;
                box.Offset(NpcMotion.Offset(npc, tick));
                if (box.Intersects(body)) { soonest = tick; contact = box.Center.ToVector2(); }
            }
        }

        if (soonest > Horizon) return;
        // Contact right of the centre sends the player left, and anything else sends it right.
        bool right = contact.X <= player.Center.X;
        player.controlLeft = !right;
        player.controlRight = right;
        if (Math.Abs(contact.Y - player.Center.Y) < player.height / 2f) player.controlJump = true;
    }
}
