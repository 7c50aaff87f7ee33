/*
 * Shows the item that ItemFeatures edits, the one on the cursor or else the selected hotbar slot,
 * with its icon, name, stack and damage, and two buttons that fill the stack or copy the item into
 * a free inventory slot. The target is read afresh every frame, so picking up another item or
 * scrolling the hotbar switches what the window shows. With no target it says how to get one, and
 * on the title screen it only says to enter a world.
 */
using Microsoft.Xna.Framework;
using Terraria;
using TerraSharp.Features;

namespace TerraSharp.UI;

/// <summary>Max out or duplicate the held item.</summary>
public sealed class ItemEditor : Window
{
    private const int SlotSize = 52;
    private const int LineHeight = 20;

    public ItemEditor() : base("editor", "Item Editor", new Vector2(1190, 130), 320, 196) { }

    public override void DrawBody(Rectangle body)
    {
        if (Main.gameMenu)
        {
            Render.TextCentered(Widgets.SpriteBatch, "Enter a world to use this.", body, Widgets.Dim, 0.9f);
            return;
        }

        Item item = ItemFeatures.EditTarget;
        var slot = new Rectangle(body.X, body.Y, SlotSize, SlotSize);
        Widgets.Slot(slot, false);
        var text = new Rectangle(slot.Right + 12, body.Y, body.Right - slot.Right - 12, LineHeight);
        if (item.type == 0)
        {
            Render.TextMid(Widgets.SpriteBatch, "Nothing to edit.", text, Color.White, 0.85f);
            text.Y += LineHeight + 4;
            Render.TextMid(Widgets.SpriteBatch, "Hold an item on the cursor,", text, Widgets.Dim, 0.72f);
            text.Y += LineHeight;
            Render.TextMid(Widgets.SpriteBatch, "or select a hotbar slot with one.", text, Widgets.Dim, 0.72f);
            return;
        }

        // The icon is inset 8 px on each side, like the browsers' slots.
        Render.Item(Widgets.SpriteBatch, item.type, new Rectangle(slot.X + 8, slot.Y + 8, SlotSize - 16, SlotSize - 16));
        Render.TextMid(Widgets.SpriteBatch, Render.Ellipsize(Lang.GetItemNameValue(item.type), 0.85f, text.Width), text, Color.White, 0.85f);
        text.Y += LineHeight + 4;
        Render.TextMid(Widgets.SpriteBatch, $"Stack {item.stack} of {item.maxStack}", text, item.stack >= item.maxStack ? Widgets.On : Widgets.Dim, 0.75f);
        text.Y += LineHeight;
        Render.TextMid(Widgets.SpriteBatch, item.damage > 0 ? $"Damage {item.damage}" : "No damage", text, Widgets.Dim, 0.75f);

        // Which slot is edited: the cursor item wins over the hotbar.
        var hint = new Rectangle(body.X + 2, slot.Bottom + 8, body.Width, LineHeight);
        Render.TextMid(Widgets.SpriteBatch, Main.mouseItem.type == 0 ? "Editing the selected hotbar slot" : "Editing the item on the cursor", hint, Widgets.Dim * 0.8f, 0.7f);

        // Two buttons share the bottom row with a 6 px gap between them. Both stay enabled, since a
        // disabled button would claim the action needs a world; on a full stack Max Stack does
        // nothing.
        int width = (body.Width - 6) / 2;
        var button = new Rectangle(body.X, body.Bottom - 32, width, 32);
        if (Widgets.Button(button, "Max Stack", false, 0.82f))
        {
            ItemFeatures.MaxStack();
        }
        button.X += width + 6;
        if (Widgets.Button(button, "Duplicate", false, 0.82f))
        {
            ItemFeatures.Duplicate();
        }
    }
}
