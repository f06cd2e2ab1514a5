// Stand-in for the sandbox library DouglasDwyer.CasCore, which is not available from a package
// registry here: a small replacement written from the hosts' calls.

using System.Collections.Concurrent;
using System.Reflection;
using System.Runtime.Loader;
using DouglasDwyer.JitIlVerification;
using Mono.Cecil;
using Mono.Cecil.Cil;
using Mono.Cecil.Rocks;

namespace DouglasDwyer.CasCore;

/// <summary>
/// Loads assemblies into a sandbox: each one is verified, and every access it makes to a member
/// outside this loader that the policy does not grant is preceded by a call that reports the
/// violation to <see cref="ViolationHandler"/>. A virtual call is decided, when it runs, by the
/// implementation the receiver dispatches to.
/// </summary>
public class CasAssemblyLoader : AssemblyLoadContext
{
    private const int SkipIlVerification = 1;
    private const int SkipCasVerification = 2;

    private static readonly MethodInfo ReportViolationMethod = typeof(CasAssemblyLoader).GetMethod(nameof(ReportViolation))!;
    private static readonly MethodInfo CheckReceiverMethod = typeof(CasAssemblyLoader).GetMethod(nameof(CheckReceiver))!;

    private readonly CasPolicy _policy;
    private readonly List<MemberInfo> _violations = [];
    private readonly HashSet<string?> _loading = [];
    private readonly ConcurrentDictionary<(int Member, Type Receiver), MethodInfo?> _dispatched = new();

    public ReaderParameters ReaderParameters { get; } = new();

    public ICasViolationHandler ViolationHandler { get; set; } = new DefaultViolationHandler();

    public CasAssemblyLoader(CasPolicy policy, string name, bool isCollectible) : base(name, isCollectible)
    {
        _policy = policy;
    }

    /// <summary>
    /// Reads the assembly, hands it to <see cref="InstrumentAssembly"/> and loads the result with
    /// its symbols.
    /// </summary>
    public new Assembly LoadFromStream(Stream assembly, Stream? symbols)
    {
        var assemblyStream = new MemoryStream();
        assembly.CopyTo(assemblyStream);
        assemblyStream.Position = 0;
        MemoryStream? symbolStream = null;
        if (symbols != null)
        {
            symbolStream = new MemoryStream();
            symbols.CopyTo(symbolStream);
            symbolStream.Position = 0;
        }

        var parameters = new ReaderParameters
        {
            AssemblyResolver = ReaderParameters.AssemblyResolver,
            ReadSymbols = symbolStream != null,
            SymbolStream = symbolStream,
        };
        using (var definition = AssemblyDefinition.ReadAssembly(assemblyStream, parameters))
        {
            // Loads that instrumenting starts (of the resource's own references) add checks of
            // their own, which only costs this assembly a rewrite.
            var checks = _violations.Count;
            _loading.Add(definition.Name.Name);
            try
            {
                InstrumentAssembly(definition, assemblyStream, 0);
            }
            finally
            {
                _loading.Remove(definition.Name.Name);
            }
            if (_violations.Count > checks)
            {
                var instrumented = new MemoryStream();
                var instrumentedSymbols = symbolStream == null ? null : new MemoryStream();
                definition.Write(instrumented, new WriterParameters
                {
                    WriteSymbols = instrumentedSymbols != null,
                    SymbolStream = instrumentedSymbols,
                    SymbolWriterProvider = instrumentedSymbols == null ? null : new PortablePdbWriterProvider(),
                });
                (assemblyStream, symbolStream) = (instrumented, instrumentedSymbols);
            }
        }

        assemblyStream.Position = 0;
        if (symbolStream != null)
        {
            symbolStream.Position = 0;
        }
        return base.LoadFromStream(assemblyStream, symbolStream);
    }

