// Stand-in for the sandbox library DouglasDwyer.CasCore, which is not available from a package
// registry here: a small replacement written from the hosts' calls.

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
/// violation to <see cref="ViolationHandler"/>.
/// </summary>
public class CasAssemblyLoader : AssemblyLoadContext
{
    private const int SkipIlVerification = 1;
    private const int SkipCasVerification = 2;

    private static readonly MethodInfo ReportViolationMethod = typeof(CasAssemblyLoader).GetMethod(nameof(ReportViolation))!;

    private readonly CasPolicy _policy;
    private readonly List<MemberInfo> _violations = [];
    private readonly HashSet<string?> _loading = [];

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

    private void InsertChecks(ModuleDefinition module)
    {
        var own = new Dictionary<string, bool>();
        var report = module.ImportReference(ReportViolationMethod);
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

                // The first instruction of the access (with its prefixes) becomes the check, so
                // branches and handlers that lead to the access lead to the check.
                var start = instruction;
                while (start.Previous is { OpCode.OpCodeType: OpCodeType.Prefix })
                {
                    start = start.Previous;
                }
                var moved = il.Create(OpCodes.Nop);
                (moved.OpCode, moved.Operand) = (start.OpCode, start.Operand);
                (start.OpCode, start.Operand) = (OpCodes.Ldtoken, moduleType);
                il.InsertAfter(start, moved);
                il.InsertAfter(start, il.Create(OpCodes.Call, report));
                il.InsertAfter(start, il.Create(OpCodes.Ldc_I4, _violations.Count));
                _violations.Add(member);
            }
            body.OptimizeMacros();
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
