// Part of the host stand-in (stubs/Terraria): the small content table (items, NPCs, projectiles,
// buffs, mounts, Example Mod's content after the vanilla ids) and the names the game shows for them.
using Terraria.ID;
using Terraria.Localization;
using Terraria.ModLoader;

namespace Terraria;

internal sealed record NpcData(string Name, int Width, int Height, int Life, int Damage, int Defense,
    float KnockBackResist, int AiStyle, int Frames, int Value)
{
    public bool Boss { get; init; }
    public bool Critter { get; init; }
    public bool Catchable { get; init; }
    public bool Town { get; init; }
    public bool NoGravity { get; init; }
    public bool NoTileCollide { get; init; }
    public (int Item, int Min, int Max)[] Drops { get; init; } = [];
}

internal sealed record ProjectileData(string Name, int Width, int Height, int AiStyle, int Penetrate, int TimeLeft)
{
    public bool Friendly { get; init; } = true;
    public bool Hostile { get; init; }
    public int ExtraUpdates { get; init; }
    public bool TileCollide { get; init; } = true;
    public bool Hook { get; init; }
    public bool Bobber { get; init; }
    public bool Minion { get; init; }
    public DamageClass DamageType { get; init; } = DamageClass.Default;
}

internal sealed record BuffData(string Name, string Description)
{
    public bool Debuff { get; init; }
    public bool NoTimeDisplay { get; init; }
    public bool VanityPet { get; init; }
    public bool LightPet { get; init; }
}

internal static class ContentData
{
    /// <summary>Tile ids of the placeable blocks (dirt, stone, wood); other placed tiles are furniture.</summary>
    public static readonly HashSet<int> BlockTiles = [0, 1, 30];

