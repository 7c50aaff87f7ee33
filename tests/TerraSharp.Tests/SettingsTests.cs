/*
 * Tests of Settings' Flush and Load round trip (toggles, numbers, the item lists the pickers
 * hold, waypoints of two worlds, a learned flight model, window positions, hotkeys) and its
 * missing, broken and null-holding files; TileCollision.Sweep; Guard.Run.
 */
using System.Reflection;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Input;
using Terraria;
using Terraria.ID;
using TerraSharp.Core;
using TerraSharp.Features;
using TerraSharp.Simulation;
using TerraSharp.UI;
using Xunit;

namespace TerraSharp.Tests;

/// <summary>
/// Classes in the "Game" collection share one GameFixture, and xUnit does not run them in parallel
/// with each other. Each test here changes global game state, so it puts that state back in a
/// finally block.
/// </summary>
[Collection("Game")]
public class SettingsTests(GameFixture game)
{
    /// <summary>
    /// Every test here deletes this file when it ends, so a later Load finds no file unless a test
    /// writes one first.
    /// </summary>
    private static string File => Path.Combine(Main.SavePath, "TerraSharp.json");

    /// <summary>
    /// Reads the picker's private _selected set through reflection. This checks that Load fills the
    /// pickers themselves and not only the Settings lists. If the field is renamed, the
    /// null-forgiving GetField call throws.
    /// </summary>
    private static HashSet<int> Picked(ItemPicker picker) =>
        (HashSet<int>)typeof(ItemPicker).GetField("_selected", BindingFlags.NonPublic | BindingFlags.Instance)!.GetValue(picker);

    /// <summary>Switches the world the waypoints belong to.</summary>
    private static void World(int id, string name) => (Main.worldID, Main.worldName) = (id, name);

    [Fact]
    public void FlushThenLoadBringsEverythingBack()
    {
        game.Run(() =>
        {
            // The world identity and the window position are global, so they are saved here and
            // restored in the finally block.
            var (worldId, worldName) = (Main.worldID, Main.worldName);
            Window window = WindowManager.Editor;
            Vector2 position = window.Pos;
            // The test mutates this model instance directly, and the assertions after Load read
            // that same instance.
            FlightModel model = Ballistics.Get(ProjectileID.BobberWooden);
            try
            {
                Settings.GodMode = true;
                Settings.SpeedMult = 3.25f;
                Settings.ReachX = 33;
                Settings.ColDamageMagic = new Color(1, 2, 3);
                Settings.StatLines = StatLine.Crit | StatLine.Luck;
                Settings.HotkeyBindings["Teleport to cursor"] = Keys.F7;
                Settings.SellList.UnionWith([ItemID.Gel, ItemID.Wood]);
                Settings.ChestList.Add(ItemID.Torch);
                // Waypoints are kept per world under an "id:name" key. Load with an empty list
                // clears a world's waypoints, and AddHere adds one at the player. World A gets one
                // waypoint and world B gets two, with B left current.
                World(11, "A");
                Waypoints.Load("11:A", []);
                Waypoints.AddHere();
                World(22, "B");
                Waypoints.Load("22:B", []);
                Waypoints.AddHere();
                Waypoints.AddHere();
                // Builds a synthetic flight of 20 steps with x = 6·0.98^i and y = −4 + 0.25·i. For
                // example, i = 0 gives (6, −4) and i = 1 gives (5.88, −3.75).
                List<Vector2> flight = Enumerable.Range(0, 20).Select(i => new Vector2(6f * MathF.Pow(0.98f, i), -4f + 0.25f * i)).ToList();
                Assert.True(Ballistics.Apply(model, flight, 40, 0f));
                var learned = (model.Gravity, model.Drag, model.Life);
                window.Pos = new Vector2(321, 123);

                // After Flush, every value is set to something other than what was saved. This way
                // only Load can bring back the saved values, and a value Load skipped would fail
                // its assertion.
                Settings.Flush();
                Settings.GodMode = false;
                Settings.SpeedMult = 2f;
                Settings.ReachX = 20;
                Settings.ColDamageMagic = Color.Black;
                Settings.StatLines = StatLine.None;
                Settings.HotkeyBindings["Teleport to cursor"] = Keys.None;
                Settings.SellList.Clear();
                Settings.ChestList.Clear();
                Waypoints.Load("11:A", []);
                Waypoints.Load("22:B", []);
                (model.Gravity, model.Drag, model.Life, model.Learned) = (0f, 1f, 0, false);
                window.Pos = Vector2.Zero;
                Settings.Load();

                Assert.True(Settings.GodMode);
                Assert.Equal(3.25f, Settings.SpeedMult);
                Assert.Equal(33, Settings.ReachX);
                Assert.Equal(new Color(1, 2, 3), Settings.ColDamageMagic);
                Assert.Equal(StatLine.Crit | StatLine.Luck, Settings.StatLines);
                Assert.Equal(Keys.F7, Settings.HotkeyBindings["Teleport to cursor"]);
                // The sets are sorted before comparing because a HashSet has no defined order.
                Assert.Equal(new[] { ItemID.Gel, ItemID.Wood }.Order(), Picked(WindowManager.SellList).Order());
                Assert.Equal(new[] { ItemID.Torch }, Picked(WindowManager.ChestList));
                // The current world is still B here, so its two waypoints are expected. Switching
                // to A should then show its single waypoint at the player's unchanged position.
                Assert.Equal(2, Waypoints.Current.Count);
                World(11, "A");
                Assert.Equal(Main.LocalPlayer.position, Assert.Single(Waypoints.Current).Position);
                Assert.True(model.Learned);
                Assert.Equal(learned, (model.Gravity, model.Drag, model.Life));
                Assert.Equal(new Vector2(321, 123), window.Pos);
            }
            finally
            {
                // Restores the starting values that other tests assume, such as GodMode false and
                // SpeedMult 2, which Unchanged checks.
                Settings.GodMode = false;
                (Settings.SpeedMult, Settings.ReachX) = (2f, 20);
                Settings.ColDamageMagic = new Color(190, 100, 255);
                Settings.StatLines = StatLine.Dps | StatLine.PeakDps | StatLine.Damage | StatLine.BestHit | StatLine.Kills | StatLine.Time;
                Settings.HotkeyBindings["Teleport to cursor"] = Keys.None;
                Settings.SellList.Clear();
                Settings.ChestList.Clear();
                Waypoints.Load("11:A", []);
                Waypoints.Load("22:B", []);
                World(worldId, worldName);
                model.Learned = false;
                window.Pos = position;
                System.IO.File.Delete(File);
            }
        });
    }

