/*
 * Draws a three-tab view of one player chosen by index. Inspect stores the index and shows the
 * window, and each DrawBody checks the player is still active, draws the tabs, then passes an
 * origin to the selected tab's method. Each tab method returns the pixel height it used, and
 * DrawBody turns that into Height, so the window resizes every frame. Every slot goes through
 * Slot, which draws the frame, the item or a faded placeholder, the stack count and the hover
 * tooltip.
 */
using Microsoft.Xna.Framework;
using Terraria;
using Terraria.UI;

namespace TerraSharp.UI
{
    // A read-only view of another player: equipment, inventory, buffs.
    public sealed class PlayerInspector : Window
    {
        /// <summary>
        /// Slots are 36 px wide and placed every 40 px, so a row of Columns slots spans 9 * 40 + 36
        /// = 396 px.
        /// </summary>
        private const int SlotSize = 36;
        private const int SlotStep = 40;
        private const int Columns = 10;
        private const int ContentTop = 40;
        private const int FrameHeight = 62;
        private const int LabelHeight = 20;
        private const int HeaderHeight = 20;
        private const int AccessoryIcon = 11;
        private const int VanityAccessoryIcon = 2;
        private const int DyeIcon = 1;

        private static readonly int[] ArmorIcons = { 0, 6, 12 };
        private static readonly int[] VanityArmorIcons = { 3, 9, 15 };
        /// <summary>
        /// MiscIcons and MiscLabels are indexed by misc slot number, so their order must match
        /// player.miscEquips.
        /// </summary>
        private static readonly int[] MiscIcons = { 4, 13, 7, 10, 17 };
        private static readonly string[] ArmorLabels = { "Head", "Body", "Legs" };
        private static readonly string[] MiscLabels = { "Pet", "Light Pet", "Minecart", "Mount", "Hook" };

        private enum Tab { Equipment, Inventory, Buffs }

        private Tab _tab;

        /// <summary>
        /// Index into Main.player; -1 means nobody has been chosen yet.
        /// </summary>
        public int Target { get; private set; } = -1;

        public PlayerInspector() : base("inspect", "Inspect Player", new Vector2(700, 170), 470, 300)
        {
        }

        public override string Title
        {
            get
            {
                if (Target >= 0 && Main.player[Target] is { } player && player.active)
                {
                    return "Inspecting Player: " + player.name;
                }

                return base.Title;
            }
        }

        public void Inspect(int who)
        {
            Target = who;
            WindowManager.Show(this);
        }

        public override void DrawBody(Rectangle body)
        {
            // The stored index can outlive the player, so an inactive slot shows a notice instead
            // of the tabs.
            if (Target < 0 || Main.player[Target] is not { active: true } player)
            {
                Render.TextMid(Widgets.SpriteBatch, "Player left the world.",
                    new Rectangle(body.X + 2, body.Y, body.Width, 26), Widgets.Dim, 0.85f);
                return;
            }

            // The three tabs share the width minus two 6 px gaps; a 446 px body gives 144 px tabs
            // at offsets 0, 150 and 300.
            int tabWidth = (body.Width - 12) / 3;
            for (int i = 0; i < 3; i++)
            {
                var tab = new Rectangle(body.X + i * (tabWidth + 6), body.Y, tabWidth, 30);
                var id = (Tab)i;
                if (Widgets.Button(tab, id.ToString(), _tab == id, 0.82f))
                {
                    _tab = id;
                }
            }

            // Centres the 396 px slot grid, so a 446 px body leaves a 25 px margin on each side.
            int x = body.X + (body.Width - ((Columns - 1) * SlotStep + SlotSize)) / 2;
            int y = body.Y + LabelHeight * 2;

            int content = _tab switch
            {
                Tab.Equipment => DrawEquipment(player, body, y),
                Tab.Inventory => DrawInventory(player, x, y),
                _ => DrawBuffs(player, x, y, body),
            };

            // Height is recomputed from the drawn content every frame, so switching tabs resizes
            // the window.
            Height = FrameHeight + ContentTop + content;
        }