    /// <summary>
    /// This stub defines only these few item types, with hand-picked defaults. The game defines
    /// thousands of item types, so any other id gets no name or defaults here.
    /// </summary>
    public static readonly Dictionary<int, (string Name, Action<Item> Set)> Items = new()
    {
        [ItemID.IronPickaxe] = ("Iron Pickaxe", i => Tool(i, damage: 5, pick: 40, axe: 0, hammer: 0, use: 19, value: 2000)),
        [ItemID.IronAxe] = ("Iron Axe", i => Tool(i, damage: 5, pick: 0, axe: 45, hammer: 0, use: 22, value: 1600)),
        [ItemID.IronHammer] = ("Iron Hammer", i => Tool(i, damage: 7, pick: 0, axe: 0, hammer: 40, use: 27, value: 1300)),
        [ItemID.WoodenSword] = ("Wooden Sword", i => Sword(i, damage: 7, knockBack: 5f, use: 25, value: 100)),
        [ItemID.IronBroadsword] = ("Iron Broadsword", i => Sword(i, damage: 10, knockBack: 5.5f, use: 21, value: 1800)),
        [ItemID.WoodenBow] = ("Wooden Bow", i =>
        {
            Ranged(i, damage: 4, use: 28, shoot: ProjectileID.WoodenArrowFriendly, speed: 6.6f, ammo: AmmoID.Arrow, value: 100);
            i.knockBack = 0f;
        }),
        [ItemID.WoodenArrow] = ("Wooden Arrow", i => Ammo(i, AmmoID.Arrow, damage: 5, knockBack: 2f, shoot: ProjectileID.WoodenArrowFriendly, speed: 3f, value: 5)),
        [ItemID.Musket] = ("Musket", i =>
        {
            Ranged(i, damage: 31, use: 43, shoot: ProjectileID.Bullet, speed: 9f, ammo: AmmoID.Bullet, value: 10000);
            i.knockBack = 5.25f;
            i.rare = ItemRarityID.Green;
        }),
        [ItemID.MusketBall] = ("Musket Ball", i => Ammo(i, AmmoID.Bullet, damage: 7, knockBack: 2f, shoot: ProjectileID.Bullet, speed: 4f, value: 7)),
        [ItemID.AmethystStaff] = ("Amethyst Staff", i =>
        {
            Ranged(i, damage: 14, use: 37, shoot: ProjectileID.AmethystBolt, speed: 6f, ammo: AmmoID.None, value: 2000);
            i.DamageType = DamageClass.Magic;
            i.mana = 5;
            i.autoReuse = true;
            i.knockBack = 3.25f;
        }),
        [ItemID.SlimeStaff] = ("Slime Staff", i =>
        {
            Ranged(i, damage: 6, use: 36, shoot: ProjectileID.BabySlime, speed: 10f, ammo: AmmoID.None, value: 10000);
            i.DamageType = DamageClass.Summon;
            i.mana = 10;
            i.knockBack = 1f;
            i.buffType = BuffID.BabySlime;
            i.buffTime = 3600;
            i.useStyle = ItemUseStyleID.Swing;
            i.rare = ItemRarityID.Green;
        }),
        [ItemID.GrapplingHook] = ("Grappling Hook", i =>
        {
            Ranged(i, damage: 0, use: 20, shoot: ProjectileID.Hook, speed: 11f, ammo: AmmoID.None, value: 20000);
            i.DamageType = DamageClass.Default;
        }),
        [ItemID.WoodFishingPole] = ("Wood Fishing Pole", i =>
        {
            i.useStyle = ItemUseStyleID.Swing;
            i.useTime = i.useAnimation = 8;
            i.fishingPole = 5;
            i.shoot = ProjectileID.BobberWooden;
            i.shootSpeed = 9f;
            i.noMelee = true;
            i.value = 1000;
        }),
        [ItemID.Worm] = ("Worm", i => Material(i, value: 500, stack: 999, bait: 25)),
        [ItemID.Bass] = ("Bass", i => Material(i, value: 500, stack: 9999)),
        [ItemID.OldShoe] = ("Old Shoe", i => Material(i, value: 0, stack: 1)),
        [ItemID.LesserHealingPotion] = ("Lesser Healing Potion", i => Potion(i, life: 50, mana: 0, value: 300)),
        [ItemID.HealingPotion] = ("Healing Potion", i => Potion(i, life: 100, mana: 0, value: 1000)),
        [ItemID.ManaPotion] = ("Mana Potion", i => Potion(i, life: 0, mana: 100, value: 250)),
        [ItemID.ObsidianSkinPotion] = ("Obsidian Skin Potion", i => Buff(i, BuffID.ObsidianSkin, 14400)),
        [ItemID.SwiftnessPotion] = ("Swiftness Potion", i => Buff(i, BuffID.Swiftness, 28800)),
        [ItemID.IronskinPotion] = ("Ironskin Potion", i => Buff(i, BuffID.Ironskin, 28800)),
        [ItemID.CopperCoin] = ("Copper Coin", i => Coin(i, 5)),
        [ItemID.SilverCoin] = ("Silver Coin", i => Coin(i, 500)),
        [ItemID.GoldCoin] = ("Gold Coin", i => Coin(i, 50000)),
        [ItemID.PlatinumCoin] = ("Platinum Coin", i => Coin(i, 5000000)),
        [ItemID.DirtBlock] = ("Dirt Block", i => Placeable(i, tile: 0, value: 0)),
        [ItemID.StoneBlock] = ("Stone Block", i => Placeable(i, tile: 1, value: 0)),
        [ItemID.Wood] = ("Wood", i => { Placeable(i, tile: 30, value: 0); i.material = true; }),
        [ItemID.Torch] = ("Torch", i => Placeable(i, tile: 4, value: 50)),
        [ItemID.WoodenTable] = ("Wooden Table", i => { Placeable(i, tile: 14, value: 300); i.maxStack = 99; }),
        [ItemID.Gel] = ("Gel", i => Material(i, value: 5, stack: 9999)),
        [ItemID.Lens] = ("Lens", i => Material(i, value: 100, stack: 9999)),
        [ItemID.CopperHelmet] = ("Copper Helmet", i => { Armor(i, defense: 2, value: 750); i.headSlot = 1; }),
        [ItemID.CopperChainmail] = ("Copper Chainmail", i => { Armor(i, defense: 2, value: 600); i.bodySlot = 1; }),
        [ItemID.CopperGreaves] = ("Copper Greaves", i => { Armor(i, defense: 1, value: 450); i.legSlot = 1; }),
        [ItemID.Sunglasses] = ("Sunglasses", i => { Armor(i, defense: 0, value: 10000); i.headSlot = 2; i.vanity = true; }),
        [ItemID.HermesBoots] = ("Hermes Boots", i => { Accessory(i, value: 50000); i.shoeSlot = 6; }),
        [ItemID.RocketBoots] = ("Rocket Boots", i => { Accessory(i, value: 50000); i.shoeSlot = 3; }),
        [ItemID.AngelWings] = ("Angel Wings", i => { Accessory(i, value: 400000); i.wingSlot = 2; i.rare = ItemRarityID.LightRed; }),
        [ItemID.CobaltShield] = ("Cobalt Shield", i => { Accessory(i, value: 27000); i.shieldSlot = 1; i.defense = 1; }),
        [ItemID.BandofRegeneration] = ("Band of Regeneration", i => Accessory(i, value: 50000)),
        [ItemID.EoCShield] = ("Shield of Cthulhu", i => { Accessory(i, value: 20000); i.shieldSlot = 5; i.defense = 2; i.rare = ItemRarityID.Expert; }),
        [ItemID.Goldfish] = ("Fish", i => Summoner(i, BuffID.PetFish, mount: -1)),
        [ItemID.ShadowOrb] = ("Shadow Orb", i => Summoner(i, BuffID.ShadowOrb, mount: -1)),
        [ItemID.SlimySaddle] = ("Slimy Saddle", i => Summoner(i, 0, mount: MountID.Slime)),
        [ItemID.Minecart] = ("Minecart", i => Summoner(i, 0, mount: MountID.Minecart)),
        [ExampleMod.EmberBlade] = ("Ember Blade", i => { Sword(i, damage: 16, knockBack: 5f, use: 22, value: 5400); i.rare = ItemRarityID.Orange; }),
        [ExampleMod.MossGel] = ("Moss Gel", i => Material(i, value: 20, stack: 9999)),
        [ExampleMod.GlowTonic] = ("Glow Tonic", i => Buff(i, ExampleMod.Glowing, 18000)),
    };

