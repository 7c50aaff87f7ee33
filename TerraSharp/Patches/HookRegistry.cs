/*
 * Owns every hook the add-on places on game methods, so that one Dispose takes them all off again.
 * Method finds a game method by name across every visibility, static or instance, and needs no
 * installed hook, so static initializers may use it for plain reflection. Add wraps a method with an
 * On-style detour and Modify rewrites its IL. Install applies all of the add-on's patches and hooks;
 * if one fails, the ones already applied are removed before the exception goes on.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using MonoMod.Cil;
using MonoMod.RuntimeDetour;

namespace TerraSharp.Patches;

internal sealed class HookRegistry : IDisposable
{
    private const BindingFlags Declared = BindingFlags.Public | BindingFlags.NonPublic
        | BindingFlags.Instance | BindingFlags.Static | BindingFlags.DeclaredOnly;

    /// <summary>
    /// In the order applied; Dispose walks it backwards so each hook comes off the method state it
    /// was put on.
    /// </summary>
    private readonly List<IDisposable> _hooks = [];

    private HookRegistry()
    {
    }

    /// <summary>
    /// With no parameter types the name alone must pick one method declared on the type; with types,
    /// the parameter list must match them exactly (by-ref types for ref and out parameters).
    /// </summary>
    public static MethodInfo Method(Type type, string name, params Type[] parameterTypes)
    {
        MethodInfo[] matches = type.GetMethods(Declared).Where(method => method.Name == name && (parameterTypes.Length == 0
            || method.GetParameters().Select(parameter => parameter.ParameterType).SequenceEqual(parameterTypes))).ToArray();
        if (matches.Length == 0) throw new MissingMethodException(type.FullName, name);
        if (matches.Length > 1) throw new AmbiguousMatchException($"{type.FullName}.{name} has {matches.Length} overloads.");
        return matches[0];
    }

    public void Add(Type type, string name, Delegate hook) => Add(Method(type, name), hook);

    public void Add(MethodBase method, Delegate hook) => _hooks.Add(new Hook(method, hook));

    public void Modify(MethodBase method, ILContext.Manipulator manipulator) => _hooks.Add(new ILHook(method, manipulator));

    public static HookRegistry Install()
    {
        var hooks = new HookRegistry();
        try
        {
            SandboxGuards.Install(hooks);
            SpawnRatePatch.Install(hooks);
            VisionPatches.Install(hooks);
            GameHooks.Install(hooks);
        }
        catch (Exception)
        {
            hooks.Dispose();
            throw;
        }
        return hooks;
    }

    public void Dispose()
    {
        // Each hook leaves the list before it is disposed, so a second Dispose never repeats one.
        for (int i = _hooks.Count - 1; i >= 0; i--)
        {
            IDisposable hook = _hooks[i];
            _hooks.RemoveAt(i);
            hook.Dispose();
        }
    }
}
