/*
 * Local-player helpers that act by editing game state directly rather than going through game
 * actions. Fishing is driven by simulated button presses, item fields are overwritten and later
 * restored, inventory and bank arrays are rewritten to merge coins, and map cells are lit in
 * slices. All state lives in static fields, so each helper serves a single local player.
 * HeldItemOverrides keeps an item's original stats so it can put them back, and MapFeatures
 * carries reveal progress across calls. Spawn-rate scaling is reached from the spawn-rate hook,
 * which calls ScaleSpawnRate after the game computes its values.
 */
using System;
using System.Collections.Generic;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Input;
using Terraria;
using Terraria.DataStructures;
using Terraria.ID;
using Terraria.ModLoader;

namespace TerraSharp.Features;

public static class AutoFishing
{
    /// <summary>
    /// Mouse world position at the player's last manual cast. It stays null until the first manual
    /// cast, so auto recast does nothing before the player has cast once.
    /// </summary>
    private static Vector2? _castAt;
    /// <summary>
    /// Number of calls left before another simulated use; it counts down once per PreItemCheck
    /// call.
    /// </summary>
    private static int _cooldown;

    public static void PreItemCheck(Player player)
    {
        if (!Core.Settings.AutoFish || player.HeldItem.fishingPole <= 0 || player.dead) return;
        if (UI.WindowManager.MouseOver) return;   // never click through the GUI onto the world
        if (_cooldown > 0) _cooldown--;

        // Scans all projectiles for this client's bobbers. Any bobber sets live. A bobber counts
        // as biting when ai[0] is zero and ai[1] is negative; unless FishEnemies is set,
        // localAI[1] must also be positive.
        bool live = false, biting = false;
        for (int index = 0; index < Main.maxProjectiles; index++)
        {
            var projectile = Main.projectile[index];
            if (!projectile.active || !projectile.bobber || projectile.owner != Main.myPlayer) continue;
            live = true;
            biting |= projectile.ai[0] == 0f && projectile.ai[1] < 0f
                      && (projectile.localAI[1] > 0f || Core.Settings.FishEnemies);
        }
        // A fresh manual press with no bobber out counts as a cast, so its target is remembered
        // for recasting.
        if (!live && player.controlUseItem && player.releaseUseItem)
            _castAt = Main.MouseWorld;

        // Nothing is pressed while an item is still animating or the cooldown is running, so each
        // simulated press produces exactly one use.
        if (player.itemAnimation > 0 || _cooldown > 0) return;
        if (biting)
        {
            Use(player);
            return;
        }

        // Re-cast next to the spot of the last cast rather than wherever the mouse now is.
        if (!live && Core.Settings.AutoRecast && _castAt is { } spot)
        {
            Combat.AimOverride.Set(spot);
            Use(player);
        }
    }

    /// <summary>
    /// Setting both controlUseItem and releaseUseItem makes the item check see a fresh press: with
    /// a bobber out this reels in, and with none it casts.
    /// </summary>
    private static void Use(Player player)
    {
        player.controlUseItem = true;
        player.releaseUseItem = true;
        _cooldown = 20;   // a third of a second between catches
    }
}

public enum DamageKind
{
    None,
    Melee,
    Ranged,
    Magic,
    Summon
}

public static class DamageNumbers
{
    /// <summary>
    /// Damage class of the hit being shown. Recolor reads it, so it must match the current hit
    /// whenever Recolor runs.
    /// </summary>
    public static DamageKind Current = DamageKind.None;

    /// <summary>
    /// Returns null to keep the original colour; only the game's normal and critical hostile damage
    /// colours are replaced. The chosen colour is rebuilt from R, G and B, so alpha is always 255.
    /// Crits are blended 40 percent toward white, so pure red (255, 0, 0) becomes (255, 102, 102).
    /// </summary>
    public static Color? Recolor(Color color)
    {
        bool crit = color == CombatText.DamagedHostileCrit;
        if (!crit && color != CombatText.DamagedHostile) return null;

        var (enabled, chosen) = Current switch
        {
            DamageKind.Melee => (Core.Settings.DamageMelee, Core.Settings.ColDamageMelee),
            DamageKind.Ranged => (Core.Settings.DamageRanged, Core.Settings.ColDamageRanged),
            DamageKind.Magic => (Core.Settings.DamageMagic, Core.Settings.ColDamageMagic),
            DamageKind.Summon => (Core.Settings.DamageSummon, Core.Settings.ColDamageSummon),
            _ => (false, default(Microsoft.Xna.Framework.Color))
        };
        if (!enabled) return null;

        var bright = new Color(chosen.R, chosen.G, chosen.B);
        return crit ? Color.Lerp(bright, Color.White, 0.4f) : bright;
    }

