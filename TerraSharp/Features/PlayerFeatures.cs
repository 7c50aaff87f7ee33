/*
 * Applies the local player's cheat toggles from Settings at three points in each update. PreUpdate
 * records the start position and the auto-swing state. PreMovement sets movement, defense, ghost
 * and vision fields before the player moves. PostUpdate handles god mode, refills, auto potions,
 * flight and the inventory freeze. Fly needs the _flyAnchor that PreUpdate stored in the same
 * update, FreezeInventory compares slots with the counts from its previous call, and OnUnload
 * gives god mode and auto swing back to the game.
 */
using Microsoft.Xna.Framework;
using Terraria;
using Terraria.ID;
using TerraSharp.Core;
using TerraSharp.Features.Combat;
using TerraSharp.UI;
using static TerraSharp.Core.Settings;

namespace TerraSharp.Features;

/// <summary>Player-side cheats: movement and stat toggles, vision, god mode, auto heal/mana,
/// infinite items, flight, and the stat and teleport actions.</summary>
public static class PlayerFeatures
{
    /// <summary>
    /// Only this many leading inventory slots are frozen, and the two snapshot arrays are sized to
    /// match.
    /// </summary>
    private const int InventorySlots = 58;

    /// <summary>
    /// Holds the position at the start of the current update; PreUpdate sets it and Fly reads it in
    /// PostUpdate.
    /// </summary>
    private static Vector2 _flyAnchor;
    /// <summary>
    /// Stays true while god mode has written the player's flags, so that switching it off clears
    /// them once and OnUnload knows to undo them.
    /// </summary>
    private static bool _godApplied;
    /// <summary>
    /// True while this code owns the game's auto-reuse setting; _autoSwingVanilla keeps the value
    /// the setting had before, so it can be written back.
    /// </summary>
    private static bool _autoSwingApplied;
    private static bool _autoSwingVanilla;
    /// <summary>
    /// Stays false until FreezeInventory has taken a snapshot, and is cleared whenever infinite
    /// items is off, so re-enabling starts from the current counts rather than stale ones.
    /// </summary>
    private static bool _inventoryValid;
    /// <summary>
    /// Counts the updates left before auto heal or auto mana may try again.
    /// </summary>
    private static int _healCooldown;
    private static int _manaCooldown;
    /// <summary>
    /// Holds each slot's item type and stack as seen by the last FreezeInventory call.
    /// </summary>
    private static readonly int[] InventoryTypes = new int[InventorySlots];
    private static readonly int[] InventoryStacks = new int[InventorySlots];

    public static void PreUpdate(Player player)
    {
        _flyAnchor = player.position;
        HeldItemOverrides.Update(player);
        ApplyAutoSwing();
    }

    private static void ApplyAutoSwing()
    {
        // On the first update with AutoSwing on, the game's value is saved before it is
        // overwritten.
        if (AutoSwing && !_autoSwingApplied)
        {
            _autoSwingVanilla = Main.SettingsEnabled_AutoReuseAllItems;
            _autoSwingApplied = true;
        }
        if (!_autoSwingApplied) return;

        // With AutoSwing off this writes back the saved value; ownership is then released, and
        // after that the setting is left to the game. For example, with a saved value of false, on
        // gives true and off restores false.
        Main.SettingsEnabled_AutoReuseAllItems = AutoSwing || _autoSwingVanilla;
        if (!AutoSwing) _autoSwingApplied = false;
    }

    public static void PreMovement(Player player)
    {
        // Super speed is skipped while flying, because Fly sets the position directly.
        if (SuperSpeed && !Settings.Fly)
        {
            // Worked example: with SpeedMult 2, speed is 6; that becomes the max run speed and the
            // minimum acceleration cap.
            var speed = 3f * SpeedMult;
            player.maxRunSpeed = speed;
            player.accRunSpeed = Math.Max(player.accRunSpeed, speed);
            // Acts only when exactly one of left or right is held. Velocity is raised to the
            // target but never lowered, so faster movement is kept: holding left at -2 with speed
            // 6 gives a target of -6, and -2 > -6, so the velocity becomes -6.
            if (player.controlRight != player.controlLeft)
            {
                var target = player.controlRight ? speed : -speed;
                if (player.controlRight ? player.velocity.X < target : player.velocity.X > target)
                    player.velocity.X = target;
            }
        }
        if (HighJump)
        {
            player.jumpSpeedBoost = 9f;
            Player.jumpHeight = 45;
        }
        if (NoFallDamage) player.noFallDmg = true;
        if (LavaImmune)
        {
            player.lavaImmune = true;
            player.fireWalk = true;
        }
        if (WaterWalk)
        {
            player.waterWalk = true;
            player.waterWalk2 = true;
            if (player.wet && player.velocity.Y * player.gravDir > 0f) // stop a fast fall from punching through the water we'd otherwise stand on
                player.velocity.Y = 0f;
        }
        if (NoKnockback) player.noKnockback = true;
        if (GravityFlip) player.forcedGravity = 10;
        if (NoManaCost) player.manaCost = 0f;
        if (ExtendedReach)
        {
            Player.tileRangeX = ReachX;
            Player.tileRangeY = ReachY;
        }
        // Scales the final defense multiplier; for example, a DefenseMult of 1.5 raises it by
        // half.
        if (DefenseBoost) player.statDefense.FinalMultiplier *= DefenseMult;
        if (GhostMode) ApplyGhost(player);
        ApplyVision(player);
        Combat.AutoDodge.Steer(player);
    }

