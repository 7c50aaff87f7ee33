/*
 * Tests of the combat helpers, the world overlay and the chest finder: the shot preview traces
 * paths from the player toward the cursor and follows it without shooting; auto dodge steps away
 * from a slime or a projectile about to touch; magic bullets turn the player's arrows toward the
 * slime nearest the cursor; the chest finder marks the chests holding a listed item; and
 * Ballistics stops learning from a steered flight.
 */
using Microsoft.Xna.Framework;
using Terraria;
using Terraria.Audio;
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

[Collection("Game")]
public sealed class CombatTests : IDisposable
{
    private readonly GameFixture game;
    private readonly float spawnRateMult;
    private readonly int[] chestList;

    public CombatTests(GameFixture game)
    {
        this.game = game;
        (spawnRateMult, chestList) = game.Run(() => (Settings.SpawnRateMult, Settings.ChestList.ToArray()));
    }

    public void Dispose() => game.Run(() =>
    {
        Settings.ShotPreview = Settings.AutoDodge = Settings.MagicBullets = Settings.ChestFinder = Settings.SpawnRateBoost = false;
        Settings.SpawnRateMult = spawnRateMult;
        Settings.ChestList.Clear();
        Settings.ChestList.UnionWith(chestList);
        foreach (NPC npc in Main.npc)
            npc.active = false;
        Main.LocalPlayer.selectedItem = 0;
    });

    [Fact]
    public void ShotPreviewTracesPathsTowardTheCursorWithoutShooting()
    {
        Player player = Arena();
        game.Run(() => { player.selectedItem = 4; Settings.ShotPreview = true; });   // the Wooden Bow
        var before = game.Run(() => (SoundEngine.SoundPlayer.PlayCount, Main.dust.Count(d => d.active), NetMessage.Sent.Count));
        foreach (int dx in new[] { 300, -300 })
        {
            Cursor(dx, -80);
            var (start, direction, aim, layers) = game.Run(() =>
            {
                ShotPreview.Path path = ShotPreview.Paths.First();
                List<GameInterfaceLayer> layers = [];
                SystemLoader.ModifyInterfaceLayers(layers);
                return (Vector2.Distance(path.Points[0], player.Center), path.Points[5] - path.Points[0],
                    Main.MouseWorld - player.Center, layers.Select(layer => layer.Name).ToArray());
            });
            Assert.True(start < 16f);
            Assert.True(Vector2.Dot(Vector2.Normalize(direction), Vector2.Normalize(aim)) > 0.95f);
            Assert.Contains("TerraSharp: World", layers);
        }
        var after = game.Run(() => (SoundEngine.SoundPlayer.PlayCount, Main.dust.Count(d => d.active), NetMessage.Sent.Count));
        Assert.Equal(before, after);
        Assert.False(game.Run(() => Main.projectile.Any(p => p.active)));
        game.Run(() => Settings.ShotPreview = false);
        game.Frames(2);
        Assert.Empty(game.Run(() => ShotPreview.Paths.ToArray()));
    }

    [Fact]
    public void AutoDodgeStepsAwayFromASlimeAndFromAProjectile()
    {
        Player player = Arena();
        game.Run(() => Settings.AutoDodge = true);
        // A slime flung at the player from the right, at the height of their chest.
        game.Run(() =>
        {
            NPC slime = Main.npc[NPC.NewNPC(null, (int)player.Center.X + 50, (int)player.Center.Y, NPCID.BlueSlime)];
            slime.velocity = new Vector2(-3f, -1f);
        });
        // The player runs left while still unhurt (a hit would knock them that way too).
        Assert.True(game.Until(() => player.velocity.X < 0f, 10));
        Assert.Equal(game.Run(() => player.statLifeMax2), game.Run(() => player.statLife));

        player = Arena();
        game.Run(() => Settings.AutoDodge = true);
        // A hostile stinger flying in level from the left.
        game.Run(() => Projectile.NewProjectile(null, player.Center - new Vector2(90f, 0f), new Vector2(6f, 0f), ProjectileID.Stinger, 10, 0f, 255));
        Assert.True(game.Until(() => player.velocity.X > 0f, 10));
    }

    [Fact]
    public void MagicBulletsTurnArrowsTowardTheSlimeNearestTheCursor()
    {
        Player player = Arena();
        Cursor(250, 0);
        int arrow = game.Run(() =>
        {
            Settings.MagicBullets = true;
            // One slime near the player but far from the cursor, one under the cursor.
            NPC.NewNPC(null, (int)player.Center.X - 150, (int)player.Bottom.Y, NPCID.BlueSlime);
            int x = (int)Main.MouseWorld.X;
            NPC.NewNPC(null, x, WorldGen.SurfaceY(x / 16) * 16, NPCID.BlueSlime);
            return Projectile.NewProjectile(null, player.Center, new Vector2(0f, -8f), ProjectileID.WoodenArrowFriendly, 5, 0f, Main.myPlayer);
        });
        game.Frames(3);
        var (velocity, toTarget) = game.Run(() =>
        {
            Projectile shot = Main.projectile[arrow];
            NPC target = Main.npc.Where(n => n.active).MinBy(n => Vector2.Distance(n.Center, Main.MouseWorld));
            return (shot.velocity, target.Center - shot.Center);
        });
        Assert.Equal(8f, velocity.Length(), 0.2f);
        Assert.True(Vector2.Dot(Vector2.Normalize(velocity), Vector2.Normalize(toTarget)) > 0.95f);
    }

