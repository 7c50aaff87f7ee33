/*
 * Windows: the stats overlay and its configuration popup, the player list, inspector and party
 * frames in the multiplayer-client world, and the item grid browser's search, categories and sorts.
 * Clicks go through xdotool at window coordinates; what a window shows is read by recording the
 * text, item icons and buff icons it draws (hooks of this file on the drawing calls).
 */
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;
using MonoMod.RuntimeDetour;
using System.Reflection;
using Terraria;
using Terraria.DataStructures;
using Terraria.ID;
using Terraria.ModLoader;
using TerraSharp.Core;
using TerraSharp.Features;
using TerraSharp.UI;
using Xunit;

namespace TerraSharp.Tests;

[Collection("Game")]
public sealed class WindowTests(GameFixture game)
{
    private delegate Vector2 TextOrig(SpriteBatch sb, string text, Vector2 pos, Color color, float scale, float ax, float ay, int max);
    private delegate Vector2 TextHook(TextOrig orig, SpriteBatch sb, string text, Vector2 pos, Color color, float scale, float ax, float ay, int max);

    /// <summary>What the windows drew over a few frames: texts, item icons and buff icons.</summary>
    private (List<string> Texts, List<int> Items, List<int> Buffs) Drawn()
    {
        List<string> texts = [];
        List<int> items = [], buffs = [];
        var hooks = game.Run(() => new IDisposable[]
        {
            new Hook(typeof(Utils).GetMethod(nameof(Utils.DrawBorderString)),
                (TextHook)((orig, sb, text, pos, color, scale, ax, ay, max) => { texts.Add(text); return orig(sb, text, pos, color, scale, ax, ay, max); })),
            new Hook(typeof(Render).GetMethod(nameof(Render.Item)),
                (Action<Action<SpriteBatch, int, Rectangle, Color?>, SpriteBatch, int, Rectangle, Color?>)((orig, sb, type, bounds, color) => { items.Add(type); orig(sb, type, bounds, color); })),
            new Hook(typeof(GameTextures).GetMethod(nameof(GameTextures.Get), [typeof(string), typeof(int)]),
                (Func<Func<string, int, Texture2D>, string, int, Texture2D>)((orig, name, index) => { if (name == "Buff") buffs.Add(index); return orig(name, index); })),
        });
        game.Draws(2);
        game.Run(() => { foreach (var hook in hooks) hook.Dispose(); });
        return game.Run(() => (texts.ToList(), items.ToList(), buffs.ToList()));
    }

    private void Ground(Player player, int tileX)
    {
        player.position = new Vector2(tileX * 16, WorldGen.SurfaceY(tileX) * 16 - player.height);
        player.velocity = Vector2.Zero;
    }

    [Fact]
    public void StatsOverlayCountsFromNpcLifeResetsAndIsConfigured()
    {
        var saved = (Settings.StatLines, Settings.StatIcons);
        int world = game.Run(() => Main.worldID);
        try
        {
            NPC slime = game.Run(() =>
            {
                foreach (NPC npc in Main.npc) npc.active = false;
                Ground(Main.LocalPlayer, 120);
                Settings.ShowStats = true;
                Stats.Reset();
                return Main.npc[NPC.NewNPC(WorldGen.Source, 130 * 16, WorldGen.SurfaceY(130) * 16, NPCID.BlueSlime)];
            });
            game.Frames(2);
            // Blue slime: 25 life, 2 defence. A 10 hit takes 9; the kill takes the 16 left.
            game.Run(() => slime.StrikeNPC(new NPC.HitInfo { Damage = 10 }));
            game.Frames(2);
            game.Run(() => slime.StrikeNPC(new NPC.HitInfo { Damage = 100 }));
            game.Frames(2);
            game.Run(() => Main.LocalPlayer.KillMe());
            game.Frames(2);
            Assert.Equal((25L, 16, 1, 1), game.Run(() => (Stats.Damage, Stats.BestHit, Stats.Kills, Stats.Deaths)));
            Assert.True(game.Run(() => Stats.Dps) > 0);
            var texts = Drawn().Texts;
            Assert.Contains("Damage dealt", texts);
            Assert.Contains("25", texts);
            Assert.Contains("16", texts);

            // A new world starts over.
            game.Run(() => Main.worldID = world + 1);
            game.Frames(2);
            Assert.Equal((0L, 0, 0, 0), game.Run(() => (Stats.Damage, Stats.BestHit, Stats.Kills, Stats.Deaths)));

            // The popup: Icons off, the Deaths line on, then Reset Stats.
            game.Run(() =>
            {
                Main.LocalPlayer.Spawn(PlayerSpawnContext.ReviveFromDeath);
                Settings.StatIcons = true;
                Settings.StatLines = StatLine.Dps;
                WindowManager.StatsSetup.ShowBeside(new Rectangle(680, 100, 12, 30));
            });
            game.Frames(2);
            game.Press(800, 100 + 50 + 26 + 14);
            game.Press(800, 100 + 50 + 66 + 6 * 30 + 14);
            Assert.Equal((false, StatLine.Dps | StatLine.Deaths), game.Run(() => (Settings.StatIcons, Settings.StatLines)));
            var drawn = Drawn();
            Assert.Contains("Deaths", drawn.Texts);
            Assert.DoesNotContain(3119, drawn.Items);
            Assert.Equal(48, game.Run(() => WindowManager.Stats.Height));

            game.Run(() => Main.LocalPlayer.KillMe());
            game.Frames(2);
            Assert.Equal(1, game.Run(() => Stats.Deaths));
            game.Press(800, 100 + 612);
            Assert.Equal(0, game.Run(() => Stats.Deaths));
        }
        finally
        {
            game.Run(() =>
            {
                (Settings.StatLines, Settings.StatIcons, Settings.ShowStats, Main.worldID) = (saved.StatLines, saved.StatIcons, false, world);
                WindowManager.StatsSetup.Open = false;
                if (Main.LocalPlayer.dead) Main.LocalPlayer.Spawn(PlayerSpawnContext.ReviveFromDeath);
                foreach (NPC npc in Main.npc) npc.active = false;
            });
        }
    }

