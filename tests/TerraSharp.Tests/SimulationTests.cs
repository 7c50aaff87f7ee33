/*
 * Combat simulation: the shot preview's dry run, the profiler's ratings, and the simulation calls
 * (Ballistics learning, Path and Solve; the Sandbox runs; NpcMotion's prediction, also of a struck NPC, and its fallback).
 * Live flights are recorded frame by frame with a small component of this file's own.
 */
using Microsoft.Xna.Framework;
using Terraria;
using Terraria.Audio;
using Terraria.ID;
using TerraSharp.Core;
using TerraSharp.Features.Combat;
using TerraSharp.Simulation;
using Xunit;

namespace TerraSharp.Tests;

[Collection("Game")]
public sealed class SimulationTests(GameFixture game) : IDisposable
{
    private Item _slot0;

    /// <summary>Gives back the item the tests replaced in slot 0.</summary>
    public void Dispose()
    {
        if (_slot0 != null) game.Run(() => Main.LocalPlayer.inventory[0] = _slot0);
    }

    /// <summary>Stands the local player on the ground holding the item in slot 0, with no NPCs or projectiles about.</summary>
    private void Ground(int item = 0) => game.Run(() =>
    {
        Player player = Main.LocalPlayer;
        player.position = new Vector2(120 * 16, WorldGen.SurfaceY(120) * 16 - player.height);
        player.velocity = Vector2.Zero;
        player.direction = 1;
        player.selectedItem = 0;
        _slot0 ??= player.inventory[0].Clone();
        player.inventory[0] = new Item();
        if (item != 0) player.inventory[0].SetDefaults(item);
        player.statMana = player.statManaMax2;
        foreach (NPC npc in Main.npc) npc.active = false;
        foreach (Projectile projectile in Main.projectile) projectile.active = false;
    });

    /// <summary>Starts something on the game thread and records read() on each of the next frames.</summary>
    private List<T> Record<T>(Action start, int frames, Func<T> read)
    {
        var recorder = new Recorder<T>(game.Game, frames, read);
        game.Run(() => { start(); game.Game.Components.Add(recorder); });
        Assert.True(recorder.Done.Wait(TimeSpan.FromSeconds(20)));
        game.Run(() => game.Game.Components.Remove(recorder));
        return recorder.Values;
    }

    private sealed class Recorder<T>(Game host, int frames, Func<T> read) : GameComponent(host)
    {
        public readonly ManualResetEventSlim Done = new();
        public readonly List<T> Values = [];

        public override void Update(GameTime gameTime)
        {
            if (Values.Count < frames) Values.Add(read());
            if (Values.Count == frames) Done.Set();
        }
    }

    /// <summary>What a simulation must leave alone.</summary>
    private static string Trace() => string.Join(";", Main.projectile.Count(p => p.active), SoundEngine.SoundPlayer.PlayCount,
        Main.dust.Count(d => d.active), NetMessage.Sent.Count, Main.tile.Cast<Tile>().Count(t => t.HasTile),
        Main.LocalPlayer.position, Main.LocalPlayer.velocity, Main.LocalPlayer.itemAnimation, Main.LocalPlayer.statMana,
        string.Join(",", Main.npc.Where(n => n.active).Select(n => $"{n.position}{n.velocity}{n.life}")));

    private static int Spawn(int type, Vector2 at, Vector2 velocity) =>
        Projectile.NewProjectile(WorldGen.Source, at, velocity, type, 10, 0f, Main.myPlayer);

    [Fact]
    public void ShotPreviewTracesTheHeldWeaponAndLeavesNoTrace()
    {
        try
        {
            Ground(ItemID.AmethystStaff);
            // Aimed a little downward, so the bolt's flight makes dust and light and its end on the ground a sound.
            game.Xdotool("mousemove --window {0} 1100 430");
            game.Run(() => Main.netMode = NetmodeID.MultiplayerClient);
            game.Frames(3);
            string before = game.Run(Trace);
            game.Run(() => Settings.ShotPreview = true);
            game.Frames(8);
            var (paths, start) = game.Run(() => (ShotPreview.Paths.ToList(), Main.LocalPlayer.Center));
            Assert.InRange(paths.Count, 1, 5);
            Assert.True(paths[0].Count > 5);
            Assert.InRange(Vector2.Distance(paths[0].Points[0], start), 0, 48);
            Assert.Equal(before, game.Run(Trace));

            game.Run(() => Settings.ShotPreview = false);
            game.Frames(2);
            Assert.Empty(game.Run(() => ShotPreview.Paths));
        }
        finally
        {
            game.Run(() => { Settings.ShotPreview = false; Main.netMode = 0; });
        }
    }

