/*
 * Tests of the local player's cheats (PlayerFeatures, HeldItemOverrides, the vision patches and the
 * buff browser): god mode, refills and instant respawn, movement effects, speed, jump and fly,
 * infinite flight, ghost mode, vision and zoom, held-item overrides and auto swing, defense and
 * reach, infinite items, auto potions, and the player actions. Each runs through the game's loop.
 */
using Microsoft.Xna.Framework;
using Terraria;
using Terraria.DataStructures;
using Terraria.ID;
using TerraSharp.Core;
using TerraSharp.Features;
using TerraSharp.UI;
using Xunit;

namespace TerraSharp.Tests;

/// <summary>
/// Each test switches its toggles on inside game.Run, lets the game's own loop apply them with
/// game.Frames, then reads the player back. The finally block calls Off, so no toggle, buff or odd
/// stat leaks into the next test. The class shares the "Game" collection and its GameFixture with
/// the menu tests, so xunit runs them one after another and never in parallel.
/// </summary>
[Collection("Game")]
public class PlayerFeatureTests(GameFixture game)
{
    /// <summary>The local player alive and unhurt at the spawn point, with no NPCs, buffs or immunity about.</summary>
    private static Player Home()
    {
        // Leftover NPCs from earlier tests could hit or target the player and spoil the life and
        // aggro checks.
        foreach (NPC npc in Main.npc)
            npc.active = false;
        Player player = Main.LocalPlayer;
        player.Spawn(PlayerSpawnContext.ReviveFromDeath);
        // Life and mana maxima are pinned to 100 and 20 so the tests can assert exact numbers.
        // This also undoes the raised maxima that the MaxHp and MaxMana actions leave behind.
        player.statLifeMax = 100;
        player.statManaMax = 20;
        (player.statLife, player.statMana, player.breath) = (100, 20, player.breathMax);
        (player.immune, player.immuneTime, player.potionDelay, player.selectedItem, player.forcedGravity) = (false, 0, 0, 0, 0);
        // Both buff arrays are cleared together: a buff type of 0 marks an empty slot, so no stale
        // buff or timer survives.
        Array.Clear(player.buffType);
        Array.Clear(player.buffTime);
        return player;
    }

    /// <summary>Turns off every toggle these tests use and lets the player update once without them.</summary>
    private void Off()
    {
        // All toggles go off in one Run, so no frame ever sees only some of them on. The zoom
        // target is reset because the vision test leaves it away from 1.
        game.Run(() =>
        {
            Settings.GodMode = Settings.InfHealth = Settings.InfMana = Settings.InfBreath = Settings.InstantRespawn = false;
            Settings.NoFallDamage = Settings.LavaImmune = Settings.NoKnockback = Settings.WaterWalk = Settings.GravityFlip = false;
            Settings.NoManaCost = Settings.SuperSpeed = Settings.HighJump = Settings.Fly = Settings.InfFlight = false;
            Settings.GhostMode = Settings.Spelunker = Settings.Hunter = Settings.NightOwl = Settings.DangerSense = false;
            Settings.BiomeSight = Settings.Sonar = Settings.Shine = Settings.FullBright = Settings.ExtendedZoom = false;
            Settings.DamageBoost = Settings.RapidAttack = Settings.InstantBreak = Settings.AutoSwing = false;
            Settings.DefenseBoost = Settings.ExtendedReach = Settings.InfItems = Settings.AutoHeal = Settings.AutoMana = false;
            Main.GameZoomTarget = 1f;
        });
        // Two updates with everything off let the features hand back what they changed, such as
        // the god-mode flags and the auto-reuse setting. Only then is the player reset.
        game.Frames(2);
        game.Run(() => Home());
    }

    /// <summary>Holds the keys (xdotool names) down on the test display while the action runs.</summary>
    private void Holding(string keys, Action action)
    {
        // Keys separated by spaces, such as "d w", are held together.
        game.Xdotool("keydown --window {0} " + keys);
        try
        {
            action();
        }
        finally
        {
            // Releasing in finally means a failed assert inside the action cannot leave a key held
            // for later tests.
            game.Xdotool("keyup --window {0} " + keys);
        }
    }

