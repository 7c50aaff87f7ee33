/*
 * Predicts how far each NPC will move over the coming ticks. Track must run once per tick to keep
 * a smoothed acceleration for each NPC slot. Offset reads a path of up to Horizon ticks from
 * Sandbox.Move, with the predicted paths of friendly projectiles replayed against it so their
 * knockback bends the path. Paths are cached per slot (indexed by whoAmI) and reused while the NPC
 * still follows them. Fresh simulations are capped per tick, and an NPC with no usable path falls
 * back to velocity-and-acceleration extrapolation.
 */
using System;
using System.Collections.Generic;
using System.Linq;

using Microsoft.Xna.Framework;

using Terraria;
using Terraria.ID;
using TerraSharp.Core;
using TerraSharp.Simulation;

namespace TerraSharp.Features.Combat
{
    public static class NpcMotion
    {
        private const int Horizon = 180;

        /// <summary>
        /// A cached path may be reused at most this many ticks after it was made, and
        /// SimulationsPerTick caps fresh simulations across all NPCs within one tick.
        /// </summary>
        private const int MaxReuse = 30;
        private const int SimulationsPerTick = 4;

        private static readonly Vector2[] LastVelocities = new Vector2[Main.maxNPCs + 1];
        private static readonly Vector2[] Accelerations = new Vector2[Main.maxNPCs + 1];
        private static readonly int[] SeenTypes = new int[Main.maxNPCs + 1];
        private static readonly Vector2[][] Paths = Enumerable.Range(0, Main.maxNPCs + 1).Select(_ => new Vector2[Horizon + 1]).ToArray();
        private static readonly Vector2[][] Velocities = Enumerable.Range(0, Main.maxNPCs + 1).Select(_ => new Vector2[Horizon + 1]).ToArray();
        private static readonly int[] Counts = new int[Main.maxNPCs + 1];
        private static readonly int[] SimulatedTicks = Enumerable.Repeat(-1, Main.maxNPCs + 1).ToArray();
        private static readonly int[] SimulatedTypes = new int[Main.maxNPCs + 1];
        private static readonly int[] Signatures = new int[Main.maxNPCs + 1];
        private static int _budget;
        private static int _budgetTick = -1, _signature, _signatureTick = -1;
        private static readonly List<Incoming> Projectiles = [];

        public static void Track()
        {
            for (int i = 0; i < Main.maxNPCs; i++)
            {
                NPC npc = Main.npc[i];
                // A freed slot or a new NPC type in the slot restarts tracking, so an old
                // occupant's velocity never feeds the new one's acceleration.
                if (!npc.active || SeenTypes[i] != npc.type)
                {
                    SeenTypes[i] = npc.active ? npc.type : -1;
                    LastVelocities[i] = npc.velocity;
                    Accelerations[i] = Vector2.Zero;
                    continue;
                }

                Vector2 delta = npc.velocity - LastVelocities[i];
                LastVelocities[i] = npc.velocity;
                // A velocity jump longer than 2 in one tick counts as zero change, and each axis
                // is clamped to ±0.5 before smoothing.
                if (delta.Length() > 2f) delta = Vector2.Zero;
                Vector2 instant = new(MathHelper.Clamp(delta.X, -0.5f, 0.5f), MathHelper.Clamp(delta.Y, -0.5f, 0.5f));
                // Smoothing with weight 0.3: starting from zero, two ticks of (0.5, 0) give 0.15
                // and then 0.255 on X.
                Accelerations[i] = Vector2.Lerp(Accelerations[i], instant, 0.3f);
            }
        }

        public static Vector2 Offset(NPC npc, int ticks)
        {
            int count = Simulate(npc, out int from);
            // Fewer than two points after from means there is no usable path, for example when
            // Simulate returned 0 because the budget ran out.
            if (count - from < 2) return Extrapolate(npc.velocity, Accelerations[npc.whoAmI], ticks);

            Vector2[] points = Paths[npc.whoAmI];
            int requested = from + Math.Max(0, ticks);
            if (requested < count) return points[requested] - points[from];

            Vector2 last = points[count - 1];
            // Past the end of the path the last step is repeated: with count 181, from 10 and
            // ticks 180, requested is 190, and points[180] - points[179] is added 10 times.
            return last + (last - points[count - 2]) * (requested - count + 1) - points[from];
        }