    /// <summary>
    /// Verifies the IL (unless skipFlags has 1) and inserts the violation checks (unless it has 2).
    /// </summary>
    protected virtual void InstrumentAssembly(AssemblyDefinition assembly, MemoryStream assemblyStream, int skipFlags)
    {
        if ((skipFlags & SkipIlVerification) == 0)
        {
            IlVerifier.Verify(assembly);
        }
        if ((skipFlags & SkipCasVerification) == 0)
        {
            foreach (var module in assembly.Modules)
            {
                InsertChecks(module);
            }
        }
    }

    /// <summary>
    /// Called by instrumented code just before it accesses a member its policy denies.
    /// </summary>
    public static void ReportViolation(RuntimeTypeHandle caller, int member)
    {
        var assembly = Type.GetTypeFromHandle(caller)!.Assembly;
        var loader = (CasAssemblyLoader)GetLoadContext(assembly)!;
        loader.ViolationHandler.OnViolation(assembly, loader._violations[member]);
    }

    /// <summary>
    /// Called by instrumented code just before a virtual call whose declared member its policy
    /// denies: the call goes on if the implementation the receiver dispatches to is its own or
    /// granted. The decision is kept per call site and receiver type.
    /// </summary>
    public static void CheckReceiver(object? receiver, RuntimeTypeHandle caller, int member)
    {
        if (receiver == null)
        {
            return;
        }
        var assembly = Type.GetTypeFromHandle(caller)!.Assembly;
        var loader = (CasAssemblyLoader)GetLoadContext(assembly)!;
        var denied = loader._dispatched.GetOrAdd((member, receiver.GetType()), key =>
        {
            var implementation = Implementation((MethodInfo)loader._violations[key.Member], key.Receiver);
            return GetLoadContext(implementation.DeclaringType!.Assembly) == loader || loader._policy.CanAccess(implementation) ? null : implementation;
        });
        if (denied != null)
        {
            loader.ViolationHandler.OnViolation(assembly, denied);
        }
    }

    /// <summary>
    /// The method that a virtual call of the declared member runs on an object of the receiver type.
    /// </summary>
    private static MethodInfo Implementation(MethodInfo declared, Type receiver)
    {
        const BindingFlags instance = BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance | BindingFlags.DeclaredOnly;
        var type = declared.DeclaringType!;
        if (!type.IsInterface)
        {
            // The most derived override of the slot the declared member takes.
            var slot = declared.GetBaseDefinition();
            for (var candidate = receiver; candidate != null; candidate = candidate.BaseType)
            {
                var implementation = candidate.GetMethods(instance).FirstOrDefault(method => method.GetBaseDefinition() is var definition
                    && definition.MetadataToken == slot.MetadataToken && definition.Module == slot.Module);
                if (implementation != null)
                {
                    return implementation;
                }
            }
        }
        else if (receiver.IsSZArray && type.IsGenericType)
        {
            // Single-dimension arrays take their generic interface members from SZArrayHelper.
            return typeof(Array).Assembly.GetType("System.SZArrayHelper")!.GetMethods(instance).FirstOrDefault(method => method.Name == declared.Name) ?? declared;
        }
        else
        {
            foreach (var map in receiver.GetInterfaces().Where(implemented => (implemented.IsGenericType ? implemented.GetGenericTypeDefinition() : implemented) == type).Select(receiver.GetInterfaceMap))
            {
                return map.TargetMethods[Array.FindIndex(map.InterfaceMethods, method => method.MetadataToken == declared.MetadataToken)];
            }
        }
        return declared;
    }

