/*
 * Fetches the game's own sprites through reflection, so callers work with names instead of fields.
 * Get reads a public static field of TextureAssets by name, optionally indexing into an array
 * field, and unwraps the asset's Value property to a Texture2D. Request loads any texture by path
 * through the generic Request method on Main.Assets, which is found once and then reused. The
 * found fields, properties and assets are all cached, and a missing field, an index out of range,
 * a failed load or a disposed texture all yield null.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;
using Terraria;
using Terraria.GameContent;

namespace TerraSharp.UI;

/// <summary>
/// Access to the game's own item, buff, and mount sprites by name through reflection.
/// </summary>
public static class GameTextures
{
    static readonly Dictionary<Type, PropertyInfo> ValueProperties = [];
    static readonly Dictionary<string, FieldInfo> Fields = [];
    static readonly Dictionary<string, object> Requested = [];
    static MethodInfo _request;
    static object _repository;
    static object _immediateLoad;

    static Texture2D Value(object asset)
    {
        if (asset is null)
            return null;
        var type = asset.GetType();
        // The Value property is looked up once for each asset type and reused afterwards.
        if (!ValueProperties.TryGetValue(type, out var property))
            ValueProperties[type] = property = type.GetProperty("Value");
        // A disposed texture is reported as null, so callers never draw one.
        return property.GetValue(asset) is Texture2D texture && !texture.IsDisposed ? texture : null;
    }

    static FieldInfo Field(string name)
    {
        // A name with no matching field is cached as null, so later lookups return null without
        // repeating the reflection.
        if (!Fields.TryGetValue(name, out var field))
            Fields[name] = field = typeof(TextureAssets).GetField(name, BindingFlags.Public | BindingFlags.Static);
        return field;
    }

    public static Texture2D Get(string name)
        => Value(Field(name)?.GetValue(null));

    /// <summary>
    /// An index outside the array, or a field that is not an array, returns null instead of
    /// throwing.
    /// </summary>
    public static Texture2D Get(string name, int index)
        => Field(name)?.GetValue(null) is Array array && index >= 0 && index < array.Length
            ? Value(array.GetValue(index))
            : null;

    /// <summary>
    /// Loads an arbitrary texture by game-relative path, such as an Item or mount sprite.
    /// </summary>
    public static Texture2D Request(string path)
    {
        if (!Requested.TryGetValue(path, out var asset))
        {
            try
            {
                // This runs only on the first request. It picks the first generic Request overload
                // with two parameters, closes it over Texture2D, and passes that overload's
                // ImmediateLoad enum member as the load mode.
                if (_request is null)
                {
                    var assets = typeof(Main).GetField(nameof(Main.Assets), BindingFlags.Public | BindingFlags.Static);
                    _repository = assets.GetValue(null);
                    var generic = assets.FieldType.GetMethods().First(m => m.Name == "Request"
                        && m.IsGenericMethodDefinition && m.GetParameters().Length == 2);
                    _request = generic.MakeGenericMethod(typeof(Texture2D));
                    _immediateLoad = Enum.Parse(generic.GetParameters()[1].ParameterType, "ImmediateLoad");
                }
                asset = _request.Invoke(_repository, [path, _immediateLoad]);
            }
            catch (Exception)
            {
                asset = null;
            }
            // Failed loads are cached as null too, so a bad path is not retried on every call.
            Requested[path] = asset;
        }
        try
        {
            return Value(asset);
        }
        catch
        {
            return null;
        }
    }

    /// <summary>
    /// The rectangle of one cell in a sheet split into equal frames.
    /// </summary>
    public static Rectangle Frame(Texture2D texture, int horizontalFrames, int verticalFrames, int x = 0, int y = 0)
    {
        // Integer division sizes the cells. A 100×60 sheet with 4×3 frames gives 25×20 cells, so
        // cell (2,1) is the rectangle (50, 20, 25, 20).
        var width = texture.Width / horizontalFrames;
        var height = texture.Height / verticalFrames;
        return new(width * x, height * y, width, height);
    }
}