    /// <summary>
    /// A broken file changes nothing, even when its first values parse, and a null part or entry
    /// breaks it too; the load that meets one still shows the menu.
    /// </summary>
    [Fact]
    public void MissingOrBrokenFileLeavesTheDefaults()
    {
        // Gel is added to SellList before each load, so a load that applied any part of a file
        // would change GodMode or SellList and fail these checks.
        static void Unchanged()
        {
            Assert.False(Settings.GodMode);
            Assert.Equal(2f, Settings.SpeedMult);
            Assert.Equal(Keys.F10, Settings.HotkeyBindings["Menu"]);
            Assert.Equal(new[] { ItemID.Gel }, Settings.SellList);
        }

        try
        {
            game.Run(() =>
            {
                Settings.SellList.Add(ItemID.Gel);
                // The four cases are: no file, text that is not JSON, a file whose GodMode parses
                // but whose SpeedMult is a string, and a file with a null window entry. Each file
                // sets GodMode to true, so seeing true afterwards would mean a partial load.
                foreach (string text in new[] { null, "{ not json", "{\"Values\":{\"GodMode\":true,\"SpeedMult\":\"fast\"},\"SellList\":[9]}",
                    "{\"Values\":{\"GodMode\":true},\"Windows\":{\"menu\":null}}" })
                {
                    // The file is deleted first so that the null case really runs with no file,
                    // not with the file left by the case before it.
                    System.IO.File.Delete(File);
                    if (text != null)
                        System.IO.File.WriteAllText(File, text);
                    Settings.Load();
                    Unchanged();
                }
            });
            ((Action)AppDomain.CurrentDomain.GetData("TerraSharp.Unload"))();
            // Once the plugin is unloaded, Plugin.Load reads a file whose SellList is null. One
            // frame later the defaults must be unchanged and the menu must still be open.
            game.Run(() =>
            {
                System.IO.File.WriteAllText(File, "{\"Values\":{\"GodMode\":true},\"SellList\":null}");
                Plugin.Load();
            });
            game.Frames(1);
            game.Run(() =>
            {
                Unchanged();
                Assert.True(WindowManager.Menu.Open);
            });
        }
        finally
        {
            // The plugin is reloaded only if it is not active. This covers a failure between the
            // unload and the Load, so later tests still have a running plugin.
            game.Run(() =>
            {
                Settings.GodMode = false;
                Settings.SellList.Clear();
                System.IO.File.Delete(File);
                if (!Plugin.Active)
                    Plugin.Load();
            });
            game.Frames(1);
        }
    }

    [Fact]
    public void SweepMeetsAWallAFastBoxPassesAndNotOneBesideThePath()
    {
        game.Run(() =>
        {
            const int x = 200;
            // The wall uses the type of the tile one row below the surface at column 200. Rows 8
            // to 12 of that column then form a wall five tiles tall.
            ushort solid = Main.tile[x, WorldGen.SurfaceY(x) + 1].TileType;
            try
            {
                for (int y = 8; y <= 12; y++)
                    (Main.tile[x, y].HasTile, Main.tile[x, y].TileType) = (true, solid);
                // Both sweeps go from tile 195 to tile 205 with a 16×16 box, crossing column 200.
                // The one at row 10 goes through the wall, and the one at row 16 passes below it.
                Assert.True(TileCollision.Sweep(new Vector2(195 * 16, 10 * 16), new Vector2(205 * 16, 10 * 16), 16, 16));
                Assert.False(TileCollision.Sweep(new Vector2(195 * 16, 16 * 16), new Vector2(205 * 16, 16 * 16), 16, 16));
            }
            finally
            {
                for (int y = 8; y <= 12; y++)
                    Main.tile[x, y].ClearTile();
            }
        });
    }

    [Fact]
    public void GuardKeepsAnExceptionInAndTheNextStepRuns()
    {
        // GetMethod without binding flags finds only public members, so Run has to stay public,
        // and static since Invoke is given a null target.
        MethodInfo run = typeof(Plugin).Assembly.GetType("TerraSharp.Patches.Guard")!.GetMethod("Run")!;
        bool next = false;
        // If Guard.Run let the exception escape, Invoke would throw TargetInvocationException. The
        // test would then fail before the second call ever sets next.
        run.Invoke(null, ["fails", (Action)(() => throw new InvalidOperationException())]);
        run.Invoke(null, ["next", (Action)(() => next = true)]);
        Assert.True(next);
    }
}
