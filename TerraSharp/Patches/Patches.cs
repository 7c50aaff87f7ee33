/*
 * Keeps simulated previews from changing the world and scales enemy spawning. While
 * Simulation.Sandbox is active, a prologue injected into each listed game method returns at once,
 * so sounds, lights, tile edits, NPC strikes and network sends never happen. Dust and gore
 * creation returns a fixed index instead of spawning anything. Projectile kills and ammo picking
 * are wrapped separately, and spawn rates are scaled only after the game and other mods have
 * computed them.
 */
using System;
using Microsoft.Xna.Framework;
using MonoMod.Cil;
using Terraria;
using Terraria.Localization;
using Terraria.ModLoader;

namespace TerraSharp.Patches;

internal static class SandboxGuards
{
    private delegate void AmmoOriginal(Player player, Item item, ref int type, ref float speed,
        ref bool canShoot, ref int damage, ref float knockback, ref int usedAmmo, bool dontConsume);
    private delegate void AmmoHook(AmmoOriginal original, Player player, Item item, ref int type, ref float speed,
        ref bool canShoot, ref int damage, ref float knockback, ref int usedAmmo, bool dontConsume);
    private delegate void KillOriginal(Projectile projectile);

    public static void Install(HookRegistry hooks)
    {
        hooks.Add(typeof(Projectile), "Kill", (Action<KillOriginal, Projectile>)Kill);
        // PickAmmo is resolved by its exact parameter list, with the ref parameters given as
        // by-ref types, so that only this overload is wrapped.
        hooks.Add(HookRegistry.Method(typeof(Player), "PickAmmo",
            typeof(Item), typeof(int).MakeByRefType(), typeof(float).MakeByRefType(), typeof(bool).MakeByRefType(),
            typeof(int).MakeByRefType(), typeof(float).MakeByRefType(), typeof(int).MakeByRefType(), typeof(bool)),
            (AmmoHook)PickAmmo);

        (Type type, string name)[] effects =
        {
            (typeof(Projectile), "Damage"),
            (typeof(Collision), "SwitchTiles"),
            (typeof(Terraria.Graphics.Light.LightingEngine), "AddLight"),
            (typeof(Terraria.Graphics.Light.LegacyLighting), "AddLight"),
            (typeof(Terraria.Audio.LegacySoundPlayer), "PlaySound"),
            (typeof(Terraria.Audio.SoundPlayer), "Play"),
            (typeof(WorldGen), "KillTile"),
            (typeof(WorldGen), "PlaceTile"),
            (typeof(WorldGen), "Convert"),
            (typeof(WorldGen), "KillWall"),
            (typeof(WorldGen), "OpenDoor"),
            (typeof(WorldGen), "CloseDoor"),
            (typeof(WorldGen), "ShiftTallGate"),
            (typeof(WorldGen), "ShiftTrapdoor"),
            (typeof(NPC), "StrikeNPC"),
            (typeof(Player), "CollideWithNPCs"),
            (typeof(Player), "TryUsingDiggerCart"),
            (typeof(Player), "MowTheLawn"),
            (typeof(NPC), "checkDead"),
            (typeof(NPC), "NPCLoot"),
            (typeof(NPC), "Transform"),
            (typeof(NetMessage), "SendData"),
            (typeof(NetMessage), "TrySendData")
        };
        // Every overload with the listed name that is declared on the type itself is guarded,
        // because DeclaredOnly leaves inherited methods out; abstract and open generic methods are
        // skipped. A name that matches nothing throws, so install fails instead of leaving an
        // effect unguarded.
        foreach (var (type, name) in effects)
        {
            int matched = 0;
            foreach (var method in type.GetMethods(System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.NonPublic
                | System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.Static | System.Reflection.BindingFlags.DeclaredOnly))
            {
                if (method.Name != name || method.IsAbstract || method.ContainsGenericParameters) continue;
                hooks.Modify(method, SuppressEffects);
                matched++;
            }
            if (matched == 0) throw new MissingMethodException(type.FullName, name);
        }

        (Type type, string name, int dummy)[] spawns =
        {
            (typeof(Dust), "NewDust", Main.maxDust),
            (typeof(Gore), "NewGore", Main.maxGore)
        };
        // Only the NewDust and NewGore overloads returning int are rewritten; in a sandbox they
        // return the listed fixed value instead of a real slot index. Unlike the effect list,
        // finding no match here does not throw.
        foreach (var (type, name, dummy) in spawns)
        {
            foreach (var method in type.GetMethods(System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.NonPublic
                | System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.Static | System.Reflection.BindingFlags.DeclaredOnly))
            {
                if (method.Name != name || method.ReturnType != typeof(int)) continue;
                hooks.Modify(method, context => ReturnInSandbox(context, dummy));
            }
        }
    }