    [Fact]
    public void GodModeIgnoresASlimesHitAndClearsItsFlagsOnceWhenTurnedOff()
    {
        try
        {
            // Each call starts from a fresh Home, so life is full. It drops a blue slime at the
            // player's feet and returns the life before any hit, for later comparison.
            Func<int> slimeOnPlayer = () =>
            {
                Player player = Home();
                NPC.NewNPC(null, (int)player.Center.X, (int)player.Bottom.Y, NPCID.BlueSlime);
                return player.statLife;
            };
            int life = game.Run(slimeOnPlayer);
            // Three updates give the slime time to touch the player.
            game.Frames(3);
            Assert.True(game.Run(() => Main.LocalPlayer.statLife) < life);   // the slime does hurt

            game.Run(() => Settings.GodMode = true);
            // Two updates let god mode take hold before the second slime appears.
            game.Frames(2);
            life = game.Run(slimeOnPlayer);
            game.Frames(10);
            game.Run(() =>
            {
                Player player = Main.LocalPlayer;
                Assert.Equal(life, player.statLife);
                // An immuneTime of at least 29 shows that immunity is kept topped up, not left to
                // run out.
                Assert.True(player.creativeGodMode && player.immuneNoBlink && player.immuneTime >= 29);
                Settings.GodMode = false;
            });
            game.Frames(2);
            game.Run(() =>
            {
                Assert.False(Main.LocalPlayer.creativeGodMode || Main.LocalPlayer.immuneNoBlink);
                // If turning off cleared the flag on every update rather than once, the game's own
                // god mode would be wiped and the next assert would fail.
                Main.LocalPlayer.creativeGodMode = true;   // the game's own god mode, set after ours went off
            });
            game.Frames(2);
            Assert.True(game.Run(() => Main.LocalPlayer.creativeGodMode));
        }
        finally
        {
            // The game's god mode is cleared here, because Off does not touch it.
            game.Run(() => Main.LocalPlayer.creativeGodMode = false);
            Off();
        }
    }

    [Fact]
    public void InfiniteHealthManaAndBreathRefillToMaxNeverLowerAndInstantRespawnCutsTheTimer()
    {
        try
        {
            // Low values are set after Home, so the refills have to raise them within the next two
            // updates.
            game.Run(() =>
            {
                Settings.InfHealth = Settings.InfMana = Settings.InfBreath = Settings.InstantRespawn = true;
                Player player = Home();
                (player.statLife, player.statMana, player.breath) = (10, 0, 5);
            });
            game.Frames(2);
            game.Run(() =>
            {
                Player player = Main.LocalPlayer;
                Assert.Equal((100, 20, player.breathMax), (player.statLife, player.statMana, player.breath));
                (player.statLife, player.statMana) = (150, 50);   // above the maximum, e.g. from another mod
            });
            game.Frames(2);
            game.Run(() =>
            {
                Player player = Main.LocalPlayer;
                // Values above the maximum are kept, so the refill only raises and never lowers.
                Assert.Equal((150, 50), (player.statLife, player.statMana));
                player.KillMe();
                // This check runs before any update, so it proves the timer starts at the full
                // respawn time and that only the feature shortens it.
                Assert.Equal(Player.RespawnTime, player.respawnTimer);
            });
            game.Frames(2);
            Assert.False(game.Run(() => Main.LocalPlayer.dead));   // two updates: the timer cut to 1, then the respawn
        }
        finally
        {
            Off();
        }
    }

