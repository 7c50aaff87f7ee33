/*
 * Builds a category tree and sort orders for browsing every item type, then draws single item
 * slots with hover tooltips. Every category test looks up the shared ContentSamples item for a
 * type and runs one of the game's creative item filters on it, so a type with no sample matches
 * nothing except "All". Some categories are split into named subcategories by simple item
 * predicates. Misc collects whatever no filter claims. DrawItem uses a separate per-instance cache
 * of freshly built items for tooltips, so the shared samples are never passed by reference to the
 * hover code.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Microsoft.Xna.Framework;
using Terraria;
using Terraria.GameContent.Creative;
using Terraria.ID;
using Terraria.Localization;
using Terraria.ModLoader;
using Terraria.UI;

namespace TerraSharp.UI;

/// <summary>
/// Base for pickers that page through every item in the game, grouped by the same
/// categories Journey Mode uses.
/// </summary>
public abstract class ItemGrid : GridBrowser
{
    /// <summary>
    /// Kept apart from Filters because weapons get their own subcategories, and because ClassOf and
    /// the Misc test both need it.
    /// </summary>
    private static readonly IItemEntryFilter Weapon = new Terraria.GameContent.Creative.ItemFilters.Weapon();

    /// <summary>
    /// Each entry holds a filter, an icon number passed to BrowserCategory, and optional parts. A
    /// part whose Test is null is a catch-all: it takes items that fit the filter but match none of
    /// their siblings.
    /// </summary>
    private static readonly (IItemEntryFilter Filter, int Icon, (string Name, Func<Item, bool> Test)[] Parts)[] Filters =
    {
        (new Terraria.GameContent.Creative.ItemFilters.Tools(), 6, new (string, Func<Item, bool>)[]
            { ("Pickaxes", item => item.pick > 0), ("Axes", item => item.axe > 0), ("Hammers", item => item.hammer > 0),
              ("Fishing", item => item.fishingPole > 0), ("Other", null) }),
        (new Terraria.GameContent.Creative.ItemFilters.Armor(), 2, null),
        (new Terraria.GameContent.Creative.ItemFilters.Vanity(), 8, null),
        (new Terraria.GameContent.Creative.ItemFilters.Accessories(), 1, new (string, Func<Item, bool>)[]
            { ("Wings", item => item.wingSlot > 0), ("Boots", item => item.shoeSlot > 0), ("Shields", item => item.shieldSlot > 0),
              ("Other", null) }),
        (new Terraria.GameContent.Creative.ItemFilters.MiscAccessories(), 9, new (string, Func<Item, bool>)[]
            { ("Pets", item => item.buffType > 0 && Main.vanityPet[item.buffType]),
              ("Light Pets", item => item.buffType > 0 && Main.lightPet[item.buffType]),
              ("Minecarts", item => item.mountType >= 0 && MountID.Sets.Cart[item.mountType]),
              ("Mounts", item => item.mountType >= 0 && !MountID.Sets.Cart[item.mountType]),
              ("Hooks", item => Main.projHook[item.shoot]) }),
        (new Terraria.GameContent.Creative.ItemFilters.Consumables(), 3, null),
        (new Terraria.GameContent.Creative.ItemFilters.BuildingBlock(), 4, null),
        (new Terraria.GameContent.Creative.ItemFilters.Furniture(), 7, null),
        (new Terraria.GameContent.Creative.ItemFilters.Materials(), 10, null),
    };

    /// <summary>
    /// Both comparers compare b to a, so higher rank or value sorts first. A type with no sample
    /// counts as value 0 and rank int.MinValue, so it sorts last.
    /// </summary>
    private static readonly BrowserSort[] Sorts =
    {
        new("Rarity", (a, b) => RarityRank(b).CompareTo(RarityRank(a))),
        new("Value", (a, b) => (ContentSample(b)?.value ?? 0).CompareTo(ContentSample(a)?.value ?? 0)),
    };

    private enum WeaponClass { Melee, Ranged, Magic, Summon, Other }

    /// <summary>
    /// Filled lazily by Sample, one entry per type drawn while hovered; entries are never removed.
    /// </summary>
    private readonly Dictionary<int, Item> _samples = new();

    private static int ItemCount => ItemLoader.ItemCount;

    protected ItemGrid(string id, string title, Vector2 position)
        : base(id, title, position, 532, 554, "Search items by name or ID", "items",
            new IdIndex(() => ItemCount, Lang.GetItemNameValue), Categories(), Sorts)
    {
    }

    /// <summary>
    /// The result is ordered All, Weapons, then the Filters entries in table order, then Misc.
    /// </summary>
    private static BrowserCategory[] Categories()
    {
        var categories = new List<BrowserCategory>
        {
            new("All", _ => true)
        };

        var weaponParts = new List<BrowserCategory>();
        // For a non-weapon, ClassOf returns null, and null == weaponClass is false, so tools and
        // ammo fall into no weapon class.
        weaponParts.AddRange(Enum.GetValues(typeof(WeaponClass)).Cast<WeaponClass>()
            .Select(weaponClass => new BrowserCategory(weaponClass.ToString(), type =>
            {
                var item = ContentSample(type);
                return item is not null && ClassOf(item) == weaponClass;
            })));
        // Ammo is tested only by item.ammo, not through the Weapon filter.
        weaponParts.Add(new BrowserCategory("Ammo", type => ContentSample(type) is { } item && item.ammo > 0));

        categories.Add(new BrowserCategory(Language.GetTextValue(Weapon.GetDisplayNameKey()), type => Fits(Weapon, type), 0,
            weaponParts.ToArray()));
        categories.AddRange(Filters.Select(entry => new BrowserCategory(Language.GetTextValue(entry.Filter.GetDisplayNameKey()),
            type => Fits(entry.Filter, type), entry.Icon, entry.Parts is null ? null : Split(entry.Filter, entry.Parts))));
        // An item that fits neither Weapon nor any filter shows up only here and under All.
        categories.Add(new BrowserCategory(Language.GetTextValue("CreativePowers.TabMisc"), type =>
            !Fits(Weapon, type) && !Filters.Any(entry => Fits(entry.Filter, type)), 5));

        return categories.ToArray();
    }

    private static BrowserCategory[] Split(IItemEntryFilter filter, (string Name, Func<Item, bool> Test)[] parts)
    {
        // Parts do not exclude each other: an accessory with both wingSlot and shoeSlot above 0 is
        // listed under both Wings and Boots. Because MiscAccessories has no "Other" part, its
        // items that match none of the five tests appear only in the parent category.
        return parts.Select(part => new BrowserCategory(part.Name, type =>
        {
            var item = ContentSample(type);
            return item is not null && filter.FitsFilter(item) &&
                (part.Test?.Invoke(item) ?? !parts.Any(other => other.Test?.Invoke(item) == true));
        })).ToArray();
    }

    /// <summary>The rarity of an item, counting Expert and Master above every tiered rarity.</summary>
    private static int RarityRank(int type)
    {
        // Expert and Master are moved to 12 and 13 so they rank above the tiered values. For
        // example, Master gives 13, a plain rare value of 5 stays 5, and a missing sample gives
        // int.MinValue.
        return ContentSample(type)?.rare switch
        {
            ItemRarityID.Expert => 12,
            ItemRarityID.Master => 13,
            var rare => rare ?? int.MinValue
        };
    }

    protected override string ModOf(int type)
    {
        // Returns null when ItemLoader.GetItem yields no ModItem for the type.
        return ItemLoader.GetItem(type)?.Mod.DisplayNameClean;
    }

    private static Item ContentSample(int type)
    {
        return ContentSamples.ItemsByType.TryGetValue(type, out var item) ? item : null;
    }

    private static WeaponClass? ClassOf(Item item)
    {
        // Tools and ammo are left out even when the Weapon filter accepts them.
        if (!Weapon.FitsFilter(item) || item.pick > 0 || item.axe > 0 || item.hammer > 0 || item.ammo > 0)
        {
            return null;
        }

        // Order matters: an item that counts as several classes gets the first match, with Summon
        // checked before Magic, Ranged and Melee.
        return item.CountsAsClass(DamageClass.Summon) ? WeaponClass.Summon
            : item.CountsAsClass(DamageClass.Magic) ? WeaponClass.Magic
            : item.CountsAsClass(DamageClass.Ranged) ? WeaponClass.Ranged
            : item.CountsAsClass(DamageClass.Melee) ? WeaponClass.Melee
            : WeaponClass.Other;
    }

    private static bool Fits(IItemEntryFilter filter, int type)
    {
        return ContentSample(type) is { } item && filter.FitsFilter(item);
    }

    private Item Sample(int type)
    {
        if (!_samples.TryGetValue(type, out var item))
        {
            item = new Item();
            // Built from the type with SetDefaults instead of reusing the ContentSamples entry,
            // because MouseHover takes it by ref.
            item.SetDefaults(type);
            _samples[type] = item;
        }

        return item;
    }

    protected void DrawItem(int type, Rectangle bounds, bool hot, bool selected = false)
    {
        Widgets.Slot(bounds, hot, selected);
        // The icon is inset 6 pixels on each side of the slot.
        Render.Item(Widgets.SpriteBatch, type, new Rectangle(bounds.X + 6, bounds.Y + 6, bounds.Width - 12, bounds.Height - 12));

        // The tooltip is shown only for the hovered slot, so items are built only for types that
        // are actually hovered.
        if (!hot)
        {
            return;
        }

        var item = Sample(type);
        ItemSlot.MouseHover(ref item, 29);
    }
}
