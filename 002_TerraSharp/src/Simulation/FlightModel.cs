/*
 * Describes how one projectile's velocity changes each tick and whether tiles stop its movement.
 * Step advances a velocity in place for a given age. Blocked tests a move between two positions
 * with TileCollision.Sweep, using the projectile's size. ToString prints the parameters.
 */
using System;
using System.Globalization;
using Microsoft.Xna.Framework;

namespace TerraSharp.Simulation;

/// <summary>
/// A projectile's flight profile: launch delay, horizontal drag, gravity, maximum
/// fall speed and whether solid tiles block it.
/// </summary>
public sealed class FlightModel {
    public float Gravity;
    public float SpeedMul = 1f;
    public float Drag = 1f;
    public float MaxFall = 16f;
    public int Delay;
    public int Life;
    /// <summary>True when the values were learned from a live capture.</summary>
    public bool Learned;
    /// <summary>Whether SpeedMul itself was confirmed, not left at the 1.0 placeholder.</summary>
    public bool SpeedLearned;
    /// <summary>A hypothesis that only ever touched a probe player and has not yet been
    /// seen to move its shared projectile — it must not be shown or cast until it lands
    /// somewhere real.</summary>
    public bool Sandboxed;
    /// <summary>Whether solid world tiles block the projectile, swept with its
    /// width and height.</summary>
    public bool TileCollide = true;
    /// <summary>
    /// Size of the box that Blocked sweeps.
    /// </summary>
    public int Width = 8;
    public int Height = 8;

    /// <summary>
    /// Velocity is unchanged while age is at most Delay, so with Delay 2 the first change happens
    /// at age 3. After that, each call multiplies X by Drag.
    /// </summary>
    public void Step(int age, ref Vector2 velocity) {
        if (age <= Delay) {
            return;
        }

        velocity.X *= Drag;
        if (Gravity > 0f) {
            // Gravity adds speed but stops at MaxFall, and a fall that is already faster is kept,
            // not slowed. With MaxFall 16 and Gravity 0.4, a Y of 15.8 becomes 16 and a Y of 20
            // stays 20. Gravity of zero or less leaves Y alone.
            velocity.Y = Math.Min(velocity.Y + Gravity, Math.Max(MaxFall, velocity.Y));
        }
    }

    /// True when solid tiles block the path from one position to the next. The swept
    /// test catches tiles a fast-moving projectile passes through, unlike a single-point test.
    public bool Blocked(Vector2 from, Vector2 to, bool pointOnly = false) {
        // Always false when TileCollide is off. With pointOnly the sweep uses a 1 by 1 box, and
        // sizes below 1 are raised to 1.
        return TileCollide && TileCollision.Sweep(from, to,
            pointOnly ? 1 : Math.Max(1, Width),
            pointOnly ? 1 : Math.Max(1, Height));
    }

    public override string ToString() {
        // The invariant culture keeps the decimal point a period whatever the machine's locale.
        return $"delay {Delay} drag {Drag.ToString("0.000", CultureInfo.InvariantCulture)} "
             + $"gravity {Gravity.ToString("0.000", CultureInfo.InvariantCulture)} maxFall {MaxFall.ToString("0.0", CultureInfo.InvariantCulture)} "
             + $"speedMul {SpeedMul.ToString("0.00", CultureInfo.InvariantCulture)} life {Life}";
    }
}
