/*
 * A popup placed beside an anchor rectangle that toggles the overlay's icons and each of its stat
 * lines, writing straight into Settings. A button at the bottom resets the session counters.
 */
using Microsoft.Xna.Framework;
using TerraSharp.Core;

namespace TerraSharp.UI;

/// <summary>What the overlay shows and how it is presented.</summary>
public sealed class StatsConfig : Window
{
    const int RowHeight = 30;

    public StatsConfig() : base("statsConfig", "Stats Overlay", Vector2.Zero, 300, 640) { }

    public override bool Popup => true;

    public void ShowBeside(Rectangle anchor)
    {
        Pos = new Vector2(anchor.Right + 8, anchor.Y);
        WindowManager.Show(this);
    }

    public override void DrawBody(Rectangle body)
    {
        int y = body.Y;

        Render.TextMid(Widgets.SpriteBatch, "Drag the overlay while the menu is open.", new Rectangle(body.X + 2, y, body.Width, 22), Widgets.Dim * 0.8f, 0.7f);
        y += 26;

        Settings.StatIcons = Widgets.ToggleRow(new Rectangle(body.X, y, body.Width, 28), "Icons", Settings.StatIcons);
        y += RowHeight;
        Widgets.Separator(body.X, y + 2, body.Width);
        y += 10;

        foreach ((StatLine line, string label, int icon) in StatsWindow.Lines)
        {
            // Each row sets or clears only its own bit in the StatLines flags, leaving the others
            // as they were.
            Settings.StatLines = Widgets.ToggleRow(new Rectangle(body.X, y, body.Width, 28), label, (Settings.StatLines & line) != 0)
                ? Settings.StatLines | line
                : Settings.StatLines & ~line;
            y += RowHeight;
        }

        if (Widgets.Button(new Rectangle(body.X, body.Bottom - 32, body.Width, 32), "Reset Stats", false, 0.82f, true))
        {
            Features.Stats.Reset();
        }

        // Uses the same rectangle as the button, so hovering the button shows this tooltip.
        if (Widgets.Hot(new Rectangle(body.X, body.Bottom - 32, body.Width, 32)))
        {
            Widgets.Tooltip = "Clears damage, kills, deaths and session time.";
        }
    }
}
