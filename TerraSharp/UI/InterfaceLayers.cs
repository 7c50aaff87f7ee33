/*
 * Puts the add-on's drawing into the game's interface layers. While installed, AddTo appends a
 * world layer, which draws the shot preview paths and the chest finder's markers over the world,
 * and a windows layer, which draws every window. A failure while drawing the windows is logged and
 * the sprite batch is put back into a usable state, so one bad frame never breaks the game's own
 * interface. Unblock gives back any input the windows were holding.
 */
using System;
using System.Collections.Generic;
using Microsoft.Xna.Framework;
using Terraria;
using Terraria.GameInput;
using Terraria.UI;
using TerraSharp.Core;
using TerraSharp.Features.Combat;

namespace TerraSharp.UI;

public static class InterfaceLayers
{
    private static readonly Color PathColor = Widgets.Yellow * 0.7f;
    private static readonly Color ChestColor = Widgets.On;

    private static readonly GameInterfaceLayer WorldLayer =
        new LegacyGameInterfaceLayer("TerraSharp: World", DrawWorld, InterfaceScaleType.None);
    private static readonly GameInterfaceLayer WindowsLayer =
        new LegacyGameInterfaceLayer("TerraSharp: Windows", DrawWindows, InterfaceScaleType.UI);

    private static bool _installed;

    public static void Install()
    {
        _installed = true;
        PlayerHeads.Install();
    }

    public static void Uninstall()
    {
        _installed = false;
        PlayerHeads.Uninstall();
    }

    /// <summary>Called from the interface-layer hook each frame; the windows go last so they draw on top.</summary>
    internal static void AddTo(List<GameInterfaceLayer> layers)
    {
        if (!_installed)
            return;
        layers.Add(WorldLayer);
        layers.Add(WindowsLayer);
    }

    /// <summary>Releases everything ConsumeInput may have claimed.</summary>
    public static void Unblock()
    {
        Main.blockInput = false;
        PlayerInput.WritingText = false;
        Main.LocalPlayer.mouseInterface = false;
    }

    /// <summary>
    /// Points are world positions, turned into screen pixels through the visible zoom by ToScreen,
    /// so this layer is drawn unscaled: a Game-scaled batch would apply the zoom a second time.
    /// </summary>
    private static bool DrawWorld()
    {
        var spriteBatch = Main.spriteBatch;
        foreach (ShotPreview.Path path in ShotPreview.Paths)
            for (int i = 1; i < path.Count; i++)
                Render.Line(spriteBatch, Render.ToScreen(path.Points[i - 1]), Render.ToScreen(path.Points[i]), PathColor, 2f);
        foreach (Rectangle chest in Features.ChestFinder.Marked)
            Render.Corners(spriteBatch, Render.ToScreen(new Vector2(chest.Left, chest.Top)),
                Render.ToScreen(new Vector2(chest.Right, chest.Bottom)), ChestColor, 2f);
        return true;
    }

    private static bool DrawWindows()
    {
        try
        {
            WindowManager.Draw(Main.spriteBatch);
        }
        catch (Exception exception)
        {
            Log.Error("Draw windows", exception);
            Widgets.Recover(Main.spriteBatch, Main.UIScaleMatrix);
        }
        return true;
    }
}
