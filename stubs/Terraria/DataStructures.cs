// Part of the host stand-in (stubs/Terraria): entity sources and the player draw helpers.
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;

namespace Terraria.DataStructures;

/// <summary>Says what caused an entity to be created.</summary>
public interface IEntitySource
{
}

public class EntitySource_DebugCommand : IEntitySource
{
    public EntitySource_DebugCommand(string context)
    {
    }
}

/// <summary>An item given to a player, as by a reward or a cheat.</summary>
public class EntitySource_Gift : IEntitySource
{
}

/// <summary>One sprite draw, kept as data so a shader can be chosen before it is drawn.</summary>
public struct DrawData
{
    public Texture2D texture;
    public Vector2 position;
    public Rectangle? sourceRect;
    public Color color;
    public float rotation;
    public Vector2 origin;
    public Vector2 scale;
    public SpriteEffects effect;

    public void Draw(SpriteBatch spriteBatch) =>
        spriteBatch.Draw(texture, position, sourceRect, color, rotation, origin, scale, effect, 0f);
}

public static class PlayerDrawHelper
{
    /// <summary>Applies the dye shader of the given slot; the stand-in has no dye shaders, so the data is drawn as it is.</summary>
    public static void SetShaderForData(Player player, int cHead, ref DrawData cdd)
    {
    }
}
