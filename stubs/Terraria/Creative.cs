// Part of the host stand-in (stubs/Terraria): the item category filters of the creative menu.
using Terraria.ID;

namespace Terraria.GameContent.Creative;

public interface IItemEntryFilter
{
    bool FitsFilter(Item entry);

    string GetDisplayNameKey();
}

public static class ItemFilters
{
    public abstract class Filter(string key) : IItemEntryFilter
    {
        public abstract bool FitsFilter(Item entry);

        public string GetDisplayNameKey() => key;
    }

    public class Weapon() : Filter("CreativePowers.TabWeapons")
    {
        public override bool FitsFilter(Item entry) => entry.damage > 0;
    }

    public class Tools() : Filter("CreativePowers.TabTools")
    {
        public override bool FitsFilter(Item entry) => entry.pick > 0 || entry.axe > 0 || entry.hammer > 0 || entry.fishingPole > 0;
    }

    public class Armor() : Filter("CreativePowers.TabArmor")
    {
        public override bool FitsFilter(Item entry) => !entry.vanity && (entry.headSlot >= 0 || entry.bodySlot >= 0 || entry.legSlot >= 0);
    }

    public class Vanity() : Filter("CreativePowers.TabVanity")
    {
        public override bool FitsFilter(Item entry) => entry.vanity;
    }

    public class Accessories() : Filter("CreativePowers.TabAccessories")
    {
        public override bool FitsFilter(Item entry) => entry.accessory && !entry.vanity;
    }

    public class MiscAccessories() : Filter("CreativePowers.TabAccessoriesMisc")
    {
        public override bool FitsFilter(Item entry) =>
            entry.buffType > 0 && (Main.vanityPet[entry.buffType] || Main.lightPet[entry.buffType])
            || entry.mountType >= 0
            || entry.shoot > 0 && Main.projHook[entry.shoot];
    }

    public class Consumables() : Filter("CreativePowers.TabConsumables")
    {
        public override bool FitsFilter(Item entry) => entry.consumable && entry.createTile < 0 && entry.ammo == AmmoID.None;
    }

    public class BuildingBlock() : Filter("CreativePowers.TabBlocks")
    {
        /// <summary>
        /// The stub tells blocks from furniture only by the fixed BlockTiles set of three tile ids
        /// and never looks at walls. The game decides from properties of the placed tile.
        /// </summary>
        public override bool FitsFilter(Item entry) => entry.createTile >= 0 && ContentData.BlockTiles.Contains(entry.createTile);
    }

    public class Furniture() : Filter("CreativePowers.TabFurniture")
    {
        public override bool FitsFilter(Item entry) => entry.createTile >= 0 && !ContentData.BlockTiles.Contains(entry.createTile);
    }

    public class Materials() : Filter("CreativePowers.TabMaterials")
    {
        public override bool FitsFilter(Item entry) => entry.material;
    }
}
