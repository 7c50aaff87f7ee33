/*
 * Hook and ILHook: the replacement for the MonoMod.RuntimeDetour members TerraSharp calls. Each
 * registers itself with DetourTable, which hands the patching on to Harmony; Dispose removes the
 * registration and the method is patched again, or unpatched when nothing is left.
 */
using System.Reflection;
using MonoMod.Cil;

namespace MonoMod.RuntimeDetour;

/// <summary>
/// An On-style detour: the hook receives (orig, self?, args...), where orig is a delegate of
/// (self?, args...) that runs the next hook or, for the oldest hook, the method itself.
/// </summary>
public sealed class Hook : IDisposable
{
    private readonly MethodBase _target;
    private bool _disposed;

    public Hook(MethodBase target, Delegate hook)
    {
        ArgumentNullException.ThrowIfNull(target);
        ArgumentNullException.ThrowIfNull(hook);
        if (target is not MethodInfo || !target.IsStatic && target.DeclaringType.IsValueType)
            throw new NotSupportedException($"Hooks support methods of classes and static methods, not {target}.");
        var parameters = hook.GetType().GetMethod("Invoke").GetParameters();
        int count = target.GetParameters().Length + (target.IsStatic ? 0 : 1);
        var orig = parameters.Length == count + 1 ? parameters[0].ParameterType : null;
        if (orig == null || !typeof(Delegate).IsAssignableFrom(orig) || orig.GetMethod("Invoke").GetParameters().Length != count)
            throw new ArgumentException($"The hook for {target} must take (orig, {(target.IsStatic ? "" : "self, ")}args...).", nameof(hook));
        _target = target;
        Delegate = hook;
        OrigType = orig;
        DetourTable.Add(target, this);
    }

    internal Delegate Delegate { get; }

    internal Type OrigType { get; }

    public void Dispose()
    {
        if (_disposed) return;
        _disposed = true;
        DetourTable.Remove(_target, this);
    }
}

/// <summary>Edits the IL of a method; the edits of all ILHooks apply in order of creation.</summary>
public sealed class ILHook : IDisposable
{
    private readonly MethodBase _target;
    private bool _disposed;

    public ILHook(MethodBase target, ILContext.Manipulator manipulator)
    {
        ArgumentNullException.ThrowIfNull(target);
        ArgumentNullException.ThrowIfNull(manipulator);
        _target = target;
        Manipulator = manipulator;
        DetourTable.Add(target, this);
    }

    internal ILContext.Manipulator Manipulator { get; }

    public void Dispose()
    {
        if (_disposed) return;
        _disposed = true;
        DetourTable.Remove(_target, this);
    }
}
