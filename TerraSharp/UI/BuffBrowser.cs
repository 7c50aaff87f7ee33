/*
 * Lists every buff id in a searchable grid filtered by category, with a strip of the local
 * player's active buffs above it and a duration slider below. DrawContent lays out these three
 * parts from top to bottom on every frame. DrawActive reads the player's buffType and buffTime
 * arrays directly and removes a buff when it is clicked, while DrawSlot applies a buff through
 * PlayerFeatures.AddBuff. The slider stores whole minutes from 1 to 60 in Settings.BuffMinutes.
 */
using System;
using System.Collections.Generic;
using System.Text;
using Microsoft.Xna.Framework;
using Terraria;
using Terraria.ID;
using Terraria.ModLoader;
using TerraSharp.Core;
using TerraSharp.Features;

namespace TerraSharp.UI;

/// <summary>Browses every buff, pet, and mount: click a tile to apply it.</summary>
public sealed class BuffBrowser : GridBrowser {
    private const string DurationSlider = "buffDuration";

    /// <summary>
    /// A type can fall into several categories, because Debuffs, Pets and Mounts each test a single
    /// property; only Buffs excludes anything that is a debuff, a pet or a mount.
    /// </summary>
    private static readonly BrowserCategory[] Categories = {
        new("All", _ => true),
        new("Buffs", type => !Main.debuff[type] && !IsPet(type) && !IsMount(type)),
        new("Debuffs", type => Main.debuff[type]),
        new("Pets", IsPet),
        new("Mounts", IsMount)
    };

    // The buffs that mounts apply, gathered once.
    private static HashSet<int> _mountBuffs;

    /// <summary>
    /// The search index covers the ids counted by BuffLoader.BuffCount, named by Lang.GetBuffName,
    /// and the browser offers no sort orders.
    /// </summary>
    public BuffBrowser() : base("buffs", "Buff Browser", new Vector2(660, 160), 480, 574,
        "Search buffs by name or ID", "buffs", new IdIndex(() => BuffCount, Lang.GetBuffName), Categories, Array.Empty<BrowserSort>()) { }

    private static int BuffCount => BuffLoader.BuffCount;

    private static bool IsPet(int type) => Main.vanityPet[type] || Main.lightPet[type];

    private static bool IsMount(int type) {
        // The set is built on the first call and never rebuilt; each mount's buff and its
        // extraBuff both count as mount buffs, and null entries in Mount.mounts are skipped.
        if (_mountBuffs == null) {
            _mountBuffs = new HashSet<int>();
            foreach (Mount.MountData mount in Mount.mounts)
                if (mount != null) _mountBuffs.UnionWith(new[] { mount.buff, mount.extraBuff });
        }
        return _mountBuffs.Contains(type);
    }

    /// <summary>
    /// Null when BuffLoader.GetBuff returns no mod buff for the type.
    /// </summary>
    protected override string ModOf(int type) => BuffLoader.GetBuff(type)?.Mod.DisplayNameClean;

    /// <summary>A buff's duration in its largest whole unit.</summary>
    public static string FormatTime(int ticks) {
        // Integer division truncates at each step, so 5400 ticks is 90 seconds and shows as 1m,
        // 216000 ticks shows as 1h, and fewer than 60 ticks shows as 0s.
        int seconds = ticks / 60;
        if (seconds >= 3600) return $"{seconds / 3600}h";
        return seconds >= 60 ? $"{seconds / 60}m" : $"{seconds}s";
    }

    protected override void DrawContent(Rectangle body) {
        int top = body.Y + 28;
        Widgets.Text("Active", new Vector2(body.X + 2, body.Y + 2), Widgets.Header, 0.85f);
        DrawActive(body, top);
        DrawSearchGrid(body, top + 44, body.Bottom - 40);

        Rectangle durationRow = new(body.X + 2, body.Bottom - 34, body.Width - 4, 30);
        // The label stays highlighted while its slider is being dragged, even after the mouse
        // leaves the row.
        bool hot = Widgets.Hot(durationRow) || Widgets.ActiveSlider == DurationSlider;
        Render.TextMid(Widgets.SpriteBatch, $"Duration: {(int)Settings.BuffMinutes} min", durationRow, hot ? Widgets.Yellow : Color.White, 0.85f);
        // Rounding keeps the setting on whole minutes, so the int cast in the label matches the
        // stored value.
        Settings.BuffMinutes = (float)Math.Round(Widgets.ValueBar(DurationSlider, durationRow, Settings.BuffMinutes, 1, 60, 10));
    }

    /// <summary>The buffs active on the player, with the time left on each; clicking one removes it.</summary>
    private void DrawActive(Rectangle body, int y) {
        Player player = Main.LocalPlayer;
        int x = body.X;
        bool any = false;
        for (int i = 0; i < player.buffType.Length; i++) {
            int type = player.buffType[i];
            // Empty slots hold type 0, and a slot with no time left is skipped as well.
            if (type <= 0 || player.buffTime[i] <= 0) continue;
            any = true;
            // any is set before the width check, so buffs that overflow the strip still suppress
            // the empty message; tiles are 36 pixels wide and placed 40 pixels apart.
            if (x + 36 > body.Right) break;
            Rectangle bounds = new(x, y, 36, 36);
            bool hot = Widgets.Hot(bounds);
            Widgets.Slot(bounds, hot, false, "InventoryBack");
            Widgets.Icon(GameTextures.Get("Buff", type), new Rectangle(bounds.X + 4, bounds.Y + 4, 28, 28));
            if (!Main.buffNoTimeDisplay[type])
                Render.TextCentered(Widgets.SpriteBatch, FormatTime(player.buffTime[i]), new Rectangle(bounds.X, bounds.Bottom - 12, bounds.Width, 14), Color.White, 0.6f);
            if (hot) {
                Widgets.Tooltip = Index.Name(type) + "\n" + Lang.GetBuffDescription(type) + "\nClick to remove";
                if (Widgets.Click) {
                    player.DelBuff(i);
                    Widgets.Sound(SoundID.MenuTick);
                    break;  // The remaining slots shifted down
                }
            }
            x += 40;
        }
        if (!any)
            Render.TextMid(Widgets.SpriteBatch, "No active buffs", new Rectangle(body.X + 2, y, body.Width, 36), Widgets.Dim * 0.8f, 0.8f);
    }

    protected override void DrawSlot(int type, Rectangle bounds, bool hot) {
        // The tile is marked active when its type appears in any of the player's buff slots.
        bool active = Array.IndexOf(Main.LocalPlayer.buffType, type) >= 0;
        Widgets.Slot(bounds, hot, active, "InventoryBack");
        Widgets.Icon(GameTextures.Get("Buff", type), new Rectangle(bounds.X + 6, bounds.Y + 6, bounds.Width - 12, bounds.Height - 12));
        if (!hot) return;

        // The tooltip shows the name, then the description, then a line such as "Buff #id   Click
        // to apply".
        StringBuilder builder = new();
        builder.Append(Index.Name(type));
        string kind = Main.debuff[type] ? "Debuff" : "Buff";
        builder.Append('\n');
        builder.Append(Lang.GetBuffDescription(type));
        builder.Append('\n');
        builder.Append(kind);
        builder.Append(" #");
        builder.Append(type);
        builder.Append("   Click to apply");

        Widgets.Tooltip = builder.ToString();
        if (Widgets.Click) {
            PlayerFeatures.AddBuff(type);
            Widgets.Sound(SoundID.MenuTick);
        }
    }
}
