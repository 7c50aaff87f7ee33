/*
 * DetourTable: the per-method registry behind the replacement's Hook and ILHook, handing the work
 * on to Harmony. One transpiler rebuilds a registered method: the ILHook manipulators run over it
 * through an ILContext, then, when Hooks exist, a prologue hands each call to the hook chain. The
 * chain's innermost orig arms a per-thread flag and calls the method again; the prologue takes
 * the flag and lets that call fall through into the (IL-edited) body.
 */
using System.Collections.Concurrent;
using System.Reflection;
using System.Reflection.Emit;
using System.Runtime.ExceptionServices;
using HarmonyLib;
using MonoMod.Cil;

namespace MonoMod.RuntimeDetour;

/// <summary>
/// Keeps one Target per hooked method, found by its method handle or by its Id in _byId, and
/// re-patches that method through a Harmony transpiler each time its registrations change, where
/// MonoMod itself applies native detours. Registrations are swapped as whole new arrays under
/// _lock, so a running transpiler reads a stable snapshot. The orig delegate raises a per-thread
/// counter for its method and restores the saved count in a finally block. Pass uses up one count,
/// so the call that orig makes into the method skips the prologue once and runs the body.
/// </summary>
internal static class DetourTable
{
    private sealed class Target
    {
        public int Id;
        public MethodBase Method;
        public volatile object[] Registrations = [];
        public Type EntryType;
        public volatile Delegate Entry;
        public bool Patched;
    }

    private static readonly Harmony _harmony = new("TerraSharp.MonoMod");
    private static readonly HarmonyMethod _transpiler = new(Method(nameof(Transpile)));
    private static readonly object _lock = new();
    private static readonly ConcurrentDictionary<RuntimeMethodHandle, Target> _targets = new();
    private static volatile Target[] _byId = [];

    [ThreadStatic] private static int[] _armed;
    [ThreadStatic] private static ExceptionDispatchInfo _failure;

    /// <summary>
    /// Registers and patches; when the new registration cannot be applied (its manipulator threw
    /// or Harmony failed), it is removed again and the exception reaches the caller.
    /// </summary>
    internal static void Add(MethodBase method, object registration)
    {
        lock (_lock)
        {
            var target = _targets.GetOrAdd(method.MethodHandle, _ => Create(method));
            target.Registrations = [.. target.Registrations, registration];
            try
            {
                Apply(target);
                _failure?.Throw();
            }
            catch (Exception)
            {
                target.Registrations = target.Registrations.Where(r => r != registration).ToArray();
                try { Apply(target); }
                catch (Exception) { }
                throw;
            }
            finally
            {
                _failure = null;
            }
        }
    }

    internal static void Remove(MethodBase method, object registration)
    {
        lock (_lock)
        {
            if (!_targets.TryGetValue(method.MethodHandle, out var target)) return;
            target.Registrations = target.Registrations.Where(r => r != registration).ToArray();
            Apply(target);
            _failure = null;
        }
    }

    private static Target Create(MethodBase method)
    {
        var target = new Target { Id = _byId.Length, Method = method };
        _byId = [.. _byId, target];
        return target;
    }

    private static void Apply(Target target)
    {
        var hooks = target.Registrations.OfType<Hook>().ToArray();
        if (hooks.Length > 0)
        {
            target.EntryType ??= hooks[0].OrigType;
            target.Entry = Chain(target, hooks);
        }
        _failure = null;
        if (target.Registrations.Length == 0)
        {
            if (target.Patched) _harmony.Unpatch(target.Method, HarmonyPatchType.Transpiler, _harmony.Id);
            target.Patched = false;
        }
        else if (target.Patched) _harmony.Patch(target.Method);
        else
        {
            _harmony.Patch(target.Method, transpiler: _transpiler);
            target.Patched = true;
        }
        if (hooks.Length == 0)
        {
            target.Entry = null;
            target.EntryType = null;
        }
    }

    private static IEnumerable<CodeInstruction> Transpile(IEnumerable<CodeInstruction> instructions, ILGenerator generator, MethodBase original)
    {
        var code = instructions.ToList();
        if (!_targets.TryGetValue(original.MethodHandle, out var target)) return code;
        var registrations = target.Registrations;
        var manipulators = registrations.OfType<ILHook>().ToList();
        if (manipulators.Count > 0)
        {
            try
            {
                var context = new ILContext(original, code);
                foreach (var hook in manipulators) hook.Manipulator(context);
                code = context.ToCodeInstructions(generator);
            }
            catch (Exception exception)
            {
                _failure = ExceptionDispatchInfo.Capture(exception);
            }
        }
        if (registrations.OfType<Hook>().Any()) code.InsertRange(0, Prologue(target, generator));
        return code;
    }

