/*
 * World features: freeze time, weather, invasions and the meteor, the spawn rate boost, the NPC
 * spawner window (single player and multiplayer client), map reveal and map teleport, and
 * waypoints. Each test drives the feature through the loaded plug-in and reads the game state.
 */
using Microsoft.Xna.Framework;
using Terraria;
using Terraria.GameContent.Events;
using Terraria.ID;
using TerraSharp.Core;
using TerraSharp.Features;
using TerraSharp.UI;
using Xunit;

namespace TerraSharp.Tests;

[Collection("Game")]
public sealed class WorldTests(GameFixture game)
{
    /// <summary>
    /// Places the local player standing on the surface at column tileX: the surface row times 16,
    /// minus the player's height, puts the feet on the ground, so the default 120 gives x = 1920
    /// px. It also stops any motion, faces right and removes every NPC, so counts start from zero.
    /// </summary>
    private void Ground(int tileX = 120) => game.Run(() =>
    {
        Player player = Main.LocalPlayer;
        player.position = new Vector2(tileX * 16, WorldGen.SurfaceY(tileX) * 16 - player.height);
        player.velocity = Vector2.Zero;
        // Facing right matches the spawner test, which expects the spot ahead of the player 160 px
        // to the right.
        player.direction = 1;
        foreach (NPC npc in Main.npc) npc.active = false;
    });

    /// <summary>Per update of the loop, records read() from the frame on which the condition first holds.</summary>
    private T When<T>(Action start, Func<bool> condition, Func<T> read)
    {
        // The start action and the registration run in one game.Run, so the condition is checked
        // from the very next update and no update can come between them. The test fails if nothing
        // matches within 10 seconds.
        using var watcher = new Watcher<T>(game.Game, condition, read);
        game.Run(() => { start(); game.Game.Components.Add(watcher); });
        Assert.True(watcher.Done.Wait(TimeSpan.FromSeconds(10)));
        game.Run(() => game.Game.Components.Remove(watcher));
        return watcher.Value;
    }

    /// <summary>
    /// Once added to the game's components, the loop calls Update on every update until the
    /// component is removed.
    /// </summary>
    private sealed class Watcher<T>(Game host, Func<bool> condition, Func<T> read) : GameComponent(host)
    {
        public readonly ManualResetEventSlim Done = new();
        public T Value;

        public override void Update(GameTime gameTime)
        {
            // The IsSet check comes first, so the condition is not called again after it held
            // once. This matters when the condition has side effects, as in the reveal test that
            // records progress inside it.
            if (Done.IsSet || !condition()) return;
            Value = read();
            Done.Set();
        }
    }

    private int Npcs(int type) => game.Run(() => Main.npc.Count(n => n.active && n.type == type));

    [Fact]
    public void FreezeTimeHoldsTheClockAndASetTimeAndLeavingReleasesIt()
    {
        try
        {
            game.Run(() => WorldFeatures.SetTime(20000, true));
            game.Run(() => Settings.FreezeTime = true);
            game.Frames(2);
            // Two frames pass first so the freeze has captured the clock before the value is read.
            double frozen = game.Run(() => Main.time);
            game.Frames(10);
            Assert.Equal((frozen, true), game.Run(() => (Main.time, Main.dayTime)));

            // Setting the time while frozen replaces the held value, so it stays exactly 4000 at
            // night afterwards.
            game.Run(() => WorldFeatures.SetTime(4000, false));
            game.Frames(5);
            Assert.Equal((4000.0, false), game.Run(() => (Main.time, Main.dayTime)));

            // Leaving to the menu drops the captured time: the next world freezes its own clock.
            game.Run(() => Main.gameMenu = true);
            // Two menu frames let the feature drop its captured time before the next world starts.
            game.Frames(2);
            game.Run(() => { Main.time = 9000; Main.dayTime = true; Main.gameMenu = false; });
            game.Frames(2);
            double held = game.Run(() => Main.time);
            game.Frames(5);
            // The clock may advance a tick or two before the new world's time is captured, hence
            // the range rather than exactly 9000.
            Assert.InRange(held, 9000, 9002);
            Assert.Equal((held, true), game.Run(() => (Main.time, Main.dayTime)));

            game.Run(() => Settings.FreezeTime = false);
            game.Frames(3);
            // Once unfrozen, the clock runs again and passes 9000 within three frames.
            Assert.True(game.Run(() => Main.time) > 9000);
        }
        finally
        {
            game.Run(() => { Settings.FreezeTime = false; Main.gameMenu = false; WorldFeatures.SetTime(13500, true); });
        }
    }