    [Fact]
    public void MovementEffectsAreSetBeforeTheMove()
    {
        try
        {
            // A 40-tile fall would take 150 life; lava hurts by 50 and sets the player on fire.
            game.Run(() =>
            {
                // All five effects are on before the fall, so each has to be in place by the first
                // update.
                Settings.NoFallDamage = Settings.LavaImmune = Settings.NoKnockback = Settings.WaterWalk = Settings.NoManaCost = true;
                // This lifts the player 40 tiles (640 px) above the spawn point.
                Home().position.Y -= 40 * 16;
            });
            // 120 updates are enough to land.
            game.Frames(120);
            game.Run(() =>
            {
                Player player = Main.LocalPlayer;
                // Life still at 100 after landing means the fall did no damage.
                Assert.True(player.onGround && !player.dead && player.statLife == 100);
                Assert.True(player.noKnockback && player.waterWalk && player.waterWalk2 && player.fireWalk);
                Assert.Equal(0f, player.manaCost);
                player.Bottom = new Vector2(305 * 16, 117 * 16);   // in the lava pocket
            });
            game.Frames(10);
            game.Run(() =>
            {
                Player player = Main.LocalPlayer;
                // The player is in lava, yet life is still full and there is no On Fire buff.
                Assert.True(player.lavaWet && player.statLife == 100 && player.FindBuffIndex(BuffID.OnFire) < 0);
                player.Bottom = new Vector2(168 * 16, 50 * 16);   // two tiles above the pond
            });
            game.Frames(60);
            game.Run(() =>
            {
                Player player = Main.LocalPlayer;
                // Not wet, and standing no more than one pixel below tile row 52, means the player
                // stands on the pond surface instead of sinking.
                Assert.True(!player.wet && player.onGround && player.Bottom.Y <= 52 * 16 + 1);
                Settings.GravityFlip = true;
            });
            game.Frames(3);
            // Only three updates after the flip, velocity already points up, so the reversed
            // gravity applies before the move.
            Assert.True(game.Run(() => Main.LocalPlayer.gravDir == -1f && Main.LocalPlayer.velocity.Y < 0f));
        }
        finally
        {
            Off();
        }
    }

    [Fact]
    public void SuperSpeedAndHighJumpChangeRunAndJumpAndFlyMovesByFlySpeed()
    {
        try
        {
            game.Run(() =>
            {
                Settings.SuperSpeed = Settings.HighJump = true;
                Home().Bottom = new Vector2(147 * 16, 52 * 16);   // on the flat bank left of the pond
            });
            game.Frames(2);
            Holding("a", () =>
            {
                // Four updates of held A settle the run speed. It must equal exactly -3 times
                // SpeedMult; with SpeedMult at 2 that is -6.
                game.Frames(4);
                Assert.Equal(-3f * Settings.SpeedMult, game.Run(() => Main.LocalPlayer.velocity.X));
            });
            // Thirty updates let the player stop and land before the jump.
            game.Frames(30);
            Holding("space", () =>
            {
                game.Frames(3);
                game.Run(() =>
                {
                    Player player = Main.LocalPlayer;
                    // Three updates into the jump, the counter is still within 10 of jumpHeight.
                    // The assert also expects the static jumpHeight at 45 while High Jump is on.
                    Assert.True(player.velocity.Y < -9f && player.jump > Player.jumpHeight - 10 && Player.jumpHeight == 45);
                });
            });

            // Lifting the player 10 tiles keeps them off the ground, so the hover check is not
            // just standing.
            game.Run(() => { Settings.Fly = true; Main.LocalPlayer.position.Y -= 10 * 16; });
            game.Frames(3);
            Vector2 start = game.Run(() => Main.LocalPlayer.position);
            game.Frames(10);
            // Ten updates with no input leave the position unchanged.
            Assert.Equal(start, game.Run(() => Main.LocalPlayer.position));   // hovers, no gravity
            Holding("d w", () =>
            {
                game.Frames(2);
                // Two updates pass first, so the keys are seen before the start position is taken.
                start = game.Run(() => Main.LocalPlayer.position);
                game.Frames(3);
                game.Run(() =>
                {
                    Player player = Main.LocalPlayer;
                    Vector2 moved = player.position - start;
                    // With a FlySpeed of s, the three updates give (3s, -3s). Requiring at least
                    // 2s and a whole multiple allows one update to be missed; Y equal to -X checks
                    // the diagonal.
                    Assert.True(moved.X >= 2 * Settings.FlySpeed && moved.X % Settings.FlySpeed == 0f && moved.Y == -moved.X, moved.ToString());
                    // Velocity stays zero, so flying moves the position directly.
                    Assert.Equal(Vector2.Zero, player.velocity);
                });
            });
        }
        finally
        {
            Off();
        }
    }

