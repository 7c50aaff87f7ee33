// Part of the host stand-in (stubs/Terraria): a plain MonoGame game in place of the modded host.
// This file holds the camera and the game view matrix (zoom about the screen centre).
using Microsoft.Xna.Framework;

namespace Terraria.Graphics;

/// <summary>The camera players are drawn through: its top-left is the screen position.</summary>
public class Camera
{
    public Vector2 UnscaledPosition => Main.screenPosition;
}

/// <summary>The game view: zoom about the centre of the screen.</summary>
public class SpriteViewMatrix
{
    public Vector2 Zoom = Vector2.One;

    public Matrix TransformationMatrix
    {
        get
        {
            Vector2 center = new Vector2(Main.screenWidth, Main.screenHeight) / 2f;
            return Matrix.CreateTranslation(-center.X, -center.Y, 0f) * Matrix.CreateScale(Zoom.X, Zoom.Y, 1f) * Matrix.CreateTranslation(center.X, center.Y, 0f);
        }
    }
}
