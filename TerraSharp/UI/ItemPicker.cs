/*
 * Shows the item grid with a toggled multi-selection held as a set of item types. Clicking a
 * hovered slot adds its type or removes it. The footer shows the selection count and a Clear
 * button. Every change to the set is followed by Index.Refresh.
 */
using System.Collections.Generic;
using Microsoft.Xna.Framework;
using Terraria;
using Terraria.ID;

namespace TerraSharp.UI;

/// <summary>
/// Grid of item icons with a Journey-mode-style category list. Selection toggles, so any
/// number of items can be picked.
/// </summary>
public sealed class ItemPicker : ItemGrid
{
    private HashSet<int> _selected;

    public ItemPicker(string id, string title, Vector2 position, HashSet<int> selected) : base(id, title, position)
    {
        _selected = selected;
    }

    protected override void DrawContent(Rectangle body)
    {
        // The grid stops 40 pixels above the bottom of the body, leaving room for the 32-pixel
        // footer placed 34 pixels up.
        DrawSearchGrid(body, body.Y, body.Bottom - 40);

        var footer = new Rectangle(body.X + 4, body.Bottom - 34, body.Width - 4, 32);
        Render.TextMid(Widgets.SpriteBatch, $"{_selected.Count} selected   Click: add or remove", footer, Widgets.Dim, 0.72f);

        // Clear empties the whole selection in one step.
        if (Widgets.Button(new Rectangle(footer.Right - 100, footer.Y + 1, 100, 30), "Clear", scale: 0.8f))
        {
            _selected.Clear();
            Index.Refresh();
        }
    }

    protected override void DrawSlot(int type, Rectangle bounds, bool hot)
    {
        DrawItem(type, bounds, hot, _selected.Contains(type));

        // Acts only when this slot is both hovered and clicked in this frame.
        if (!hot || !Widgets.Click)
        {
            return;
        }

        // Remove() doubles as the "was it there" test; only add when it wasn't.
        if (!_selected.Remove(type))
        {
            _selected.Add(type);
        }

        // Runs after either an add or a remove.
        Index.Refresh();
        Widgets.Sound(SoundID.MenuTick);
    }
}