    [Fact]
    public void ProfilerRatesARunningFeatureAndIdlesOneThatStopped()
    {
        try
        {
            Ground(ItemID.AmethystStaff);
            game.Xdotool("mousemove --window {0} 900 640");
            game.Run(() => Settings.ShotPreview = true);
            game.Frames(65);
            Assert.NotEqual(Impact.Idle, game.Run(() => Profiler.ImpactOf(Feature.ShotPreview)));
            Assert.True(game.Run(() => Profiler.Average(Feature.ShotPreview)) > 0);
            game.Run(() => Settings.ShotPreview = false);
            game.Frames(65);
            Assert.Equal(Impact.Idle, game.Run(() => Profiler.ImpactOf(Feature.ShotPreview)));
        }
        finally
        {
            game.Run(() => Settings.ShotPreview = false);
        }
    }

    private static void Busy(double ms)
    {
        var clock = System.Diagnostics.Stopwatch.StartNew();
        while (clock.Elapsed.TotalMilliseconds < ms) { }
    }

    [Fact]
    public void ProfilerRatesByThePeakAndChargesNestedTimeToTheInnerFeature()
    {
        // One 1.2 ms spike in a window: its average (0.02 ms) alone would be Negligible, a quarter of
        // the peak rates it Low (Medium if the machine stalls it). The enclosing feature's own time
        // is next to nothing, and two windows later both are idle.
        var ratings = Record(() =>
        {
            using (Profiler.Measure(Feature.AutoDodge))
            using (Profiler.Measure(Feature.MagicBullets))
                Busy(1.2);
        }, 70, () => (Profiler.ImpactOf(Feature.MagicBullets), Profiler.ImpactOf(Feature.AutoDodge)));
        Assert.Contains(ratings, r => r.Item1 is Impact.Low or Impact.Medium && r.Item2 == Impact.Negligible);
        Assert.Equal((Impact.Idle, Impact.Idle), ratings[^1]);
    }

    [Fact]
    public void BallisticsLearnsFlightsPredictsPathsAndSolvesAMovingTarget()
    {
        try
        {
            Ground();
            // The arrow's model is measured in the sandbox: it falls by 0.1 a tick after a delay, without drag.
            FlightModel arrow = game.Run(() => { Ballistics.Reset(); return Ballistics.Get(ProjectileID.WoodenArrowFriendly); });
            Assert.True(arrow.Learned && arrow.Sandboxed);
            Assert.Equal((0.1f, 1f), (MathF.Round(arrow.Gravity, 3), MathF.Round(arrow.Drag, 3)));

            // Path predicts a live flight.
            Vector2 from = game.Run(() => Main.LocalPlayer.Center + new Vector2(0, -300));
            int slot = -1;
            var live = Record(() => slot = Spawn(ProjectileID.WoodenArrowFriendly, from, new Vector2(7, -3)), 40,
                () => Main.projectile[slot].Center);
            var path = new Vector2[41];
            Assert.Equal(41, game.Run(() => Ballistics.Path(arrow, from, new Vector2(7, -3), 0, 40, path)));
            for (int i = 0; i < 40; i++)
                Assert.InRange(Vector2.Distance(path[i + 1], live[i]), 0, 2);

            // A live flight with drag and gravity (a bobber in the air) is fitted from its steps.
            game.Run(() => Main.LocalPlayer.inventory[0].SetDefaults(ItemID.WoodFishingPole));
            var bobber = Record(() => slot = Spawn(ProjectileID.BobberWooden, from, new Vector2(6, -4)), 12, () => Main.projectile[slot].position);
            var steps = bobber.Zip(bobber.Skip(1), (a, b) => b - a).ToList();
            var fitted = new FlightModel();
            Assert.True(Ballistics.Apply(fitted, steps, 0, 0f));
            Assert.Equal((0.2f, 0.99f), (MathF.Round(fitted.Gravity, 3), MathF.Round(fitted.Drag, 3)));
            Assert.False(Ballistics.Apply(new FlightModel(), steps.Take(7).ToList(), 0, 0f));

            // Solve leads a walking zombie; the arrow shot along its answer hits.
            Ground();
            int zombie = game.Run(() => NPC.NewNPC(WorldGen.Source, 136 * 16, WorldGen.SurfaceY(136) * 16, NPCID.Zombie));
            game.Frames(20);
            bool solved = game.Run(() =>
            {
                Vector2 muzzle = Main.LocalPlayer.Center;
                bool ok = Ballistics.Solve(ProjectileID.WoodenArrowFriendly, 6f, muzzle, Main.npc[zombie].Center, Main.npc[zombie], 8f, out Vector2 aim);
                Spawn(ProjectileID.WoodenArrowFriendly, muzzle, aim * 6f);
                return ok;
            });
            Assert.True(solved);
            game.Frames(60);
            Assert.True(game.Run(() => Main.npc[zombie].life < Main.npc[zombie].lifeMax));
        }
        finally
        {
            Ground();
        }
    }