        private static int Simulate(NPC npc, out int from)
        {
            int i = npc.whoAmI;
            from = Clock.Tick - SimulatedTicks[i];
          
            // from is the cached path's age in ticks. A path from this tick is reused as is; an
            // older one within MaxReuse only if the NPC is still on it and the projectile set is
            // unchanged.
            if (SimulatedTypes[i] == npc.type && from == 0) return Counts[i];
            if (SimulatedTypes[i] == npc.type && from > 0 && from <= MaxReuse && Follows(npc, from)) return Counts[i];

            from = 0;
            if (_budgetTick != Clock.Tick) { _budgetTick = Clock.Tick; _budget = SimulationsPerTick; }
            // Returning 0 without touching the cache makes Offset extrapolate, and the NPC tries
            // again on a later call.
            if (_budget <= 0 || !Sandbox.CanMove(npc)) return 0;
            _budget--;
          
            using Profiler.Scope scope = Profiler.Measure(Feature.NpcMotion);
            int tick = Clock.Tick, type = npc.type, signature = Signature(npc);
            // Projectiles are collected right before Move because ApplyHits reads the shared
            // Projectiles list during that call.
            SimulatedTicks[i] = tick; SimulatedTypes[i] = type; Signatures[i] = signature;
            CollectProjectiles(npc);
            return Counts[i] = Sandbox.Move(npc, Horizon, Paths[i], Velocities[i],
                Projectiles.Count == 0 ? null : ApplyHits);
        }

        private static bool Follows(NPC npc, int from)
        {
            int i = npc.whoAmI;
            if (from >= Counts[i] - 1 || Signatures[i] != Signature(npc)) return false;
            // Squared tolerances: position within 1 unit and velocity within 0.1 of the recorded
            // step.
            return Vector2.DistanceSquared(npc.position, Paths[i][from]) < 1f
                && Vector2.DistanceSquared(npc.velocity, Velocities[i][from]) < 0.01f;
        }

        private static int Signature(NPC npc)
        {
            // NPCs that cannot be knocked back get signature 0, so projectile changes never
            // invalidate their paths.
            if (npc.knockBackResist <= 0f || npc.dontTakeDamage) return 0;
            if (_signatureTick == Clock.Tick) return _signature;
            // Hashes slot and type of each qualifying projectile, computed once per tick, so a
            // projectile appearing, vanishing or changing type changes the value.
            int value = 17;
            for (int i = 0; i < Main.maxProjectiles; i++)
            {
                Projectile p = Main.projectile[i];
                if (p.active && p.friendly && !p.hostile && p.damage > 0 && p.knockBack > 0f)
                    value = (value * 31 + i) * 31 + p.type;
            }
            _signatureTick = Clock.Tick; return _signature = value;
        }

        private static void CollectProjectiles(NPC npc)
        {
            Projectiles.Clear();
            if (npc.knockBackResist <= 0f || npc.dontTakeDamage) return;
            for (int i = 0; i < Main.maxProjectiles; i++)
            {
                Projectile projectile = Main.projectile[i];
                if (projectile.active && projectile.friendly && !projectile.hostile && !projectile.npcProj &&
                    projectile.damage > 0 && projectile.knockBack > 0f &&
                    Sandbox.LivePath(projectile, i, Clock.Tick, out Vector2[] path, out int from) is int count && count - from >= 2)
                {
                    // Carries over the projectile's running per-NPC cooldown, so the first
                    // simulated hit waits for it.
                    int start = projectile.usesLocalNPCImmunity ? projectile.localNPCImmunity[npc.whoAmI] : 0;
                    Projectiles.Add(new(projectile, path, from, count, start));
                }
            }
        }

        private static void ApplyHits(NPC npc, int tick)
        {
            // Runs once per simulated tick; From + tick picks the projectile's point at the same
            // moment as the NPC's step.
            foreach (Incoming projectile in Projectiles)
            {
                if (projectile.Immunity > 0) projectile.Immunity--;
                int frame = projectile.From + tick;
                // Penetrate 0 means spent; negative values are never decremented, so such
                // projectiles keep hitting.
                if (projectile.Penetrate == 0 || frame >= projectile.Count) continue;

                Vector2 center = projectile.Path[frame];
                Rectangle hitbox = new((int)(center.X - projectile.Width / 2f), (int)(center.Y - projectile.Height / 2f), projectile.Width, projectile.Height);
                if (!hitbox.Intersects(npc.Hitbox)) continue;
                // Local and static immunity use this entry's own countdown; other projectiles use
                // the NPC's per-owner immune timer, which a hit sets to 10.
                if (projectile.Local ? projectile.Immunity != 0 : npc.immune[projectile.Owner] > 0)
                    continue;

                int direction = projectile.Direction != 0 ? projectile.Direction : Math.Sign(npc.Center.X - center.X);
                Knockback(npc, projectile.Knockback, projectile.Damage, direction);
                if (projectile.Local) projectile.Immunity = projectile.Cooldown;
                else npc.immune[projectile.Owner] = 10;
                if (projectile.Penetrate > 0) projectile.Penetrate--;
            }
        }

