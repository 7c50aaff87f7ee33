// Part of the host stand-in (stubs/Terraria): localized text lookups (English only).
namespace Terraria.Localization;

public sealed class LocalizedText(string value)
{
    public string Value { get; } = value;

    public override string ToString() => Value;
}

public static class Language
{
    private static readonly Dictionary<string, string> Texts = new()
    {
        ["CreativePowers.TabWeapons"] = "Weapons",
        ["CreativePowers.TabTools"] = "Tools",
        ["CreativePowers.TabArmor"] = "Armor",
        ["CreativePowers.TabVanity"] = "Vanity",
        ["CreativePowers.TabAccessories"] = "Accessories",
        ["CreativePowers.TabAccessoriesMisc"] = "Miscellaneous Equipment",
        ["CreativePowers.TabConsumables"] = "Consumables",
        ["CreativePowers.TabBlocks"] = "Blocks",
        ["CreativePowers.TabFurniture"] = "Furniture",
        ["CreativePowers.TabMaterials"] = "Materials",
        ["CreativePowers.TabMisc"] = "Miscellaneous",
    };

    /// <summary>The text for a key, or the key itself when there is none.</summary>
    public static string GetTextValue(string key) => Texts.TryGetValue(key, out string text) ? text : key;
}