    [Fact]
    public void WeatherInvasionsAndMeteorStartAndStop()
    {
        try
        {
            game.Run(WorldFeatures.StartRain);
            game.Frames(2);
            Assert.True(game.Run(() => Main.raining && Main.maxRaining > 0 && Main.cloudAlpha > 0.3f));
            game.Run(WorldFeatures.StopRain);
            game.Frames(2);
            Assert.Equal((false, 0f, 0f), game.Run(() => (Main.raining, Main.maxRaining, Main.cloudAlpha)));

            game.Run(() => WorldFeatures.SetSandstorm(true));
            game.Frames(2);
            Assert.True(game.Run(() => WorldFeatures.SandstormActive));
            game.Run(() => WorldFeatures.SetSandstorm(false));
            // Stopping is checked with no frames in between, so it must take effect at once. The
            // slime rain check below works the same way.
            Assert.False(game.Run(() => WorldFeatures.SandstormActive));

            game.Run(() => WorldFeatures.SetSlimeRain(true));
            game.Frames(2);
            Assert.True(game.Run(() => Main.slimeRain));
            game.Run(() => WorldFeatures.SetSlimeRain(false));
            Assert.False(game.Run(() => Main.slimeRain));

            // Every meteorite tile in the world is counted before the drop. The count afterwards
            // is taken without frames, so the drop must place its tiles at once.
            int meteorite = game.Run(() => Main.tile.Cast<Tile>().Count(t => t.HasTile && t.TileType == WorldGen.MeteoriteTile));
            game.Run(WorldFeatures.DropMeteor);
            Assert.True(game.Run(() => Main.tile.Cast<Tile>().Count(t => t.HasTile && t.TileType == WorldGen.MeteoriteTile)) > meteorite);

            // For each known invasion, starting it must set both the type and the listed name.
            // Stopping it must clear them to 0 and null.
            foreach (var (name, id) in WorldFeatures.Invasions)
            {
                game.Run(() => WorldFeatures.StartInvasion(id));
                game.Frames(2);
                Assert.Equal((id, name), game.Run(() => (Main.invasionType, WorldFeatures.InvasionName)));
                game.Run(WorldFeatures.StopInvasion);
                game.Frames(2);
                Assert.Equal((0, null), game.Run(() => (Main.invasionType, WorldFeatures.InvasionName)));
            }
            // A type the list does not know still gets a name.
            game.Run(() => WorldFeatures.StartInvasion(7));
            // The fallback name is read straight after the start, with no frames.
            Assert.Equal("Invasion", game.Run(() => WorldFeatures.InvasionName));
        }
        finally
        {
            game.Run(() => { WorldFeatures.StopRain(); WorldFeatures.SetSandstorm(false); WorldFeatures.SetSlimeRain(false); WorldFeatures.StopInvasion(); });
        }
    }

    [Fact]
    public void SpawnRateBoostScalesTheComputedRatesAndZeroStopsSpawning()
    {
        try
        {
            // Time is frozen in the day, so the base rates read below stay the same from one read
            // to the next.
            game.Run(() => { Settings.FreezeTime = true; WorldFeatures.SetTime(20000, true); });
            Ground();
            game.Frames(2);
            var (rate, max) = game.Run(() => (NPC.spawnRate, NPC.maxSpawns));
            game.Run(() => { Settings.SpawnRateBoost = true; Settings.SpawnRateMult = 2f; });
            game.Frames(2);
            // A multiplier of 2 halves spawnRate, where a lower value means more frequent spawns,
            // and doubles maxSpawns. For a base of 600 and 5, that gives 300 and 10.
            Assert.Equal((rate / 2, max * 2), game.Run(() => (NPC.spawnRate, NPC.maxSpawns)));

            // A fraction rounds the most spawns up.
            game.Run(() => Settings.SpawnRateMult = 0.5f);
            game.Frames(2);
            // At 0.5 the rate doubles and the cap is rounded up: a cap of 5 becomes ceil(2.5) = 3.
            Assert.Equal((rate * 2, (int)Math.Ceiling(max * 0.5)), game.Run(() => (NPC.spawnRate, NPC.maxSpawns)));

            // Zero: no spawn however often the game would try.
            Ground();
            // A default rate of 1 makes the game try to spawn on every frame, while the zero
            // multiplier sets the cap to 0.
            game.Run(() => { Settings.SpawnRateMult = 0f; NPC.defaultSpawnRate = 1; });
            game.Frames(60);
            Assert.Equal((1, 0), game.Run(() => (NPC.spawnRate, NPC.maxSpawns)));
            Assert.Equal(0, game.Run(() => Main.npc.Count(n => n.active)));
        }
        finally
        {
            game.Run(() => { Settings.SpawnRateBoost = false; Settings.SpawnRateMult = 2f; NPC.defaultSpawnRate = 600; Settings.FreezeTime = false; });
        }
    }