    /// <summary>
    /// The stub's NPC table holds only these ten types, while the game defines hundreds. The sets
    /// built from this table leave every other NPC type at its default value.
    /// </summary>
    public static readonly Dictionary<int, NpcData> Npcs = new()
    {
        [NPCID.BlueSlime] = new("Blue Slime", 24, 18, 25, 7, 2, 1f, 1, 2, 25) { Drops = [(ItemID.Gel, 1, 2)] },
        [NPCID.GreenSlime] = new("Green Slime", 24, 18, 14, 6, 0, 1f, 1, 2, 10) { Drops = [(ItemID.Gel, 1, 2)] },
        [NPCID.DemonEye] = new("Demon Eye", 30, 32, 60, 18, 2, 0.8f, 2, 2, 75) { NoGravity = true, Drops = [(ItemID.Lens, 1, 1)] },
        [NPCID.Zombie] = new("Zombie", 18, 40, 45, 14, 6, 0.5f, 3, 3, 60),
        [NPCID.SnowFlinx] = new("Snow Flinx", 18, 24, 70, 20, 8, 0.3f, 3, 6, 100),
        [NPCID.EyeofCthulhu] = new("Eye of Cthulhu", 100, 110, 2800, 15, 12, 0f, 4, 6, 30000)
        {
            Boss = true, NoGravity = true, NoTileCollide = true, Drops = [(ItemID.EoCShield, 1, 1), (ItemID.Lens, 3, 5)]
        },
        [NPCID.Bunny] = new("Bunny", 18, 20, 5, 0, 0, 1f, 7, 7, 0) { Critter = true, Catchable = true },
        [NPCID.Bird] = new("Bird", 14, 14, 5, 0, 0, 1f, 7, 5, 0) { Critter = true, Catchable = true },
        [NPCID.Guide] = new("Guide", 18, 40, 250, 10, 15, 0.5f, 7, 26, 0) { Town = true },
        [ExampleMod.MossSlime] = new("Moss Slime", 24, 18, 40, 12, 4, 0.9f, 1, 2, 50) { Drops = [(ExampleMod.MossGel, 1, 3)] },
    };

    public static readonly Dictionary<int, ProjectileData> Projectiles = new()
    {
        [ProjectileID.WoodenArrowFriendly] = new("Wooden Arrow", 10, 10, 1, 1, 1200) { DamageType = DamageClass.Ranged },
        [ProjectileID.Bullet] = new("Bullet", 4, 4, 0, 1, 600) { ExtraUpdates = 1, DamageType = DamageClass.Ranged },
        [ProjectileID.AmethystBolt] = new("Amethyst Bolt", 10, 10, 29, 1, 600) { DamageType = DamageClass.Magic },
        [ProjectileID.Stinger] = new("Stinger", 10, 10, 0, -1, 600) { Friendly = false, Hostile = true },
        [ProjectileID.Hook] = new("Hook", 18, 18, 7, -1, 3600) { Friendly = false, Hook = true },
        [ProjectileID.BabySlime] = new("Baby Slime", 20, 20, 26, -1, 18000)
        {
            Minion = true, TileCollide = false, DamageType = DamageClass.Summon
        },
        [ProjectileID.BobberWooden] = new("Bobber", 14, 14, 61, -1, 36000) { Friendly = false, Bobber = true },
    };