        /// <summary>
        /// Lays out usable equipment rows on the left (dye, vanity, equip) and misc rows on the
        /// right (dye, equip), with the preview and held item under the misc rows, and returns the
        /// taller side's height measured from y.
        /// </summary>
        private static int DrawEquipment(Player player, Rectangle body, int y)
        {
            const int leftLabelWidth = 48;
            const int rightLabelWidth = 64;
            const int previewWidth = 96;
            const int previewHeight = 110;
            int leftWidth = leftLabelWidth + 2 * SlotStep + SlotSize;
            int rightWidth = rightLabelWidth + SlotStep + SlotSize;
            // Centres both blocks plus a 40 px gap: 164 + 40 + 140 = 344 px.
            int left = body.X + (body.Width - leftWidth - 40 - rightWidth) / 2;
            int right = left + leftWidth + 40;
            int rowsY = y + LabelHeight;

            ColumnHeaders(left + leftLabelWidth, y, "Dye", "Vanity", "Equip");
            int rowCount = 0;
            for (int i = 0; i < Columns; i++)
            {
                // Skipped slots leave no hole, because rowCount rather than i sets each row's
                // position.
                if (!player.IsItemSlotUnlockedAndUsable(i))
                {
                    continue;
                }

                int rowY = rowsY + rowCount * SlotStep;
                rowCount++;
                // rowCount is already incremented here, so with all three armour rows drawn, the
                // row for i = 3 is labelled Acc 1.
                RowLabel(i < 3 ? ArmorLabels[i] : $"Acc {rowCount - 3}", left, rowY, leftLabelWidth);
                Slot(player.dye[i], left + leftLabelWidth, rowY, "InventoryBack12", DyeIcon);
                // The vanity item for slot i sits Columns places later in player.armor.
                Slot(player.armor[i + Columns], left + leftLabelWidth + SlotStep, rowY,
                    "InventoryBack8", i < 3 ? VanityArmorIcons[i] : VanityAccessoryIcon);
                Slot(player.armor[i], left + leftLabelWidth + 2 * SlotStep, rowY,
                    "InventoryBack3", i < 3 ? ArmorIcons[i] : AccessoryIcon);
            }

            ColumnHeaders(right + rightLabelWidth, y, "Dye", "Equip");
            for (int i = 0; i < player.miscEquips.Length; i++)
            {
                int rowY = rowsY + i * SlotStep;
                RowLabel(MiscLabels[i], right, rowY, rightLabelWidth);
                Slot(player.miscDyes[i], right + rightLabelWidth, rowY, "InventoryBack12", DyeIcon);
                Slot(player.miscEquips[i], right + rightLabelWidth + SlotStep, rowY,
                    "InventoryBack3", MiscIcons[i]);
            }

            int previewTop = rowsY + player.miscEquips.Length * SlotStep + 4;
            // The preview is at least 110 px tall but stretches to the bottom of the last
            // left-hand slot; with eight rows and five misc rows, (rowsY + 316) - (rowsY + 204) =
            // 112.
            var preview = new Rectangle(right, previewTop,
                previewWidth, System.Math.Max(previewHeight,
                    rowsY + rowCount * SlotStep - SlotStep + SlotSize - previewTop));
            Widgets.Panel(preview, Widgets.InnerBg);
            PlayerPortrait.Draw(player, preview);

            int heldX = right + rightWidth - SlotSize;
            Render.TextCenteredAt(Widgets.SpriteBatch, "Held", heldX + SlotSize / 2f,
                preview.Bottom - SlotSize - HeaderHeight, Widgets.Dim, 0.7f);
            Slot(player.HeldItem, heldX, preview.Bottom - SlotSize, "InventoryBack", selected: true);

            return System.Math.Max(LabelHeight + rowCount * SlotStep, preview.Bottom - y);
        }

        private static void ColumnHeaders(int x, int y, params string[] titles)
        {
            for (int i = 0; i < titles.Length; i++)
            {
                Render.TextCenteredAt(Widgets.SpriteBatch, titles[i],
                    x + i * SlotStep + SlotSize / 2f, y, Widgets.Dim, 0.7f);
            }
        }

        private static void RowLabel(string text, int x, int y, int width)
        {
            Render.TextMid(Widgets.SpriteBatch, text,
                new Rectangle(x, y, width, SlotSize), Widgets.Header, 0.75f);
        }

        private static int DrawInventory(Player player, int x, int y)
        {
            // Entries 0 to 49 fill five rows of ten, so entry 23 lands at column 3, row 2.
            for (int i = 0; i < 50; i++)
            {
                Slot(player.inventory[i], x + (i % Columns) * SlotStep, y + (i / Columns) * SlotStep,
                    selected: player.selectedItem == i);
            }

            for (int i = 0; i < Columns; i++)
            {
                // (i + 1) % Columns labels the first row 1 to 9, then 0.
                Render.Text(Widgets.SpriteBatch, ((i + 1) % Columns).ToString(),
                    new Vector2(x + i * SlotStep + 5, y + 2), Color.White, 0.6f);
            }

            // Two headers sit 6 px below the grid, each over four slots: entries 50 to 53 on the
            // left and 54 to 57 starting six steps to the right.
            int coinsY = y + 5 * SlotStep + 6;
            int ammoY = coinsY + LabelHeight;
            int groupWidth = 3 * SlotStep + SlotSize;
            int rightX = SlotStep * 6;
            Render.TextCenteredAt(Widgets.SpriteBatch, Lang.inter[26].Value,
                x + groupWidth / 2f, coinsY, Widgets.Header, 0.75f);
            Render.TextCenteredAt(Widgets.SpriteBatch, Lang.inter[27].Value,
                x + rightX + groupWidth / 2f, coinsY, Widgets.Header, 0.75f);

            for (int i = 0; i < 4; i++)
            {
                Slot(player.inventory[50 + i], x + i * SlotStep, ammoY);
            }

            for (int i = 0; i < 4; i++)
            {
                Slot(player.inventory[54 + i], x + rightX + i * SlotStep, ammoY);
            }

            // Height traced: 5 * 40 + 6 + 20 + 40 = 266 px.
            return ammoY + SlotStep - y;
        }

