/*
 * Tests of the MonoMod replacement's rules that the plug-in's hooks rest on: a Hook sees and
 * changes ref arguments and the return value and can skip the original; Hooks nest newest
 * outermost; an ILHook edit and a Hook on one method both apply; Dispose puts the method back.
 */
using System.Runtime.CompilerServices;
using Mono.Cecil;
using MonoMod.Cil;
using MonoMod.RuntimeDetour;
using Xunit;

namespace TerraSharp.Tests;

[Collection("Game")]
public class MonoModTests
{
    private delegate int AddOriginal(int a, ref int b);
    private delegate int AddHook(AddOriginal original, int a, ref int b);

    private sealed class Targets
    {
        public static int Ticks;

        [MethodImpl(MethodImplOptions.NoInlining)]
        public static int Add(int a, ref int b)
        {
            b += a;
            return a + b;
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public string Describe(string name) => "<" + name + ">";

        [MethodImpl(MethodImplOptions.NoInlining)]
        public static int Limit(int value) => Math.Clamp(value, 0, 10);

        [MethodImpl(MethodImplOptions.NoInlining)]
        public static void Tick() => Ticks++;
    }

    public static int WideClamp(int value, int minimum, int maximum) => Math.Clamp(value, -100, 100);

    [Fact]
    public void HookChangesRefArgumentsAndReturnValueAndCanSkipTheOriginal()
    {
        bool skip = false;
        using var hook = new Hook(typeof(Targets).GetMethod(nameof(Targets.Add)), (AddHook)((AddOriginal original, int a, ref int b) =>
        {
            if (skip)
            {
                b = -1;
                return 99;
            }
            b *= 10;
            return original(a, ref b) + 1000;
        }));

        int b = 2;
        Assert.Equal(1022, Targets.Add(1, ref b));
        Assert.Equal(21, b);

        skip = true;
        b = 2;
        Assert.Equal(99, Targets.Add(1, ref b));
        Assert.Equal(-1, b);
    }

    [Fact]
    public void HooksNestNewestOutermost()
    {
        var method = typeof(Targets).GetMethod(nameof(Targets.Describe));
        using var older = new Hook(method, (Func<Func<Targets, string, string>, Targets, string, string>)((original, self, name) => "old" + original(self, name)));
        using var newer = new Hook(method, (Func<Func<Targets, string, string>, Targets, string, string>)((original, self, name) => "new" + original(self, name)));

        Assert.Equal("newold<x>", new Targets().Describe("x"));
    }

    [Fact]
    public void ILHookEditAndHookOnOneMethodBothApply()
    {
        var method = typeof(Targets).GetMethod(nameof(Targets.Limit));
        using var edit = new ILHook(method, context =>
        {
            var cursor = new ILCursor(context);
            while (cursor.TryGotoNext(MoveType.After, instruction => instruction.Operand is MethodReference { Name: "Clamp" }))
                cursor.Prev.Operand = context.Import(typeof(MonoModTests).GetMethod(nameof(WideClamp)));
        });
        using var hook = new Hook(method, (Func<Func<int, int>, int, int>)((original, value) => original(value) + 1));

        Assert.Equal(51, Targets.Limit(50));
    }

    [Fact]
    public void DisposePutsTheMethodBack()
    {
        var method = typeof(Targets).GetMethod(nameof(Targets.Tick));
        var hook = new Hook(method, (Action<Action>)(original => throw new InvalidOperationException("hooked")));
        var edit = new ILHook(method, context => new ILCursor(context).Emit(Mono.Cecil.Cil.OpCodes.Ret));
        Assert.Equal("hooked", Assert.Throws<InvalidOperationException>(Targets.Tick).Message);

        hook.Dispose();
        edit.Dispose();
        Targets.Ticks = 0;
        Targets.Tick();
        Assert.Equal(1, Targets.Ticks);
    }
}
