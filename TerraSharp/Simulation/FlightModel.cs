/*
 * Holds one projectile's motion parameters as public fields that callers set, and advances its
 * velocity one frame at a time. Step applies horizontal drag and then gravity once the age passes
 * Delay, Blocked asks TileCollision.Sweep whether tiles stop a move of the configured size, and
 * ToString formats the parameters.
 */
using System;
using System.Globalization;
using System.Linq;
using Microsoft.Xna.Framework;
using Terraria;
using Terraria.DataStructures;

namespace TerraSharp.Simulation
{
    /// <summary>
    /// Approximates a projectile's per-frame velocity rule: a start delay, horizontal drag,
    /// and gravity up to a terminal fall speed.
    /// </summary>
    public sealed class FlightModel
    {
        public float Gravity;
        public int Delay;
        public int Life;
        public bool Learned;
        public bool SpeedLearned;
        public bool Sandboxed;

        /// <summary>
        /// Nothing changes while age is at most Delay; with Delay 3 the first change happens at age
        /// 4.
        /// </summary>
        public void Step(int age, ref Vector2 velocity)
        {
            if (age <= Delay)
                return;
            velocity.X *= Drag;
            // With MaxFall 16 and Gravity 0.4, a Y speed of 15.8 becomes 16, while a speed of 20
            // stays 20, so gravity never pushes past the cap and never slows a faster fall; no
            // gravity is applied when Gravity is zero or negative.
            if (Gravity > 0)
                velocity.Y = Math.Min(velocity.Y + Gravity, Math.Max(MaxFall, velocity.Y));
        }

        /// <summary>Whether tiles stop a flight between two points. Always false when the rule ignores tiles.</summary>
        public bool Blocked(Vector2 from, Vector2 to, bool pointOnly = false) =>
            TileCollide && TileCollision.Sweep(from, to,
                pointOnly ? 1 : Math.Max(1, Width),
                pointOnly ? 1 : Math.Max(1, Height));

        /// <summary>
        /// Invariant culture keeps the decimal separator a dot on every system.
        /// </summary>
        public override string ToString() =>
            string.Format(CultureInfo.InvariantCulture,
                "delay {0} drag {1:0.000} gravity {2:0.000} maxFall {3:0.0} speedMul {4:0.00} life {5}",
                Delay, Drag, Gravity, MaxFall, SpeedMul, Life);

        public float SpeedMul = 1f;
        public float Drag = 1f;
        /// <summary>Terminal downward velocity that gravity does not accelerate past.</summary>
        public float MaxFall = 16f;
        /// <summary>
        /// When false, Blocked returns false without sweeping.
        /// </summary>
        public bool TileCollide = true;
        /// <summary>Collision size swept along a flight.</summary>
        public int Width = 8;
        /// <summary>
        /// Blocked treats a Width or Height below 1 as 1, and pointOnly sweeps a 1 by 1 box.
        /// </summary>
        public int Height = 8;
    }
}
