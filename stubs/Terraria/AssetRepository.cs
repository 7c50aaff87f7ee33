// Part of the host stand-in (stubs/Terraria): a plain MonoGame game in place of the modded host.
// This file holds the asset wrapper and the repository behind Main.Assets: every path gives a placeholder texture.
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;
using Terraria;

namespace ReLogic.Content;

public enum AssetRequestMode
{
    AsyncLoad,
    ImmediateLoad,
}

/// <summary>A loaded piece of content.</summary>
public sealed class Asset<T> where T : class
{
    public Asset(string name, T value)
    {
        Name = name;
        Value = value;
    }

    public string Name { get; }

    public T Value { get; }
}

/// <summary>Content by path. Only textures exist, as placeholders sized for the frames the callers cut.</summary>
public sealed class AssetRepository
{
    private readonly GraphicsDevice _device;
    private readonly Dictionary<string, object> _assets = new();

    public AssetRepository(GraphicsDevice device)
    {
        _device = device;
    }

    public Asset<T> Request<T>(string assetName, AssetRequestMode mode = AssetRequestMode.AsyncLoad) where T : class
    {
        if (typeof(T) != typeof(Texture2D))
        {
            throw new NotSupportedException($"The stand-in has no {typeof(T).Name} content ({assetName}).");
        }

        string key = assetName.Replace('\\', '/');
        if (!_assets.TryGetValue(key, out object asset))
        {
            _assets[key] = asset = new Asset<Texture2D>(key, Make(key));
        }

        return (Asset<T>)asset;
    }

    private Texture2D Make(string path) => path switch
    {
        "Images/UI/PanelBackground" => Placeholders.Solid(_device, 28, 28, Color.White),
        "Images/UI/PanelBorder" => Placeholders.Frame(_device, 28, 28, Color.Transparent, Color.White, 2),
        "Images/UI/Settings_Toggle" => Placeholders.Strip(_device, 22, 22, [new Color(120, 120, 120), new Color(230, 230, 230)]),
        "Images/UI/Creative/Infinite_Icons" => Placeholders.Strip(_device, 30, 30, Enumerable.Range(0, 11).Select(i => Placeholders.ColorOf(i * 97 + 13)).ToArray()),
        "Images/UI/Scrollbar" => Placeholders.Frame(_device, 20, 20, new Color(40, 45, 90), new Color(20, 20, 45), 2),
        "Images/UI/ScrollbarInner" => Placeholders.Solid(_device, 20, 20, new Color(200, 200, 220)),
        "Images/UI/SearchCancel" => Placeholders.Solid(_device, 22, 22, new Color(220, 80, 80)),
        _ when path.StartsWith("Images/UI/Bestiary/Button_", StringComparison.Ordinal) => Placeholders.Solid(_device, 22, 22, new Color(200, 200, 230)),
        _ => Placeholders.Solid(_device, 32, 32, Placeholders.ColorOf(path.Length * 31 + path[^1])),
    };
}
