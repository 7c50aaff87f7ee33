/*
 * Holds one aim point for the local player's next shot. Set keeps a world position; the shoot
 * detour calls Take, which hands the point out once and clears it, and points the mouse at it for
 * that shot with GameMouse.Save, PointAt and Restore. Auto recast sets it in PreItemCheck, so the
 * cast that follows in the same item check lands on the remembered spot.
 */
using Microsoft.Xna.Framework;

namespace TerraSharp.Features.Combat;

public static class AimOverride
{
    private static Vector2? _target;

    public static void Set(Vector2 world) => _target = world;

    /// <summary>
    /// True when a point was held; the point is used up either way, so a later shot aims at the
    /// cursor again.
    /// </summary>
    public static bool Take(out Vector2 world)
    {
        bool held = _target.HasValue;
        world = _target.GetValueOrDefault();
        _target = null;
        return held;
    }
}