    [Fact]
    public void NpcSpawnerClickSpawnsAheadShiftSpawnsTenAndAClientRequestsOnce()
    {
        NpcBrowser window = WindowManager.Npcs;
        try
        {
            // No natural spawns while NPCs are counted.
            game.Run(() => (Settings.SpawnRateBoost, Settings.SpawnRateMult) = (true, 0f));
            Ground();
            // The expected spot is 160 px (10 tiles) right of the player's centre, at foot level.
            Vector2 ahead = game.Run(() => new Vector2(Main.LocalPlayer.Center.X + 160, Main.LocalPlayer.Bottom.Y));
            game.Run(() => { window.Pos = new Vector2(660, 140); WindowManager.Show(window); });
            game.Frames(2);
            // The first slot (no query, All, by id) is the Blue Slime.
            game.Press(660 + 44, 140 + 196);
            // Ground cleared the NPCs and spawning is off, so exactly one NPC is active.
            NPC slime = game.Run(() => Main.npc.Single(n => n.active));
            Assert.Equal(NPCID.BlueSlime, slime.type);
            Assert.InRange(Vector2.Distance(game.Run(() => slime.Bottom), ahead), 0, 40);

            // A shift-click spawns ten more, so 1 + 10 = 11 slimes.
            game.Press(660 + 44, 140 + 196, shift: true);
            Assert.Equal(11, Npcs(NPCID.BlueSlime));

            // A multiplayer client lists only the types the server accepts and sends one request.
            Ground();
            // The number of messages already sent is recorded, so only the messages sent after
            // this point are checked.
            int sent = game.Run(() => { Main.netMode = NetmodeID.MultiplayerClient; return NetMessage.Sent.Count; });
            game.Frames(2);
            game.Press(660 + 44, 140 + 196, shift: true);
            var messages = game.Run(() => NetMessage.Sent.Skip(sent).ToList());
            // On a client the first slot is the Eye of Cthulhu. A shift-click still sends exactly
            // one message, carrying the NPC type in Number2.
            Assert.Equal((61, 0, (float)NPCID.EyeofCthulhu), (messages.Single().MsgType, messages[0].Number, messages[0].Number2));
            Assert.Equal(0, game.Run(() => Main.npc.Count(n => n.active)));
            // Only allowed types are requested.
            game.Run(() => NpcSpawner.Spawn(NPCID.BlueSlime, 1));
            Assert.Equal(sent + 1, game.Run(() => NetMessage.Sent.Count));
        }
        finally
        {
            game.Run(() => { Main.netMode = 0; WindowManager.Hide(window); (Settings.SpawnRateBoost, Settings.SpawnRateMult) = (false, 2f); });
            Ground();
        }
    }

    [Fact]
    public void MapRevealLightsInsideTheMarginsReportsProgressAndRefreshes()
    {
        var progress = new List<float>();
        // The start clears refreshMap and begins the reveal. The condition records the progress on
        // every update and holds once revealing stops, and the read result is unused. 320 columns
        // at 24 per slice take ceil(13.3) = 14 updates, so there are 14 readings. The first
        // reading comes after one slice: 24 / 320 = 0.075.
        When(() => { Main.refreshMap = false; MapFeatures.StartReveal(); }, () => { progress.Add(MapFeatures.RevealProgress); return !MapFeatures.Revealing; }, () => 0);
        // One slice of 24 columns a frame over the 320 inside the margins, rising to the end.
        Assert.Equal(14, progress.Count);
        // Only the first 13 readings come while revealing. The 14th is taken after the end, when
        // the progress is back at 0.
        Assert.Equal(progress.Take(13).Order(), progress.Take(13));
        Assert.InRange(progress[0], 0.07f, 0.08f);
        Assert.True(game.Run(() => Main.refreshMap));
        Assert.True(game.Run(() =>
        {
            // Every tile at least 40 tiles from each edge must be fully lit (255).
            for (int x = 40; x < Main.maxTilesX - 40; x++)
                for (int y = 40; y < Main.maxTilesY - 40; y++)
                    if (Main.Map.GetLight(x, y) != 255) return false;
            return true;
        }));
        // The margin is left out.
        Assert.Equal(0, game.Run(() => Main.Map.GetLight(200, Main.maxTilesY - 1)));
        Assert.Equal(0f, game.Run(() => MapFeatures.RevealProgress));
    }