    /// <summary>
    /// The order of the tests settles classes that count as several kinds: Summon wins over Magic,
    /// Magic over Ranged, and Ranged over Melee. Null, or a class matching none of them, gives
    /// None.
    /// </summary>
    public static DamageKind Of(DamageClass? damageClass)
    {
        if (damageClass == null) return DamageKind.None;
        if (damageClass.CountsAsClass(DamageClass.Summon)) return DamageKind.Summon;
        if (damageClass.CountsAsClass(DamageClass.Magic)) return DamageKind.Magic;
        if (damageClass.CountsAsClass(DamageClass.Ranged)) return DamageKind.Ranged;
        return damageClass.CountsAsClass(DamageClass.Melee) ? DamageKind.Melee : DamageKind.None;
    }
}

public static class HeldItemOverrides
{
    /// <summary>
    /// Pick, axe and hammer power written while InstantBreak is on.
    /// </summary>
    private const int Unbreakable = 9999;

    /// <summary>
    /// The item currently being modified. The fields below hold its stats as captured when it was
    /// taken over; every update derives the new stats from these, so multipliers never compound.
    /// </summary>
    private static Item? _item;
    private static int _type, _damage, _useTime, _useAnimation;
    private static int _pick, _axe, _hammer;

    /// <summary>
    /// Takes over the held item when any of the three features is on and the hand is not empty. If
    /// the held object or its type differs from the captured one, the old item is restored first
    /// and then the new one captured; the type test catches one Item object being turned into
    /// another item. With DamageMult 2.5, a damage of 20 becomes 50, truncated toward zero, and
    /// zero damage stays zero. Rapid attack only lowers use times to at most 4 and 6.
    /// </summary>
    public static void Update(Player player)
    {
        var wanted = Core.Settings.DamageBoost || Core.Settings.RapidAttack || Core.Settings.InstantBreak
            ? player.HeldItem.type != 0 ? player.HeldItem : null
            : null;
        if (!ReferenceEquals(wanted, _item) || wanted is { type: var type } && type != _type)
        {
            Restore();
            if (wanted != null) Capture(wanted);
        }
        if (_item == null) return;

        _item.damage = Core.Settings.DamageBoost && _damage > 0
            ? (int)(_damage * Core.Settings.DamageMult)
            : _damage;
        _item.useTime = Core.Settings.RapidAttack ? Math.Min(_useTime, 4) : _useTime;
        _item.useAnimation = Core.Settings.RapidAttack ? Math.Min(_useAnimation, 6) : _useAnimation;
        _item.pick = Core.Settings.InstantBreak && _pick > 0 ? Unbreakable : _pick;
        _item.axe = Core.Settings.InstantBreak && _axe > 0 ? Unbreakable : _axe;
        _item.hammer = Core.Settings.InstantBreak && _hammer > 0 ? Unbreakable : _hammer;
    }

    /// <summary>
    /// Takes the item's current values as its originals, so it must run on an unmodified item;
    /// Update ensures this by restoring the previous item first.
    /// </summary>
    private static void Capture(Item item)
    {
        _item = item;
        _type = item.type;
        _damage = item.damage;
        _useTime = item.useTime;
        _useAnimation = item.useAnimation;
        _pick = item.pick;
        _axe = item.axe;
        _hammer = item.hammer;
    }

    /// <summary>
    /// Writes the captured stats back only if the item still has the captured type, so they are
    /// never copied onto a different item that reuses the same object. The item is released either
    /// way.
    /// </summary>
    public static void Restore()
    {
        if (_item != null && _item.type == _type)
        {
            _item.damage = _damage;
            _item.useTime = _useTime;
            _item.useAnimation = _useAnimation;
            _item.pick = _pick;
            _item.axe = _axe;
            _item.hammer = _hammer;
        }
        _item = null;
    }
}

