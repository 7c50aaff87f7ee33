/*
 * Learns a flight model for each projectile type by sampling every projectile slot once per frame
 * in Observe. Observe builds a Track for each live slot and passes finished tracks to Learn. Learn
 * fits the recorded frame-to-frame displacements with FitVelocities, keeps the last seven fits per
 * type, and sets the shared FlightModel from their medians. Get creates that model lazily and lets
 * the sandbox claim it; a claimed model is then left alone by live learning, Save and Load. Path
 * and Solve step a model tick by tick to predict a flight or to walk an aim direction onto a
 * target that may be moving.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Microsoft.Xna.Framework;
using Terraria;
using TerraSharp.Core;
using TerraSharp.Features.Combat;

namespace TerraSharp.Simulation;

/// <summary>
/// Learns projectile flight models by observing live shots and fitting their
/// per-frame velocities. Each type keeps its last few fits, and the model takes
/// the median of them. Models measured in the sandbox are not overwritten.
/// </summary>
public static class Ballistics
{
    /// <summary>
    /// Plain copy of a learned model's constants for persistence. SpeedMul only reflects a
    /// measurement when SpeedLearned is set.
    /// </summary>
    public sealed class SavedModel
    {
        public int Delay { get; set; }
        public float Drag { get; set; }
        public float Gravity { get; set; }
        public float MaxFall { get; set; }
        public float SpeedMul { get; set; }
        public bool SpeedLearned { get; set; }
        public int Life { get; set; }
    }

    /// <summary>
    /// Record of one flight in one projectile slot. Velocities holds position deltas between
    /// frames, so any movement from extra updates within a frame is already folded in.
    /// </summary>
    private sealed class Track
    {
        public int Type;
        public int Age;
        /// <summary>
        /// True only when our player owns the projectile and it is friendly; only then does
        /// LaunchSpeed feed a speed multiplier.
        /// </summary>
        public bool Mine;
        /// <summary>
        /// Set once steering or a velocity jump is seen. Later frames still advance Age and
        /// LastVelocity but add no samples.
        /// </summary>
        public bool Spoiled;
        /// <summary>
        /// False for projectiles present on the first observed frame or whose slot was active the
        /// frame before, so flights first seen midway are never fitted.
        /// </summary>
        public bool Fresh;
        public Vector2 Last;
        public Vector2 LastVelocity;
        /// <summary>
        /// Taken from the last recorded shot only when the types match; zero means unknown.
        /// </summary>
        public float LaunchSpeed;
        public readonly List<Vector2> Velocities = new();
    }

    private sealed record Fit(float Drag, float Gravity, float MaxFall, float SpeedMul, int Delay, int Life);

    /// <summary>
    /// Sliding window per type: adding an eighth fit evicts the oldest.
    /// </summary>
    private const int MaxFits = 7;
    /// <summary>
    /// Caps the samples kept per flight and also the ticks Solve simulates.
    /// </summary>
    private const int MaxSamples = 240;
    private static readonly Dictionary<int, FlightModel> Models = new();
    private static readonly Dictionary<int, List<Fit>> Fits = new();
    private static readonly Dictionary<int, string> Logged = new();
    private static readonly Track?[] Tracks = new Track?[Main.maxProjectiles];
    private static readonly bool[] WasActive = new bool[Main.maxProjectiles];
    /// <summary>
    /// Stays false until the first Observe pass completes, so projectiles already alive at that
    /// point are not treated as fresh.
    /// </summary>
    private static bool _observedOnce;

    /// <summary>Speed of our own most recent shot, used to resolve launch multipliers.</summary>
    public static float LastShootSpeed { get; private set; }
    private static int _lastShootType;

    /// <summary>Called from the Shoot detour with the ejected projectile's base speed.</summary>
    public static void RecordShot(int projectileType, float speed)
    {
        // The stored type lets Observe give this speed only to a new projectile of the same type.
        _lastShootType = projectileType;
        LastShootSpeed = speed;
    }

    public static FlightModel Get(int type)
    {
        // On first request, builds the model from a default-initialised projectile. SpeedMul
        // starts at one plus the extra updates, so one extra update gives 2.
        if (Models.TryGetValue(type, out FlightModel? model))
            return model;

        Projectile probe = new();
        probe.SetDefaults(type);
        model = new FlightModel
        {
            SpeedMul = 1 + probe.extraUpdates,
            TileCollide = probe.tileCollide,
            Width = probe.width,
            Height = probe.height,
        };
        // Stored before profiling, so any Get for this type during Sandbox.Profile returns this
        // same instance.
        Models[type] = model;
        if (Sandbox.Profile(type, model))
            LogModel(type, model, "sandbox");
        return model;
    }

    /// <summary>Exposes the most recently observed velocity for a projectile slot.</summary>
    public static bool Current(int slot, out Vector2 velocity, out int age)
    {
        Track? track = Tracks[slot];
        // An empty slot yields zero velocity and age. The lifted comparison is false for a missing
        // track, and also false while no sample exists.
        velocity = track?.LastVelocity ?? Vector2.Zero;
        age = track?.Age ?? 0;
        return track?.Velocities.Count > 0;
    }

    /// <summary>Called once per frame to sample projectile velocities and learn completed flights.</summary>
    public static void Observe()
    {
        for (int i = 0; i < Main.maxProjectiles; i++)
        {
            Projectile p = Main.projectile[i];
            bool wasActive = WasActive[i];
            WasActive[i] = p.active;
            // Bobbers, minions and projectiles held by the sandbox are never tracked.
            bool live = p is not null && p.active && !p.bobber && !p.minion && !Sandbox.Held(p);
            Track? track = Tracks[i];

            // A slot reused by a different type ends the old flight just as despawning does, so
            // each track covers exactly one type.
            if (track is not null && (!live || track.Type != p.type))
            {
                Learn(track);
                track = Tracks[i] = null;
            }
            if (!live)
                continue;

            // The first frame only records a position, because a velocity needs two positions;
            // sampling starts on the next frame.
            if (track is null)
            {
                bool mine = p.owner == Main.myPlayer && p.friendly;
                Tracks[i] = new Track
                {
                    Type = p.type,
                    Last = p.position,
                    Mine = mine,
                    Fresh = _observedOnce && !wasActive,
                    LaunchSpeed = mine && p.type == _lastShootType ? LastShootSpeed : 0f,
                };
                continue;
            }

            Vector2 velocity = p.position - track.Last;
            track.Last = p.position;
            track.Age++;
            // The jump test allows a change of up to half the previous speed or 4, whichever is
            // larger. At speed 10, a change greater than 5 spoils the track.
            if (!track.Spoiled)
            {
                // Homing steers a projectile mid-flight, which makes its per-frame velocity
                // impossible to explain as gravity, drag and one constant. Stop sampling once
                // the flight is steered or its velocity jumps abruptly.
                if (MagicBullets.IsSteered(i) || (track.Velocities.Count > 0
                    && (velocity - track.LastVelocity).Length()
                        > Math.Max(4f, track.LastVelocity.Length() * 0.5f)))
                    track.Spoiled = true;
            }
            if (!track.Spoiled && track.Velocities.Count < MaxSamples)
                track.Velocities.Add(velocity);
            track.LastVelocity = velocity;
        }

        _observedOnce = true;
    }

    /// <summary>Adds a fit of a completed flight and re-aggregates the model.</summary>
    private static void Learn(Track track)
    {
        // Flights with fewer than eight samples, flights not seen from spawn, and sandbox-measured
        // types add nothing.
        if (track.Velocities.Count < 8 || !track.Fresh)
            return;
        if (Get(track.Type).Sandboxed)
            return;

        if (!Fits.TryGetValue(track.Type, out List<Fit>? list))
            Fits[track.Type] = list = new List<Fit>();
        // The launch speed only counts for our own shots.
        list.Add(FitVelocities(track.Velocities, track.Age, track.Mine ? track.LaunchSpeed : 0f));
        if (list.Count > MaxFits)
            list.RemoveAt(0);
        Aggregate(track.Type, list);
    }

    /// <summary>
    /// Fits one observed flight and writes its constants into the model.
    /// </summary>
    public static bool Apply(FlightModel model, List<Vector2> velocities, int life, float launchSpeed)
    {
        // Unlike Learn, this writes a single fit with no median. It leaves SpeedMul untouched when
        // the launch speed was unknown.
        if (velocities.Count < 8)
            return false;
        Fit fit = FitVelocities(velocities, life, launchSpeed);
        model.Drag = fit.Drag;
        model.Delay = fit.Delay;
        model.Gravity = fit.Gravity;
        model.MaxFall = fit.MaxFall;
        model.Life = fit.Life;
        if (fit.SpeedMul > 0f)
        {
            model.SpeedMul = fit.SpeedMul;
            model.SpeedLearned = true;
        }
        model.Learned = true;
        return true;
    }

    /// <summary>
    /// Returns the upper middle element for even counts, so {1,2,3,4} gives 3, and returns 0 for
    /// empty input.
    /// </summary>
    private static float Median(IEnumerable<float> values)
    {
        List<float> sorted = values.ToList();
        sorted.Sort();
        return sorted.Count == 0 ? 0f : sorted[sorted.Count / 2];
    }

    /// <summary>
    /// Callers only pass lists of eight or more samples, so velocities[0] and Max always have data.
    /// </summary>
    private static Fit FitVelocities(List<Vector2> velocities, int life, float launchSpeed)
    {
        // Many projectiles fly straight for a few frames before gravity or drag
        // set in; the first frame whose velocity changes ends that delay.
        int flightEnd = velocities.Count;
        // Example Y samples 0, 0, 0, 0.3: index 3 is the first change, so flightEnd is 3 and Delay
        // is 3. With no change at all, flightEnd stays at Count and Delay is reported as 0.
        for (int i = 1; i < velocities.Count; i++)
        {
            float dy = velocities[i].Y - velocities[i - 1].Y;
            // Drag shows as a change in the ratio of successive X speeds.
            bool xRatioChanged = Math.Abs(velocities[i - 1].X) > 0.3f
                && Math.Abs(velocities[i].X / velocities[i - 1].X - 1f) > 0.004f;
            if (Math.Abs(dy) > 0.01f || xRatioChanged)
            {
                flightEnd = i;
                break;
            }
        }
        List<float> xRatios = new();
        List<float> risingDrops = new();
        float maxFall = 0f;
        int resting = 0;
        // From the end of the delay on, each frame feeds three estimates: X speed ratios for drag,
        // positive Y increments for gravity, and a plateau of constant downward speed above 1 for
        // the fall cap.
        for (int i = Math.Max(1, flightEnd); i < velocities.Count; i++)
        {
            if (Math.Abs(velocities[i - 1].X) > 0.3f)
                xRatios.Add(velocities[i].X / velocities[i - 1].X);
            float dv = velocities[i].Y - velocities[i - 1].Y;
            if (velocities[i].Y > 1f && Math.Abs(dv) < 0.01f)
            {
                // Maximum fall speed is only trusted once the flight settles there
                // for a few frames.
                if (++resting >= 3)
                    maxFall = Math.Max(maxFall, velocities[i].Y);
            }
            else
            {
                resting = 0;
                if (dv > 0.005f)
                    risingDrops.Add(dv);
            }
        }

        // Launch step: ratio to our known speed when friendly, else unknown.
        float speedMul = launchSpeed > 0f ? velocities[0].Length() / launchSpeed : 0f;
        if (speedMul is < 0.2f or > 20f)
            speedMul = 0f;

        // Drag is clamped to 0.85–1.1 and defaults to 1. Gravity needs at least three rising
        // increments, otherwise it is 0.
        return new Fit(
            xRatios.Count > 0 ? MathHelper.Clamp(Median(xRatios), 0.85f, 1.1f) : 1f,
            risingDrops.Count >= 3 ? Median(risingDrops) : 0f,
            // Never got close to a cap: 16 is the conventional live fall cap.
            maxFall > 0f ? maxFall : Math.Max(16f, velocities.Max(x => x.Y)),
            speedMul,
            flightEnd >= velocities.Count ? 0 : flightEnd,
            life);
    }

    /// <summary>
    /// Sets the model's constants to the median of the retained fits.
    /// </summary>
    private static void Aggregate(int type, List<Fit> list)
    {
        // Each constant takes its own median, so the result can mix values from different fits.
        // Delay's median is truncated to int.
        FlightModel model = Get(type);
        model.Drag = Median(list.Select(x => x.Drag));
        model.Delay = (int)Median(list.Select(x => (float)x.Delay));
        model.Gravity = Median(list.Select(x => x.Gravity));
        model.MaxFall = Median(list.Select(x => x.MaxFall));
        // Life takes the longest flight seen rather than a median.
        model.Life = list.Max(x => x.Life);
        model.Learned = true;
        // Only fits with a known launch speed vote on SpeedMul.
        List<float> speeds = list.Where(x => x.SpeedMul > 0f).Select(x => x.SpeedMul).ToList();
        if (speeds.Count > 0)
        {
            model.SpeedMul = Median(speeds);
            model.SpeedLearned = true;
        }
        LogModel(type, model, $"{list.Count} fits");
    }

    private static void LogModel(int type, FlightModel model, string source)
    {
        Logged[type] = model.ToString();
    }

    public static Dictionary<int, SavedModel> Save()
    {
        Dictionary<int, SavedModel> saved = new();
        foreach (KeyValuePair<int, FlightModel> pair in Models)
        {
            FlightModel model = pair.Value;
            // Unlearned models carry only Get's defaults, so they are skipped as well.
            if (!model.Learned || model.Sandboxed)
                continue; // sandboxed models are derived, not knowledge
            saved[pair.Key] = new SavedModel
            {
                Delay = model.Delay, Drag = model.Drag, Gravity = model.Gravity,
                MaxFall = model.MaxFall, SpeedMul = model.SpeedMul,
                SpeedLearned = model.SpeedLearned, Life = model.Life,
            };
        }
        return saved;
    }

    public static void Load(int type, SavedModel model)
    {
        // Sandboxed types keep their measured model and ignore saved data.
        FlightModel flight = Get(type);
        if (flight.Sandboxed)
            return;

        flight.Delay = model.Delay;
        flight.Drag = model.Drag;
        flight.Gravity = model.Gravity;
        flight.MaxFall = model.MaxFall;
        flight.SpeedMul = model.SpeedMul;
        flight.SpeedLearned = model.SpeedLearned;
        flight.Life = model.Life;
        flight.Learned = true;
        // Seeds the window with the loaded values as one fit, so later live fits are combined with
        // it by median instead of replacing it.
        Fits[type] = new List<Fit>(1)
        {
            new(flight.Drag, flight.Gravity, flight.MaxFall,
                flight.SpeedLearned ? flight.SpeedMul : 0f, flight.Delay, flight.Life),
        };
        Logged[type] = flight.ToString(); // not "new": it existed before this session
    }

    public static void Reset()
    {
        // Tracks is not cleared, so flights already in progress still fit into freshly created
        // models.
        Models.Clear();
        Fits.Clear();
        Logged.Clear();
    }

    /// <summary>
    /// Writes the start point, then one point per tick. It stops at ticks, at a full buffer, or at
    /// the first blocked segment, whose endpoint is still included. Returns the count written. age
    /// offsets the model's tick so a projectile already in flight keeps its delay timing. output
    /// needs room for at least one point.
    /// </summary>
    public static int Path(FlightModel model, Vector2 position, Vector2 velocity, int age, int ticks, Vector2[] output)
    {
        int count = 0;
        output[count++] = position;
        for (int tick = 1; tick <= ticks && count < output.Length; tick++)
        {
            model.Step(age + tick, ref velocity);
            Vector2 next = position + velocity;
            output[count++] = next;
            if (model.Blocked(position, next, false))
                break;
            position = next;
        }
        return count;
    }

    public static bool Solve(
        int type,
        float speed,
        Vector2 origin,
        Vector2 target,
        NPC? mover,
        float tolerance,
        out Vector2 direction)
    {
        // Where the target will be after the given ticks, using the NPC's predicted offset when a
        // mover is given.
        Vector2 Goal(int ticks) => mover is null ? target : target + NpcMotion.Offset(mover, ticks);

        FlightModel model = Get(type);
        // Floored at 0.1 so the simulated velocity is never zero.
        float muzzleSpeed = Math.Max(0.1f, speed * model.SpeedMul);
        int ticks = model.Life > 0 ? Math.Min(MaxSamples, model.Life) : MaxSamples;

        // First guess is the naive bearing at the target as it is now.
        Vector2 aim = target;
        direction = Vector2.Normalize(target - origin);
        float error = float.MaxValue;
        bool blocked = false;

        // Each pass simulates the shot and finds the tick where it came closest to where the
        // target will be at that tick. It then shifts the aim point by the miss: passing 10 below
        // the goal moves the aim 10 up. It runs at most eight passes and stops early within 2.
        for (int iteration = 0; iteration < 8; iteration++)
        {
            Vector2 from = origin;
            Vector2 velocity = direction * muzzleSpeed;
            Vector2 reached = from;
            float bestError = float.MaxValue;
            int best = 0;
            blocked = false;

            for (int tick = 1; tick <= ticks; tick++)
            {
                model.Step(tick, ref velocity);
                Vector2 next = from + velocity;

                // Distances are kept squared, which is why the blocked check below compares
                // against tolerance squared.
                float gap = Vector2.DistanceSquared(next, Goal(tick));
                if (gap < bestError)
                {
                    bestError = gap;
                    reached = next;
                    best = tick;
                }

                if (model.Blocked(from, next, pointOnly: tick <= 2))
                {
                    // Hitting a wall counts as failure only if the shot had not already come
                    // within tolerance.
                    blocked = bestError > tolerance * tolerance;
                    break;
                }
                from = next;

                // Stop once the shot has not come closer for 30 ticks.
                if (tick > best + 30)
                    break;
            }

            Vector2 correction = Goal(best) - reached;
            error = correction.Length();
            if (error < 2f)
                break;
            aim += correction;
            direction = Vector2.Normalize(aim - origin);
        }

        // direction is set even when this returns false. After eight passes it holds the last
        // corrected aim.
        return !blocked && error <= tolerance;
    }
}
