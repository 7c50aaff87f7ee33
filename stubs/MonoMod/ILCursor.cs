/*
 * ILCursor, ILLabel, MoveType and MatchLdsfld: the replacement for the MonoMod.Cil members
 * TerraSharp calls. The cursor walks and edits the Cecil instructions of an ILContext; the
 * context hands the result back to Harmony.
 */
using System.Reflection;
using Mono.Cecil;
using Mono.Cecil.Cil;

namespace MonoMod.Cil;

public enum MoveType
{
    AfterLabel,
    After
}

/// <summary>A branch target set after the branch is emitted.</summary>
public sealed class ILLabel
{
    internal ILLabel()
    {
    }

    public Instruction Target { get; set; }
}

/// <summary>
/// Emit inserts before Next and leaves the cursor after what it inserted, so Prev is the last
/// emitted instruction. Branches into Next keep pointing at Next unless the cursor was placed with
/// MoveType.AfterLabel, which hands them to the first emitted instruction.
/// </summary>
public sealed class ILCursor
{
    private readonly ILContext _context;
    private int _index;
    private bool _pastMatch;
    private bool _takeLabels;

    public ILCursor(ILContext context)
    {
        _context = context;
    }

    public Instruction Next => _index < Instructions.Count ? Instructions[_index] : null;

    public Instruction Prev => _index > 0 ? Instructions[_index - 1] : null;

    private Mono.Collections.Generic.Collection<Instruction> Instructions => _context.Body.Instructions;

    public ILLabel DefineLabel() => new();

    public ILCursor Emit(OpCode opcode) => Insert(opcode, null);

    public ILCursor Emit(OpCode opcode, int value) => Insert(opcode, opcode.OperandType == OperandType.ShortInlineI ? (sbyte)value : value);

    public ILCursor Emit(OpCode opcode, FieldInfo field) => Insert(opcode, _context.Import(field));

    public ILCursor Emit(OpCode opcode, MethodBase method) => Insert(opcode, _context.Import(method));

    public ILCursor Emit(OpCode opcode, ILLabel label) => Insert(opcode, label);

    public ILCursor Emit(OpCode opcode, VariableDefinition variable) => Insert(opcode, variable);

    public ILCursor Emit(OpCode opcode, TypeReference type) => Insert(opcode, type);

    /// <summary>Emits a call to the delegate's method, which must be static.</summary>
    public ILCursor EmitDelegate<T>(T callback) where T : Delegate
    {
        if (callback.Target != null || !callback.Method.IsStatic)
            throw new NotSupportedException("EmitDelegate takes only static methods.");
        return Emit(OpCodes.Call, callback.Method);
    }

    /// <summary>
    /// Searches from the cursor (past a match found with AfterLabel) for consecutive
    /// instructions matching the predicates, and moves before or after them.
    /// </summary>
    public bool TryGotoNext(MoveType moveType, params Func<Instruction, bool>[] predicates)
    {
        for (int i = _index + (_pastMatch ? 1 : 0); i + predicates.Length <= Instructions.Count; i++)
        {
            int matched = 0;
            while (matched < predicates.Length && predicates[matched](Instructions[i + matched])) matched++;
            if (matched < predicates.Length) continue;
            _index = moveType == MoveType.After ? i + predicates.Length : i;
            _pastMatch = moveType != MoveType.After;
            _takeLabels = moveType == MoveType.AfterLabel;
            return true;
        }
        return false;
    }

    private ILCursor Insert(OpCode opcode, object operand)
    {
        var instruction = Instruction.Create(OpCodes.Nop);
        instruction.OpCode = opcode;
        instruction.Operand = operand;
        var next = Next;
        if (_takeLabels && next != null)
        {
            foreach (var other in Instructions)
            {
                if (other.Operand == next) other.Operand = instruction;
                else if (other.Operand is ILLabel label && label.Target == next) label.Target = instruction;
                else if (other.Operand is Instruction[] targets)
                    for (int i = 0; i < targets.Length; i++) if (targets[i] == next) targets[i] = instruction;
            }
        }
        _takeLabels = false;
        Instructions.Insert(_index++, instruction);
        return this;
    }
}

public static class ILPatternMatchingExt
{
    public static bool MatchLdsfld(this Instruction instruction, Type type, string name) =>
        instruction.OpCode == OpCodes.Ldsfld && instruction.Operand is FieldReference field && field.Name == name
        && field.DeclaringType.FullName == type.FullName?.Replace('+', '/');
}