    [Fact]
    public void ChestFinderMarksTheChestsHoldingAListedItem()
    {
        Rectangle[] Marked() => game.Run(() => ChestFinder.Marked.ToArray());
        Rectangle Chest(int type) => game.Run(() =>
        {
            Chest chest = Main.chest.First(c => c != null && c.item.Any(i => i.type == type));
            return new Rectangle(chest.x * 16, chest.y * 16, 32, 32);
        });
        game.Run(() => { Settings.ChestList.Clear(); Settings.ChestList.Add(ItemID.HermesBoots); });
        Assert.Empty(Marked());
        game.Run(() => Settings.ChestFinder = true);
        Assert.Equal([Chest(ItemID.HermesBoots)], Marked());
        game.Run(() => Settings.ChestList.Add(ItemID.Musket));
        Assert.Equal(new[] { Chest(ItemID.HermesBoots), Chest(ItemID.Musket) }.OrderBy(r => r.X), Marked().OrderBy(r => r.X));
        game.Frames(2);   // the world layer draws the markers without failing the frame
    }

    [Fact]
    public void BallisticsStopsLearningFromASteeredFlight()
    {
        Player player = Arena();
        try
        {
            // A model loaded on the title screen is not claimed by the sandbox, so live flights teach
            // it; Life 1 stands until any flight is learned.
            FlightModel model = game.Run(() =>
            {
                Main.gameMenu = true;
                Ballistics.Reset();
                Ballistics.Load(ProjectileID.WoodenArrowFriendly, new Ballistics.SavedModel { Drag = 1f, MaxFall = 16f, SpeedMul = 1f, Life = 1 });
                Main.gameMenu = false;
                return Ballistics.Get(ProjectileID.WoodenArrowFriendly);
            });
            Assert.False(model.Sandboxed);
            foreach (bool steered in new[] { true, false })
            {
                int arrow = game.Run(() =>
                {
                    Settings.MagicBullets = steered;
                    foreach (NPC npc in Main.npc)
                        npc.active = false;
                    NPC.NewNPC(null, (int)player.Center.X + 200, (int)player.Bottom.Y, NPCID.BlueSlime);
                    return Projectile.NewProjectile(null, player.Center, new Vector2(8f, -1.5f), ProjectileID.WoodenArrowFriendly, 5, 0f, Main.myPlayer);
                });
                Assert.True(game.Until(() => !Main.projectile[arrow].active, 120));
                game.Frames(2);
                Assert.Equal(steered, game.Run(() => model.Life) == 1);
            }
        }
        finally
        {
            game.Run(() => Ballistics.Reset());
        }
    }

    /// <summary>
    /// The local player standing at the spawn with no windows, enemies, projectiles or dust about, no
    /// spawns (Spawn Rate Boost at 0) and the pointer on the player.
    /// </summary>
    private Player Arena()
    {
        game.Xdotool("mousemove --window {0} 640 400");
        Player player = game.Run(() =>
        {
            WindowManager.HideAll();
            Settings.SpawnRateBoost = true;
            Settings.SpawnRateMult = 0f;
            foreach (NPC npc in Main.npc)
                npc.active = false;
            foreach (Projectile projectile in Main.projectile)
                projectile.active = false;
            foreach (Dust dust in Main.dust)
                dust.active = false;
            Player local = Main.LocalPlayer;
            if (local.dead)
                local.Spawn(PlayerSpawnContext.ReviveFromDeath);
            local.Teleport(new Vector2(Main.spawnTileX * 16, WorldGen.SurfaceY(Main.spawnTileX) * 16 - local.height - 2));
            local.velocity = Vector2.Zero;
            local.statLife = local.statLifeMax2;
            return local;
        });
        game.Frames(10);
        return player;
    }

    /// <summary>Puts the pointer at an offset from the player's place on screen and lets it settle.</summary>
    private void Cursor(int dx, int dy)
    {
        Vector2 at = game.Run(() => Vector2.Transform(Main.LocalPlayer.Center - Main.screenPosition, Main.GameViewMatrix.TransformationMatrix));
        game.Xdotool($"mousemove --window {{0}} {(int)at.X + dx} {(int)at.Y + dy}");
        game.Frames(8);
    }
}
