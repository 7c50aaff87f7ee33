/*
 * Tests of the hooks through Plugin.Load() and the stand-in's loop: load, the per-tick and
 * per-player hooks, damage number colours, the shoot detour and auto recast, the windows layer and
 * its click blocking, hotkeys, unload and reload (also through the published AppDomain callback),
 * and HookRegistry.Method on a missing name.
 */
using System.Reflection;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;
using Microsoft.Xna.Framework.Input;
using MonoMod.RuntimeDetour;
using Terraria;
using Terraria.ID;
using Terraria.ModLoader;
using Terraria.UI;
using TerraSharp.Core;
using TerraSharp.Features;
using TerraSharp.Features.Combat;
using TerraSharp.Simulation;
using TerraSharp.UI;
using Xunit;

namespace TerraSharp.Tests;

/// <summary>
/// The test classes share one game and its thread through this collection, and tests run one at a
/// time, so each test restores in a finally block the settings, windows and world objects it
/// changes before the next test sees them.
/// </summary>
[Collection("Game")]
public class HookTests(GameFixture game)
{
    /// <summary>A point of the window over the world, up and to the right of the player, clear of the menu.</summary>
    private const int WorldX = 1000, WorldY = 300;

    /// <summary>
    /// Read from the AppDomain data slot again on every use instead of being cached; the tests call
    /// it straight from the test thread, not through game.Run.
    /// </summary>
    private static Action PublishedUnload => (Action)AppDomain.CurrentDomain.GetData("TerraSharp.Unload");

    /// <summary>
    /// Lazily evaluated, so each enumeration scans the projectile array again; after bobbers are
    /// killed, a later read sees only those still active.
    /// </summary>
    private static IEnumerable<Projectile> Bobbers => Main.projectile.Where(p => p.active && p.bobber && p.owner == Main.myPlayer);

    /// <summary>Stands the local player still on the ground at a tile column, holding a fresh item.</summary>
    private static Player Ready(int tileX, int item)
    {
        Player player = Main.LocalPlayer;
        // Position is the top-left corner in pixels, so the feet rest on the surface tile: for
        // tileX 120, x is 1920 and y is SurfaceY(120) * 16 minus the player's height.
        player.position = new Vector2(tileX * 16, WorldGen.SurfaceY(tileX) * 16 - player.height);
        player.velocity = Vector2.Zero;
        // With no use animation running, the next click or hotkey can use the item at once.
        player.itemAnimation = 0;
        player.inventory[0].SetDefaults(item);
        // Slot 54 is the first ammo slot; the 99 arrows feed the bow, and the windows test reads
        // this stack to tell whether a click fired a shot.
        player.inventory[54].SetDefaults(ItemID.WoodenArrow);
        player.inventory[54].stack = 99;
        player.selectedItem = 0;
        return player;
    }

    /// <summary>Whether the full-bright IL patch, which does not ask Plugin.Active, is on the host's lighting.</summary>
    private static bool Hooked()
    {
        Settings.FullBright = true;
        try
        {
            // The check reads only whether this one tile's light comes back as exactly Vector3.One
            // while FullBright is set.
            return Lighting.GetLight(200, Main.maxTilesY - 2) == Vector3.One;
        }
        finally
        {
            // Reset even when GetLight throws, so a failing check does not leave full bright on
            // for the tests that follow.
            Settings.FullBright = false;
        }
    }

    private void Key(string key)
    {
        // The key is held across two draws and released for two more, so both the press and the
        // release are seen by at least one whole draw after xdotool returns.
        game.Xdotool("keydown --window {0} " + key);
        game.Draws(2);
        game.Xdotool("keyup --window {0} " + key);
        game.Draws(2);
    }

    private void Point(int x, int y)
    {
        game.Xdotool($"mousemove --window {{0}} {x} {y}");
        // One update and then two draws, so Main.MouseWorld and the windows both see the new mouse
        // position before the caller reads them.
        game.Frames(1);
        game.Draws(2);
    }

