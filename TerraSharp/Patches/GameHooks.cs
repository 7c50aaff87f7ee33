/*
 * Joins the add-on to the game loop. The update hook runs Plugin.Tick before every update, so
 * pending installs and unloads happen on the game thread, and after the update drives each
 * per-tick feature. The player hook points run the player features for the local player only, the
 * shoot hook feeds the flight models and applies an aim override, the strike and combat-text hooks
 * recolour damage numbers, and the interface hook adds the add-on's layers. Every handler calls the
 * original and does its own work only while the plugin is active; exceptions from that work are
 * logged and swallowed so the game keeps running.
 */
using System;
using System.Collections.Generic;
using Microsoft.Xna.Framework;
using Terraria;
using Terraria.ModLoader;
using Terraria.UI;
using TerraSharp.Core;
using TerraSharp.Features;
using TerraSharp.Features.Combat;
using TerraSharp.Simulation;
using TerraSharp.UI;

namespace TerraSharp.Patches;

internal static class GameHooks
{
    private delegate void UpdateOriginal(Main main, ref GameTime gameTime);
    private delegate void UpdateHook(UpdateOriginal original, Main main, ref GameTime gameTime);

    internal static void Install(HookRegistry hooks)
    {
        hooks.Add(typeof(Main), "DoUpdate", (UpdateHook)DoUpdate);
        hooks.Add(typeof(PlayerLoader), nameof(PlayerLoader.PreUpdate), (Action<Action<Player>, Player>)PreUpdate);
        hooks.Add(typeof(PlayerLoader), nameof(PlayerLoader.PreUpdateMovement), (Action<Action<Player>, Player>)PreUpdateMovement);
        hooks.Add(typeof(PlayerLoader), nameof(PlayerLoader.PostUpdate), (Action<Action<Player>, Player>)PostUpdate);
        hooks.Add(typeof(PlayerLoader), nameof(PlayerLoader.PreItemCheck), (Func<Func<Player, bool>, Player, bool>)PreItemCheck);
        hooks.Add(typeof(Player), "ItemCheck_Shoot", (Action<Action<Player, int, Item, int>, Player, int, Item, int>)Shoot);
        hooks.Add(HookRegistry.Method(typeof(NPC), nameof(NPC.StrikeNPC), typeof(NPC.HitInfo), typeof(bool), typeof(bool)),
            (Func<Func<NPC, NPC.HitInfo, bool, bool, int>, NPC, NPC.HitInfo, bool, bool, int>)StrikeNPC);
        hooks.Add(HookRegistry.Method(typeof(CombatText), nameof(CombatText.NewText),
                typeof(Rectangle), typeof(Color), typeof(string), typeof(bool), typeof(bool)),
            (Func<Func<Rectangle, Color, string, bool, bool, int>, Rectangle, Color, string, bool, bool, int>)NewText);
        hooks.Add(typeof(SystemLoader), nameof(SystemLoader.ModifyInterfaceLayers),
            (Action<Action<List<GameInterfaceLayer>>, List<GameInterfaceLayer>>)ModifyInterfaceLayers);
    }

    private static bool Local(Player player) => Plugin.Active && player.whoAmI == Main.myPlayer;

    /// <summary>
    /// Tick runs even while inactive, because it is what carries out a pending install or unload.
    /// </summary>
    private static void DoUpdate(UpdateOriginal original, Main main, ref GameTime gameTime)
    {
        Guard.Run("Plugin tick", Plugin.Tick);
        original(main, ref gameTime);
        if (Plugin.Active)
            Guard.Run("Tick features", TickFeatures);
    }

    /// <summary>
    /// The clock and the trace budget come first so every feature sees this tick's values, and the
    /// profiler closes the tick last.
    /// </summary>
    private static void TickFeatures()
    {
        Clock.Advance();
        Sandbox.NewTick();
        NpcMotion.Track();
        Ballistics.Observe();
        MagicBullets.Update();
        WorldFeatures.Update();
        MapFeatures.Update();
        Hotkeys.Update();
        Profiler.EndTick();
    }

    private static void PreUpdate(Action<Player> original, Player player)
    {
        if (Local(player))
            Guard.Run("Pre-update", () =>
            {
                PlayerFeatures.PreUpdate(player);
                WindowManager.ConsumeInput(player);
            });
        original(player);
    }

    private static void PreUpdateMovement(Action<Player> original, Player player)
    {
        if (Local(player))
            Guard.Run("Pre-movement", () => PlayerFeatures.PreMovement(player));
        original(player);
    }

    private static void PostUpdate(Action<Player> original, Player player)
    {
        original(player);
        if (Local(player))
            Guard.Run("Post-update", () =>
            {
                PlayerFeatures.PostUpdate(player);
                Stats.Update(player);
                ShotPreview.Update(player);
            });
    }

    /// <summary>
    /// Auto fishing presses the use control before the item check reads it.
    /// </summary>
    private static bool PreItemCheck(Func<Player, bool> original, Player player)
    {
        if (Local(player))
            Guard.Run("Pre-item-check", () => AutoFishing.PreItemCheck(player));
        return original(player);
    }

    /// <summary>
    /// Sandbox runs call this method too, so they pass straight through: their shots are neither
    /// recorded nor aimed. An aim override moves the mouse onto its target for this shot only.
    /// </summary>
    private static void Shoot(Action<Player, int, Item, int> original, Player player, int i, Item item, int weaponDamage)
    {
        if (Sandbox.Active || !Local(player))
        {
            original(player, i, item, weaponDamage);
            return;
        }
        Guard.Run("Record shot", () => Ballistics.RecordShot(item.shoot, item.shootSpeed));
        if (!AimOverride.Take(out Vector2 target))
        {
            original(player, i, item, weaponDamage);
            return;
        }
        var mouse = GameMouse.Save();
        GameMouse.PointAt(target);
        try
        {
            original(player, i, item, weaponDamage);
        }
        finally
        {
            GameMouse.Restore(mouse);
        }
    }

    /// <summary>
    /// The combat text for the hit is created inside the strike, so Recolor sees this hit's class.
    /// </summary>
    private static int StrikeNPC(Func<NPC, NPC.HitInfo, bool, bool, int> original, NPC npc, NPC.HitInfo hit,
        bool fromNet, bool noPlayerInteraction)
    {
        if (!Plugin.Active)
            return original(npc, hit, fromNet, noPlayerInteraction);
        DamageNumbers.Current = DamageNumbers.Of(hit.DamageType);
        try
        {
            return original(npc, hit, fromNet, noPlayerInteraction);
        }
        finally
        {
            DamageNumbers.Current = DamageKind.None;
        }
    }

    private static int NewText(Func<Rectangle, Color, string, bool, bool, int> original, Rectangle location, Color color,
        string text, bool dramatic, bool dot) =>
        original(location, Plugin.Active ? DamageNumbers.Recolor(color) ?? color : color, text, dramatic, dot);

    private static void ModifyInterfaceLayers(Action<List<GameInterfaceLayer>> original, List<GameInterfaceLayer> layers)
    {
        original(layers);
        if (Plugin.Active)
            InterfaceLayers.AddTo(layers);
    }
}