    [Fact]
    public void InfiniteFlightRefillsWingAndRocketTime()
    {
        try
        {
            game.Run(() =>
            {
                Player player = Home();
                // Wings go in armor slot 3 and rocket boots in slot 4, and the player is lifted 20
                // tiles so the flight stays airborne.
                player.armor[3].SetDefaults(ItemID.AngelWings);
                player.armor[4].SetDefaults(ItemID.RocketBoots);
                player.position.Y -= 20 * 16;
            });
            // Two updates let the equipment set wingTimeMax and rocketTimeMax before both times
            // are drained.
            game.Frames(2);
            game.Run(() => { Settings.InfFlight = true; (Main.LocalPlayer.wingTime, Main.LocalPlayer.rocketTime) = (0f, 0); });
            game.Frames(2);
            game.Run(() =>
            {
                Player player = Main.LocalPlayer;
                Assert.True(!player.onGround && player.wingTimeMax > 0 && player.rocketTimeMax > 0);
                // wingTime is a float, so it is cast to int before comparing with the integer
                // maximum.
                Assert.Equal((player.wingTimeMax, player.rocketTimeMax), ((int)player.wingTime, player.rocketTime));
                player.armor[3].TurnToAir();   // no wings: their time is left alone
                player.wingTime = 37f;
            });
            game.Frames(2);
            // Without wings, 37 survives two updates untouched.
            Assert.Equal(37f, game.Run(() => Main.LocalPlayer.wingTime));
        }
        finally
        {
            // Both accessory slots are emptied, because Home does not clear armor.
            game.Run(() => { Main.LocalPlayer.armor[3].TurnToAir(); Main.LocalPlayer.armor[4].TurnToAir(); });
            Off();
        }
    }

    [Fact]
    public void GhostModeMakesNpcsLoseInterest()
    {
        try
        {
            // Spawns a zombie 160 px right of the player and 64 px above the feet, and returns its
            // NPC slot for the target checks.
            Func<int> zombie = () =>
            {
                Player player = Home();
                return NPC.NewNPC(null, (int)player.Center.X + 160, (int)player.Bottom.Y - 64, NPCID.Zombie);
            };
            int slot = game.Run(zombie);
            game.Frames(3);
            // With ghost mode off, the zombie targets the local player within three updates.
            Assert.Equal(Main.myPlayer, game.Run(() => Main.npc[slot].target));

            // Ghost mode is set in the same Run as the spawn, so the zombie never has an update
            // with the player visible.
            slot = game.Run(() => { Settings.GhostMode = true; return zombie(); });
            game.Frames(3);
            game.Run(() =>
            {
                Player player = Main.LocalPlayer;
                Assert.False(Main.npc[slot].HasValidTarget);
                // Aggro must be below -1000, and every per-type no-aggro flag must be set.
                Assert.True(player.aggro < -1000 && player.npcTypeNoAggro.All(flag => flag));
            });
        }
        finally
        {
            Off();
        }
    }

    [Fact]
    public void VisionTogglesSetTheirFlagsFullBrightWhitensDarkTilesAndZoomPassesTheBounds()
    {
        try
        {
            game.Run(() =>
            {
                Settings.Spelunker = Settings.Hunter = Settings.NightOwl = Settings.DangerSense = true;
                Settings.BiomeSight = Settings.Sonar = Settings.Shine = true;
                Home();
                // Five is beyond the game's zoom bound, so the update has to clamp it.
                Main.GameZoomTarget = 5f;
            });
            game.Frames(3);
            game.Run(() =>
            {
                Player player = Main.LocalPlayer;
                Assert.True(player.findTreasure && player.detectCreature && player.nightVision && player.dangerSense);
                Assert.True(player.biomeSight && player.sonarPotion);
                int x = (int)(player.Center.X / 16f), y = (int)(player.Center.Y / 16f);
                // Subtracting the ambient light at the player's tile leaves only what the shine
                // adds.
                Assert.True(Lighting.GetLight(x, y).Z - Lighting.Ambient(x, y) > 0.9f);   // the shine light
                Assert.True(Lighting.GetLight(200, 140).X < 0.5f);   // deep underground is dark
                Assert.Equal(2f, Main.GameZoomTarget);   // the game's bound
                Settings.FullBright = Settings.ExtendedZoom = true;
                Main.GameZoomTarget = 5f;
            });
            game.Frames(3);
            game.Run(() =>
            {
                // Tile (200, 140), dark a moment ago, now has full light and a white colour.
                Assert.Equal(Vector3.One, Lighting.GetLight(200, 140));
                Assert.Equal(Color.White, Lighting.GetColor(200, 140));
                Assert.Equal(5f, Main.GameZoomTarget);
                // Twenty is above the extended bound, so it comes back as 8.
                Main.GameZoomTarget = 20f;
            });
            game.Frames(3);
            Assert.Equal(8f, game.Run(() => Main.GameZoomTarget));
            game.Run(() => Main.GameZoomTarget = 0.1f);
            game.Frames(3);
            // The lower bound is the larger of width/(width+384) and height/(height+384), compared
            // to four decimals. At 1920 by 1080 that is max(1920/2304, 1080/1464) = max(0.8333,
            // 0.7377) = 0.8333.
            Assert.Equal(game.Run(() => Math.Max(Main.screenWidth / (Main.screenWidth + 384f), Main.screenHeight / (Main.screenHeight + 384f))),
                game.Run(() => Main.GameZoomTarget), 4);
        }
        finally
        {
            Off();
        }
    }