    /// <summary>The multiplayer-client world as the stand-in's --multiplayer start makes it: two teammates on the local player's team.</summary>
    private void Multiplayer(bool on) => game.Run(() =>
    {
        Main.netMode = on ? NetmodeID.MultiplayerClient : 0;
        Main.LocalPlayer.team = on ? 1 : 0;
        Ground(Main.LocalPlayer, 120);
        for (int i = 1; i <= 2; i++)
        {
            Player mate = Main.player[i];
            (mate.name, mate.active, mate.team) = ("Teammate " + i, on, 1);
            if (!on) continue;
            mate.Spawn(PlayerSpawnContext.SpawningIntoWorld);
            Ground(mate, 120 + 3 * i);
        }
    });

    [Fact]
    public void PlayerListInspectorAndPartyFramesShowTheTeamAndAct()
    {
        try
        {
            Multiplayer(true);
            game.Run(() =>
            {
                Ground(Main.player[1], 160);
                Main.player[1].inventory[0].SetDefaults(ItemID.IronBroadsword);
                Main.player[1].armor[0].SetDefaults(ItemID.CopperHelmet);
                Main.player[1].AddBuff(BuffID.Swiftness, 3600);
                Main.LocalPlayer.name = "Player with a name far too long for its row";
                WindowManager.HideAll();
                WindowManager.Players.Pos = new Vector2(640, 150);
                WindowManager.Show(WindowManager.Players);
            });
            // The teammates walk while the list is drawn: each distance shown lies between the
            // distances before and after.
            Func<int[]> tiles = () => game.Run(() => Main.player.Take(3).Select(p => (int)(Vector2.Distance(p.Center, Main.LocalPlayer.Center) / 16f)).ToArray());
            int[] before = tiles();
            var texts = Drawn().Texts;
            int[] after = tiles();
            Assert.Contains("3 online", texts);
            foreach (int i in new[] { 1, 2 })
            {
                Assert.Contains(texts, t => t.StartsWith("Life 100/100   Mana 20/20   ") && t.EndsWith(" tiles")
                    && int.Parse(t.Split("   ")[^1].Split(' ')[0]) is var shown
                    && shown >= Math.Min(before[i], after[i]) - 1 && shown <= Math.Max(before[i], after[i]) + 1);
                Assert.Contains("Teammate " + i, texts);
            }
            // The 554 px row gives the name what lies between 50 px in and 8 px before the 270 px
            // of buttons, at 0.85 of the placeholder font's 9 px advance.
            Assert.Contains(texts, t => t.StartsWith("Player with") && t.EndsWith("...") && t.Length * 9 * 0.85f <= 554 - 270 - 50 - 8);

            // Row 1 (Teammate 1): Teleport, Spectate and Inspect buttons. The camera follows the
            // teammate 40 tiles away, then the teleport puts the local player at its feet.
            game.Press(1068, 302);
            Assert.Equal(1, game.Run(() => Spectate.Target));
            game.Frames(2);
            var (toMate, toSelf) = game.Run(() =>
            {
                Vector2 view = Main.screenPosition + new Vector2(Main.screenWidth, Main.screenHeight) / 2f;
                return (Vector2.Distance(view, Main.player[1].Bottom - new Vector2(0, 21)), Vector2.Distance(view, Main.LocalPlayer.Center));
            });
            Assert.True(toMate < 16 && toSelf > 300, $"{toMate} {toSelf}");
            // (The teammate keeps walking after the jump, so a little slack.)
            game.Press(978, 302);
            Assert.InRange(game.Run(() => Vector2.Distance(Main.LocalPlayer.Bottom, Main.player[1].Bottom)), 0, 64);

            game.Press(1158, 302);
            Assert.Equal((true, 1), game.Run(() => (WindowManager.Inspector.Open, WindowManager.Inspector.Target)));
            game.Run(() => WindowManager.Inspector.Pos = new Vector2(700, 170));
            game.Press(784, 235);
            Assert.Contains(ItemID.CopperHelmet, Drawn().Items);
            game.Press(934, 235);
            Assert.Contains(ItemID.IronBroadsword, Drawn().Items);
            game.Press(1084, 235);
            Assert.Contains(BuffID.Swiftness, Drawn().Buffs);

            // Party frames: both teammates, a debuff adding a row (potion sickness has its own icon).
            game.Run(() =>
            {
                WindowManager.HideAll();
                Settings.PartyFrames = true;
                Main.player[1].AddBuff(BuffID.Poisoned, 3600);
                Main.player[2].AddBuff(BuffID.PotionSickness, 3600);
            });
            var party = Drawn();
            Assert.Contains("Teammate 1", party.Texts);
            Assert.Contains("Teammate 2", party.Texts);
            Assert.Contains(BuffID.Poisoned, party.Buffs);
            Assert.Equal(59 + 40, game.Run(() => WindowManager.Party.Height));

            // A teammate who leaves ends spectating.
            game.Run(() => Main.player[1].active = false);
            game.Frames(3);
            Assert.Equal(-1, game.Run(() => Spectate.Target));
        }
        finally
        {
            Multiplayer(false);
            game.Run(() => { Main.LocalPlayer.name = "Player"; Settings.PartyFrames = false; Spectate.Stop(); WindowManager.HideAll(); });
            game.Run(() => { foreach (Player mate in Main.player.Skip(1)) Array.Clear(mate.buffType); });
        }
    }

