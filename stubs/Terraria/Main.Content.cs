// Part of the host stand-in (stubs/Terraria): the entity and content members of Main.
using Microsoft.Xna.Framework;
using Terraria.ID;
using Terraria.ModLoader;

namespace Terraria;

public partial class Main
{
    public const int maxPlayers = 255;
    public const int maxNPCs = 200;
    public const int maxProjectiles = 1000;
    public const int maxItems = 400;
    public const int maxCombatText = 100;

    /// <summary>Slot of the local player.</summary>
    public static int myPlayer;

    /// <summary>One slot more than maxPlayers: the last one is an inactive stand-in for "nobody".</summary>
    public static Player[] player = Fill(new Player[maxPlayers + 1], i => new Player { whoAmI = i });
    public static NPC[] npc = Fill(new NPC[maxNPCs + 1], i => new NPC { whoAmI = i });
    public static Projectile[] projectile = Fill(new Projectile[maxProjectiles + 1], i => new Projectile { whoAmI = i });
    public static Item[] item = Fill(new Item[maxItems + 1], i => new Item { whoAmI = i });
    public static CombatText[] combatText = Fill(new CombatText[maxCombatText + 1], _ => new CombatText());

    public static Item mouseItem = new();

    public static Player LocalPlayer => player[myPlayer];

    /// <summary>Indexed by Player.team: none, red, green, blue, yellow, pink.</summary>
    public static Color[] teamColor =
    [
        Color.White, new Color(218, 59, 59), new Color(59, 218, 85), new Color(59, 149, 218),
        new Color(242, 221, 100), new Color(224, 100, 242)
    ];

    /// <summary>The game's own "auto reuse every item" option.</summary>
    public static bool SettingsEnabled_AutoReuseAllItems;

    public static int[] npcFrameCount = ContentData.NpcSet(NPCLoader.NPCCount, data => data.Frames);
    public static bool[] npcCatchable = ContentData.NpcSet(NPCLoader.NPCCount, data => data.Catchable);
    public static bool[] debuff = ContentData.BuffSet(data => data.Debuff);
    public static bool[] buffNoTimeDisplay = ContentData.BuffSet(data => data.NoTimeDisplay);
    public static bool[] vanityPet = ContentData.BuffSet(data => data.VanityPet);
    public static bool[] lightPet = ContentData.BuffSet(data => data.LightPet);
    public static bool[] projHook = ContentData.ProjectileSet(data => data.Hook);

    private static T[] Fill<T>(T[] array, Func<int, T> make)
    {
        for (int i = 0; i < array.Length; i++)
        {
            array[i] = make(i);
        }

        return array;
    }
}
