/*
 * Shows the local player's active buffs in a row, each with time left, and removes one on click.
 * Below that is a searchable, category-filtered grid of every buff, where a click applies that
 * buff. At the bottom, a slider sets the length in minutes, stored in Settings.BuffMinutes, that
 * applying a buff reads. Icons come from GameTextures by atlas name and buff ID.
 */
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;
using Terraria;
using Terraria.ID;
using TerraSharp.Core;
using TerraSharp.Features;

namespace TerraSharp.UI;

/// <summary>
/// Browser for buffs: active buffs at the top with time remaining, and a grid of
/// every buff to apply with a configurable duration.
/// </summary>
public sealed class BuffBrowser : GridBrowser
{
    const string DurationSlider = "buffDuration";

    /// <summary>
    /// The filters overlap: a pet debuff appears under both Debuffs and Pets. Buffs keeps only what
    /// is none of debuff, pet or mount.
    /// </summary>
    static readonly BrowserCategory[] Categories =
    [
        new("All", _ => true),
        new("Buffs", type => !Main.debuff[type] && !IsPet(type) && !IsMount(type)),
        new("Debuffs", type => Main.debuff[type]),
        new("Pets", IsPet),
        new("Mounts", IsMount),
    ];

    public BuffBrowser() : base("buffs", "Buff Browser", new Vector2(660, 160), 480, 574, "Search buffs by name or ID",
        "buffs", new IdIndex(() => BuffCount, Lang.GetBuffName), Categories, [])
    { }

    static int BuffCount => BuffID.Count;

    /// <summary>
    /// Vanity and light pets both count as pets.
    /// </summary>
    static bool IsPet(int type) => Main.vanityPet[type] || Main.lightPet[type];

    /// <summary>
    /// A buff counts as a mount when its MountType entry is zero or more.
    /// </summary>
    static bool IsMount(int type) => BuffID.Sets.MountType[type] >= 0;

    /// <summary>
    /// Dividing by 60 turns ticks into seconds, and each unit truncates rather than rounds: 5400
    /// ticks is 90 s and shows "1m", while 300000 ticks is 5000 s and shows "1h".
    /// </summary>
    public static string FormatTime(int ticks)
    {
        var seconds = ticks / 60;
        if (seconds < 3600)
            return seconds < 60 ? $"{seconds}s" : $"{seconds / 60}m";
        return $"{seconds / 3600}h";
    }

    protected override void DrawContent(Rectangle body)
    {
        // Vertical layout: a header strip, the 36 px active row at Y+28, the grid from top+44 down
        // to 40 px above the bottom, and the duration bar in the last 34 px.
        var top = body.Y + 28;
        Widgets.Text("Active", new(body.X + 2, body.Y + 2), Widgets.Header, scale: 0.85f);
        DrawActive(body, top);

        DrawSearchGrid(body, top + 44, body.Bottom - 40);

        var duration = new Rectangle(body.X + 2, body.Bottom - 34, body.Width - 4, 30);
        // The label stays highlighted while the slider is being dragged, even after the cursor
        // leaves the bar.
        var hot = Widgets.Hot(duration) || Widgets.ActiveSlider == DurationSlider;
        Render.TextMid(Widgets.SpriteBatch, $"Duration: {(int)Settings.BuffMinutes} min",
            duration, hot ? Widgets.Yellow : Color.White, 0.85f);
        // Rounding keeps the stored length to whole minutes between 1 and 60.
        Settings.BuffMinutes = (float)System.Math.Round(
            Widgets.ValueBar(DurationSlider, duration, Settings.BuffMinutes, 1, 60, 10));
    }

    void DrawActive(Rectangle body, int y)
    {
        var player = Main.LocalPlayer;
        var x = body.X;
        var any = false;
        for (var i = 0; i < player.buffType.Length; i++)
        {
            var type = player.buffType[i];
            // Empty slots have a non-positive type or time and are skipped.
            if (type <= 0 || player.buffTime[i] <= 0)
                continue;
            // This is set before the width check, so a full row of buffs still suppresses the "No
            // active buffs" text.
            any = true;
            // Each slot is 36 px wide and the step is 40 px. A 200 px body fits slots at 0, 40,
            // 80, 120 and 160, and the rest are not drawn.
            if (x + 36 > body.Right)
                break;
            var slot = new Rectangle(x, y, 36, 36);
            var hot = Widgets.Hot(slot);
            Widgets.Slot(slot, hot, atlas: "InventoryBack");
            Widgets.Icon(GameTextures.Get("Buff", type), new(slot.X + 4, slot.Y + 4, 28, 28));
            if (!Main.buffNoTimeDisplay[type])
                Render.TextCentered(Widgets.SpriteBatch, FormatTime(player.buffTime[i]), new(slot.X, slot.Bottom - 12, slot.Width, 14), Color.White, 0.6f);
            if (hot)
            {
                Widgets.Tooltip = $"{Index.Name(type)}\n{Lang.GetBuffDescription(type)}\nClick to remove";
                if (Widgets.Click)
                {
                    player.DelBuff(i);
                    Widgets.Sound();
                    // Drawing of the row stops once a buff is removed, so the next frame redraws
                    // from the player's updated arrays.
                    break;
                }
            }
            x += 40;
        }
        if (!any)
            Render.TextMid(Widgets.SpriteBatch, "No active buffs", new(body.X + 2, y, body.Width, 36), Widgets.Dim * 0.8f, 0.8f);
    }

    protected override void DrawSlot(int type, Rectangle bounds, bool hot)
    {
        // A buff type counts as active when it appears anywhere in buffType, whatever its
        // remaining time.
        var active = System.Array.IndexOf(Main.LocalPlayer.buffType, type) >= 0;
        Widgets.Slot(bounds, hot, active, atlas: "InventoryBack");
        Widgets.Icon(GameTextures.Get("Buff", type), new(bounds.X + 6, bounds.Y + 6, bounds.Width - 12, bounds.Height - 12));
        if (!hot)
            return;
        var kind = Main.debuff[type] ? "Debuff" : "Buff";
        Widgets.Tooltip = $"{Index.Name(type)}\n{Lang.GetBuffDescription(type)}\n{kind} #{type}   Click to apply";
        if (!Widgets.Click)
            return;
        PlayerFeatures.AddBuff(type);
        Widgets.Sound();
    }
}