    [Fact]
    public void LoadInstallsTheHooksAndTheNextTickLoadsSettingsLayersAndMenu()
    {
        // Unloads first, so the Load below starts from a state with no hooks installed.
        PublishedUnload();
        try
        {
            game.Run(() =>
            {
                Assert.False(Hooked());
                // 3.5 is written to the settings file and then 2 is kept in memory; reading 3.5
                // after the next frame shows that the file is read on the first tick rather than
                // inside Load.
                Settings.SpeedMult = 3.5f;
                Settings.Flush();
                Settings.SpeedMult = 2f;
                Plugin.Load();
                Assert.True(Hooked());
                // Right after Load the hooks are already in place, but the menu is still closed;
                // it opens on the next tick, as the second Run checks.
                Assert.False(WindowManager.Menu.Open);
            });
            game.Frames(1);
            game.Run(() =>
            {
                Assert.Equal(3.5f, Settings.SpeedMult);
                Assert.True(WindowManager.Menu.Open);
                List<GameInterfaceLayer> layers = [];
                SystemLoader.ModifyInterfaceLayers(layers);
                // Exactly these two layers, in this order.
                Assert.Equal(new[] { "TerraSharp: World", "TerraSharp: Windows" }, layers.Select(layer => layer.Name));
            });
        }
        finally
        {
            game.Run(() =>
            {
                // The file holding 3.5 is deleted and the value is set back, so later loads do not
                // pick up this test's speed.
                File.Delete(Path.Combine(game.SavePath, "TerraSharp.json"));
                Settings.SpeedMult = 2f;
                if (!Plugin.Active)
                    Plugin.Load();
            });
            game.Frames(1);
        }
    }

    /// <summary>Counted against the host's own clock, the sampling and reveal steps and the local player's update.</summary>
    [Fact]
    public void EveryTickMethodRunsOncePerTickThroughItsHook()
    {
        WorldMap map = null;
        int npc = 0, arrow = 0;
        // The mouse is put over the world first, for the shot preview to aim at.
        Point(WorldX, WorldY);
        try
        {
            game.Run(() =>
            {
                Ready(120, ItemID.WoodenBow);
                Settings.ShotPreview = true;
                // Placed at tile (100, 20) with 10000 life, so one 20-damage strike cannot kill
                // it.
                npc = NPC.NewNPC(null, 100 * 16, 20 * 16, NPCID.BlueSlime);
                Main.npc[npc].lifeMax = Main.npc[npc].life = 10000;
            });
            game.Frames(1);
            var start = game.Run(() =>
            {
                (Main.time, Main.dayTime, map) = (1000, true, Main.Map);
                // A fresh, unrevealed map makes every revealed cell of row 100 the work of the
                // reveal steps that follow.
                Main.Map = new WorldMap(Main.maxTilesX, Main.maxTilesY);
                MapFeatures.StartReveal();
                arrow = Projectile.NewProjectile(null, new Vector2(130 * 16, 10 * 16), new Vector2(2, 0), ProjectileID.WoodenArrowFriendly, 0, 0, Main.myPlayer);
                // The expected total already adds this strike, so the later check demands that the
                // following ticks count it exactly once.
                int dealt = Main.npc[npc].StrikeNPC(new NPC.HitInfo { Damage = 20, DamageType = DamageClass.Melee });
                return (Clock.Tick, Stats.Ticks, Damage: Stats.Damage + dealt);
            });
            game.Frames(5);
            double frozen = game.Run(() =>
            {
                int ticks = Clock.Tick - start.Tick;
                Assert.True(ticks >= 5);
                Assert.Equal(ticks, (int)Main.time - 1000);
                Assert.Equal(ticks, Stats.Ticks - start.Ticks);
                Assert.Equal(start.Damage, Stats.Damage);
                Ballistics.Current(arrow, out _, out int age);
                // The arrow's recorded age lags the tick count by one: after 5 ticks its age is 4.
                Assert.Equal(ticks - 1, age);
                // Reveal advances 24 columns per tick until it stops at maxTilesX - 80: after 5
                // ticks, 120 cells of row 100 are revealed.
                Assert.Equal(Math.Min(24 * ticks, Main.maxTilesX - 80), Enumerable.Range(0, Main.maxTilesX).Count(x => Main.Map.IsRevealed(x, 100)));
                Assert.NotEmpty(ShotPreview.Paths);
                Settings.FreezeTime = true;
                return Main.time;
            });
            game.Frames(31);
            game.Run(() =>
            {
                // With FreezeTime on, 31 frames move the clock by at most one tick.
                Assert.InRange(Main.time, frozen, frozen + 1);
                Assert.NotEqual(Impact.Idle, Profiler.ImpactOf(Feature.ShotPreview));
            });
        }
        finally
        {
            game.Run(() =>
            {
                Settings.ShotPreview = Settings.FreezeTime = false;
                // Falls back to the current map if the test failed before saving the old one.
                Main.Map = map ?? Main.Map;
                Main.npc[npc].active = false;
                Main.projectile[arrow].Kill();
            });
        }
    }

