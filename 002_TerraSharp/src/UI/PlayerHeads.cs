/*
 * Draws player head portraits by keeping one of the game's head render-target contents per player
 * slot and registering itself in Main.ContentThatNeedsRenderTargets. Draw requests a slot's head
 * and marks the set as requested; PrepareRenderTarget then renders every slot. Draw puts a head on
 * screen only once its target is ready, so the first request draws nothing. Install must run
 * before heads appear, and Uninstall removes the registration and resets all slots.
 */
using System;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;
using Terraria;
using Terraria.DataStructures;
using Terraria.GameContent;

namespace TerraSharp.UI
{
    /// <summary>Real player heads, reusing Terraria's own per-slot render-target pipeline.</summary>
    public sealed class PlayerHeads : INeedRenderTargetContent
    {
        static readonly PlayerHeads Instance = new PlayerHeads();
        /// <summary>
        /// Indexed by the player's whoAmI, so each player slot keeps its own render target.
        /// </summary>
        readonly PlayerHeadDrawRenderTargetContent[] _heads = new PlayerHeadDrawRenderTargetContent[255];
        bool _anyRequested;

        PlayerHeads()
        {
            for (int index = 0; index < _heads.Length; index++)
            {
                _heads[index] = new PlayerHeadDrawRenderTargetContent();
            }
        }

        public static void Install()
        {
            // Removing before adding means repeated Install calls never register the instance
            // twice.
            Main.ContentThatNeedsRenderTargets.Remove(Instance);
            Main.ContentThatNeedsRenderTargets.Add(Instance);
        }

        public static void Uninstall()
        {
            Main.ContentThatNeedsRenderTargets.Remove(Instance);
            Instance.Reset();
        }

        public static void Draw(Player player, Vector2 center, float scale = 1f)
        {
            PlayerHeadDrawRenderTargetContent head = Instance._heads[player.whoAmI];
            head.UsePlayer(player);
            head.UseColor(Main.GetPlayerHeadBordersColor(player));
            head.Request();
            Instance._anyRequested = true;
            // The target is filled later by PrepareRenderTarget, so until then nothing is drawn
            // for this player.
            if (!head.IsReady)
            {
                return;
            }

            RenderTarget2D target = head.GetTarget();
            var data = new DrawData
            {
                texture = target,
                position = center,
                sourceRect = target.Bounds,
                color = Color.White,
                origin = new Vector2(target.Width, target.Height) / 2,
                scale = new Vector2(scale),
            };
            // Applies the player's head dye shader to the draw. The line after drawing re-applies
            // the first pass of the pixel shader, so sprites drawn afterwards no longer carry the
            // dye.
            PlayerDrawHelper.SetShaderForData(player, player.cHead, ref data);
            data.Draw(Widgets.SpriteBatch);
            Main.pixelShader.CurrentTechnique.Passes[0].Apply();
        }

        /// <summary>
        /// Reports ready only when no head requests are pending.
        /// </summary>
        public bool IsReady => !_anyRequested;

        public void PrepareRenderTarget(GraphicsDevice device, SpriteBatch spriteBatch)
        {
            if (!_anyRequested)
            {
                return;
            }

            _anyRequested = false;
            for (int index = 0; index < _heads.Length; index++)
            {
                Player player = Main.player[index];
                // Rendering is done facing direction 1, so every portrait faces the same way. The
                // finally block restores the real direction even if rendering throws.
                int facing = player.direction;
                player.direction = 1;
                try
                {
                    // Exceptions are swallowed so that a failure in one slot does not stop the
                    // remaining slots from rendering.
                    _heads[index].PrepareRenderTarget(device, spriteBatch);
                }
                catch (Exception)
                {
                }
                finally
                {
                    player.direction = facing;
                }
            }
        }

        public void Reset()
        {
            _anyRequested = false;
            foreach (PlayerHeadDrawRenderTargetContent head in _heads)
            {
                head.Reset();
            }
        }
    }
}