    [Fact]
    public void HeldItemOverridesWorkFromCapturedStatsAndComeBackOnChangeAndUnload()
    {
        // The game's own auto-reuse setting is saved here and restored in finally.
        bool vanilla = game.Run(() => Main.SettingsEnabled_AutoReuseAllItems);
        try
        {
            game.Run(() =>
            {
                Home();
                // Starting with auto-reuse off makes it visible when Auto Swing turns it on.
                Main.SettingsEnabled_AutoReuseAllItems = false;
                (Settings.DamageBoost, Settings.RapidAttack, Settings.InstantBreak, Settings.AutoSwing) = (true, true, true, true);
                Settings.DamageMult = 2.5f;
            });
            // Five updates with the sword held; damage is still 25, so the multiplier is applied
            // to the captured base stats and does not compound.
            game.Frames(5);
            game.Run(() =>
            {
                Player player = Main.LocalPlayer;
                Item sword = player.inventory[0];
                Assert.Equal((25, 4, 6, 0), (sword.damage, sword.useTime, sword.useAnimation, sword.pick));   // 10 * 2.5, once
                Assert.True(Main.SettingsEnabled_AutoReuseAllItems);
                // Selecting slot 1 must return slot 0 to its base stats and give the overrides to
                // the pickaxe there.
                player.selectedItem = 1;
            });
            game.Frames(2);
            game.Run(() =>
            {
                Player player = Main.LocalPlayer;
                Assert.Equal((10, 21, 21), (player.inventory[0].damage, player.inventory[0].useTime, player.inventory[0].useAnimation));
                Assert.Equal((12, 9999, 0), (player.inventory[1].damage, player.inventory[1].pick, player.inventory[1].axe));
                player.inventory[1].SetDefaults(ItemID.IronAxe);   // the same Item object becomes another item
            });
            game.Frames(2);
            game.Run(() =>
            {
                Item axe = Main.LocalPlayer.inventory[1];
                // After SetDefaults the overrides follow the new item: the axe power becomes 9999
                // instead of the pick.
                Assert.Equal((12, 9999, 0, 4), (axe.damage, axe.axe, axe.pick, axe.useTime));
                Settings.AutoSwing = false;
            });
            game.Frames(2);
            Assert.False(game.Run(() => Main.SettingsEnabled_AutoReuseAllItems));   // handed back

            // Unloading as the host does puts the stats and the game's auto-reuse setting back.
            game.Run(() => Settings.AutoSwing = true);
            game.Frames(2);
            var unloaded = game.Run(() =>
            {
                // Tick performs the requested unload within this Run. The axe is read before Load,
                // so the tuple holds the unmodified axe stats and the handed-back setting.
                Plugin.RequestUnload();
                Plugin.Tick();
                Item axe = Main.LocalPlayer.inventory[1];
                var seen = (axe.damage, axe.axe, axe.useTime, axe.useAnimation, Main.SettingsEnabled_AutoReuseAllItems);
                Plugin.Load();
                return seen;
            });
            Assert.Equal((5, 45, 22, 23, false), unloaded);
            game.Frames(3);
            // After reloading and three updates, the plugin is active again and the axe override
            // is reapplied.
            Assert.True(game.Run(() => Plugin.Active && Main.LocalPlayer.inventory[1].axe == 9999));
        }
        finally
        {
            // DamageMult goes back to 2, the value the other tests see.
            game.Run(() => Settings.DamageMult = 2f);
            Off();
            game.Run(() =>
            {
                // Slot 1 becomes the pickaxe again, since this test turned it into an axe.
                Main.LocalPlayer.inventory[1].SetDefaults(ItemID.IronPickaxe);
                Main.SettingsEnabled_AutoReuseAllItems = vanilla;
            });
        }
    }

