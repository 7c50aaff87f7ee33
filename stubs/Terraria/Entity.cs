// Part of the host stand-in (stubs/Terraria): what players, NPCs, projectiles and dropped items share.
using Microsoft.Xna.Framework;

namespace Terraria;

public abstract class Entity
{
    public int whoAmI;
    public bool active;
    public Vector2 position;
    public Vector2 velocity;
    public Vector2 oldPosition;
    public Vector2 oldVelocity;
    public int width;
    public int height;
    public int direction = 1;
    public bool wet;
    public bool lavaWet;

    /// <summary>
    /// Halves sizes as floats, so odd sizes give half pixels; Terraria uses integer division.
    /// </summary>
    public Vector2 Center
    {
        get => new(position.X + width * 0.5f, position.Y + height * 0.5f);
        set => position = new Vector2(value.X - width * 0.5f, value.Y - height * 0.5f);
    }

    public Vector2 Bottom
    {
        get => new(position.X + width * 0.5f, position.Y + height);
        set => position = new Vector2(value.X - width * 0.5f, value.Y - height);
    }

    public Rectangle Hitbox => new((int)position.X, (int)position.Y, width, height);
}
