/*
 * Draws a player in a rectangle by first saving every field the renderer reads, then forcing a
 * still, right-facing, itemless pose with Main.gameMenu set, calling the game's player renderer,
 * and writing all saved fields back in a finally block. The sprite batch is ended and restarted in
 * immediate mode for the draw, and Widgets.Recover is called with the UI matrix afterwards.
 * Private mount fields are reached by reflection, and if a field is not found the mount steps are
 * skipped.
 */
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;
using System;
using System.Reflection;
using Terraria;

namespace TerraSharp.UI
{
    // Draws a player standing, the way the character select screen does, and puts
    // the player's own state back afterwards no matter what.
    public static class PlayerPortrait
    {
        private const float Scale = 1.5f;
        private const BindingFlags AnyInstance = BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic;
        /// <summary>
        /// A shared empty item swapped into the held slot and the last visualized item for the
        /// draw.
        /// </summary>
        private static readonly Item Blank = new Item();
        private static readonly FieldInfo MountFrame = typeof(Mount).GetField("_frame", AnyInstance);
        private static readonly FieldInfo MountData = typeof(Mount).GetField("_data", AnyInstance);
        /// <summary>
        /// Looked up on the field type of _data; null if either field is missing, which turns the
        /// mount steps into no-ops.
        /// </summary>
        private static readonly FieldInfo StandingFrame = MountData?.FieldType.GetField("standingFrameStart", AnyInstance);

        public static void Draw(Player player, Rectangle bounds)
        {
            SpriteBatch batch = Widgets.SpriteBatch;
            bool menu = Main.gameMenu;
            int direction = player.direction, immune = player.immuneAlpha, wing = player.wingFrame;
            Rectangle body = player.bodyFrame, leg = player.legFrame, head = player.headFrame;
            int equippedItem = player.selectedItem, attack = player.itemAnimation;
            Item hand = player.inventory[equippedItem];
            Item visualized = player.lastVisualizedSelectedItem;
            Player.CompositeArmData front = player.compositeFrontArm, back = player.compositeBackArm;
            bool riding = player.mount.Active;
            // Captured only when riding; a null here later means there is nothing to restore.
            object mountFrame = riding ? MountFrame?.GetValue(player.mount) : null;

            try
            {
                batch.End();
                batch.Begin(SpriteSortMode.Immediate, BlendState.AlphaBlend, SamplerState.PointClamp,
                    DepthStencilState.None, RasterizerState.CullNone, null, Main.UIScaleMatrix);
                Main.gameMenu = true;
                player.direction = 1;
                player.immuneAlpha = 0;
                player.wingFrame = 0;
                // A mounted body uses MountData.standingFrameStart, not normal standing.
                if (riding)
                {
                    if (MountData?.GetValue(player.mount) is { } state
                        && StandingFrame?.GetValue(state) is int standing)
                    {
                        MountFrame?.SetValue(player.mount, standing);
                    }
                }
                // When riding mid-attack, only the body frame is reset; when not riding, all three
                // frames go to 0; when riding without an attack, the frames are left as they are.
                if (riding && attack > 0)
                {
                    player.bodyFrame.Y = 0;
                }
                else if (!riding)
                {
                    (player.bodyFrame.Y, player.legFrame.Y, player.headFrame.Y) = (0, 0, 0);
                }
                // Hide the held item and any swing animation.
                (player.inventory[equippedItem], player.lastVisualizedSelectedItem, player.itemAnimation)
                    = (Blank, Blank, 0);
                player.compositeFrontArm.enabled = player.compositeBackArm.enabled = false;

                // Subtracts half the player's size so the hitbox is centred in bounds, and the
                // renderer is given this point plus Main.screenPosition.
                var topLeft = new Vector2(bounds.Center.X - player.width / 2f, bounds.Center.Y - player.height / 2f);
                Main.PlayerRenderer.DrawPlayer(Main.Camera, player, topLeft + Main.screenPosition, 0f, Vector2.Zero, 0f, Scale);
            }
            catch (Exception)
            {
                // Bad item animation data in another mod shouldn't leave the inspector broken.
            }
            finally
            {
                Main.gameMenu = menu;
                (player.direction, player.immuneAlpha, player.wingFrame) = (direction, immune, wing);
                (player.bodyFrame, player.legFrame, player.headFrame) = (body, leg, head);
                (player.inventory[equippedItem], player.lastVisualizedSelectedItem, player.itemAnimation)
                    = (hand, visualized, attack);
                (player.compositeFrontArm, player.compositeBackArm) = (front, back);
                // mountFrame is non-null only if MountFrame was found while riding, so the field
                // exists to write back.
                if (mountFrame != null)
                {
                    MountFrame.SetValue(player.mount, mountFrame);
                }
            }

            // Runs after the finally block, so it also follows a draw that threw.
            Widgets.Recover(batch, Main.UIScaleMatrix);
        }
    }
}
