/*
 * Draws a stack of player frames: optionally the local player first, then every active player on
 * the local player's team. Each frame shows the name, life and mana bars, life or death text,
 * defense, held item, potion sickness and a row of debuffs. DrawBody rebuilds _frames and _eyes on
 * every pass, and Interactive and Draggable read those lists, so hit-testing uses the rectangles
 * from the last draw. Hovering a frame offers spectate and teleport, the eye icon toggles the
 * inspector, and the window height is reset each pass to the stacked total.
 */
using System;
using System.Collections.Generic;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;
using Terraria;
using Terraria.Audio;
using Terraria.ID;
using TerraSharp.Core;
using TerraSharp.Features;

namespace TerraSharp.UI
{
    /// <summary>Teammate (and optionally your own) vital stats, stacked down the screen.</summary>
    public sealed class PartyFrames : Window
    {
        const int FrameWidth = 240, RowHeight = 40, IconSize = 16;
        static readonly Color Life = new Color(220, 50, 50);
        static readonly Color Mana = new Color(70, 110, 235);
        /// <summary>
        /// Frame rectangles from the last draw. Outside the menu, the window takes input only while
        /// the mouse is over one of them.
        /// </summary>
        readonly List<Rectangle> _frames = new List<Rectangle>();
        /// <summary>
        /// Eye icon rectangles from the last draw. Dragging is disabled while the mouse is over
        /// one, so a click there toggles inspection instead of moving the window.
        /// </summary>
        readonly List<Rectangle> _eyes = new List<Rectangle>();

        public PartyFrames()
            : base("party", "", new Vector2(20, 440), FrameWidth, RowHeight)
        {
        }

        public override bool Open
        {
            get => Settings.PartyFrames;
            set => Settings.PartyFrames = value;
        }

        public override bool Frameless => true;

        public override bool Interactive => !Main.gameMenu &&
            (WindowManager.Menu.Open || _frames.Exists(frame => frame.Contains(Widgets.Mouse)));

        public override bool Draggable => WindowManager.Menu.Open && !_eyes.Exists(eye => eye.Contains(Widgets.Mouse));

        public override void DrawBody(Rectangle body)
        {
            if (Main.gameMenu)
            {
                return;
            }

            _frames.Clear();
            _eyes.Clear();
            Player local = Main.LocalPlayer;
            int y = body.Y;
            if (Settings.PartySelf)
            {
                y += Frame(local, body.X, y, body.Width);
            }

            // Teammates are listed only when the local player is on a team (team above 0). The
            // local player is skipped in this loop because Settings.PartySelf handles it above.
            for (int index = 0; index < Main.maxPlayers && local.team > 0; index++)
            {
                if (index == Main.myPlayer)
                {
                    continue;
                }

                Player player = Main.player[index];
                if (player != null && player.active && player.team == local.team)
                {
                    y += Frame(player, body.X, y, body.Width);
                }
            }

            // Height follows the stack but never drops below one row, so an empty window keeps an
            // area that can be grabbed.
            Height = Math.Max(RowHeight, y - body.Y);
            if (!WindowManager.Menu.Open)
            {
                return;
            }

            // If y never advanced, no frame was drawn, so a placeholder explains the empty area
            // while the menu is open.
            if (y == body.Y)
            {
                Render.TextMid(Widgets.SpriteBatch, "Party frames: no teammates", body, Widgets.Dim, 0.75f);
            }

            Render.Outline(Widgets.SpriteBatch, body, Widgets.Hot(body) ? Widgets.Yellow * 0.6f : Color.White * 0.2f);
        }

