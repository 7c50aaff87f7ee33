/*
 * Marks the chests that hold a listed item. Marked yields, for each chest in Main.chest holding
 * any item type in Settings.ChestList, the world-space rectangle the chest covers (2 by 2 tiles
 * from its top-left tile); the world layer draws corners around each. Nothing is marked while the
 * setting is off or on the title screen.
 */
using System.Collections.Generic;
using System.Linq;

using Microsoft.Xna.Framework;

using Terraria;
using TerraSharp.Core;

namespace TerraSharp.Features;

public static class ChestFinder
{
    public static IEnumerable<Rectangle> Marked
    {
        get
        {
            if (!Settings.ChestFinder || Main.gameMenu) yield break;
            foreach (Chest chest in Main.chest)
                if (chest is not null && chest.item.Any(item => Settings.ChestList.Contains(item.type)))
                    yield return new Rectangle(chest.x * 16, chest.y * 16, 32, 32);
        }
    }
}