    // if (!Pass(id)) return ((EntryType)Entry(id))(args...); then a Nop that starts the body.
    private static IEnumerable<CodeInstruction> Prologue(Target target, ILGenerator generator)
    {
        var body = generator.DefineLabel();
        var invoke = target.EntryType.GetMethod("Invoke");
        yield return new CodeInstruction(OpCodes.Ldc_I4, target.Id);
        yield return new CodeInstruction(OpCodes.Call, Method(nameof(Pass)));
        yield return new CodeInstruction(OpCodes.Brtrue, body);
        yield return new CodeInstruction(OpCodes.Ldc_I4, target.Id);
        yield return new CodeInstruction(OpCodes.Call, Method(nameof(Entry)));
        yield return new CodeInstruction(OpCodes.Castclass, target.EntryType);
        for (int i = 0; i < invoke.GetParameters().Length; i++) yield return CodeInstruction.LoadArgument(i);
        yield return new CodeInstruction(OpCodes.Callvirt, invoke);
        yield return new CodeInstruction(OpCodes.Ret);
        yield return new CodeInstruction(OpCodes.Nop) { labels = [body] };
    }

    // The oldest hook's orig calls the method; each hook is called by the next one's orig, and the
    // newest by the prologue, through a delegate of the target's entry type.
    private static Delegate Chain(Target target, Hook[] hooks)
    {
        var next = Original(target, hooks[0].OrigType);
        for (int i = 0; i < hooks.Length; i++)
            next = Layer(hooks[i], next, i + 1 < hooks.Length ? hooks[i + 1].OrigType : target.EntryType);
        return next;
    }

    private static Delegate Original(Target target, Type type)
    {
        var invoke = type.GetMethod("Invoke");
        var parameters = invoke.GetParameters().Select(p => p.ParameterType).ToArray();
        var method = new DynamicMethod("orig_" + target.Method.Name, invoke.ReturnType, parameters, typeof(DetourTable).Module, true);
        var il = method.GetILGenerator();
        var saved = il.DeclareLocal(typeof(int));
        var result = invoke.ReturnType == typeof(void) ? null : il.DeclareLocal(invoke.ReturnType);
        il.Emit(OpCodes.Ldc_I4, target.Id);
        il.Emit(OpCodes.Call, Method(nameof(Arm)));
        il.Emit(OpCodes.Stloc, saved);
        il.BeginExceptionBlock();
        for (short i = 0; i < parameters.Length; i++) il.Emit(OpCodes.Ldarg, i);
        il.Emit(OpCodes.Call, (MethodInfo)target.Method);
        if (result != null) il.Emit(OpCodes.Stloc, result);
        il.BeginFinallyBlock();
        il.Emit(OpCodes.Ldc_I4, target.Id);
        il.Emit(OpCodes.Ldloc, saved);
        il.Emit(OpCodes.Call, Method(nameof(Disarm)));
        il.EndExceptionBlock();
        if (result != null) il.Emit(OpCodes.Ldloc, result);
        il.Emit(OpCodes.Ret);
        return method.CreateDelegate(type);
    }

    private static Delegate Layer(Hook hook, Delegate next, Type type)
    {
        var invoke = type.GetMethod("Invoke");
        var parameters = invoke.GetParameters().Select(p => p.ParameterType).ToArray();
        var method = new DynamicMethod("hook_" + hook.Delegate.Method.Name, invoke.ReturnType,
            [typeof(Delegate[]), .. parameters], typeof(DetourTable).Module, true);
        var il = method.GetILGenerator();
        il.Emit(OpCodes.Ldarg_0);
        il.Emit(OpCodes.Ldc_I4_0);
        il.Emit(OpCodes.Ldelem_Ref);
        il.Emit(OpCodes.Castclass, hook.Delegate.GetType());
        il.Emit(OpCodes.Ldarg_0);
        il.Emit(OpCodes.Ldc_I4_1);
        il.Emit(OpCodes.Ldelem_Ref);
        il.Emit(OpCodes.Castclass, hook.OrigType);
        for (short i = 1; i <= parameters.Length; i++) il.Emit(OpCodes.Ldarg, i);
        il.Emit(OpCodes.Callvirt, hook.Delegate.GetType().GetMethod("Invoke"));
        il.Emit(OpCodes.Ret);
        return method.CreateDelegate(type, new[] { hook.Delegate, next });
    }

    private static MethodInfo Method(string name) => typeof(DetourTable).GetMethod(name, BindingFlags.NonPublic | BindingFlags.Static);

    internal static bool Pass(int id)
    {
        var armed = _armed;
        if (armed == null || id >= armed.Length || armed[id] == 0) return false;
        armed[id]--;
        return true;
    }

    internal static Delegate Entry(int id) => _byId[id].Entry;

    internal static int Arm(int id)
    {
        if (_armed == null || id >= _armed.Length) Array.Resize(ref _armed, Math.Max(id + 1, _byId.Length));
        return _armed[id]++;
    }

    internal static void Disarm(int id, int saved) => _armed[id] = saved;
}