    [Fact]
    public void DefenseBoostScalesDefenseAndExtendedReachSetsTheTileRange()
    {
        try
        {
            // The defense before the boost, read straight after Home.
            int plain = game.Run(() => (int)Home().statDefense);
            game.Run(() => Settings.DefenseBoost = Settings.ExtendedReach = true);
            game.Frames(3);
            game.Run(() =>
            {
                // The product is truncated: a plain 7 with a multiplier of 1.5 gives 10.
                Assert.Equal((int)(plain * Settings.DefenseMult), (int)Main.LocalPlayer.statDefense);
                // The reach settings end up in the game's static tile ranges.
                Assert.Equal((Settings.ReachX, Settings.ReachY), (Player.tileRangeX, Player.tileRangeY));
            });
        }
        finally
        {
            Off();
        }
    }

    [Fact]
    public void InfiniteItemsKeepsUsedStacksAndTakesGrownOrChangedOnes()
    {
        // Reads slot 8 each time, so it always sees the current Item there.
        Item Potions() => Main.LocalPlayer.inventory[8];
        // Low life and no potion delay make QuickHeal drink from slot 8 at once.
        void Drink() { (Main.LocalPlayer.statLife, Main.LocalPlayer.potionDelay) = (30, 0); Main.LocalPlayer.QuickHeal(); }
        try
        {
            game.Run(() => { Home(); Potions().SetDefaults(ItemID.HealingPotion); Potions().stack = 10; Settings.InfItems = true; });
            game.Frames(2);
            // The stack drops to 9 at the moment of drinking, then two updates later is back to
            // 10.
            game.Run(() => { Drink(); Assert.Equal(9, Potions().stack); });
            game.Frames(2);
            // Raising the stack to 15 checks that a grown stack becomes the amount kept.
            game.Run(() => { Assert.Equal(10, Potions().stack); Potions().stack = 15; });   // e.g. picked up more
            game.Frames(2);
            game.Run(Drink);
            game.Frames(2);
            game.Run(() =>
            {
                Assert.Equal(15, Potions().stack);
                Potions().SetDefaults(ItemID.ManaPotion);   // another item in the slot
                Potions().stack = 3;
            });
            game.Frames(2);
            // The new type and stack are kept, not replaced by the healing potions.
            Assert.Equal((ItemID.ManaPotion, 3), game.Run(() => (Potions().type, Potions().stack)));
        }
        finally
        {
            Off();
            game.Run(() => { Potions().SetDefaults(ItemID.HealingPotion); Potions().stack = 10; });
        }
    }

