/*
 * Tests of the item features (ItemFeatures, WorldFeatures' item vacuum, AutoFishing): auto sell
 * and auto deposit, the item vacuum, and auto fishing with recast and enemy bites, each driven
 * through the game's loop from its setting.
 */
using Microsoft.Xna.Framework;
using Terraria;
using Terraria.DataStructures;
using Terraria.ID;
using TerraSharp.Core;
using TerraSharp.UI;
using Xunit;

namespace TerraSharp.Tests;

/// <summary>
/// Shares the one game with the other test classes, so every test here restores the settings and
/// items it changed in a finally block.
/// </summary>
[Collection("Game")]
public class ItemFeatureTests(GameFixture game)
{
    /// <summary>The local player alive at the spawn point holding the sword, with nothing dropped or flying about.</summary>
    private static Player Home()
    {
        // Enemies, projectiles and dropped items from earlier tests are all made inactive, so none
        // of them can bite, hit or get picked up during these tests.
        foreach (NPC npc in Main.npc)
            npc.active = false;
        foreach (Projectile projectile in Main.projectile)
            projectile.active = false;
        foreach (Item item in Main.item)
            item.active = false;
        Player player = Main.LocalPlayer;
        // Revives the player at the spawn point even if an earlier test left them dead.
        player.Spawn(PlayerSpawnContext.ReviveFromDeath);
        (player.selectedItem, player.itemAnimation) = (0, 0);
        return player;
    }

    private static Item Set(Item item, int type, int stack, bool favorited = false)
    {
        // Stack and favorite are set after SetDefaults, which resets the item to the new type.
        item.SetDefaults(type);
        (item.stack, item.favorited) = (stack, favorited);
        return item;
    }

    /// <summary>
    /// The value is counted in copper.
    /// </summary>
    private static long Coins(IEnumerable<Item> items) => items.Sum(item => Player.CoinValue(item.type) * item.stack);

    [Fact]
    public void AutoSellSellsListedUnfavoritedItemsAndDeletesWorthlessOnes()
    {
        // The sell list is copied first, so the finally block can put it back.
        int[] list = game.Run(() => Settings.SellList.ToArray());
        try
        {
            long before = game.Run(() =>
            {
                Player player = Home();
                // Slots 13 to 49 are emptied, so the coins from the sale have room and no other
                // listed item gets sold.
                for (int slot = 13; slot < 50; slot++)
                    player.inventory[slot].TurnToAir();
                // 100 gel worth 5 copper each sell for a fifth, 1 copper each, which is the 100
                // copper added in the check below; the old shoe adds nothing.
                Set(player.inventory[20], ItemID.Gel, 100);          // worth 5 each, sells for a fifth
                Set(player.inventory[21], ItemID.OldShoe, 1);        // worth nothing
                Set(player.inventory[22], ItemID.Gel, 10, favorited: true);
                Set(player.inventory[23], ItemID.Bass, 4);           // not listed
                Settings.SellList.Clear();
                Settings.SellList.UnionWith([ItemID.Gel, ItemID.OldShoe]);
                Settings.AutoSell = true;
                return Coins(player.inventory);
            });
            game.Frames(3);
            game.Run(() =>
            {
                Item[] inventory = Main.LocalPlayer.inventory;
                Assert.True(inventory[20].IsAir && inventory[21].IsAir);
                // The favorited gel and the unlisted bass keep their stacks.
                Assert.Equal((ItemID.Gel, 10, ItemID.Bass, 4), (inventory[22].type, inventory[22].stack, inventory[23].type, inventory[23].stack));
                Assert.Equal(before + 100, Coins(inventory));
            });
        }
        finally
        {
            game.Run(() =>
            {
                Settings.AutoSell = false;
                Settings.SellList.Clear();
                Settings.SellList.UnionWith(list);
                for (int slot = 20; slot < 24; slot++)
                    Main.LocalPlayer.inventory[slot].TurnToAir();
            });
        }
    }