        int Frame(Player player, int x, int y, int width)
        {
            int debuffs = 0;
            // Debuffs are counted before drawing anything because the count decides the frame
            // height.
            foreach (int type in player.buffType)
            {
                if (ShownDebuff(type))
                {
                    debuffs++;
                }
            }

            // A frame is 36 pixels tall, plus 19 when there is a debuff row. With two debuffs, for
            // example, it is 55 high, and Frame returns 59 including the 4-pixel gap.
            var frame = new Rectangle(x, y, width, 36 + (debuffs > 0 ? 19 : 0));
            _frames.Add(frame);
            // Dead players are drawn at half opacity through this multiplier.
            float alpha = player.dead ? 0.5f : 1f;
            Render.FillSoft(Widgets.SpriteBatch, frame, Color.Black * 0.45f);
            if (Spectate.Target == player.whoAmI)
            {
                Render.Outline(Widgets.SpriteBatch, frame, Widgets.Yellow * 0.8f);
            }

            // The eye icon sits at the right edge in the lower half, and the held item is drawn in
            // the same column above it.
            var eyeBounds = new Rectangle(frame.Right - 21, frame.Y + 18, IconSize, IconSize);
            Actions(player, frame, eyeBounds);
            PlayerHeads.Draw(player, new Vector2(frame.X + 18, frame.Y + 18), 0.8f);
            if (!player.dead && !player.HeldItem.IsAir)
            {
                Render.Item(Widgets.SpriteBatch, player.HeldItem.type,
                    new Rectangle(eyeBounds.X, frame.Y + 2, IconSize, IconSize));
            }

            // The text column starts past the head, and textWidth leaves 26 pixels on the right for
            // the eye and item column.
            int textX = frame.X + 38, textWidth = frame.Right - 26 - textX;
            Eye(player, eyeBounds);
            int right = textX + textWidth;
            string text = player.dead ? DeathText(player) : $"{player.statLife}/{player.statLifeMax2}";
            // Stat draws right-aligned text and returns its new left edge. Life, defense and
            // potion sickness are therefore laid out right to left, each starting where the
            // previous one ended.
            right = Stat(text, right, frame.Y, player.dead ? null : GameTextures.Get("Heart"), null,
                (player.dead ? Widgets.Red : Color.White) * alpha);
            if (!player.dead)
            {
                Texture2D shield = GameTextures.Get("Extra", 58);
                if (shield != null)
                {
                    int defense = player.statDefense;
                    right = Stat(defense.ToString(), right - 4, frame.Y, shield, GameTextures.Frame(shield, 3, 2),
                        Color.White * alpha, defense + " " + Lang.inter[10].Value);
                }
            }

            int sickness = player.FindBuffIndex(BuffID.PotionSickness);
            if (sickness >= 0)
            {
                // Reserves 20 pixels: 16 for the icon plus a 4-pixel gap.
                right -= 20;
                PotionSickness(player, sickness, new Rectangle(right, frame.Y + 3, IconSize, IconSize));
            }

            // The name is clipped to whatever space the stats left, less 6 pixels, so it never
            // runs into them.
            Render.Text(Widgets.SpriteBatch, Render.Ellipsize(player.name, 0.7f, right - textX - 6),
                new Vector2(textX, frame.Y + 2), Render.TeamColor(player) * alpha, 0.7f);
            // Math.Max(1, …) prevents division by zero when a maximum is 0. Dead players show
            // empty bars.
            Bar(new Rectangle(textX, frame.Y + 21, textWidth, 8), player.dead ? 0 : (float)player.statLife / Math.Max(1, player.statLifeMax2), Life);
            Bar(new Rectangle(textX, frame.Y + 31, textWidth, 3), player.dead ? 0 : (float)player.statMana / Math.Max(1, player.statManaMax2), Mana);
            if (debuffs > 0)
            {
                // The debuff row starts at frame.Y + 36, inside the extra 19 pixels added to the
                // frame height.
                Debuffs(player, new Rectangle(textX, frame.Y + RowHeight - 4, textWidth, IconSize));
            }

            return frame.Height + 4;
        }

        static void Actions(Player player, Rectangle frame, Rectangle eye)
        {
            // No actions are offered for yourself, when spectating is unavailable, when the mouse
            // is off the frame, or when it is over the eye icon, which handles its own clicks.
            if (player.whoAmI == Main.myPlayer || !Spectate.Available || !Widgets.Hot(frame) || eye.Contains(Widgets.Mouse))
            {
                return;
            }

            Widgets.Tooltip = WindowManager.Menu.Open
                ? "Right-click to teleport" : "Click to spectate, right-click to teleport";
            // Left-click spectates only while the menu is closed. With the menu open, the window
            // is draggable instead.
            if (Widgets.Click && !WindowManager.Menu.Open)
            {
                Spectate.Toggle(player.whoAmI);
            }

            // Teleporting is refused for dead players.
            if (Widgets.RightClick && !player.dead)
            {
                PlayerFeatures.TeleportToPlayer(player);
            }
        }