        private static int DrawBuffs(Player player, int x, int y, Rectangle body)
        {
            int count = 0;
            // Entries with type 0 or less are skipped, and count advances only for drawn buffs, so
            // icons pack without gaps.
            for (int i = 0; i < player.buffType.Length; i++)
            {
                int type = player.buffType[i];
                if (type <= 0)
                {
                    continue;
                }

                var bounds = new Rectangle(x + (count % Columns) * SlotStep, y + (count / Columns) * SlotStep, SlotSize, SlotSize);
                bool hot = Widgets.Hot(bounds);
                Widgets.Slot(bounds, hot, background: "InventoryBack");
                Widgets.Icon(GameTextures.Get("Buff", type), new Rectangle(bounds.X + 4, bounds.Y + 4, 28, 28));

                // A timer is drawn only for positive remaining time on buffs not flagged in
                // Main.buffNoTimeDisplay.
                if (player.buffTime[i] > 0 && !Main.buffNoTimeDisplay[type])
                {
                    Render.TextCentered(Widgets.SpriteBatch, BuffBrowser.FormatTime(player.buffTime[i]),
                        new Rectangle(bounds.X, bounds.Bottom - 12, bounds.Width, 14), Color.White, 0.6f);
                }

                if (hot)
                {
                    Widgets.Tooltip = Lang.GetBuffName(type) + "\n" + Lang.GetBuffDescription(type);
                }

                count++;
            }

            if (count == 0)
            {
                Render.TextMid(Widgets.SpriteBatch, "No active buffs",
                    new Rectangle(body.X + 2, y, body.Width, SlotSize), Widgets.Dim * 0.8f, 0.8f);
                return LabelHeight * 2;
            }

            // Rounds up to whole rows: 11 buffs give (11 + 9) / 10 = 2 rows, 80 px.
            return (count + Columns - 1) / Columns * SlotStep;
        }

        private static void Slot(Item item, int x, int y,
            string background = "InventoryBack", int emptyIcon = -1, bool selected = false)
        {
            var bounds = new Rectangle(x, y, SlotSize, SlotSize);
            bool hot = Widgets.Hot(bounds);
            Widgets.Slot(bounds, hot, selected, background);

            // Empty slots draw only the placeholder, with no stack count or tooltip.
            if (item.IsAir)
            {
                EmptyIcon(bounds, emptyIcon);
                return;
            }

            Render.Item(Widgets.SpriteBatch, item.type,
                new Rectangle(bounds.X + 5, bounds.Y + 5, bounds.Width - 10, bounds.Height - 10));
            if (item.stack > 1)
            {
                Render.Text(Widgets.SpriteBatch, item.stack.ToString(),
                    new Vector2(bounds.X + 4, bounds.Bottom - 16), Color.White, 0.6f);
            }

            if (hot)
            {
                ItemSlot.MouseHover(ref item, ItemSlot.Context.InventoryItem);
            }
        }

        private static void EmptyIcon(Rectangle bounds, int icon)
        {
            // A negative icon means no placeholder; a missing sheet also draws nothing.
            if (icon < 0 || GameTextures.Get("Extra", 54) is not { } sheet)
            {
                return;
            }

            // The sheet is read as three cells per row, so icon 4 maps to column 1, row 1, with 2
            // px trimmed from each cell.
            int cell = sheet.Width / 3;
            var source = new Rectangle(icon % 3 * cell, icon / 3 * cell, cell - 2, cell - 2);
            // Cells past the sheet's height are dropped rather than read outside the texture.
            if (source.Bottom > sheet.Height)
            {
                return;
            }

            Widgets.Icon(sheet, new Rectangle(bounds.X + 4, bounds.Y + 4, bounds.Width - 8, bounds.Height - 8),
                source, color: Color.White * 0.35f);
        }
    }
}