    [Fact]
    public void DamageNumbersTakeTheColourOfTheHitsClass()
    {
        game.Run(() =>
        {
            NPC npc = Main.npc[NPC.NewNPC(null, 100 * 16, 20 * 16, NPCID.BlueSlime)];
            npc.lifeMax = npc.life = 10000;
            Color Hit(DamageClass type, bool crit)
            {
                // Older texts are cleared so that Single finds only the number this strike
                // spawned.
                foreach (CombatText text in Main.combatText)
                    text.active = false;
                npc.StrikeNPC(new NPC.HitInfo { Damage = 10, Crit = crit, DamageType = type });
                return Main.combatText.Single(text => text.active).color;
            }
            try
            {
                Settings.DamageRanged = true;
                Settings.ColDamageRanged = new Color(10, 200, 30, 100);
                // The alpha of 100 in the setting does not carry over; the number shows as opaque
                // (10, 200, 30).
                Assert.Equal(new Color(10, 200, 30), Hit(DamageClass.Ranged, false));
                // A crit uses the class colour moved 40% of the way toward white.
                Assert.Equal(Color.Lerp(new Color(10, 200, 30), Color.White, 0.4f), Hit(DamageClass.Ranged, true));
                // Magic hits keep the game's own colour while only the ranged colour is on.
                Assert.Equal(CombatText.DamagedHostile, Hit(DamageClass.Magic, false));
                Assert.Equal(DamageKind.None, DamageNumbers.Current);
            }
            finally
            {
                Settings.DamageRanged = false;
                Settings.ColDamageRanged = new Color(90, 220, 90);
                npc.active = false;
            }
        });
    }

    /// <summary>The shot preview's sandbox shots pass the detour unrecorded.</summary>
    [Fact]
    public void ShootDetourRecordsTheShotAndAutoRecastAimsAtTheRememberedSpot()
    {
        // The private field is read by reflection, so the test can check which projectile type the
        // detour recorded.
        FieldInfo type = typeof(Ballistics).GetField("_lastShootType", BindingFlags.NonPublic | BindingFlags.Static)!;
        try
        {
            game.Run(() =>
            {
                // An unusual shoot speed, so that a recorded 7.25 can only come from this bow.
                Ready(120, ItemID.WoodenBow).inventory[0].shootSpeed = 7.25f;
                Settings.ShotPreview = true;
                // Zeroes the record, so any nonzero speed later must come from the detour.
                Ballistics.RecordShot(0, 0f);
            });
            Point(WorldX, WorldY);
            game.Frames(4);
            Assert.Equal(0f, game.Run(() => Ballistics.LastShootSpeed));
            // A real click fires the bow through the game, and the detour records its speed and
            // arrow type.
            game.Press(WorldX, WorldY);
            game.Run(() =>
            {
                Assert.Equal(7.25f, Ballistics.LastShootSpeed);
                Assert.Equal(ProjectileID.WoodenArrowFriendly, type.GetValue(null));
                Settings.ShotPreview = false;
                Ready(140, ItemID.WoodFishingPole);
                Settings.AutoFish = true;
            });
            // This cast sets the remembered spot up and to the right of the player.
            game.Press(900, 250);
            // The mouse goes to the lower left, so a recast aimed at the mouse would land left of
            // the player rather than right of it.
            Point(150, 750);
            game.Run(() =>
            {
                Assert.NotEmpty(Bobbers);
                Settings.AutoRecast = true;
                foreach (Projectile bobber in Bobbers)
                    bobber.Kill();
            });
            game.Frames(20);
            // Exactly one new bobber, more than a tile to the right of the player, toward the
            // remembered spot.
            game.Run(() => Assert.True(Assert.Single(Bobbers).Center.X > Main.LocalPlayer.Center.X + 16));
        }
        finally
        {
            game.Run(() =>
            {
                Settings.ShotPreview = Settings.AutoFish = Settings.AutoRecast = false;
                foreach (Projectile bobber in Bobbers)
                    bobber.Kill();
            });
        }
    }

