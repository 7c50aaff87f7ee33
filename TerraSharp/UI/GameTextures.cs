/*
 * Loads game textures through reflection, either from a named static field of TextureAssets
 * (optionally an array indexed by id) or by content path through Main.Assets. Reflection lookups
 * and requested assets are cached in dictionaries, so each field, property and path is resolved at
 * most once. Value unwraps any asset object's Value property and returns null for disposed
 * textures.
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

/// <summary>Loads game textures by their <c>TextureAssets</c> field name, or by content path through
/// tModLoader's <c>Main.Assets.Request</c>.</summary>
public static class GameTextures {
    private static readonly Dictionary<Type, PropertyInfo> ValueProperties = new();
    private static readonly Dictionary<string, FieldInfo> Fields = new();
    /// <summary>
    /// Holds one asset per path, or null when loading failed, so a failed path is not retried.
    /// </summary>
    private static readonly Dictionary<string, object> Requested = new();

    // Resolved once.
    private static MethodInfo _request;
    private static object _repository, _immediateLoad;

    private static Texture2D Value(object asset) {
        if (asset == null) return null;
        Type type = asset.GetType();
        if (!ValueProperties.TryGetValue(type, out PropertyInfo value))
            ValueProperties[type] = value = type.GetProperty("Value");
        // A disposed texture is returned as null, so callers treat it the same as a missing
        // texture.
        return value.GetValue(asset) is Texture2D texture && !texture.IsDisposed ? texture : null;
    }

    private static FieldInfo Field(string name) {
        if (!Fields.TryGetValue(name, out FieldInfo field))
            Fields[name] = field = typeof(TextureAssets).GetField(name, BindingFlags.Static | BindingFlags.Public);
        return field;
    }

    public static Texture2D Get(string name) => Value(Field(name)?.GetValue(null));

    public static Texture2D Get(string name, int index) =>
        Field(name)?.GetValue(null) is Array array && index >= 0 && index < array.Length ? Value(array.GetValue(index)) : null;

    /// <summary>Loads a texture by content path, once; null when absent.</summary>
    public static Texture2D Request(string path) {
        if (!Requested.TryGetValue(path, out object asset)) {
            try {
                // The generic Request method is found on the runtime type of Main.Assets, closed
                // over Texture2D and paired with the parsed ImmediateLoad mode just once, then
                // reused for every later path.
                if (_request == null) {
                    FieldInfo repository = typeof(Main).GetField("Assets", BindingFlags.Static | BindingFlags.Public);
                    _repository = repository.GetValue(null);
                    MethodInfo request = repository.FieldType.GetMethods().First(m =>
                        m.Name == "Request" && m.IsGenericMethodDefinition && m.GetParameters().Length == 2);
                    _request = request.MakeGenericMethod(typeof(Texture2D));
                    _immediateLoad = Enum.Parse(request.GetParameters()[1].ParameterType, "ImmediateLoad");
                }
                asset = _request.Invoke(_repository, new object[] { path, _immediateLoad });
            }
            catch (Exception) {
                asset = null;
            }
            Requested[path] = asset;
        }
        // Reading the asset's value can throw, and any such error becomes null.
        try { return Value(asset); }
        catch { return null; }
    }

    /// <summary>The frame of a horizontal/vertical spritesheet at a given cell.</summary>
    public static Rectangle Frame(Texture2D texture, int horizontalFrames, int verticalFrames, int x = 0, int y = 0) {
        // Integer division gives the cell size, so a 96 by 64 sheet with 3 by 2 frames yields 32
        // by 32 cells, and cell (2, 1) starts at (64, 32); both frame counts must be nonzero.
        int width = texture.Width / horizontalFrames;
        int height = texture.Height / verticalFrames;
        return new Rectangle(width * x, height * y, width, height);
    }
}