    private static void ApplyGhost(Player player)
    {
        // Strongly negative aggro and a no-aggro flag for every NPC type.
        player.aggro = -10000;
        var noAggro = player.npcTypeNoAggro;
        for (var i = 0; i < noAggro.Length; i++)
            noAggro[i] = true;
    }

    private static void ApplyVision(Player player)
    {
        if (Spelunker) player.findTreasure = true;
        if (Hunter) player.detectCreature = true;
        if (NightOwl) player.nightVision = true;
        if (DangerSense) player.dangerSense = true;
        if (BiomeSight) player.biomeSight = true;
        if (Sonar) player.sonarPotion = true;
        // Light is added at the tile under the player's center, found by dividing pixel
        // coordinates by 16.
        if (Shine) Lighting.AddLight((int)(player.position.X + player.width / 2f) / 16, (int)(player.position.Y + player.height / 2f) / 16, 0.8f, 0.95f, 1f);
    }

    public static void PostUpdate(Player player)
    {
        // God mode runs every update, even while the player is dead.
        ApplyGodMode(player);

        if (!player.dead)
        {
            // Life and mana are only raised up to the max, never lowered when above it.
            if (InfHealth && player.statLife < player.statLifeMax2) player.statLife = player.statLifeMax2;
            if (InfMana && player.statMana < player.statManaMax2) player.statMana = player.statManaMax2;
            if (InfBreath) player.breath = player.breathMax;
            AutoPotions(player);
            if (AutoSell) ItemFeatures.AutoSell(player);
            if (AutoDeposit) ItemFeatures.DepositCoins(player);
        }
        if (InfFlight)
        {
            // Wing time is refilled only when the wings give some; rocket time is always refilled.
            if (player.wingTimeMax > 0) player.wingTime = player.wingTimeMax;
            player.rocketTime = player.rocketTimeMax;
        }
        // Sets the timer to 1 whenever it is above 1.
        if (InstantRespawn && player.dead && player.respawnTimer > 1) player.respawnTimer = 1;
        if (Settings.Fly && !player.dead) Fly(player);
        if (InfItems) FreezeInventory(player);
        else _inventoryValid = false;
    }

    /// <summary>
    /// While god mode is on, immunity time and every hurt cooldown are pushed to at least 30 each
    /// update, so they never run down. When it turns off, only creativeGodMode and immuneNoBlink
    /// are cleared; immune and the timers are left as they are.
    /// </summary>
    private static void ApplyGodMode(Player player)
    {
        if (GodMode)
        {
            player.creativeGodMode = true;
            player.immune = true;
            player.immuneNoBlink = true;
            player.immuneTime = Math.Max(player.immuneTime, 30);
            var cooldowns = player.hurtCooldowns;
            for (var i = 0; i < cooldowns.Length; i++)
                cooldowns[i] = Math.Max(cooldowns[i], 30);
            _godApplied = true;
        }
        else if (_godApplied)
        {
            player.creativeGodMode = false;
            player.immuneNoBlink = false;
            _godApplied = false;
        }
    }

    // Noclip flight: each frame the player goes back to where the update started and moves FlySpeed along the
    // held directions, with no velocity left over and the fall distance reset.
    private static void Fly(Player player)
    {
        // Each axis is -1, 0 or 1, and diagonals are not normalized. With FlySpeed 10, holding up
        // and right moves (10, -10) per update; up with down cancels out.
        var direction = Vector2.Zero;
        if (player.controlUp || player.controlJump) direction.Y -= 1;
        if (player.controlDown) direction.Y += 1;
        if (player.controlLeft) direction.X -= 1;
        if (player.controlRight) direction.X += 1;
        player.position = _flyAnchor + direction * FlySpeed;
        player.velocity = Vector2.Zero;
        player.fallStart = (int)(player.position.Y / 16f);
    }