    public static readonly Dictionary<int, BuffData> Buffs = new()
    {
        [BuffID.ObsidianSkin] = new("Obsidian Skin", "Immune to lava"),
        [BuffID.Regeneration] = new("Regeneration", "Provides life regeneration"),
        [BuffID.Swiftness] = new("Swiftness", "25% increased movement speed"),
        [BuffID.Gills] = new("Gills", "Breathe water instead of air"),
        [BuffID.Ironskin] = new("Ironskin", "Increase defense by 8"),
        [BuffID.Spelunker] = new("Spelunker", "Shows the location of treasure and ore"),
        [BuffID.Shine] = new("Shine", "Emitting light"),
        [BuffID.NightOwl] = new("Night Owl", "Increased night vision"),
        [BuffID.WaterWalking] = new("Water Walking", "Press DOWN to enter water"),
        [BuffID.Hunter] = new("Hunter", "Shows the location of enemies"),
        [BuffID.ShadowOrb] = new("Shadow Orb", "A magical orb that provides light") { NoTimeDisplay = true, LightPet = true },
        [BuffID.Poisoned] = new("Poisoned", "Slowly losing life") { Debuff = true },
        [BuffID.PotionSickness] = new("Potion Sickness", "Cannot consume anymore healing items") { Debuff = true },
        [BuffID.OnFire] = new("On Fire!", "Slowly losing life") { Debuff = true },
        [BuffID.PetFish] = new("Fish", "It's just a fish") { NoTimeDisplay = true, VanityPet = true },
        [BuffID.BabySlime] = new("Baby Slime", "The baby slime will fight for you") { NoTimeDisplay = true },
        [BuffID.ManaSickness] = new("Mana Sickness", "Magic damage reduced") { Debuff = true },
        [BuffID.MinecartLeft] = new("Minecart", "Riding in a minecart") { NoTimeDisplay = true },
        [BuffID.SlimeMount] = new("Slimy Saddle", "Riding a slime") { NoTimeDisplay = true },
        [ExampleMod.Glowing] = new("Glowing", "Emitting a soft green light"),
    };

    public static readonly string[] Interface = MakeInterface();

    public static T[] NpcSet<T>(int count, Func<NpcData, T> pick) => Set(count, Npcs, pick);
    public static bool[] BuffSet(Func<BuffData, bool> pick) => Set(BuffLoader.BuffCount, Buffs, pick);
    public static bool[] ProjectileSet(Func<ProjectileData, bool> pick) => Set(ProjectileID.Count, Projectiles, pick);

    public static bool[] MountSet(Func<Mount.MountData, bool> pick)
    {
        var set = new bool[MountID.Count];
        for (int i = 0; i < Mount.mounts.Length; i++)
        {
            set[i] = Mount.mounts[i] is { } data && pick(data);
        }

        return set;
    }

    private static T[] Set<TData, T>(int count, Dictionary<int, TData> table, Func<TData, T> pick)
    {
        var set = new T[count];
        foreach (var (type, data) in table)
        {
            set[type] = pick(data);
        }

        return set;
    }

    public static Dictionary<int, Item> ItemSamples()
    {
        var samples = new Dictionary<int, Item>();
        foreach (int type in Items.Keys.Order())
        {
            var item = new Item();
            item.SetDefaults(type);
            samples[type] = item;
        }

        return samples;
    }

    public static Dictionary<int, NPC> NpcSamples()
    {
        var samples = new Dictionary<int, NPC>();
        foreach (int type in Npcs.Keys.Order())
        {
            var npc = new NPC();
            npc.SetDefaults(type);
            samples[type] = npc;
        }

        return samples;
    }

    private static string[] MakeInterface()
    {
        // Only indexes 10, 26 and 27 get text here, and every other entry of the array stays
        // empty. The game's interface table has text for each of its entries.
        var text = new string[200];
        Array.Fill(text, "");
        text[10] = "Defense";
        text[26] = "Coins";
        text[27] = "Ammo";
        return text;
    }