    [Fact]
    public void AutoHealAndAutoManaDrinkBelowTheirThresholdAndWaitTheirCooldown()
    {
        // The local functions below capture this variable; it is set inside the first Run.
        Player player = null;
        // Life 30 of 100 and mana 2 of 20 are below the thresholds, and the cleared potion delay
        // leaves no game cooldown in the way.
        void Low() => (player.statLife, player.statMana, player.potionDelay) = (30, 2, 0);
        (int, int) Stacks() => (player.inventory[8].stack, player.inventory[9].stack);
        try
        {
            game.Run(() =>
            {
                player = Home();
                player.inventory[8].SetDefaults(ItemID.HealingPotion);
                player.inventory[9].SetDefaults(ItemID.ManaPotion);
                player.inventory[8].stack = player.inventory[9].stack = 10;
                (player.statLife, player.statMana) = (45, 10);   // above 40 percent
                Settings.AutoHeal = Settings.AutoMana = true;
            });
            // Forty updates with life and mana at 45 and 50 percent drink nothing.
            game.Frames(40);
            game.Run(() => { Assert.Equal((10, 10), Stacks()); Low(); });
            game.Frames(2);
            game.Run(() =>
            {
                Assert.Equal((9, 9), Stacks());
                // One potion of each is drunk, bringing life and mana back to their maxima of 100
                // and 20.
                Assert.Equal((100, 20), (player.statLife, player.statMana));
                Low();
            });
            // The game's delay was cleared, yet nothing is drunk within 10 updates, so the feature
            // keeps its own cooldown.
            game.Frames(10);
            game.Run(() => { Assert.Equal((9, 9), Stacks()); player.potionDelay = 0; });
            game.Frames(30);
            // Once 30 more updates have passed that cooldown, one more of each is drunk.
            Assert.Equal((8, 8), game.Run(Stacks));
        }
        finally
        {
            Off();
        }
    }

    [Fact]
    public void PlayerActionsSetStatsAndTeleportAndTheBuffBrowserAppliesAndRemovesBuffs()
    {
        // Whether the menu was open is saved, so finally can show it again.
        bool menu = game.Run(() => WindowManager.Menu.Open);
        try
        {
            game.Run(() =>
            {
                Player player = Home();
                // MaxHp and MaxMana act on the maxima; two updates pass before the derived
                // statLifeMax2 and statManaMax2 are checked.
                PlayerFeatures.MaxHp();
                PlayerFeatures.MaxMana();
            });
            game.Frames(2);
            game.Run(() =>
            {
                Player player = Main.LocalPlayer;
                Assert.Equal((500, 200), (player.statLifeMax2, player.statManaMax2));
                PlayerFeatures.FullHeal();
                Assert.Equal((500, 200), (player.statLife, player.statMana));
                PlayerFeatures.TeleportTo(new Vector2(3000, 400));
                // fallStart is in tiles: 400 / 16 = 25.
                Assert.Equal((new Vector2(3000, 400), Vector2.Zero, 25), (player.position, player.velocity, player.fallStart));
                PlayerFeatures.TeleportSpawn();
                // The player's bottom lands at the centre of the spawn tile: spawnTileX * 16 + 8.
                Assert.Equal(new Vector2(Main.spawnTileX * 16 + 8, Main.spawnTileY * 16), player.Bottom);

                // The buff browser's first slot is the lowest named buff id.
                WindowManager.HideAll();
                WindowManager.Show(WindowManager.Buffs);
                WindowManager.Buffs.Pos = new Vector2(660, 160);
                // With two minutes set, the buff should last 2 * 3600 ticks at 60 per second.
                Settings.BuffMinutes = 2f;
            });
            game.Frames(3);
            // A click at (704, 428) falls on the browser's first slot, given the window at (660,
            // 160).
            game.Press(704, 428);
            game.Run(() =>
            {
                Player player = Main.LocalPlayer;
                Assert.Equal(BuffID.ObsidianSkin, player.buffType[0]);
                // Up to 30 ticks are allowed to pass between the click and this read.
                Assert.InRange(player.buffTime[0], 2 * 3600 - 30, 2 * 3600);
                Assert.True(player.lavaImmune);
                // Ironskin goes into the second buff slot, after Obsidian Skin.
                player.AddBuff(BuffID.Ironskin, 600);
            });
            game.Press(690, 256);   // the first tile of the active strip
            game.Run(() =>
            {
                // Removing Obsidian Skin shifts Ironskin down into slot 0.
                Assert.Equal(BuffID.Ironskin, Main.LocalPlayer.buffType[0]);
                Assert.Equal(-1, Main.LocalPlayer.FindBuffIndex(BuffID.ObsidianSkin));
            });
        }
        finally
        {
            game.Run(() =>
            {
                WindowManager.Hide(WindowManager.Buffs);
                if (menu)
                    WindowManager.Show(WindowManager.Menu);
                // Buff minutes go back to 10 and the windows to how they were, because Off does
                // not touch them.
                Settings.BuffMinutes = 10f;
            });
            Off();
        }
    }
}