public static class ItemFeatures
{
    private const int InventorySlots = 50;
    private const int CarriedSlots = 58;

    /// <summary>
    /// Moves every active dropped item in the world onto the player's centre and stops its motion.
    /// </summary>
    public static void PullAll()
    {
        var player = Main.LocalPlayer;
        for (int index = 0; index < Main.maxItems; index++)
        {
            var item = Main.item[index];
            if (!item.active || item.type == 0) continue;
            item.Center = player.Center;
            item.velocity = Vector2.Zero;
        }
    }

    /// <summary>Cursor item when holding one, otherwise the selected hotbar slot.</summary>
    public static Item EditTarget => Main.mouseItem.type == 0
        ? Main.LocalPlayer.inventory[Main.LocalPlayer.selectedItem]
        : Main.mouseItem;

    /// <summary>
    /// Fills the edit target up to its maxStack; does nothing for an empty slot or a stack that is
    /// already full.
    /// </summary>
    public static void MaxStack()
    {
        var item = EditTarget;
        if (item.type == 0 || item.stack >= item.maxStack) return;
        item.stack = item.maxStack;
        UI.Widgets.Sound(SoundID.Grab, -1, -1, 1);
    }

    /// <summary>
    /// Places an unfavorited clone of the edit target into the first empty slot among the first 50
    /// inventory slots. When no slot is free, nothing happens and no sound plays.
    /// </summary>
    public static void Duplicate()
    {
        var item = EditTarget;
        var inventory = Main.LocalPlayer.inventory;
        if (item.type == 0) return;
        for (int slot = 0; slot < InventorySlots; slot++)
        {
            if (inventory[slot].type != 0) continue;
            inventory[slot] = item.Clone();
            inventory[slot].favorited = false;
            UI.Widgets.Sound(SoundID.Grab, -1, -1, 1);
            return;
        }
    }

    /// <summary>
    /// Sells unfavorited items whose type is in SellList from the first 50 slots, skipping the
    /// selected item while it is in use. An item is removed when SellItem succeeds or when it has
    /// no value, so worthless listed items are simply deleted. The coin sound plays once, however
    /// many items were sold.
    /// </summary>
    public static void AutoSell(Player player)
    {
        bool sold = false;
        for (int slot = 0; slot < InventorySlots; slot++)
        {
            var item = player.inventory[slot];
            if (item.type == 0 || item.favorited || !Core.Settings.SellList.Contains(item.type)) continue;
            if (slot == player.selectedItem && player.itemAnimation > 0) continue;
            if (player.SellItem(item) || item.value <= 0)
            {
                item.TurnToAir();
                sold = true;
            }
        }
        if (sold) UI.Widgets.Sound(SoundID.Coins, -1, -1, 1);
    }

    /// <summary>
    /// Ordered from largest to smallest, as the greedy breakdown in DepositCoins requires.
    /// </summary>
    private static readonly int[] Coins =
    {
        ItemID.PlatinumCoin,
        ItemID.GoldCoin,
        ItemID.SilverCoin,
        ItemID.CopperCoin
    };

