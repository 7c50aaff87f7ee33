// Part of the host stand-in (stubs/Terraria): the content ID tables. Numbers the plug-in names are
// the game's; the rest is a small invented table.
using Terraria.ModLoader;

namespace Terraria.ID;

public static class ItemID
{
    public const int Count = 5456;

    public const int None = 0;
    public const int IronPickaxe = 1;
    public const int DirtBlock = 2;
    public const int StoneBlock = 3;
    public const int IronBroadsword = 4;
    public const int IronHammer = 7;
    public const int Torch = 8;
    public const int Wood = 9;
    public const int IronAxe = 10;
    public const int Gel = 23;
    public const int WoodenSword = 24;
    public const int LesserHealingPotion = 28;
    public const int WoodenTable = 32;
    public const int Lens = 38;
    public const int WoodenBow = 39;
    public const int WoodenArrow = 40;
    public const int BandofRegeneration = 49;
    public const int HermesBoots = 54;
    public const int CopperCoin = 71;
    public const int SilverCoin = 72;
    public const int GoldCoin = 73;
    public const int PlatinumCoin = 74;
    public const int CopperGreaves = 76;
    public const int CopperChainmail = 80;
    public const int GrapplingHook = 84;
    public const int CopperHelmet = 89;
    public const int Musket = 96;
    public const int MusketBall = 97;
    public const int ShadowOrb = 115;
    public const int RocketBoots = 128;
    public const int CobaltShield = 156;
    public const int HealingPotion = 188;
    public const int ManaPotion = 189;
    public const int ObsidianSkinPotion = 288;
    public const int SwiftnessPotion = 290;
    public const int IronskinPotion = 292;
    public const int AngelWings = 493;
    public const int Goldfish = 669;
    public const int AmethystStaff = 739;
    public const int Sunglasses = 978;
    public const int SlimeStaff = 1309;
    public const int Worm = 2002;
    public const int WoodFishingPole = 2289;
    public const int Bass = 2290;
    public const int OldShoe = 2337;
    public const int Minecart = 2343;
    public const int SlimySaddle = 2430;
    public const int EoCShield = 3097;
}

public static class NPCID
{
    public const int Count = 688;

    public const int BlueSlime = 1;
    public const int DemonEye = 2;
    public const int Zombie = 3;
    public const int EyeofCthulhu = 4;
    public const int Guide = 22;
    public const int Bunny = 46;
    public const int Bird = 74;
    public const int SnowFlinx = 185;
    public const int GreenSlime = 535;

    public static class Sets
    {
        /// <summary>Enemies a multiplayer client may ask the server to summon.</summary>
        public static bool[] MPAllowedEnemies = ContentData.NpcSet(NPCLoader.NPCCount, data => data.Boss);
        public static bool[] CountsAsCritter = ContentData.NpcSet(NPCLoader.NPCCount, data => data.Critter);
    }
}

public static class ProjectileID
{
    public const int Count = 1022;

    public const int WoodenArrowFriendly = 1;
    public const int Hook = 13;
    public const int Bullet = 14;
    public const int Stinger = 55;
    public const int AmethystBolt = 121;
    public const int BabySlime = 266;
    public const int BobberWooden = 361;
}

public static class BuffID
{
    public const int Count = 354;

    public const int ObsidianSkin = 1;
    public const int Regeneration = 2;
    public const int Swiftness = 3;
    public const int Gills = 4;
    public const int Ironskin = 5;
    public const int Spelunker = 9;
    public const int Shine = 11;
    public const int NightOwl = 12;
    public const int WaterWalking = 15;
    public const int Hunter = 17;
    public const int ShadowOrb = 19;
    public const int Poisoned = 20;
    public const int PotionSickness = 21;
    public const int OnFire = 24;
    public const int PetFish = 42;
    public const int BabySlime = 64;
    public const int ManaSickness = 94;
    public const int MinecartLeft = 118;
    public const int SlimeMount = 128;
}

public static class MountID
{
    public const int Count = 54;

    public const int Slime = 3;
    public const int Minecart = 6;

    public static class Sets
    {
        public static bool[] Cart = ContentData.MountSet(data => data.Minecart);
    }
}

/// <summary>Legacy sound types, as ints for SoundEngine.PlaySound.</summary>
public static class SoundID
{
    public const int Dig = 0;
    public const int PlayerHit = 1;
    public const int Item = 2;
    public const int NPCHit = 3;
    public const int NPCKilled = 4;
    public const int PlayerKilled = 5;
    public const int Grab = 7;
    public const int MenuOpen = 10;
    public const int MenuClose = 11;
    public const int MenuTick = 12;
    public const int Coins = 18;
    public const int Splash = 19;
}

public static class AmmoID
{
    public const int None = 0;
    public const int Arrow = ItemID.WoodenArrow;
    public const int Coin = ItemID.CopperCoin;
    public const int Bullet = ItemID.MusketBall;
}

public static class ItemRarityID
{
    public const int Master = -13;
    public const int Expert = -12;
    public const int Green = 2;
    public const int Orange = 3;
    public const int LightRed = 4;
}

/// <summary>
/// Only single player and client are defined in this stub; the game's NetmodeID also has Server,
/// equal to 2.
/// </summary>
public static class NetmodeID
{
    public const int SinglePlayer = 0;
    public const int MultiplayerClient = 1;
}

/// <summary>One default-initialised instance per content type, for reading stats without spawning.</summary>
public static class ContentSamples
{
    public static Dictionary<int, Item> ItemsByType = ContentData.ItemSamples();
    public static Dictionary<int, NPC> NpcsByNetId = ContentData.NpcSamples();
}

/// <summary>Item use styles.</summary>
public static class ItemUseStyleID
{
    public const int None = 0;
    public const int Swing = 1;
    public const int DrinkLiquid = 9;
    public const int Shoot = 5;
}