    [Fact]
    public void MapTeleportRightClickMovesToTheSpotInsideTheWorldEdge()
    {
        // The menu's open state is kept so the finally block can restore it.
        bool menu = game.Run(() => WindowManager.Menu.Open);
        try
        {
            Ground();
            game.Run(() => { WindowManager.HideAll(); Settings.MapTeleport = true; });
            game.Xdotool("mousemove --window {0} 640 400");
            // The key is held for three frames, so that an update sees it down and opens the
            // fullscreen map.
            game.Xdotool("keydown m");
            game.Frames(3);
            game.Xdotool("keyup m");
            game.Frames(2);
            var (open, center, scale) = game.Run(() => (Main.mapFullscreen, Main.mapFullscreenPos, Main.mapFullscreenScale));
            Assert.True(open);
            // 80 px right of and 40 px below the centre, at the map's scale.
            Vector2 expected = (center + new Vector2(80, 40) / scale) * 16f;
            Assert.InRange(Vector2.Distance(RightClickTeleport(720, 440), expected), 0, 4);

            // Near the corner the spot is held 42 tiles inside the world.
            game.Run(() => { Main.mapFullscreen = true; Main.mapFullscreenPos = new Vector2(2, 2); });
            Assert.InRange(Vector2.Distance(RightClickTeleport(640, 400), new Vector2(42 * 16)), 0, 4);
        }
        finally
        {
            game.Run(() => { Settings.MapTeleport = false; Main.mapFullscreen = false; WindowManager.Menu.Open = menu; });
            Ground();
        }
    }

    /// <summary>Right-clicks the fullscreen map and returns the player's feet on the frame the map closed.</summary>
    private Vector2 RightClickTeleport(int x, int y)
    {
        // The doubled braces leave a literal {0} in the command string.
        game.Xdotool($"mousemove --window {{0}} {x} {y}");
        game.Frames(2);
        // The feet are read on the frame the map closes, before later frames can move the player.
        Vector2 feet = When(() => game.Xdotool("mousedown 3"), () => !Main.mapFullscreen, () => Main.LocalPlayer.Bottom);
        game.Xdotool("mouseup 3");
        game.Frames(2);
        return feet;
    }

    [Fact]
    public void WaypointsAreNumberedAndKeptPerWorld()
    {
        int world = game.Run(() => Main.worldID);
        try
        {
            // Positions are in pixels and names show tiles: 1600/16 = 100 and 800/16 = 50, and
            // 3200/16 = 200 and 480/16 = 30.
            game.Run(() => { Waypoints.Current.Clear(); Main.LocalPlayer.position = new Vector2(1600, 800); Waypoints.AddHere(); });
            game.Run(() => { Main.LocalPlayer.position = new Vector2(3200, 480); Waypoints.AddHere(); });
            Assert.Equal(["Waypoint 1  (100, 50)", "Waypoint 2  (200, 30)"], game.Run(() => Waypoints.Current.Select(w => w.Name).ToArray()));
            Assert.Equal(new Vector2(3200, 480), game.Run(() => Waypoints.Current[1].Position));

            // Another world ID brings up that world's own list, which starts empty.
            game.Run(() => Main.worldID = world + 1);
            Assert.Empty(game.Run(() => Waypoints.Current));
            game.Run(() => Waypoints.AddHere());
            Assert.Single(game.Run(() => Waypoints.Current));

            // Saved and loaded by world key.
            var saved = game.Run(() => Waypoints.Save());
            game.Run(() => Main.worldID = world);
            Assert.Equal(2, game.Run(() => Waypoints.Current.Count));
            string key = $"{world}:{game.Run(() => Main.worldName)}";
            // Loading replaces the current list with the given entries, here only the first
            // waypoint.
            game.Run(() => Waypoints.Load(key, saved[key].Take(1).ToList()));
            Assert.Equal("Waypoint 1  (100, 50)", game.Run(() => Waypoints.Current.Single().Name));
        }
        finally
        {
            // The world ID is restored and the list emptied, so other tests start with no
            // waypoints.
            game.Run(() => { Main.worldID = world; Waypoints.Current.Clear(); });
            Ground();
        }
    }
}