    [Fact]
    public void AutoDepositMergesCoinsIntoTheBankAsFewestStacksAndMovesNothingWithoutRoom()
    {
        try
        {
            game.Run(() =>
            {
                Player player = Home();
                // 20 silver and 150 copper are to be deposited, next to the gold coin already in
                // the bank's first slot.
                Set(player.inventory[50], ItemID.SilverCoin, 20);
                Set(player.inventory[51], ItemID.CopperCoin, 150);
                Set(player.inventory[52], ItemID.GoldCoin, 2, favorited: true);   // favorited coins stay carried
                Set(player.bank.item[0], ItemID.GoldCoin, 1);
                Set(player.bank.item[1], ItemID.Wood, 5);
                Settings.AutoDeposit = true;
            });
            game.Frames(3);
            game.Run(() =>
            {
                Player player = Main.LocalPlayer;
                Item[] bank = player.bank.item;
                // 10000 + 2000 + 150 copper: one gold, 21 silver and 50 copper.
                Assert.Equal([(ItemID.GoldCoin, 1), (ItemID.Wood, 5), (ItemID.SilverCoin, 21), (ItemID.CopperCoin, 50)],
                    bank.Take(4).Select(item => (item.type, item.stack)));
                Assert.True(bank.Skip(4).All(item => item.IsAir));
                Assert.True(player.inventory[50].IsAir && player.inventory[51].IsAir);
                Assert.Equal((ItemID.GoldCoin, 2), (player.inventory[52].type, player.inventory[52].stack));

                // Only one reusable slot left for two kinds of coin: nothing moves.
                Settings.AutoDeposit = false;
                // Every bank slot is filled with wood, then only slot 39 is freed.
                foreach (Item item in bank)
                    Set(item, ItemID.Wood, 1);
                bank[39].TurnToAir();
                Set(player.inventory[50], ItemID.SilverCoin, 3);
                Set(player.inventory[51], ItemID.CopperCoin, 7);
                Settings.AutoDeposit = true;
            });
            game.Frames(3);
            game.Run(() =>
            {
                Player player = Main.LocalPlayer;
                // Neither coin stack moved, because two kinds of coin do not fit in one free slot.
                Assert.Equal((3, 7), (player.inventory[50].stack, player.inventory[51].stack));
                Assert.True(player.bank.item[39].IsAir && player.bank.item.Take(39).All(item => item.type == ItemID.Wood));
            });
        }
        finally
        {
            game.Run(() =>
            {
                Settings.AutoDeposit = false;
                Player player = Main.LocalPlayer;
                foreach (Item item in player.bank.item)
                    item.TurnToAir();
                Set(player.inventory[50], ItemID.SilverCoin, 20);
                player.inventory[51].TurnToAir();
                player.inventory[52].TurnToAir();
            });
        }
    }

    [Fact]
    public void ItemVacuumPullsEveryDroppedItemToThePlayer()
    {
        try
        {
            game.Run(() =>
            {
                Home();
                // Three stacks dropped far apart, in tile units (40, 30), (300, 20) and (200,
                // 100).
                Item.NewItem(null, 40 * 16, 30 * 16, 16, 16, ItemID.Gel, 3);
                Item.NewItem(null, 300 * 16, 20 * 16, 16, 16, ItemID.Wood, 7);
                Item.NewItem(null, 200 * 16, 100 * 16, 16, 16, ItemID.Lens, 1);
                Settings.ItemVacuum = true;
            });
            game.Frames(1);
            game.Run(() =>
            {
                Item[] dropped = Main.item.Where(item => item.active).ToArray();
                Assert.Equal(3, dropped.Length);
                // After one frame, every dropped item sits on the player's centre.
                Assert.All(dropped, item => Assert.True(Vector2.Distance(Main.LocalPlayer.Center, item.Center) < 0.01f));
            });
            game.Frames(40);
            // Forty more frames give pickup time to take all three into the inventory.
            Assert.DoesNotContain(game.Run(() => Main.item), item => item.active);   // and picked up
        }
        finally
        {
            game.Run(() => Settings.ItemVacuum = false);
        }
    }