        private static void Knockback(NPC npc, float knockback, int damage, int hitDirection)
        {
            // Soft caps: knockback 20 with resist 1 becomes 18.8, 17.04, 15.528 and then 14.9168;
            // anything still above 16 is clamped to 16.
            float force = knockback * npc.knockBackResist * (npc.onFire2 ? 1.1f : 1f);
            if (force > 8f) force = 8f + (force - 8f) * 0.9f;
            if (force > 10f) force = 10f + (force - 10f) * 0.8f;
            if (force > 12f) force = 12f + (force - 12f) * 0.7f;
            if (force > 14f) force = 14f + (force - 14f) * 0.6f;
            if (force > 16f) force = 16f;

            // If damage after half defense, times 10 (15 in expert), is at most lifeMax, velocity
            // is set outright: damage 20 and defense 10 give 15, and 150 against lifeMax 200 takes
            // that branch.
            int damageValue = Math.Max(1, (int)(damage - npc.defense * 0.5));
            npc.justHit = true;
            if (damageValue * (Main.expertMode ? 15 : 10) <= npc.lifeMax)
            {
                npc.velocity.Y = -force * (npc.noGravity ? 0.5f : 0.75f) * npc.knockBackResist;
                npc.velocity.X = force * hitDirection * npc.knockBackResist;
                return;
            }

            // Otherwise force adds along the hit direction: a velocity pointing the other way is
            // cancelled by one force and pushed by another, capped at ±force.
            if (hitDirection < 0 && npc.velocity.X > -force)
            {
                if (npc.velocity.X > 0f) npc.velocity.X -= force;
                npc.velocity.X = Math.Max(npc.velocity.X - force, -force);
            }
            else if (hitDirection > 0 && npc.velocity.X < force)
            {
                if (npc.velocity.X < 0f) npc.velocity.X += force;
                npc.velocity.X = Math.Min(npc.velocity.X + force, force);
            }

            if (npc.type == NPCID.SnowFlinx) force *= 1.5f;
            // Upward speed is raised to at least the limit and never lowered if the NPC already
            // rises faster.
            float limit = force * (npc.noGravity ? -0.5f : -0.75f);
            if (npc.velocity.Y > limit) npc.velocity.Y = Math.Max(npc.velocity.Y + limit, limit);
        }

        private static Vector2 Extrapolate(Vector2 velocity, Vector2 acceleration, int ticks)
        {
            // Velocity extrapolates over all ticks, but the acceleration term stops growing at 40:
            // at 60 ticks it is 800 times acceleration.
            float elapsed = Math.Min(ticks, 40);
            return velocity * ticks + acceleration * (0.5f * elapsed * elapsed);
        }

        private sealed class Incoming
        {
            public readonly Vector2[] Path;
            public readonly int From;
            public readonly int Count;
            public readonly int Width;
            public readonly int Height;
            public readonly int Owner;
            public readonly int Damage;
            public readonly int Direction;
            public readonly float Knockback;
            public readonly bool Local;
            public readonly int Cooldown;
            public int Immunity;
            public int Penetrate;

            public Incoming(Projectile projectile, Vector2[] path, int from, int count, int immunity)
            {
                Path = path;
                From = from;
                Count = count;
                Width = Math.Max(1, projectile.width);
                Height = Math.Max(1, projectile.height);
                Owner = projectile.owner;
                Damage = projectile.damage;
                Direction = projectile.direction != 0 ? projectile.direction : Math.Sign(projectile.velocity.X);
                Knockback = projectile.knockBack;
                Local = projectile.usesLocalNPCImmunity || projectile.usesIDStaticNPCImmunity;
                Cooldown = projectile.usesLocalNPCImmunity ? projectile.localNPCHitCooldown : projectile.idStaticNPCHitCooldown;
                Immunity = immunity;
                Penetrate = projectile.penetrate;
            }
        }
    }
}