    private static void AutoPotions(Player player)
    {
        // The cooldowns tick down on every call and block another try for 30 updates after a quick
        // heal or quick mana, whether or not a potion was used.
        if (_healCooldown > 0) _healCooldown--;
        if (_manaCooldown > 0) _manaCooldown--;
        // The threshold is a percentage of max: AutoHealAt 40 with 500 max life heals below 200.
        // Healing also waits until potionDelay is 0.
        if (AutoHeal && _healCooldown == 0 && player.potionDelay == 0
            && player.statLife < player.statLifeMax2 * AutoHealAt / 100f)
        {
            player.QuickHeal();
            _healCooldown = 30;
        }
        if (AutoMana && _manaCooldown == 0 && player.statMana < player.statManaMax2 * AutoManaAt / 100f)
        {
            player.QuickMana();
            _manaCooldown = 30;
        }
    }

    // Put each slot back to its last count when the same item's stack went down (item use, placing, crafting),
    // so a held item never shrinks; a grown, emptied or changed slot becomes the new count.
    private static void FreezeInventory(Player player)
    {
        // Stops at the shorter of the inventory and the snapshot arrays.
        var count = Math.Min(player.inventory.Length, InventorySlots);
        for (var i = 0; i < count; i++)
        {
            var item = player.inventory[i];
            // A slot is restored only with a valid snapshot, a non-empty slot, the same item type
            // and a smaller stack. For example, 99 torches placed down to 98 go back to 99, while
            // a stack grown to 120 becomes the new snapshot.
            if (_inventoryValid && item.type != ItemID.None && item.type == InventoryTypes[i] && item.stack < InventoryStacks[i])
                item.stack = InventoryStacks[i];
            else
            {
                InventoryTypes[i] = item.type;
                InventoryStacks[i] = item.stack;
            }
        }
        _inventoryValid = true;
    }

    // Hand god mode and auto swing back to the game's own state when the mod unloads.
    public static void OnUnload()
    {
        // Only touches the local player when not on the game menu.
        if (_godApplied && !Main.gameMenu)
        {
            Main.LocalPlayer.creativeGodMode = false;
            Main.LocalPlayer.immuneNoBlink = false;
        }
        if (_autoSwingApplied) Main.SettingsEnabled_AutoReuseAllItems = _autoSwingVanilla;
        _autoSwingApplied = false;
        _godApplied = false;
        _inventoryValid = false;
    }

    /// <summary>
    /// Sets the base maximums to fixed values: 500 life and 200 mana.
    /// </summary>
    public static void MaxHp() => Main.LocalPlayer.statLifeMax = 500;
    public static void MaxMana() => Main.LocalPlayer.statManaMax = 200;
    public static void FullHeal() { var player = Main.LocalPlayer; player.statLife = player.statLifeMax2; player.statMana = player.statManaMax2; }
    /// <summary>
    /// Duration is converted to ticks at 3600 per minute; for example, 2.5 minutes gives 9000.
    /// </summary>
    public static void AddBuff(int type) => Main.LocalPlayer.AddBuff(type, (int)(BuffMinutes * 3600));

    public static void TeleportTo(Vector2 topLeft)
    {
        var player = Main.LocalPlayer;
        player.position = topLeft;
        player.velocity = Vector2.Zero;
        player.fallStart = (int)(player.position.Y / 16f);
    }

    public static void TeleportToPlayer(Player target)
    {
        var player = Main.LocalPlayer;
        // Moves by the difference between the two bottoms, so this player's feet land where the
        // target's feet are.
        player.UnityTeleport(player.position + target.Bottom - player.Bottom);
    }

    // Recall to the spawn point with the magic mirror's sound and dust.
    public static void TeleportSpawn()
    {
        var player = Main.LocalPlayer;
        Widgets.Sound(SoundID.Item, (int)player.position.X, (int)player.position.Y, 6);
        // Dust appears at the old spot, drifting at half the player's velocity, and again at the
        // spawn point, still.
        MirrorDust(player, player.velocity * 0.5f);
        // Grappling hooks are removed before Spawn moves the player.
        player.RemoveAllGrapplingHooks();
        player.Spawn(PlayerSpawnContext.RecallFromItem);
        MirrorDust(player, Vector2.Zero);
    }

    // Seventy mirror motes (dust 15, scale 1.5) across the player's hitbox, drifting with the given velocity.
    private static void MirrorDust(Player player, Vector2 velocity)
    {
        for (var i = 0; i < 70; i++)
            Dust.NewDust(player.position, player.width, player.height, 15, velocity.X, velocity.Y, 150, default, 1.5f);
    }

    public static void TeleportCursor()
    {
        var player = Main.LocalPlayer;
        // Puts the player's center on the cursor.
        TeleportTo(Main.MouseWorld - new Vector2(player.width / 2f, player.height / 2f));
    }
}
