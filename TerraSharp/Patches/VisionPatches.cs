/*
 * Adds full-bright lighting, extended zoom limits and a spectator camera. Full bright and zoom
 * rewrite the IL of game methods through the shared HookRegistry, so their checks run inside the
 * game's own code. The spectator camera instead wraps the camera update and overwrites the screen
 * position after the game has set it. Settings are read on every call, so toggling them takes
 * effect without reinstalling anything.
 */
using System;
using Microsoft.Xna.Framework;
using MonoMod.Cil;
using Mono.Cecil;
using Mono.Cecil.Cil;
using Terraria;

namespace TerraSharp.Patches;

internal static class VisionPatches
{
    internal static void Install(HookRegistry hooks)
    {
        FullBrightPatch.Install(hooks);
        ZoomPatch.Install(hooks);
        SpectateCameraPatch.Install(hooks);
    }
}

internal static class FullBrightPatch
{
    internal static void Install(HookRegistry hooks)
    {
        hooks.Modify(HookRegistry.Method(typeof(Terraria.Graphics.Light.LightingEngine), "GetColor"), ReturnWhite);
        hooks.Modify(HookRegistry.Method(typeof(Terraria.Graphics.Light.LegacyLighting), "GetColor"), ReturnWhite);
    }

    /// <summary>
    /// Prepends a check to GetColor: when FullBright is set, the method returns Vector3.One before
    /// any lighting lookup runs. The Nop exists only as the branch target, so with the setting off,
    /// control falls straight into the untouched original body.
    /// </summary>
    private static void ReturnWhite(ILContext context)
    {
        var cursor = new ILCursor(context);
        var skip = cursor.DefineLabel();
        cursor.Emit(OpCodes.Ldsfld, typeof(Core.Settings).GetField(nameof(Core.Settings.FullBright)));
        cursor.Emit(OpCodes.Brfalse, skip);
        cursor.Emit(OpCodes.Call, typeof(Vector3).GetProperty(nameof(Vector3.One))!.GetGetMethod()!);
        cursor.Emit(OpCodes.Ret);
        cursor.Emit(OpCodes.Nop);
        skip.Target = cursor.Prev;
    }
}

internal static class ZoomPatch
{
    public const float MaxZoom = 8f;
    private const int SearchWindow = 8;

    /// <summary>
    /// Smallest zoom that keeps the view inside the screen plus the off-screen range on each side;
    /// taking the larger of the two axis ratios satisfies both axes. For example, a 1920-wide
    /// screen with a range of 192 gives 1920 / 2304 ≈ 0.833.
    /// </summary>
    public static float MinZoom =>
        MathF.Max((float)Main.screenWidth / (Main.screenWidth + 2 * Main.offScreenRange),
            (float)Main.screenHeight / (Main.screenHeight + 2 * Main.offScreenRange));

    internal static void Install(HookRegistry hooks)
    {
        hooks.Modify(HookRegistry.Method(typeof(Main), "DoDraw"), ReplaceClamps);
        hooks.Modify(HookRegistry.Method(typeof(Main), "UpdateViewZoomKeys"), ReplaceClamps);
    }

    /// <summary>
    /// Has the same signature as MathHelper.Clamp, so a call can be redirected here with no other
    /// IL changes; with extended zoom off or the plugin inactive, it keeps the game's own bounds.
    /// </summary>
    public static float Clamp(float value, float minimum, float maximum) =>
        Core.Settings.ExtendedZoom && Core.Plugin.Active
            ? MathHelper.Clamp(value, MinZoom, MaxZoom)
            : MathHelper.Clamp(value, minimum, maximum);

    /// <summary>
    /// After each load of GameZoomTarget, the next SearchWindow instructions are scanned, and the
    /// first Clamp call found is redirected to ZoomPatch.Clamp. Throwing when nothing was replaced
    /// makes install fail instead of leaving zoom unpatched.
    /// </summary>
    private static void ReplaceClamps(ILContext context)
    {
        var cursor = new ILCursor(context);
        int replaced = 0;
        while (cursor.TryGotoNext(MoveType.After, instruction => instruction.MatchLdsfld(typeof(Main), "GameZoomTarget")))
        {
            var instruction = cursor.Next;
            for (int offset = 0; offset < SearchWindow && instruction != null; offset++, instruction = instruction.Next)
            {
                if (instruction.OpCode != OpCodes.Call) continue;
                if (instruction.Operand is MethodReference method && method.Name == nameof(MathHelper.Clamp))
                {
                    instruction.Operand = context.Import(typeof(ZoomPatch).GetMethod(nameof(Clamp))!);
                    replaced++;
                    break;
                }
            }
        }
        if (replaced == 0) throw new MissingMethodException(context.Method.FullName, nameof(MathHelper.Clamp));
    }
}

// Only the camera leaves the spectated player; my own view and rendering stay here.
internal static class SpectateCameraPatch
{
    internal static void Install(HookRegistry hooks)
    {
        hooks.Add(typeof(Main), "DoDraw_UpdateCameraPosition", (Action<Action>)UpdateCamera);
    }

    /// <summary>
    /// The original runs first so that Follow's screen position overwrites the game's; in the
    /// reverse order the game would move the camera back.
    /// </summary>
    private static void UpdateCamera(Action original)
    {
        original();
        Guard.Run("Spectate camera", Follow);
    }

    /// <summary>
    /// A negative Target means no spectating. Spectating stops itself when the plugin is inactive,
    /// the menu is showing, spectating is unavailable or the target is inactive. Otherwise the
    /// screen centres on the target's feet, raised by gfxOffY and a fixed 21 pixels, and is floored
    /// to whole pixels.
    /// </summary>
    private static void Follow()
    {
        if (Features.Spectate.Target < 0) return;

        var player = Core.Plugin.Active && !Main.gameMenu && Features.Spectate.Available
            ? Main.player[Features.Spectate.Target]
            : null;
        if (player == null || !player.active)
        {
            Features.Spectate.Stop();
            return;
        }

        Main.screenPosition = Utils.Floor(player.Bottom
            + new Vector2(0f, player.gfxOffY - 21f)
            - new Vector2(Main.screenWidth, Main.screenHeight) / 2f);
    }
}
