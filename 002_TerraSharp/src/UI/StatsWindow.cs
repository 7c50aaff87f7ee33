/*
 * Frameless overlay drawing one row per stat enabled in Settings.StatLines, in the order of Lines,
 * with the label on the left, the formatted value on the right and an optional item icon. Its
 * height is recomputed from the drawn rows every frame. Values come from the Stats counters and
 * live fields of the local player; the window is movable only while the menu is open.
 */
using System;
using Microsoft.Xna.Framework;
using TerraSharp.Core;
using TerraSharp.Features;
using Terraria;

namespace TerraSharp.UI;

/// <summary>
/// Compact, frameless overlay listing the selected combat and survival stats,
/// with an icon beside each row. While the menu is open it can be moved.
/// </summary>
public sealed class StatsWindow : Window
{
    // (StatLine, label, item id).
    public static readonly (StatLine Line, string Name, int Icon)[] Lines =
    {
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
    };

    private const int PanelWidth = 240;
    private const int RowHeight = 24;
    private const int IconSize = 20;
    private const float TextScale = 0.8f;
    private const float MilesPerHour = 5.1136365f;

    public StatsWindow() : base("stats", "", new Vector2(20, 280), PanelWidth, 24)
    {
    }

    /// <summary>
    /// Visibility lives in Settings.ShowStats, so changing that setting elsewhere shows or hides
    /// the window.
    /// </summary>
    public override bool Open { get => Settings.ShowStats; set => Settings.ShowStats = value; }

    public override bool Frameless => true;

    /// <summary>Editable only while the menu is open; in-world it just shows.</summary>
    public override bool Interactive => WindowManager.Menu.Open && !Main.gameMenu;

    public override void DrawBody(Rectangle body)
    {
        // Draws nothing while Main.gameMenu is set.
        if (Main.gameMenu)
        {
            return;
        }

        if (Interactive)
        {
            // Editing cue: yellow outline when hovered, faint white otherwise.
            Render.Outline(Widgets.SpriteBatch, body, Widgets.Hot(body) ? Widgets.Yellow * 0.6f : Color.White * 0.2f);
        }

        Player player = Main.LocalPlayer;
        int y = body.Y;
        int rows = 0;
        foreach ((StatLine line, string name, int icon) in Lines)
        {
            if ((Settings.StatLines & line) == 0)
            {
                continue;
            }

            Rectangle row = new(body.X, y, body.Width, RowHeight);
            Row(row, name, Value(line, player), Settings.StatIcons ? icon : null);
            y += RowHeight;
            rows++;
        }

        // At least one row high, so an empty selection keeps a 24px body.
        Height = Math.Max(1, rows) * RowHeight;
    }

    private static string Value(StatLine line, Player player)
    {
        // Examples: endurance 0.25 shows "25%", lifeRegen 7 shows "3.5/s", damage 1234567 shows
        // "1,234,567" with the current culture's separator; crit shows "-" when the held item
        // deals no damage.
        return line switch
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
            StatLine.Defense => $"{player.statDefense}",
            StatLine.DamageReduction => $"{player.endurance:0%}",
            StatLine.Crit => player.HeldItem.damage > 0 ? $"{player.GetWeaponCrit(player.HeldItem)}%" : "-",
            StatLine.LifeRegen => $"{player.lifeRegen / 2f:0.#}/s",
            StatLine.Speed => $"{player.velocity.Length() * MilesPerHour:0} mph",
            StatLine.Luck => $"{player.luck:0.00}",
            _ => "",
        };
    }

    private static string SessionTime()
    {
        // Ticks divided by 60 are read as seconds and hours do not wrap at 24. Example: 225000
        // gives 3750 s, shown 1:02:30.
        TimeSpan time = TimeSpan.FromSeconds(Stats.Ticks / 60);
        return $"{(int)time.TotalHours}:{time.Minutes:00}:{time.Seconds:00}";
    }

    private static int Sentries(Player player)
    {
        int count = 0;
        // Scans the whole projectile array for active sentries owned by this player.
        for (int i = 0; i < Main.maxProjectiles; i++)
        {
            Terraria.Projectile p = Main.projectile[i];
            if (p is { active: true, sentry: true } && p.owner == player.whoAmI)
            {
                count++;
            }
        }
        return count;
    }

    private static void Row(Rectangle row, string label, string value, int? icon)
    {
        int x = row.X;
        if (icon.HasValue)
        {
            Render.Item(Widgets.SpriteBatch, icon.Value,
                new Rectangle(row.X, row.Y + (row.Height - IconSize) / 2, IconSize, IconSize));
            // Label moves past the 20px icon plus a 6px gap.
            x += 26;
        }

        Render.TextMid(Widgets.SpriteBatch, label, new Rectangle(x, row.Y, row.Right - x, row.Height),
            Widgets.Dim, TextScale);
        // Right-aligned over the full row, so a long label can run under the value.
        Render.TextRight(Widgets.SpriteBatch, value, row, Color.White, TextScale);
    }
}