        void Eye(Player player, Rectangle bounds)
        {
            _eyes.Add(bounds);
            bool hot = Widgets.Hot(bounds);
            // A player counts as inspected only if the inspector is open and targets this player,
            // so a click either closes it or retargets it.
            bool inspected = WindowManager.Inspector.Open && WindowManager.Inspector.Target == player.whoAmI;
            Widgets.Icon(GameTextures.Get(inspected ? "InventoryTickOff" : "InventoryTickOn"), bounds,
                color: hot ? Widgets.Yellow : Color.White * 0.7f);
            if (!hot)
            {
                return;
            }

            Widgets.Tooltip = inspected ? "Close inspect" : "Inspect";
            if (!Widgets.Click)
            {
                return;
            }

            if (inspected)
            {
                WindowManager.Hide(WindowManager.Inspector);
            }
            else
            {
                WindowManager.Inspector.Inspect(player.whoAmI);
            }
        }

        static string DeathText(Player player) =>
            player.respawnTimer > 0 ? "Dead " + ((player.respawnTimer + 59) / 60) + "s" : "Dead";

        static int Stat(string text, int right, int y, Texture2D icon, Rectangle? frame, Color color, string tooltip = null)
        {
            // Text is right-aligned so that its right edge lands exactly on right.
            int width = (int)Render.Measure(text, 0.65f).X;
            Render.Text(Widgets.SpriteBatch, text, new Vector2(right - width, y + 3), color, 0.65f);
            if (icon == null)
            {
                // Without an icon, the returned left edge is the text's left edge.
                return right - width;
            }

            // The 12-pixel icon sits 2 pixels left of the text. The tooltip area below spans the
            // icon and the text, 16 pixels high.
            var bounds = new Rectangle(right - width - 12 - 2, y + 4, 12, 12);
            Widgets.Icon(icon, bounds, frame, color: color);
            if (tooltip != null && Widgets.Hot(new Rectangle(bounds.X, y + 2, right - bounds.X, IconSize)))
            {
                Widgets.Tooltip = tooltip;
            }

            return bounds.X;
        }

        static void PotionSickness(Player player, int index, Rectangle bounds)
        {
            Render.Item(Widgets.SpriteBatch, ItemID.HealingPotion, bounds, Color.White * 0.55f);
            // A red diagonal from bottom-left to top-right crosses out the potion icon.
            Render.Line(Widgets.SpriteBatch, new Vector2(bounds.X, bounds.Bottom), new Vector2(bounds.Right, bounds.Y), Widgets.Red, 2f);
            if (Widgets.Hot(bounds))
            {
                Widgets.Tooltip = player.buffTime[index] > 0
                    ? Lang.GetBuffName(BuffID.PotionSickness) + ": " + BuffBrowser.FormatTime(player.buffTime[index])
                    : Lang.GetBuffName(BuffID.PotionSickness);
            }
        }

        /// <summary>
        /// Type 0 is an empty buff slot. Potion sickness is excluded because it has its own
        /// crossed-out potion icon.
        /// </summary>
        static bool ShownDebuff(int type) => type > 0 && type != BuffID.PotionSickness && Main.debuff[type];

        static void Debuffs(Player player, Rectangle row)
        {
            int x = row.X;
            // The loop stops once the next icon would overflow the row. Further debuffs are not
            // drawn, even though Frame counted them.
            for (int index = 0; index < player.buffType.Length && x + IconSize <= row.Right; index++)
            {
                int type = player.buffType[index];
                if (!ShownDebuff(type))
                {
                    continue;
                }

                var bounds = new Rectangle(x, row.Y, IconSize, IconSize);
                Widgets.Icon(GameTextures.Get("Buff", type), bounds);
                if (Widgets.Hot(bounds))
                {
                    Widgets.Tooltip = player.buffTime[index] > 0
                        ? Lang.GetBuffName(type) + ": " + BuffBrowser.FormatTime(player.buffTime[index])
                        : Lang.GetBuffName(type);
                }

                // Advances 18 pixels: a 16-pixel icon plus a 2-pixel gap.
                x += 18;
            }
        }

        static void Bar(Rectangle bounds, float fraction, Color color)
        {
            Render.Fill(Widgets.SpriteBatch, bounds, Color.Black * 0.6f);
            // Clamping keeps the fill inside the bar when the fraction is below 0 or above 1.
            Render.Fill(Widgets.SpriteBatch, new Rectangle(bounds.X, bounds.Y, (int)(bounds.Width * MathHelper.Clamp(fraction, 0, 1)), bounds.Height), color);
        }
    }
}
