// Part of the host stand-in (stubs/Terraria): a plain MonoGame game in place of the modded host.
// This file holds the two lighting engines; the plug-in IL-patches their GetColor and guards their AddLight.
using Microsoft.Xna.Framework;

namespace Terraria.Graphics.Light;

/// <summary>The colour lighting engine.</summary>
public class LightingEngine
{
    private readonly Dictionary<Point, Vector3> _lights = new();

    public void AddLight(int x, int y, Vector3 color)
    {
        var at = new Point(x, y);
        _lights[at] = _lights.TryGetValue(at, out Vector3 old) ? Vector3.Max(old, color) : color;
    }

    public Vector3 GetColor(int x, int y)
    {
        float ambient = Lighting.Ambient(x, y);
        return new Vector3(ambient) + Lighting.Sum(_lights, x, y, 10f);
    }

    public void Clear() => _lights.Clear();
}

/// <summary>The retro lighting engine: the same sunlight, with shorter-reaching lights.</summary>
public class LegacyLighting
{
    private readonly Dictionary<Point, Vector3> _lights = new();

    public void AddLight(int i, int j, Vector3 color)
    {
        _lights[new Point(i, j)] = color;
    }

    public Vector3 GetColor(int x, int y)
    {
        float ambient = Lighting.Ambient(x, y);
        return new Vector3(ambient) + Lighting.Sum(_lights, x, y, 7f);
    }

    public void Clear() => _lights.Clear();
}
