// Part of the host stand-in (stubs/Terraria): a plain MonoGame game in place of the modded host.
// This file holds render-target content (prepared by Main before each frame is drawn) and the player-head picture.
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;

namespace Terraria.GameContent;

/// <summary>Something that draws into its own render target before the frame; Main calls PrepareRenderTarget each frame.</summary>
public interface INeedRenderTargetContent
{
    void PrepareRenderTarget(GraphicsDevice device, SpriteBatch spriteBatch);
}

/// <summary>A player's head, drawn into a small target with a border of the chosen colour once requested.</summary>
public class PlayerHeadDrawRenderTargetContent : INeedRenderTargetContent
{
    private const int Size = 44;
    private Player _player;
    private Color _borderColor = Color.White;
    private RenderTarget2D _target;
    private bool _wasRequested;
    private bool _wasPrepared;

    public bool IsReady => _wasPrepared && _target != null && !_target.IsDisposed;

    public void UsePlayer(Player player) => _player = player;

    public void UseColor(Color color) => _borderColor = color;

    public void Request() => _wasRequested = true;

    public RenderTarget2D GetTarget() => _target;

    public void PrepareRenderTarget(GraphicsDevice device, SpriteBatch spriteBatch)
    {
        if (!_wasRequested || _player == null)
        {
            return;
        }

        _wasRequested = false;
        _target ??= new RenderTarget2D(device, Size, Size, false, SurfaceFormat.Color, DepthFormat.None, 0, RenderTargetUsage.PreserveContents);
        device.SetRenderTarget(_target);
        device.Clear(Color.Transparent);
        spriteBatch.Begin(SpriteSortMode.Deferred, BlendState.AlphaBlend, SamplerState.PointClamp, DepthStencilState.None, RasterizerState.CullNone);
        Texture2D pixel = Placeholders.Pixel;
        spriteBatch.Draw(pixel, new Rectangle(6, 6, 32, 32), _borderColor);
        spriteBatch.Draw(pixel, new Rectangle(8, 8, 28, 28), new Color(255, 200, 160));
        spriteBatch.Draw(pixel, new Rectangle(8, 8, 28, 9), Placeholders.HairColor(_player));
        int eye = _player.direction >= 0 ? 26 : 14;
        spriteBatch.Draw(pixel, new Rectangle(eye, 20, 4, 4), Color.Black);
        spriteBatch.End();
        device.SetRenderTarget(null);
        _wasPrepared = true;
    }

    public void Reset()
    {
        _wasRequested = false;
        _wasPrepared = false;
        _target?.Dispose();
        _target = null;
    }
}