    private void InsertChecks(ModuleDefinition module)
    {
        var own = new Dictionary<string, bool>();
        var report = module.ImportReference(ReportViolationMethod);
        var checkReceiver = module.ImportReference(CheckReceiverMethod);
        var moduleType = module.GetType("<Module>");

        foreach (var method in module.GetTypes().SelectMany(type => type.Methods).Where(method => method.HasBody))
        {
            var body = method.Body;
            var checks = body.Instructions.Where(instruction => instruction.Operand is MemberReference member
                && IsAccess(instruction.OpCode.Code) && !IsOwn(member.DeclaringType, own)).ToList();
            if (checks.Count == 0)
            {
                continue;
            }

            body.SimplifyMacros();
            var il = body.GetILProcessor();
            foreach (var instruction in checks)
            {
                var member = ToRuntimeMember((MemberReference)instruction.Operand);
                if (member == null || _policy.CanAccess(member))
                {
                    continue;
                }

                var start = instruction;
                while (start.Previous is { OpCode.OpCodeType: OpCodeType.Prefix })
                {
                    start = start.Previous;
                }
                var check = new List<Instruction>();
                var arguments = new List<VariableDefinition>();
                var virtualCall = instruction.OpCode.Code is Code.Callvirt or Code.Ldvirtftn && member is MethodInfo { IsVirtual: true, IsFinal: false };
                if (virtualCall)
                {
                    // The receiver lies under the call's arguments, which wait in locals while it
                    // is checked. After constrained. it is a managed pointer, loaded and boxed.
                    var callee = (MethodReference)instruction.Operand;
                    foreach (var parameter in instruction.OpCode.Code == Code.Callvirt ? callee.Parameters : [])
                    {
                        arguments.Insert(0, new VariableDefinition(ArgumentType(parameter.ParameterType, callee)));
                        body.Variables.Add(arguments[0]);
                    }
                    check.AddRange(arguments.Select(argument => il.Create(OpCodes.Stloc, argument)));
                    check.Add(il.Create(OpCodes.Dup));
                    if (start.OpCode.Code == Code.Constrained)
                    {
                        check.Add(il.Create(OpCodes.Ldobj, (TypeReference)start.Operand));
                        check.Add(il.Create(OpCodes.Box, (TypeReference)start.Operand));
                    }
                }
                check.Add(il.Create(OpCodes.Ldtoken, moduleType));
                check.Add(il.Create(OpCodes.Ldc_I4, _violations.Count));
                check.Add(il.Create(OpCodes.Call, virtualCall ? checkReceiver : report));
                check.AddRange(arguments.AsEnumerable().Reverse().Select(argument => il.Create(OpCodes.Ldloc, argument)));
                _violations.Add(member);

                // The first instruction of the access (with its prefixes) becomes the check's
                // first, so branches and handlers that lead to the access lead to the check.
                var moved = il.Create(OpCodes.Nop);
                (moved.OpCode, moved.Operand) = (start.OpCode, start.Operand);
                (start.OpCode, start.Operand) = (check[0].OpCode, check[0].Operand);
                var last = start;
                foreach (var next in check.Skip(1).Append(moved))
                {
                    il.InsertAfter(last, next);
                    last = next;
                }
            }
            body.OptimizeMacros();
        }
    }

    /// <summary>
    /// The type of a call's argument in the caller: the callee's generic parameters give way to
    /// the arguments the call site names.
    /// </summary>
    private static TypeReference ArgumentType(TypeReference type, MethodReference callee)
    {
        switch (type)
        {
            case GenericParameter { Type: GenericParameterType.Type } parameter when callee.DeclaringType is GenericInstanceType declaring:
                return declaring.GenericArguments[parameter.Position];
            case GenericParameter { Type: GenericParameterType.Method } parameter when callee is GenericInstanceMethod method:
                return method.GenericArguments[parameter.Position];
            case ArrayType array:
                return new ArrayType(ArgumentType(array.ElementType, callee), array.Rank);
            case ByReferenceType byReference:
                return new ByReferenceType(ArgumentType(byReference.ElementType, callee));
            case GenericInstanceType generic:
                var instance = new GenericInstanceType(generic.ElementType);
                foreach (var argument in generic.GenericArguments)
                {
                    instance.GenericArguments.Add(ArgumentType(argument, callee));
                }
                return instance;
            case IModifierType modified:
                return ArgumentType(modified.ElementType, callee);
            default:
                return type;
        }
    }

