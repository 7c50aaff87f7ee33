// Part of the host stand-in (stubs/Terraria): a plain MonoGame game in place of the modded host.
// This file holds the lighting: sunlight by time and depth, plus lights added each tick, in two engines.
using Microsoft.Xna.Framework;
using Terraria.Graphics.Light;

namespace Terraria;

public enum LightMode
{
    Color,
    Retro,
}

/// <summary>Front door to the active lighting engine.</summary>
public static class Lighting
{
    public static readonly LightingEngine NewEngine = new();
    public static readonly LegacyLighting LegacyEngine = new();
    public static LightMode Mode = LightMode.Color;

    public static void AddLight(int i, int j, float r, float g, float b)
    {
        if (Mode == LightMode.Retro)
        {
            LegacyEngine.AddLight(i, j, new Vector3(r, g, b));
        }
        else
        {
            NewEngine.AddLight(i, j, new Vector3(r, g, b));
        }
    }

    /// <summary>The light at a tile as 0..1 per channel.</summary>
    public static Vector3 GetLight(int x, int y) => Mode == LightMode.Retro ? LegacyEngine.GetColor(x, y) : NewEngine.GetColor(x, y);

    public static Color GetColor(int x, int y)
    {
        Vector3 light = Vector3.Clamp(GetLight(x, y), Vector3.Zero, Vector3.One);
        return new Color(light);
    }

    /// <summary>Drops the lights added during the last tick.</summary>
    public static void Clear()
    {
        NewEngine.Clear();
        LegacyEngine.Clear();
    }

    /// <summary>Sunlight at a tile: the sky's brightness above the skyline, fading over eight tiles below it, never quite black
    /// (and never dark for a local player with night vision).</summary>
    public static float Ambient(int x, int y)
    {
        float sky = Main.SkyBrightness();
        int depth = y - WorldGen.Skyline(x);
        float light = depth <= 0 ? sky : sky * Math.Max(0f, 1f - depth / 8f);
        float floor = Main.gameMenu || !Main.LocalPlayer.nightVision ? 0.04f : 0.3f;
        return Math.Max(light, floor);
    }

    /// <summary>Adds each light within range, fading linearly with distance.</summary>
    internal static Vector3 Sum(Dictionary<Point, Vector3> lights, int x, int y, float range)
    {
        Vector3 sum = Vector3.Zero;
        foreach (var (at, color) in lights)
        {
            float distance = Vector2.Distance(new Vector2(at.X, at.Y), new Vector2(x, y));
            if (distance < range)
            {
                sum += color * (1f - distance / range);
            }
        }

        return sum;
    }
}