    [Fact]
    public void AutoFishingReelsInBitesRecastsAtTheRememberedSpotAndTakesEnemiesOnlyWithFishEnemies()
    {
        bool menu = game.Run(() => WindowManager.Menu.Open);
        Projectile Bobber() => Main.projectile.FirstOrDefault(p => p.active && p.bobber && p.owner == Main.myPlayer);
        // A negative catch is an enemy's NPC type and a positive one an item type, as the calls
        // below use them; the negative bite time starts a bite.
        void Bite(int catchOf) => (Bobber().ai[1], Bobber().localAI[1]) = (-Projectile.BiteTime, catchOf);
        bool Caught() => Main.npc.Any(npc => npc.active && Vector2.Distance(npc.Center, Main.LocalPlayer.Center) < 30 * 16);   // spawns come from farther
        // All stacks of a type are added up, since a caught fish may merge into any slot.
        int Count(int type) => Main.LocalPlayer.inventory.Where(item => item.type == type).Sum(item => item.stack);
        try
        {
            // A manual cast from the bank onto the middle of the pond, then the mouse moves away.
            game.Run(() =>
            {
                Player player = Home();
                // Stands the player by the pond, whose middle at tile (168, 50) is the cast
                // target.
                player.Bottom = new Vector2(146 * 16, 52 * 16);
                Set(player.inventory[7], ItemID.WoodFishingPole, 1);
                // Worms in slot 12 are the bait the pole needs to cast.
                Set(player.inventory[12], ItemID.Worm, 20);
                player.selectedItem = 7;
                // With every window hidden, the cast click reaches the world.
                WindowManager.HideAll();
                // At zoom 1 the view matrix maps world points to window pixels one to one.
                Main.GameZoomTarget = 1f;
                Settings.AutoFish = Settings.AutoRecast = true;
            });
            // The camera settles on the player before the mouse is put over the pond (within half a tile).
            Vector2 target = new(168 * 16, 50 * 16);
            // Up to 10 attempts: each one waits for the camera, turns the target into a window
            // point and moves the mouse, until MouseWorld is within 8 pixels of it.
            for (int attempt = 0; attempt < 10 && game.Run(() => Vector2.Distance(Main.MouseWorld, target)) > 8f; attempt++)
            {
                game.Frames(5);
                Point spot = game.Run(() => Vector2.Transform(target - Main.screenPosition, Main.GameViewMatrix.TransformationMatrix).ToPoint());
                game.Xdotool($"mousemove --window {{0}} {spot.X} {spot.Y}");
                game.Frames(2);
            }
            game.Xdotool("mousedown 1");
            game.Frames(2);
            game.Xdotool("mouseup 1");
            // The mouse is moved to the far left, so a recast aimed at the mouse would fall left
            // of the player.
            game.Xdotool("mousemove --window {0} 20 400");   // far left of the player
            game.Frames(90);
            Assert.True(game.Run(() => Bobber()?.Center.X > 150 * 16));   // floating on the pond

            // Enemy bites are left alone unless Fish Enemies is on.
            game.Run(() => Bite(-NPCID.BlueSlime));
            game.Frames(5);
            // With Fish Enemies off, the bite stays pending (ai[1] below zero) and no enemy comes
            // near.
            Assert.True(game.Run(() => Bobber()?.ai[1] < 0f && !Caught()));
            game.Run(() => Settings.FishEnemies = true);
            game.Frames(3);
            Assert.True(game.Run(Caught));
            // Spawned enemies are removed so that none of them disturbs the recast.
            game.Run(() => { foreach (NPC npc in Main.npc) npc.active = false; Settings.FishEnemies = false; });

            // The recast flies toward the remembered spot, not the mouse; a fish bite is reeled in.
            game.Frames(30);
            game.Run(() =>
            {
                Projectile bobber = Bobber();
                // More than 100 pixels right of the player, toward the pond, while the mouse is on
                // the left.
                Assert.True(bobber != null && bobber.Center.X > Main.LocalPlayer.Center.X + 100f);
            });
            game.Frames(90);
            // The bass count is taken in the same job that sets the bite, so the check adds
            // exactly one fish.
            int bass = game.Run(() => { Bite(ItemID.Bass); return Count(ItemID.Bass); });
            game.Frames(3);
            game.Run(() => Assert.Equal(bass + 1, Count(ItemID.Bass)));
        }
        finally
        {
            game.Run(() =>
            {
                Settings.AutoFish = Settings.AutoRecast = Settings.FishEnemies = false;
                Home();
                foreach (Item item in Main.LocalPlayer.inventory.Where(item => item.type == ItemID.Bass))
                    item.TurnToAir();
                if (menu)
                    WindowManager.Show(WindowManager.Menu);
            });
        }
    }
}