    private static void Tool(Item i, int damage, int pick, int axe, int hammer, int use, int value)
    {
        Sword(i, damage, 4f, use + 1, value);
        i.useTime = use;
        i.pick = pick;
        i.axe = axe;
        i.hammer = hammer;
        i.autoReuse = true;
    }

    private static void Sword(Item i, int damage, float knockBack, int use, int value)
    {
        i.useStyle = ItemUseStyleID.Swing;
        i.useTime = i.useAnimation = use;
        i.damage = damage;
        i.knockBack = knockBack;
        i.DamageType = DamageClass.Melee;
        i.width = i.height = 32;
        i.value = value;
    }

    private static void Ranged(Item i, int damage, int use, int shoot, float speed, int ammo, int value)
    {
        i.useStyle = ItemUseStyleID.Shoot;
        i.useTime = i.useAnimation = use;
        i.damage = damage;
        i.DamageType = DamageClass.Ranged;
        i.shoot = shoot;
        i.shootSpeed = speed;
        i.useAmmo = ammo;
        i.noMelee = true;
        i.width = 16;
        i.height = 32;
        i.value = value;
    }

    private static void Ammo(Item i, int ammo, int damage, float knockBack, int shoot, float speed, int value)
    {
        i.ammo = ammo;
        i.damage = damage;
        i.knockBack = knockBack;
        i.shoot = shoot;
        i.shootSpeed = speed;
        i.DamageType = DamageClass.Ranged;
        i.consumable = true;
        i.maxStack = 9999;
        i.value = value;
    }

    private static void Potion(Item i, int life, int mana, int value)
    {
        Consumable(i, value);
        i.healLife = life;
        i.healMana = mana;
        i.potion = life > 0;
        i.maxStack = 30;
    }

    private static void Buff(Item i, int buff, int time)
    {
        Consumable(i, 1000);
        i.buffType = buff;
        i.buffTime = time;
    }

    private static void Consumable(Item i, int value)
    {
        i.useStyle = ItemUseStyleID.DrinkLiquid;
        i.useTime = i.useAnimation = 17;
        i.consumable = true;
        i.maxStack = 9999;
        i.width = 14;
        i.height = 24;
        i.value = value;
    }

    private static void Coin(Item i, int value)
    {
        i.maxStack = 100;
        i.value = value;
        i.width = i.height = 10;
    }

    private static void Placeable(Item i, int tile, int value)
    {
        i.useStyle = ItemUseStyleID.Swing;
        i.useTime = 10;
        i.useAnimation = 15;
        i.autoReuse = true;
        i.consumable = true;
        i.createTile = tile;
        i.maxStack = 9999;
        i.width = i.height = 12;
        i.value = value;
    }

    private static void Material(Item i, int value, int stack, int bait = 0)
    {
        i.material = true;
        i.maxStack = stack;
        i.bait = bait;
        i.consumable = bait > 0;
        i.value = value;
    }

    private static void Armor(Item i, int defense, int value)
    {
        i.defense = defense;
        i.width = i.height = 18;
        i.value = value;
    }

    private static void Accessory(Item i, int value)
    {
        i.accessory = true;
        i.width = i.height = 24;
        i.value = value;
        i.rare = ItemRarityID.Orange;
    }

    private static void Summoner(Item i, int buff, int mount)
    {
        i.useStyle = ItemUseStyleID.Swing;
        i.useTime = i.useAnimation = 20;
        i.buffType = buff;
        i.buffTime = buff > 0 ? 3600 : 0;
        i.mountType = mount;
        i.value = 50000;
    }
}

/// <summary>Names shown for content, and the interface strings.</summary>
public static class Lang
{
    public static LocalizedText[] inter = ContentData.Interface.Select(text => new LocalizedText(text)).ToArray();

    /// <summary>
    /// Ids outside the stub's small tables give an empty string here, while the game has a name for
    /// every vanilla id.
    /// </summary>
    public static string GetItemNameValue(int id) => ContentData.Items.TryGetValue(id, out var data) ? data.Name : "";

    public static string GetNPCNameValue(int netID) => ContentData.Npcs.TryGetValue(netID, out var data) ? data.Name : "";

    public static string GetBuffName(int id) => ContentData.Buffs.TryGetValue(id, out var data) ? data.Name : "";

    public static string GetBuffDescription(int id) => ContentData.Buffs.TryGetValue(id, out var data) ? data.Description : "";
}