    [Fact]
    public void WindowsDrawEveryFrameAndAClickOnOneDoesNotReachTheWorld()
    {
        int draws = 0, frames = 0;
        Hook windows = null;
        // The menu's starting state is kept, so the finally block can restore it.
        bool open = game.Run(() => WindowManager.Menu.Open);
        game.Draws(1);
        try
        {
            Rectangle menu = game.Run(() =>
            {
                Ready(120, ItemID.WoodenBow);
                WindowManager.Show(WindowManager.Menu);
                // The detour counts each call to WindowManager.Draw before running the original.
                windows = new Hook(typeof(WindowManager).GetMethod(nameof(WindowManager.Draw)),
                    (Action<Action<SpriteBatch>, SpriteBatch>)((original, batch) => { draws++; original(batch); }));
                // The draw counter is read in the same game-thread job that installs the hook, so
                // both counts start from the same frame.
                frames = (int)game.DrawCount;
                return WindowManager.Menu.Bounds;
            });
            game.Draws(5);
            game.Run(() =>
            {
                windows.Dispose();
                // Every draw of the game called WindowManager.Draw exactly once.
                Assert.Equal((int)game.DrawCount - frames, draws);
                Assert.True(draws >= 5);
            });
            // A click 100 by 20 pixels inside the menu leaves all 99 arrows, so the bow did not
            // fire; the same click over the world spends arrows.
            game.Press(menu.X + 100, menu.Y + 20);
            Assert.Equal(99, game.Run(() => Main.LocalPlayer.inventory[54].stack));
            game.Press(WorldX, WorldY);
            Assert.True(game.Run(() => Main.LocalPlayer.inventory[54].stack) < 99);
        }
        finally
        {
            game.Run(() =>
            {
                // Disposed here as well, in case the test failed before the Run that disposes it.
                windows?.Dispose();
                if (!open)
                    WindowManager.Hide(WindowManager.Menu);
            });
        }
    }

    [Fact]
    public void HotkeysToggleTheMenuRebindTeleportAndWaitWhileTyping()
    {
        const string teleport = "Teleport to cursor";
        bool open = game.Run(() => WindowManager.Menu.Open);
        try
        {
            Key("F10");
            Assert.Equal(!open, game.Run(() => WindowManager.Menu.Open));
            Key("F10");
            Assert.Equal(open, game.Run(() => WindowManager.Menu.Open));

            // While Capturing names an action, the next key pressed becomes that action's binding.
            game.Run(() => Hotkeys.Capturing = teleport);
            Key("F7");
            Assert.Equal(Keys.F7, game.Run(() => Settings.HotkeyBindings[teleport]));
            game.Run(() => Ready(120, ItemID.Wood));
            Point(WorldX, WorldY);
            Vector2 cursor = game.Run(() => Main.MouseWorld);
            Key("F7");
            // Teleporting puts the player's centre within one pixel of where the cursor pointed.
            Assert.InRange(game.Run(() => Main.LocalPlayer.Center.X), cursor.X - 1, cursor.X + 1);

            game.Run(() => Hotkeys.Capturing = teleport);
            // Escape during capture clears the binding to Keys.None instead of binding Escape.
            Key("Escape");
            Assert.Equal(Keys.None, game.Run(() => Settings.HotkeyBindings[teleport]));

            // While a text field has focus, F10 is typed into it and the menu stays as it was.
            game.Run(() => WindowManager.Focus = new TextField(""));
            Key("F10");
            Assert.Equal(open, game.Run(() => WindowManager.Menu.Open));
        }
        finally
        {
            game.Run(() =>
            {
                WindowManager.Unfocus();
                Settings.HotkeyBindings[teleport] = Keys.None;
                // Toggled only when its state differs, restoring whatever state the test found.
                if (WindowManager.Menu.Open != open)
                    WindowManager.Toggle(WindowManager.Menu);
            });
        }
    }