    /// <summary>
    /// Merges the unfavorited coins in the 58 carried slots with every coin already in the bank,
    /// then writes the total back into the bank as the fewest stacks, largest coin first. Bank
    /// slots that are empty or already hold coins are the ones reused. Everything is computed
    /// before anything changes. If the stacks need more slots than are reusable, the method returns
    /// with nothing moved, so no coins are lost. For example, 1,234,567 copper becomes 1 platinum,
    /// 23 gold, 45 silver and 67 copper.
    /// </summary>
    public static void DepositCoins(Player player)
    {
        if (player.HeldItem.useAmmo == AmmoID.Coin) return;  // keep an open stack for the coin gun

        var inventory = player.inventory;
        long carried = 0;
        for (int slot = 0; slot < CarriedSlots; slot++)
            if (!inventory[slot].favorited) carried += CoinValue(inventory[slot].type) * inventory[slot].stack;
        if (carried == 0) return;

        var bank = player.bank.item;
        var reusable = new List<int>();
        for (int slot = 0; slot < bank.Length; slot++)
        {
            long value = CoinValue(bank[slot].type);
            if (value > 0 || bank[slot].type == 0) reusable.Add(slot);
            carried += value * bank[slot].stack;
        }

        var pieces = new List<(int type, int stack)>();
        foreach (int coin in Coins)
        {
            long worth = CoinValue(coin);
            // Greedy split, where a count above maxStack is cut into several stacks; for example,
            // 250 with a maxStack of 100 gives 100, 100 and 50.
            long count = carried / worth;
            carried %= worth;
            int maxStack = ContentSamples.ItemsByType[coin].maxStack;
            while (count > 0)
            {
                pieces.Add((coin, (int)Math.Min(count, maxStack)));
                count -= maxStack;
            }
        }
        if (pieces.Count > reusable.Count) return;

        for (int slot = 0; slot < CarriedSlots; slot++)
            if (!inventory[slot].favorited && CoinValue(inventory[slot].type) > 0)
                inventory[slot].TurnToAir();
        foreach (int slot in reusable) bank[slot].TurnToAir();
        for (int index = 0; index < pieces.Count; index++)
        {
            bank[reusable[index]].SetDefaults(pieces[index].type);
            bank[reusable[index]].stack = pieces[index].stack;
        }
    }

    /// <summary>
    /// Worth in copper. Every other type is worth 0, which is also how non-coins are recognised.
    /// </summary>
    private static long CoinValue(int type) => type switch
    {
        ItemID.CopperCoin => 1,
        ItemID.SilverCoin => 100,
        ItemID.GoldCoin => 10_000,
        ItemID.PlatinumCoin => 1_000_000,
        _ => 0
    };
}

public static class MapFeatures
{
    /// <summary>
    /// Map columns lit per Update call.
    /// </summary>
    private const int ColumnsPerTick = 24;
    /// <summary>
    /// Distance in tiles kept from the world border for teleport targets.
    /// </summary>
    private const float WorldEdge = 42f;
    /// <summary>
    /// Tiles at every world edge that are left out of the reveal.
    /// </summary>
    private const int Margin = 40;

    /// <summary>
    /// Next column to reveal, or -1 when no reveal is running.
    /// </summary>
    private static int _revealColumn = -1;
    private static bool _rightWasDown;

    public static bool Revealing => _revealColumn >= 0;

    /// <summary>
    /// Fraction of the revealable width already done. For example, with maxTilesX of 4200 and the
    /// column at 640, (640 - 40) / 4120 ≈ 0.146.
    /// </summary>
    public static float RevealProgress => Revealing
        ? (_revealColumn - Margin) / (float)(Main.maxTilesX - 2 * Margin)
        : 0f;

    /// <summary>
    /// Starts from the margin; calling it during a reveal restarts the sweep.
    /// </summary>
    public static void StartReveal() => _revealColumn = Margin;

    public static void Update()
    {
        // Leaving to the menu cancels any reveal, so it never carries on into another world.
        if (Main.gameMenu)
        {
            _revealColumn = -1;
            return;
        }
        RevealStep();
        if (Core.Settings.MapTeleport) TeleportOnRightClick();
    }

    /// <summary>
    /// Lights columns from up to but not including to, over every non-margin row, with a light
    /// value of 255. The column is set to -1 before the loop once the right margin is reached.
    /// After the last slice, refreshMap is set.
    /// </summary>
    private static void RevealStep()
    {
        if (_revealColumn < 0) return;
        int from = _revealColumn;
        int to = Math.Min(Main.maxTilesX - Margin, from + ColumnsPerTick);
        _revealColumn = to < Main.maxTilesX - Margin ? to : -1;

        for (int x = from; x < to; x++)
            for (int y = Margin; y < Main.maxTilesY - Margin; y++)
                Main.Map.Update(x, y, 255);
        if (_revealColumn < 0) Main.refreshMap = true;
    }

