/*
 * Draws the frameless stats overlay. For every line enabled in Settings it draws a row with an
 * optional item icon, a dim label and a right-aligned value, then sets its own height to fit the
 * rows shown. The Lines table fixes the row order and is also what the settings popup walks, so
 * each entry yields both a row and a toggle. Values are read fresh every frame from the session
 * counters in Stats and from the local player.
 */
using System;
using System.Linq;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;
using Terraria;
using TerraSharp.Core;
using TerraSharp.Features;

namespace TerraSharp.UI;

/// <summary>The stats overlay: combat stats as an icon, a number and a label on a clean line.</summary>
public sealed class StatsWindow : Window
{
    const int PanelWidth = 240;
    const int RowHeight = 24;
    const int IconSize = 20;
    const float TextScale = 0.8f;
    const float MilesPerHour = 5.1136365f;

    public StatsWindow() : base("stats", "", new Vector2(20f, 280f), PanelWidth, RowHeight) { }

    /// <summary>
    /// Visibility lives in Settings.ShowStats rather than in the window.
    /// </summary>
    public override bool Open { get => Settings.ShowStats; set => Settings.ShowStats = value; }
    public override bool Frameless => true;
    /// <summary>
    /// The overlay can be dragged only while the menu is open and a world is loaded.
    /// </summary>
    public override bool Interactive => WindowManager.Menu.Open && !Main.gameMenu;

    public static readonly (StatLine Line, string Label, int Icon)[] Lines =
    [
        (StatLine.Dps, "DPS", 3119),
        (StatLine.PeakDps, "Peak DPS", 1301),
        (StatLine.Damage, "Damage dealt", 490),
        (StatLine.BestHit, "Best hit", 935),
        (StatLine.Kills, "Kills", 3095),
        (StatLine.Time, "Session time", 17),
        (StatLine.Deaths, "Deaths", 321),
        (StatLine.Minions, "Minions", 1309),
        (StatLine.Sentries, "Sentries", 2366),
        (StatLine.Defense, "Defense", 156),
        (StatLine.DamageReduction, "Damage reduction", 3224),
        (StatLine.Crit, "Critical chance", 1248),
        (StatLine.LifeRegen, "Life regen", 49),
        (StatLine.Speed, "Speed", 3099),
        (StatLine.Luck, "Luck", 4478),
    ];

    public override void DrawBody(Rectangle body)
    {
        // Nothing is drawn on the title menu.
        if (Main.gameMenu)
        {
            return;
        }

        if (Interactive)
        {
            // The outline appears only while the overlay can be moved, turning yellow under the
            // pointer.
            Render.Outline(Widgets.SpriteBatch, body, Widgets.Hot(body) ? Widgets.Yellow * 0.6f : Color.White * 0.2f);
        }

        Player player = Main.LocalPlayer;
        int y = body.Y;
        int rows = 0;
        foreach ((StatLine line, string label, int icon) in Lines)
        {
            if ((Settings.StatLines & line) == 0)
            {
                continue;
            }

            Rectangle row = new(body.X, y, body.Width, RowHeight);
            Row(row, label, Value(line, player), Settings.StatIcons ? icon : null);
            y += RowHeight;
            rows++;
        }

        // Never below one row, so hiding every line still leaves a 24 px box to grab.
        Height = Math.Max(1, rows) * RowHeight;
    }

    /// <summary>
    /// Minions shows fractional slots to one place, e.g. 2.5 / 3. Life regen is halved, so 8 shows
    /// as 4/s. Crit shows "-" when the held item deals no damage.
    /// </summary>
    static string Value(StatLine line, Player player) => line switch
    {
        StatLine.Dps => $"{Stats.Dps:0}",
        StatLine.PeakDps => $"{Stats.PeakDps:0}",
        StatLine.Damage => $"{Stats.Damage:N0}",
        StatLine.BestHit => $"{Stats.BestHit:N0}",
        StatLine.Kills => $"{Stats.Kills:N0}",
        StatLine.Time => SessionTime(),
        StatLine.Deaths => $"{Stats.Deaths}",
        StatLine.Minions => $"{player.slotsMinions:0.#} / {player.maxMinions}",
        StatLine.Sentries => $"{Sentries(player)} / {player.maxTurrets}",
        StatLine.Defense => $"{(int)player.statDefense}",
        StatLine.DamageReduction => $"{player.endurance:0%}",
        StatLine.Crit => player.HeldItem.damage > 0 ? $"{player.GetWeaponCrit(player.HeldItem)}%" : "-",
        StatLine.LifeRegen => $"{player.lifeRegen / 2f:0.#}/s",
        StatLine.Speed => $"{player.velocity.Length() * MilesPerHour:0} mph",
        StatLine.Luck => $"{player.luck:0.00}",
        _ => "",
    };

    static string SessionTime()
    {
        // Ticks divided by 60 are taken as seconds; 3750 s formats as 1:02:30, and hours keep
        // counting past 24.
        TimeSpan span = TimeSpan.FromSeconds(Stats.Ticks / 60);
        return $"{(int)span.TotalHours}:{span.Minutes:00}:{span.Seconds:00}";
    }

    static int Sentries(Player player)
    {
        int count = 0;
        // Every projectile slot is scanned, counting active sentries owned by this player.
        for (int i = 0; i < Main.maxProjectiles; i++)
        {
            Terraria.Projectile projectile = Main.projectile[i];
            if (projectile is not null && projectile.active && projectile.sentry && projectile.owner == player.whoAmI)
            {
                count++;
            }
        }

        return count;
    }

    static void Row(Rectangle row, string label, string value, int? icon)
    {
        int left = row.X;
        if (icon is int id)
        {
            Render.Item(Widgets.SpriteBatch, id, new Rectangle(row.X, row.Y + (row.Height - IconSize) / 2, IconSize, IconSize));
            // The label starts after the icon plus a 6 px gap.
            left += IconSize + 6;
        }

        Render.TextMid(Widgets.SpriteBatch, label, new Rectangle(left, row.Y, row.Right - left, row.Height), Widgets.Dim, TextScale);
        Render.TextRight(Widgets.SpriteBatch, value, row, Color.White, TextScale);
    }
}