    /// <summary>Ends with the callback a second build's Load calls while this one is active.</summary>
    [Fact]
    public void UnloadHandsEverythingBackAndLoadInstallsItAgain()
    {
        string file = Path.Combine(game.SavePath, "TerraSharp.json");
        var (damage, autoReuse) = game.Run(() =>
        {
            // The file is deleted first, so its later contents can only come from the save made on
            // unload.
            File.Delete(file);
            Ready(120, ItemID.WoodenBow);
            Settings.GodMode = Settings.AutoSwing = Settings.DamageBoost = true;
            WindowManager.Show(WindowManager.Menu);
            WindowManager.Focus = new TextField("");
            // The unboosted damage and the game's auto-reuse flag are kept to compare against
            // after unload.
            return (Main.LocalPlayer.HeldItem.damage, Main.SettingsEnabled_AutoReuseAllItems);
        });
        try
        {
            game.Frames(3);
            game.Run(() =>
            {
                Assert.True(Main.LocalPlayer.creativeGodMode && Main.SettingsEnabled_AutoReuseAllItems && Main.blockInput);
                // The damage boost doubles the held item's damage while the plugin is active.
                Assert.Equal(damage * 2, Main.LocalPlayer.HeldItem.damage);
                Plugin.RequestUnload();
            });
            // RequestUnload takes effect on the next tick, not during the call.
            game.Frames(1);
            game.Run(() =>
            {
                Assert.False(Plugin.Active);
                Assert.Contains("\"GodMode\": true", File.ReadAllText(file));
                // Unload closes every window and releases blockInput, and puts back the item
                // damage, god mode and auto-reuse flag it had changed.
                Assert.DoesNotContain(WindowManager.All, window => window.Open);
                Assert.False(Main.blockInput);
                Assert.Equal(damage, Main.LocalPlayer.HeldItem.damage);
                Assert.False(Main.LocalPlayer.creativeGodMode);
                Assert.Equal(autoReuse, Main.SettingsEnabled_AutoReuseAllItems);
            });
            PublishedUnload();
            Assert.False(game.Run(Hooked));
            int tick = game.Run(() => Clock.Tick);
            game.Frames(3);
            // With the hooks gone, Clock.Tick stays put over three frames.
            Assert.Equal(tick, game.Run(() => Clock.Tick));

            game.Run(Plugin.Load);
            game.Frames(3);
            game.Run(() =>
            {
                Assert.True(Hooked());
                Assert.True(WindowManager.Menu.Open);
                Assert.True(Clock.Tick > tick);
            });

            // The published callback also works while the plugin is active, and a later Load
            // installs everything again.
            PublishedUnload();
            Assert.False(game.Run(() => Plugin.Active || Hooked()));
            game.Run(Plugin.Load);
            game.Frames(3);
            Assert.True(game.Run(() => Hooked() && WindowManager.Menu.Open));
        }
        finally
        {
            game.Run(() =>
            {
                File.Delete(file);
                Settings.GodMode = Settings.AutoSwing = Settings.DamageBoost = false;
                WindowManager.Unfocus();
                if (!Plugin.Active)
                    Plugin.Load();
            });
            game.Frames(3);
        }
    }

    [Fact]
    public void MethodThrowsOnAMissingName()
    {
        // The type is looked up by name through reflection and its static Method is called with a
        // type, a name and parameter types.
        MethodInfo method = typeof(Plugin).Assembly.GetType("TerraSharp.Patches.HookRegistry")!.GetMethod("Method")!;
        Assert.Equal("DoUpdate", ((MethodInfo)method.Invoke(null, [typeof(Main), "DoUpdate", Type.EmptyTypes])).Name);
        // Invoke wraps the method's exception, so the MissingMethodException is checked as the
        // inner exception.
        var error = Assert.Throws<TargetInvocationException>(() => method.Invoke(null, [typeof(Main), "Missing", Type.EmptyTypes]));
        Assert.IsType<MissingMethodException>(error.InnerException);
    }
}