    /// <summary>
    /// Acts only on the press edge of the right button. _rightWasDown is updated before the other
    /// checks, so a button already held when the map opens does not teleport.
    /// </summary>
    private static void TeleportOnRightClick()
    {
        var mouse = Mouse.GetState();
        bool down = mouse.RightButton == ButtonState.Pressed;
        bool clicked = down && !_rightWasDown;
        _rightWasDown = down;
        if (!clicked || !Main.mapFullscreen || !Main.instance.IsActive || UI.WindowManager.MouseOver) return;

        // mapFullscreenPos is the tile at the screen centre, so the cursor's pixel offset from the
        // centre, divided by the map scale, gives the tile offset. The result is clamped WorldEdge
        // tiles inside the world and multiplied by 16 to get world pixels.
        var cursor = new Vector2(mouse.X, mouse.Y);
        var tile = Main.mapFullscreenPos + (cursor - new Vector2(Main.screenWidth, Main.screenHeight) / 2f)
                   / Main.mapFullscreenScale;
        var target = new Vector2(
            MathHelper.Clamp(tile.X, WorldEdge, Main.maxTilesX - WorldEdge),
            MathHelper.Clamp(tile.Y, WorldEdge, Main.maxTilesY - WorldEdge)) * 16f;

        var player = Main.LocalPlayer;
        // Subtracting half the width and the full height turns the bottom-centre target into the
        // matching top-left corner of the player's box.
        PlayerFeatures.TeleportTo(target - new Vector2(player.width / 2f, player.height));
        Main.mapFullscreen = false;
        UI.Widgets.Sound(SoundID.Item, -1, -1, 6);
    }
}

public static class NpcSpawner
{
    /// <summary>
    /// Distance in pixels ahead of the player, in the facing direction, where single-player spawns
    /// appear.
    /// </summary>
    private const float SpawnDistance = 160f;
    private const int MultiplayerClient = Terraria.ID.NetmodeID.MultiplayerClient;

    private static readonly EntitySource_DebugCommand Source = new("NpcSpawner");

    public static bool Multiplayer => Main.netMode == MultiplayerClient;

    /// <summary>
    /// Bounds-checked lookup in the game's set of enemies allowed for multiplayer summoning;
    /// out-of-range types give false.
    /// </summary>
    public static bool CanSummon(int type) =>
        type >= 0 && type < Terraria.ID.NPCID.Sets.MPAllowedEnemies.Length && Terraria.ID.NPCID.Sets.MPAllowedEnemies[type];

    public static bool Available(int type) => !Multiplayer || CanSummon(type);

    /// <summary>
    /// On a multiplayer client, a single request is sent to the server through SendData, only for
    /// allowed types, and count is not used. Otherwise, count NPCs are created at one point ahead
    /// of the player at foot level.
    /// </summary>
    public static void Spawn(int type, int count)
    {
        if (Multiplayer)
        {
            if (CanSummon(type)) Terraria.NetMessage.SendData(61, -1, -1, null, Main.myPlayer, type);
            return;
        }
        var player = Main.LocalPlayer;
        int x = (int)(player.Center.X + player.direction * SpawnDistance);
        int y = (int)player.Bottom.Y;
        for (int i = 0; i < count; i++)
        {
            if (NPC.NewNPC(Source, x, y, type) >= Main.maxNPCs) break;   // slots exhausted
        }
    }

    /// <summary>
    /// spawnRate is divided by the multiplier and maxSpawns multiplied by it. With a multiplier of
    /// 2, values of 600 and 5 become 300 and 10; with 0.5 they become 1200 and 3, the ceiling of
    /// 2.5. Math.Max keeps spawnRate at least 1. A multiplier of zero or below sets maxSpawns to 0
    /// and leaves spawnRate unchanged.
    /// </summary>
    public static void ScaleSpawnRate(ref int spawnRate, ref int maxSpawns)
    {
        if (!Core.Settings.SpawnRateBoost) return;
        if (Core.Settings.SpawnRateMult <= 0f)
        {
            maxSpawns = 0;
            return;
        }
        spawnRate = Math.Max(1, (int)(spawnRate / Core.Settings.SpawnRateMult));
        maxSpawns = (int)Math.Ceiling(maxSpawns * Core.Settings.SpawnRateMult);
    }
}
