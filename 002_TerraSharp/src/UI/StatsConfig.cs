/*
 * Popup that toggles the overlay's icon setting and each StatLine flag in Settings.StatLines, one
 * row per StatsWindow.Lines entry, and offers a button resetting collected stats. ShowBeside
 * places it right of another rectangle before showing it.
 */
using Microsoft.Xna.Framework;
using TerraSharp.Core;

namespace TerraSharp.UI;

/// <summary>Chooses which stats the overlay shows. Opens next to the menu.</summary>
public sealed class StatsConfig : Window
{
    private const int RowHeight = 30;

    public StatsConfig() : base("statsConfig", "Stats Overlay", Vector2.Zero, 300, 640)
    {
    }

    public override bool Popup => true;

    public void ShowBeside(Rectangle anchor)
    {
        // 8px right of the anchor, tops aligned.
        Pos = new Vector2(anchor.Right + 8, anchor.Y);
        WindowManager.Show(this);
    }

    public override void DrawBody(Rectangle body)
    {
        int y = body.Y;

        Render.TextMid(Widgets.SpriteBatch, "Drag the overlay while the menu is open.",
            new Rectangle(body.X + 2, y, body.Width, 22), Widgets.Dim * 0.8f, 0.7f);
        y += 26;

        Settings.StatIcons = Widgets.ToggleRow(new Rectangle(body.X, y, body.Width, 28), "Icons", Settings.StatIcons);
        y += RowHeight;
        Widgets.Separator(body.X, y + 2, body.Width);
        y += 10;

        foreach ((StatLine line, string name, int _) in StatsWindow.Lines)
        {
            bool on = (Settings.StatLines & line) != 0;
            bool next = Widgets.ToggleRow(new Rectangle(body.X, y, body.Width, 28), name, on);
            // Sets or clears only this row's flag.
            Settings.StatLines = next ? Settings.StatLines | line : Settings.StatLines & ~line;
            y += RowHeight;
        }

        // Pinned to the body's bottom edge, not placed after the last row.
        Rectangle reset = new(body.X, body.Bottom - 32, body.Width, 32);
        if (Widgets.Button(reset, "Reset Stats", false, 0.82f, true))
        {
            Features.Stats.Reset();
        }
        if (Widgets.Hot(reset))
        {
            Widgets.Tooltip = "Clears damage, kills, deaths and session time.";
        }
    }
}