    private List<int> Grid(GridBrowser window) =>
        game.Run(() => ((IdIndex)typeof(GridBrowser).GetProperty("Index", BindingFlags.NonPublic | BindingFlags.Instance)!.GetValue(window)!).Ids.ToList());

    [Fact]
    public void ItemGridSearchRanksThenCategoriesAndSortsNarrowAndOrder()
    {
        ItemBrowser items = WindowManager.Items;
        try
        {
            game.Run(() => { WindowManager.HideAll(); items.Pos = new Vector2(660, 140); WindowManager.Show(items); });
            game.Frames(2);
            // body (672, 190): search field, toolbar at +42, tabs at +76, subtabs at +114.
            game.Press(872, 208);
            game.Xdotool("type --delay 30 Heal");
            game.Draws(2);
            // The name starting with the text comes before the one containing it, though its id is higher.
            Assert.Equal([ItemID.HealingPotion, ItemID.LesserHealingPotion], Grid(items));
            game.Xdotool("key --delay 30 BackSpace BackSpace BackSpace BackSpace");
            game.Xdotool($"type --delay 30 {ItemID.LesserHealingPotion}");
            game.Draws(2);
            Assert.Equal(ItemID.LesserHealingPotion, Grid(items)[0]);
            game.Xdotool("key --delay 30 BackSpace BackSpace BackSpace BackSpace");
            game.Draws(2);

            // Weapons, then Ranged: the bow and the musket, by id; sorted by value (the Sort button
            // follows the 190 px mod button) the musket leads.
            game.Press(672 + 69, 190 + 76 + 16);
            Assert.Contains(ItemID.AmethystStaff, Grid(items));
            Assert.DoesNotContain(ItemID.Gel, Grid(items));
            game.Press(672 + 174, 190 + 114 + 12);
            Assert.Equal([ItemID.WoodenBow, ItemID.Musket], Grid(items));
            game.Press(672 + 196 + 75, 190 + 42 + 14);
            game.Press(672 + 196 + 60, 190 + 76 + 3 * 26 + 13);
            Assert.Equal([ItemID.Musket, ItemID.WoodenBow], Grid(items));

            // All tab, then the mod filter's third row (All mods, Terraria, Example Mod): only that
            // mod's items; its first row brings the rest back.
            int[] modded = game.Run(() => Enumerable.Range(1, ItemLoader.ItemCount - 1)
                .Where(id => ItemLoader.GetItem(id)?.Mod.DisplayNameClean == "Example Mod").ToArray());
            game.Press(672 + 15, 190 + 76 + 16);
            game.Press(672 + 75, 190 + 42 + 14);
            game.Press(672 + 60, 190 + 76 + 2 * 26 + 13);
            Assert.Equal(modded, Grid(items).Order());
            game.Press(672 + 75, 190 + 42 + 14);
            game.Press(672 + 60, 190 + 76 + 13);
            Assert.Superset(modded.Append(ItemID.Musket).ToHashSet(), Grid(items).ToHashSet());
        }
        finally
        {
            game.Run(() => WindowManager.Hide(items));
        }
    }
}
