/*
 * Shows the item grid and spawns the clicked item for the local player: a full stack, or one with
 * Shift held. The stack size comes from the type's content sample, and the item goes through the
 * player's own QuickSpawnItem, so it lands in the inventory as a picked-up item would. A hint line
 * under the grid says what a click does.
 */
using Microsoft.Xna.Framework;
using Terraria;
using Terraria.ID;

namespace TerraSharp.UI;

/// <summary>Every item in the game, by Journey Mode category: click one to get it.</summary>
public sealed class ItemBrowser : ItemGrid
{
    public ItemBrowser() : base("items", "Item Browser", new Vector2(640, 110)) { }

    protected override void DrawContent(Rectangle body)
    {
        // The grid stops 30 px above the bottom to leave the row where the hint text is drawn.
        DrawSearchGrid(body, body.Y, body.Bottom - 30);
        Render.TextMid(Widgets.SpriteBatch, "Click: spawn a full stack   Shift click: spawn one", new Rectangle(body.X + 4, body.Bottom - 26, body.Width, 26), Widgets.Dim, 0.72f);
    }

    protected override void DrawSlot(int type, Rectangle bounds, bool hot)
    {
        DrawItem(type, bounds, hot);
        if (!hot || !Widgets.Click)
        {
            return;
        }

        // A type without a sample counts as unstackable, so a click still gives one.
        int stack = Widgets.Shift ? 1 : ContentSamples.ItemsByType.TryGetValue(type, out var sample) ? sample.maxStack : 1;
        Player player = Main.LocalPlayer;
        player.QuickSpawnItem(player.GetSource_GiftOrReward(), type, stack);
        Widgets.Sound(SoundID.MenuTick);
    }
}