    [Fact]
    public void SandboxRunsReturnTracesAndLeaveTheLiveWorldAsItWas()
    {
        Ground(ItemID.AmethystStaff);
        int zombie = game.Run(() => NPC.NewNPC(WorldGen.Source, 140 * 16, WorldGen.SurfaceY(140) * 16, NPCID.Zombie));
        int arrow = game.Run(() => Spawn(ProjectileID.WoodenArrowFriendly, Main.LocalPlayer.Center + new Vector2(0, -200), new Vector2(6, -2)));
        game.Frames(3);
        try
        {
            var (before, after, counts) = game.Run(() =>
            {
                string before = Trace();
                Player player = Main.LocalPlayer;
                NPC npc = Main.npc[zombie];
                var probe = new Projectile();
                probe.SetDefaults(ProjectileID.WoodenArrowFriendly);
                (probe.Center, probe.velocity, probe.owner, probe.active) = (player.Center, new Vector2(8, -4), Main.myPlayer, true);
                var points = new Vector2[61];
                int fly = Sandbox.Fly(probe, 999, 60, points);
                var npcPath = new Vector2[61];
                int move = Sandbox.Move(npc, 60, npcPath, new Vector2[61]);
                bool start = npcPath[0] == npc.position;
                int shots = Sandbox.DryRun(player, player.HeldItem, player.Center + new Vector2(200, 50))?.Count ?? -1;
                var sword = new Item();
                sword.SetDefaults(ItemID.IronBroadsword);
                var forward = new Rectangle[30];
                int swing = Sandbox.Swing(player, sword, false, new Vector2[30], 30, forward, new Rectangle[30]);
                var model = new FlightModel();
                bool profiled = Sandbox.Profile(ProjectileID.Bullet, model) && model.Sandboxed && model.Gravity == 0f;
                Sandbox.NewTick();
                int livePath = Sandbox.LivePath(Main.projectile[arrow], arrow, Clock.Tick, out Vector2[] traced, out _);
                bool nearArrow = Vector2.Distance(traced[0], Main.projectile[arrow].Center) < 16;
                return (before, Trace(), (fly, move, start, shots, swing, forward.Any(r => !r.IsEmpty), profiled, livePath > 10, nearArrow));
            });
            Assert.Equal(before, after);
            // The swing lasts the broadsword's 21 animation frames.
            Assert.Equal((61, 61, true, 1, 21), (counts.fly, counts.move, counts.start, counts.shots, counts.swing));
            Assert.True(counts.Item6 && counts.profiled && counts.Item8 && counts.nearArrow);
        }
        finally
        {
            Ground();
        }
    }

    [Fact]
    public void NpcMotionPredictsAnNpcAndExtrapolatesWhenItCannotBeSimulated()
    {
        try
        {
            Ground();
            int zombie = game.Run(() => NPC.NewNPC(WorldGen.Source, 147 * 16, WorldGen.SurfaceY(147) * 16, NPCID.Zombie));
            game.Frames(20);
            Vector2 start = default, predicted = default;
            var moved = Record(() =>
            {
                NPC npc = Main.npc[zombie];
                (start, predicted) = (npc.position, NpcMotion.Offset(npc, 30));
            }, 30, () => Main.npc[zombie].position);
            Assert.True(predicted.Length() > 8);
            Assert.InRange(Vector2.Distance(moved[^1] - start, predicted), 0, 4);

            // An arrow from the player's side strikes the zombie walking on the ground toward the player, against its motion.
            Assert.True(game.Until(() => Main.npc[zombie].velocity is { X: < 0f, Y: 0f }));
            moved = Record(() =>
            {
                NPC npc = Main.npc[zombie];
                Projectile.NewProjectile(WorldGen.Source, npc.Bottom - new Vector2(60, 20), new Vector2(10, 0), ProjectileID.WoodenArrowFriendly, 9, 4f, Main.myPlayer);
                (start, predicted) = (npc.position, NpcMotion.Offset(npc, 40));
            }, 40, () => Main.npc[zombie].position);
            Assert.True(game.Run(() => Main.npc[zombie].life < Main.npc[zombie].lifeMax));
            Assert.InRange(Vector2.Distance(moved[^1] - start, predicted), 0, 1);

            // The content mod's Moss Slime, the first id after the vanilla NPCs, cannot be stepped: Move refuses it and its
            // velocity carries on (the acceleration term stops at 40 ticks).
            var (refused, late) = game.Run(() =>
            {
                NPC npc = Main.npc[NPC.NewNPC(WorldGen.Source, 150 * 16, WorldGen.SurfaceY(150) * 16, NPCID.Count)];
                npc.velocity = new Vector2(5, -7);
                return (Sandbox.Move(npc, 10, new Vector2[11], new Vector2[11]), NpcMotion.Offset(npc, 60) - NpcMotion.Offset(npc, 50));
            });
            Assert.Equal(-1, refused);
            Assert.InRange(Vector2.Distance(late, new Vector2(50, -70)), 0, 0.01f);
        }
        finally
        {
            game.Run(() => { foreach (NPC npc in Main.npc) npc.active = false; });
        }
    }
}
