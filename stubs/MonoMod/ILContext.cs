/*
 * ILContext: the replacement for MonoMod's ILContext as far as TerraSharp calls it. It hands the
 * work on to Harmony and Cecil: the instructions a Harmony transpiler receives are turned into
 * Cecil instructions (member operands as Cecil references imported into a private module, branch
 * targets as instructions, locals as VariableDefinitions), the manipulators edit them, and they
 * are turned back into Harmony CodeInstructions for the transpiler to return.
 */
using System.Reflection;
using System.Reflection.Emit;
using HarmonyLib;
using Mono.Cecil;
using Mono.Cecil.Cil;
using CecilOpCode = Mono.Cecil.Cil.OpCode;
using ReflectionOpCode = System.Reflection.Emit.OpCode;
using OperandType = System.Reflection.Emit.OperandType;

namespace MonoMod.Cil;

/// <summary>
/// Rebuilds a method body for manipulators from the instructions a Harmony transpiler receives,
/// whereas MonoMod's ILContext reads the body with Cecil from the method's own module. Member
/// operands become references imported into a private module, and branch targets become
/// instructions. ToCodeInstructions then turns the edited body back into CodeInstructions, mapping
/// each reference back through what Import recorded. The constructor takes a MethodBase and
/// Harmony's list and is internal, unlike MonoMod's public constructor over a MethodDefinition.
/// </summary>
public sealed class ILContext
{
    public delegate void Manipulator(ILContext il);

    private static readonly Dictionary<short, CecilOpCode> _cecilOpCodes = typeof(Mono.Cecil.Cil.OpCodes)
        .GetFields(BindingFlags.Public | BindingFlags.Static)
        .Select(field => (CecilOpCode)field.GetValue(null)).ToDictionary(code => code.Value);
    private static readonly Dictionary<string, ReflectionOpCode> _reflectionOpCodes = typeof(System.Reflection.Emit.OpCodes)
        .GetFields(BindingFlags.Public | BindingFlags.Static)
        .Select(field => (ReflectionOpCode)field.GetValue(null)).ToDictionary(code => code.Name);
    // By value, because a few names differ (Cecil's ldelem.any and stelem.any are ldelem and stelem).
    private static readonly Dictionary<short, ReflectionOpCode> _reflectionByValue = _reflectionOpCodes.Values
        .ToDictionary(code => code.Value);

    private readonly ModuleDefinition _module = ModuleDefinition.CreateModule("MonoMod.ILContext", ModuleKind.Dll);
    private readonly Dictionary<MemberReference, MemberInfo> _members = new(ReferenceEqualityComparer.Instance);
    private readonly Dictionary<VariableDefinition, LocalBuilder> _builders = new();
    private readonly Dictionary<Instruction, List<Label>> _labels = new();
    private readonly Dictionary<Instruction, List<ExceptionBlock>> _blocks = new();
    private readonly int _originalLocals;

    public MethodDefinition Method { get; }

    public Mono.Cecil.Cil.MethodBody Body => Method.Body;

    internal ILContext(MethodBase method, IList<CodeInstruction> code)
    {
        var returnType = method is MethodInfo info ? info.ReturnType : typeof(void);
        Method = new MethodDefinition(method.Name, (Mono.Cecil.MethodAttributes)method.Attributes, Import(returnType));
        // The declaring type is a fresh TypeDefinition from Define that belongs to no module and
        // carries none of the real type's other members, unlike MonoMod, where it is the type read
        // from the assembly.
        Define(method.DeclaringType).Methods.Add(Method);
        foreach (var parameter in method.GetParameters())
            Method.Parameters.Add(new ParameterDefinition(parameter.Name, (Mono.Cecil.ParameterAttributes)parameter.Attributes, Import(parameter.ParameterType)));
        foreach (var local in method.GetMethodBody()?.LocalVariables ?? (IList<LocalVariableInfo>)Array.Empty<LocalVariableInfo>())
            Body.Variables.Add(new VariableDefinition(Import(local.LocalType)));
        _originalLocals = Body.Variables.Count;

        var targets = new Dictionary<Label, Instruction>();
        var instructions = code.Select(ci => Instruction.Create(Mono.Cecil.Cil.OpCodes.Nop)).ToList();
        for (int i = 0; i < code.Count; i++)
        {
            var instruction = instructions[i];
            instruction.OpCode = _cecilOpCodes[code[i].opcode.Value];
            instruction.Operand = ToCecil(code[i].opcode, code[i].operand);
            foreach (var label in code[i].labels) targets[label] = instruction;
            _labels[instruction] = code[i].labels.ToList();
            _blocks[instruction] = code[i].blocks.ToList();
            Body.Instructions.Add(instruction);
        }
        foreach (var instruction in instructions)
        {
            if (instruction.Operand is Label label) instruction.Operand = targets[label];
            else if (instruction.Operand is Label[] labels) instruction.Operand = labels.Select(l => targets[l]).ToArray();
        }
    }

    public MethodReference Import(MethodBase method) => Record(method, () => _module.ImportReference(method),
        () => new MethodReference(method.Name, Import(method is MethodInfo info ? info.ReturnType : typeof(void)), Import(method.DeclaringType))
        {
            HasThis = !method.IsStatic
        });

