/*
 * Lists every active player slot in a scrolling column of fixed-height rows, under a header with
 * the online count. A row's buttons call into the teleport, spectate and inspector features, so
 * the list itself keeps no state beyond the scroll position.
 */
using Microsoft.Xna.Framework;
using Terraria;

namespace TerraSharp.UI
{
    // Everyone online with their team, life, distance, and (when spectating is
    // available) a teleport and a camera. The name runs from the portrait to the
    // action column, and the action column is right-aligned, so the buttons never
    // collide with a long name.
    public sealed class PlayerList : Window
    {
        private const int RowHeight = 48;
        private const int ButtonWidth = 84;
        private const int ButtonGap = 6;
        private readonly Scroll _scroll = new Scroll();

        public PlayerList() : base("players", "Players", new Vector2(640, 150), 600, 440)
        {
        }

        public override void DrawBody(Rectangle body)
        {
            int online = 0;
            // A separate counting pass is needed because the header is drawn before any row.
            for (int i = 0; i < Main.maxPlayers; i++)
            {
                if (Main.player[i].active)
                {
                    online++;
                }
            }

            Render.TextMid(Widgets.SpriteBatch, $"{online} online", new Rectangle(body.X + 2, body.Y, body.Width, 26), Widgets.Dim, 0.82f);

            var area = new Rectangle(body.X, body.Y + 32, body.Width - 22, body.Height - 32);
            // Begin returns the first row's y after scrolling; top then advances 48 px per player,
            // and End gets top - start, the total content height.
            int top = _scroll.Begin(area);
            int start = top;
            for (int i = 0; i < Main.maxPlayers; i++)
            {
                if (Main.player[i].active)
                {
                    // Rows are 44 px tall, leaving a 4 px gap before the next.
                    Row(Main.player[i], new Rectangle(area.X, top, area.Width, RowHeight - 4));
                    top += RowHeight;
                }
            }

            _scroll.End(area, top - start);
        }

        private static void Row(Player player, Rectangle row)
        {
            Widgets.Panel(row, Widgets.InnerBg);
            PlayerHeads.Draw(player, new Vector2(row.X + 24, row.Y + row.Height / 2f));

            const int textX = 50;
            // Three 84 px buttons with 6 px gaps reserve 270 px at the right edge, whether or not
            // each one is shown.
            int buttonsLeft = row.Right - (ButtonWidth + ButtonGap) * 3;
            bool local = player.whoAmI == Main.myPlayer;

            // The name is ellipsized to the space between the text start and the buttons, less 8
            // px.
            string name = Render.Ellipsize(local ? player.name + " (you)" : player.name, 0.85f, buttonsLeft - row.X - textX - 8);
            Render.Text(Widgets.SpriteBatch, name, new Vector2(row.X + textX, row.Y + 4), Render.TeamColor(player), 0.85f);
            Render.Text(Widgets.SpriteBatch, Details(player, local), new Vector2(row.X + textX, row.Y + 24), player.dead ? Widgets.Red : Widgets.Dim, 0.72f);

            var button = new Rectangle(buttonsLeft, row.Y + (row.Height - 28) / 2, ButtonWidth, 28);
            // Teleport is offered only for other living players, and only while spectating is
            // available.
            if (!local && !player.dead && TerraSharp.Features.Spectate.Available && Widgets.Button(button, "Teleport", false, 0.78f))
            {
                TerraSharp.Features.PlayerFeatures.TeleportToPlayer(player);
            }

            // x advances even when a button was skipped, so each button keeps its own column.
            button.X += ButtonWidth + ButtonGap;
            if (!local && TerraSharp.Features.Spectate.Available)
            {
                if (Widgets.Button(button, TerraSharp.Features.Spectate.Target == player.whoAmI ? "Stop" : "Spectate",
                    TerraSharp.Features.Spectate.Target == player.whoAmI, 0.78f))
                {
                    TerraSharp.Features.Spectate.Toggle(player.whoAmI);
                }
            }

            button.X += ButtonWidth + ButtonGap;
            // Inspect is highlighted while the inspector is open on this player, and it is shown
            // for the local player too.
            bool inspecting = WindowManager.Inspector.Open && WindowManager.Inspector.Target == player.whoAmI;
            if (Widgets.Button(button, "Inspect", inspecting, 0.78f))
            {
                WindowManager.Inspector.Inspect(player.whoAmI);
            }
        }

        private static string Details(Player player, bool local)
        {
            if (player.dead)
            {
                return "Dead";
            }
            string text = $"Life {player.statLife}/{player.statLifeMax2}   Mana {player.statMana}/{player.statManaMax2}";
            if (!local)
            {
                // Pixel distance divided by 16 gives tiles, and the int cast truncates toward
                // zero.
                float distance = Vector2.Distance(player.Center, Main.LocalPlayer.Center) / 16f;
                return $"{text}   {(int)distance} tiles";
            }
            return text;
        }
    }
}