    /// <summary>
    /// In a sandbox the projectile is only marked inactive, so none of the original Kill logic
    /// runs.
    /// </summary>
    private static void Kill(KillOriginal original, Projectile projectile)
    {
        if (Simulation.Sandbox.Active) projectile.active = false;
        else original(projectile);
    }

    /// <summary>
    /// During a dry run, dontConsume is forced to true so the preview selects ammo without spending
    /// it; every other argument and ref result passes through unchanged.
    /// </summary>
    private static void PickAmmo(AmmoOriginal original, Player player, Item item,
        ref int type, ref float speed, ref bool canShoot, ref int damage, ref float knockback,
        ref int usedAmmo, bool dontConsume) => original(player, item, ref type, ref speed,
        ref canShoot, ref damage, ref knockback, ref usedAmmo, dontConsume || Simulation.Sandbox.DryRunning);

    private static bool AllowEffects() => !Simulation.Sandbox.Active;

    /// <summary>
    /// Prepends a branch on AllowEffects. Outside a sandbox it jumps to the Nop and on into the
    /// original body; inside a sandbox it pushes the given value and returns. The Nop gives the
    /// label a target placed before the original first instruction.
    /// </summary>
    private static void ReturnInSandbox(MonoMod.Cil.ILContext context, int value)
    {
        var cursor = new MonoMod.Cil.ILCursor(context);
        var skip = cursor.DefineLabel();
        cursor.EmitDelegate(AllowEffects);
        cursor.Emit(Mono.Cecil.Cil.OpCodes.Brtrue, skip);
        cursor.Emit(Mono.Cecil.Cil.OpCodes.Ldc_I4, value);
        cursor.Emit(Mono.Cecil.Cil.OpCodes.Ret);
        cursor.Emit(Mono.Cecil.Cil.OpCodes.Nop);
        skip.Target = cursor.Prev;
    }

    // Skips the host path and returns default.
    private static void SuppressEffects(ILContext context)
    {
        // Uses the same prologue as ReturnInSandbox, except the value returned is built from a
        // fresh local of the return type. That local is zeroed with initobj, which yields null for
        // reference types and zero for value types, then loaded. Ref returns are rejected with an
        // exception at install time.
        var cursor = new ILCursor(context);
        var skip = cursor.DefineLabel();
        cursor.EmitDelegate(AllowEffects);
        cursor.Emit(Mono.Cecil.Cil.OpCodes.Brtrue, skip);
        if (context.Method.ReturnType.MetadataType != Mono.Cecil.MetadataType.Void)
        {
            if (context.Method.ReturnType.IsByReference)
                throw new NotSupportedException("Sandbox guards do not support ref returns.");
            var result = new Mono.Cecil.Cil.VariableDefinition(context.Method.ReturnType);
            context.Body.Variables.Add(result);
            cursor.Emit(Mono.Cecil.Cil.OpCodes.Ldloca, result);
            cursor.Emit(Mono.Cecil.Cil.OpCodes.Initobj, result.VariableType);
            cursor.Emit(Mono.Cecil.Cil.OpCodes.Ldloc, result);
        }
        cursor.Emit(Mono.Cecil.Cil.OpCodes.Ret);
        cursor.Emit(Mono.Cecil.Cil.OpCodes.Nop);
        skip.Target = cursor.Prev;
    }
}

internal static class SpawnRatePatch
{
    private delegate void Original(Player player, ref int spawnRate, ref int maxSpawns);
    private delegate void Hooked(Original original, Player player, ref int spawnRate, ref int maxSpawns);

    internal static void Install(HookRegistry hooks)
    {
        hooks.Add(typeof(NPCLoader), nameof(NPCLoader.EditSpawnRate), (Hooked)EditSpawnRate);
    }

    /// <summary>
    /// Scaling runs after the original, so it applies on top of the values the game and other mods
    /// have already produced.
    /// </summary>
    private static void EditSpawnRate(Original original, Player player, ref int spawnRate, ref int maxSpawns)
    {
        original(player, ref spawnRate, ref maxSpawns);
        Scale(ref spawnRate, ref maxSpawns);
    }

    /// <summary>
    /// Does nothing while the plugin is inactive. Exceptions from the feature are swallowed, so the
    /// game's spawn-rate editing is never interrupted.
    /// </summary>
    private static void Scale(ref int spawnRate, ref int maxSpawns)
    {
        if (!Core.Plugin.Active) return;
        try { Features.NpcSpawner.ScaleSpawnRate(ref spawnRate, ref maxSpawns); }
        catch (Exception) { }
    }
}