    /// <summary>
    /// Import of fields and types is internal here, while MonoMod's ILContext offers both publicly
    /// beside Import of methods.
    /// </summary>
    internal FieldReference Import(FieldInfo field) => Record(field, () => _module.ImportReference(field),
        () => new FieldReference(field.Name, Import(field.FieldType), Import(field.DeclaringType)));

    internal TypeReference Import(Type type) => Record(type, () => _module.ImportReference(type),
        () => new TypeReference(type.Namespace, type.Name, _module, null));

    // Cecil cannot import every member (open generic parameters without a context, for example);
    // those get a plain reference with the right name, which resolves back through the record.
    private T Record<T>(MemberInfo member, Func<T> import, Func<T> fallback) where T : MemberReference
    {
        T reference;
        try { reference = import(); }
        catch (Exception) { reference = fallback(); }
        _members[reference] = member;
        return reference;
    }

    private static TypeDefinition Define(Type type)
    {
        var definition = new TypeDefinition(type.IsNested ? "" : type.Namespace, type.Name, (Mono.Cecil.TypeAttributes)type.Attributes);
        if (type.IsNested) definition.DeclaringType = Define(type.DeclaringType);
        return definition;
    }

    private object ToCecil(ReflectionOpCode opcode, object operand)
    {
        switch (operand)
        {
            case MethodBase method: return Import(method);
            case FieldInfo field: return Import(field);
            case Type type: return Import(type);
            case LocalBuilder builder:
                var variable = Body.Variables[builder.LocalIndex];
                _builders[variable] = builder;
                return variable;
        }
        if (opcode.OperandType is OperandType.InlineVar or OperandType.ShortInlineVar && operand != null)
        {
            int index = operand is ParameterInfo parameter ? parameter.Position + (Method.HasThis ? 1 : 0) : Convert.ToInt32(operand);
            if (IsLocal(opcode.Name)) return Body.Variables[index];
            return Method.HasThis ? index == 0 ? Body.ThisParameter : Method.Parameters[index - 1] : Method.Parameters[index];
        }
        return operand;
    }

    internal List<CodeInstruction> ToCodeInstructions(ILGenerator generator)
    {
        var instructions = Body.Instructions;
        var labels = instructions.ToDictionary(i => i, i => _labels.TryGetValue(i, out var list) ? list.ToList() : new List<Label>());
        Label LabelOf(object target)
        {
            var instruction = target is ILLabel label ? label.Target : (Instruction)target;
            if (instruction == null || !labels.TryGetValue(instruction, out var list))
                throw new InvalidOperationException($"A branch in {Method.FullName} targets no instruction of the method.");
            if (list.Count == 0) list.Add(generator.DefineLabel());
            return list[0];
        }

        var result = new List<CodeInstruction>();
        foreach (var instruction in instructions)
        {
            var opcode = _reflectionByValue[instruction.OpCode.Value];
            object operand = instruction.Operand;
            switch (operand)
            {
                case Instruction or ILLabel:
                    operand = LabelOf(operand);
                    if (opcode.OperandType == OperandType.ShortInlineBrTarget)
                        opcode = _reflectionOpCodes[opcode.Name[..^2]];
                    break;
                case Instruction[] or ILLabel[]:
                    operand = ((Array)operand).Cast<object>().Select(LabelOf).ToArray();
                    break;
                case MemberReference reference:
                    operand = Resolve(reference);
                    break;
                case VariableDefinition variable:
                    if (!_builders.TryGetValue(variable, out var builder) && variable.Index >= _originalLocals)
                        builder = _builders[variable] = generator.DeclareLocal((Type)Resolve(variable.VariableType));
                    operand = builder ?? VariableOperand(ref opcode, variable.Index);
                    break;
                case ParameterDefinition parameter:
                    int index = parameter == Body.ThisParameter ? 0 : parameter.Index + (Method.HasThis ? 1 : 0);
                    operand = VariableOperand(ref opcode, index);
                    break;
            }
            result.Add(new CodeInstruction(opcode, operand)
            {
                labels = labels[instruction],
                blocks = _blocks.TryGetValue(instruction, out var blocks) ? blocks : new List<ExceptionBlock>()
            });
        }
        return result;
    }

    // Locals and arguments without a LocalBuilder are addressed by index, in the short form while
    // the index fits a byte.
    private static object VariableOperand(ref ReflectionOpCode opcode, int index)
    {
        string name = opcode.Name.EndsWith(".s") ? opcode.Name[..^2] : opcode.Name;
        opcode = _reflectionOpCodes[index < 256 ? name + ".s" : name];
        return index < 256 ? (byte)index : (object)(short)index;
    }

    private static bool IsLocal(string opcodeName) => opcodeName.StartsWith("ldloc") || opcodeName.StartsWith("stloc");

    private MemberInfo Resolve(MemberReference reference)
    {
        if (_members.TryGetValue(reference, out var member)) return member;
        if (reference is TypeReference { IsByReference: false, IsArray: false, IsGenericInstance: false } type)
        {
            var found = AppDomain.CurrentDomain.GetAssemblies()
                .Select(assembly => assembly.GetType(type.FullName.Replace('/', '+'))).FirstOrDefault(t => t != null);
            if (found != null) return found;
        }
        throw new NotSupportedException($"{reference.FullName} was not imported through ILContext.Import.");
    }
}