    private static bool IsAccess(Code code)
    {
        return code is Code.Call or Code.Callvirt or Code.Newobj or Code.Ldftn or Code.Ldvirtftn
            or Code.Ldfld or Code.Ldflda or Code.Stfld or Code.Ldsfld or Code.Ldsflda or Code.Stsfld;
    }

    /// <summary>
    /// Whether the type is one this loader loads itself (asking it as the runtime will), rather
    /// than one it leaves to the default context.
    /// </summary>
    private bool IsOwn(TypeReference? type, Dictionary<string, bool> own)
    {
        if (type?.GetElementType().Scope is not AssemblyNameReference reference)
        {
            return true;
        }
        if (!own.TryGetValue(reference.Name, out var result))
        {
            own[reference.Name] = result = _loading.Contains(reference.Name)
                || Load(new AssemblyName(reference.FullName)) is { } loaded && GetLoadContext(loaded) == this;
        }
        return result;
    }

    /// <summary>
    /// Finds the member a reference names among the types sandboxed code would bind to outside this
    /// loader, or null if there is none (a member of an assembly this loader will load).
    /// </summary>
    private static MemberInfo? ToRuntimeMember(MemberReference reference)
    {
        if (reference.DeclaringType is not { IsArray: false } declaringType)
        {
            return null;
        }

        Type? type;
        try
        {
            var element = declaringType.GetElementType();
            type = Type.GetType(element.FullName.Replace('/', '+') + ", " + ((AssemblyNameReference)element.Scope).Name);
        }
        catch (IOException)
        {
            type = null;
        }

        const BindingFlags all = BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance | BindingFlags.Static | BindingFlags.DeclaredOnly;
        if (type == null || reference is FieldReference)
        {
            return type?.GetField(reference.Name, all);
        }

        var method = ((MethodReference)reference).GetElementMethod();
        IEnumerable<MethodBase> candidates = method.Name is ".ctor" or ".cctor" ? type.GetConstructors(all) : type.GetMethods(all);
        return candidates.FirstOrDefault(candidate => candidate.Name == method.Name
            && (candidate.IsGenericMethodDefinition ? candidate.GetGenericArguments().Length : 0) == method.GenericParameters.Count
            && SignatureName(candidate is MethodInfo info ? info.ReturnType : typeof(void)) == SignatureName(method.ReturnType)
            && candidate.GetParameters().Select(parameter => SignatureName(parameter.ParameterType))
                .SequenceEqual(method.Parameters.Select(parameter => SignatureName(parameter.ParameterType))));
    }

    private static string SignatureName(Type type)
    {
        if (type.IsGenericParameter)
        {
            return (type.DeclaringMethod != null ? "!!" : "!") + type.GenericParameterPosition;
        }
        if (type.IsArray)
        {
            return SignatureName(type.GetElementType()!) + "[" + new string(',', type.GetArrayRank() - 1) + "]";
        }
        if (type.IsByRef || type.IsPointer)
        {
            return SignatureName(type.GetElementType()!) + (type.IsByRef ? "&" : "*");
        }
        if (type.IsGenericType)
        {
            return type.GetGenericTypeDefinition().FullName + "<" + string.Join(",", type.GetGenericArguments().Select(SignatureName)) + ">";
        }
        return type.IsFunctionPointer ? "method" : type.FullName!;
    }

    private static string SignatureName(TypeReference type)
    {
        return type switch
        {
            GenericParameter parameter => (parameter.Type == GenericParameterType.Method ? "!!" : "!") + parameter.Position,
            ArrayType array => SignatureName(array.ElementType) + "[" + new string(',', array.Rank - 1) + "]",
            ByReferenceType byReference => SignatureName(byReference.ElementType) + "&",
            PointerType pointer => SignatureName(pointer.ElementType) + "*",
            GenericInstanceType generic => SignatureName(generic.ElementType) + "<" + string.Join(",", generic.GenericArguments.Select(SignatureName)) + ">",
            IModifierType modified => SignatureName(modified.ElementType),
            FunctionPointerType => "method",
            _ => type.FullName.Replace('/', '+'),
        };
    }
}
