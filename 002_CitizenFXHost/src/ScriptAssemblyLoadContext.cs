/*
 * Per-resource assembly loader that builds the sandbox policy and reads assemblies through
 * ScriptAssemblyResolver. Before handing resource code to the base loader's instrumentation, it
 * refuses any assembly containing P/Invoke methods, non-IL-only modules or unverifiable-code
 * markers. LoadAssembly caches loaded assemblies by simple name in Assemblies, and the Load
 * override routes the runtime's own dependency requests through it, so the resource's references
 * resolve inside this context. Base assemblies skip both the checks and the build-quality
 * warnings.
 */
using System.Collections.Immutable;
using System.IO.Compression;
using System.Linq;
using System.Numerics;
using System.Reflection;
using System.Security;
using System.Security.Cryptography;
using CitizenFX.Base;
using CitizenFX.Bootstrap;
using CitizenFX.Host.Security;
using DouglasDwyer.CasCore;
using Mono.Cecil;
using Mono.Cecil.Cil;
using Mono.Cecil.Rocks;

namespace CitizenFX.Host;

internal class ScriptAssemblyLoadContext : CasAssemblyLoader
{
    private readonly NativeApi _nativeApi;
    private readonly ScriptAssemblyResolver _resolver;
    
    public HashSet<Assembly> Assemblies { get; } = new();
    
    /// <summary>
    /// Names that the resolver takes from the base assembly set even outside analysis when present
    /// there, so each context loads its own copy of them from a stream instead of from the resource
    /// folder.
    /// </summary>
    public static readonly HashSet<string> IsolatedBaseModules = new()
    {
        "CitizenFX.Base",
        "MessagePack"
    };

    public ScriptAssemblyLoadContext(string path, string resourceName, ScriptSDK sdk, NativeApi nativeApi) : base(
        BuildPolicy(sdk.IsServer()), resourceName, true)
    {
        _nativeApi      = nativeApi;
        var basePath    = System.IO.Path.GetDirectoryName(path);
        _resolver       = new ScriptAssemblyResolver(sdk, basePath);
        // Points Cecil's reference resolution at the same resolver, so analysis sees the runtime
        // and base assemblies first.
        ReaderParameters.AssemblyResolver = _resolver;

        // With sandboxing off, violations go to a handler that logs them at info level.
        if (!nativeApi.IsSandboxingEnabled()) {
            nativeApi.Log("C# Sandboxing is disabled", NativeApi.LogLevel.Warning);
            ViolationHandler = new DebugViolationHandler();
        }
    }

    private static CasPolicy BuildPolicy(bool server)
    {
        var builder = new CasPolicyBuilder();
        builder = SecurityPolicy.WithDefaultSandbox(builder);
        return builder.Build();
    }

    protected override void InstrumentAssembly(AssemblyDefinition assembly, MemoryStream assemblyStream, int skipFlags)
    {
        // Base assemblies return before any check, so they are neither inspected nor instrumented.
        if (CitizenFX.Bootstrap.Bootstrap.IsBaseAssembly(new AssemblyName(assembly.Name.FullName))) {
            return;
        }
        
        try
        {
            foreach (var module in assembly.Modules)
            {
                // The messages for every module carry the main module's name.
                var moduleDescriptor = $" ({assembly.MainModule.Name})";

                foreach (var type in module.GetAllTypes())
                {
                    foreach (var method in type.Methods)
                    {
                        if ((method.Attributes & Mono.Cecil.MethodAttributes.PInvokeImpl) != 0) {
                            throw new SecurityException($"P/Invoke is not allowed. Defined at {method.FullName}{moduleDescriptor}");
                        }
                    }
                }

                if ((module.Attributes & ModuleAttributes.ILOnly) == 0)
                {
                    throw new SecurityException(
                        $"Mixed-mode assemblies are not allowed. Disable ReadyToRun in your project configuration.{moduleDescriptor}");
                }

                if (module.GetCustomAttributes().Any(customAttribute =>
                        customAttribute.AttributeType.FullName == typeof(UnverifiableCodeAttribute).FullName))
                {
                    throw new SecurityException(
                        $"Unsafe assemblies are not allowed. Disable 'AllowUnsafeBlocks' in your project configuration.{moduleDescriptor}");
                }
            }

            // Runs only after every module has passed all three checks.
            base.InstrumentAssembly(assembly, assemblyStream, skipFlags);
        }
        catch (Exception e)
        {
            // Any failure, including the SecurityExceptions above, is rethrown with the assembly's
            // simple name for Script.Initialize to report.
            throw new AssemblyLoadException(assembly.Name.Name, e);
        }
    }
    
    public Assembly? LoadAssembly(string name)
    {
        // A cache hit by simple name means repeated requests, whether from Script.Initialize or
        // from Load, return the same assembly.
        var asm = Assemblies.FirstOrDefault(a => a.GetName().Name == name);

        if (asm != null)
        {
            return asm;
        }

        using var mainStream = _resolver.ResolveAssembly(name, out bool isBase, out bool isFallback);
        if (mainStream == null)
        {
            return null;
        }
                
        // Symbols are read only for assemblies from the resource folder; base and fallback
        // assemblies load without them.
        using var pdbStream =  (isBase || isFallback) ? null : _resolver.ResolvePdb(name);
        
        var loadedAsm = LoadFromStream(mainStream, pdbStream);
        // The assembly is cached before the quality checks, which only log warnings.
        Assemblies.Add(loadedAsm);
                
        if (!isBase) {
            CheckAssembly(loadedAsm);
        }
                
        if (isFallback) {
            _nativeApi.Log($"Resource {Name} is using C# Legacy backwards compatibility mode", NativeApi.LogLevel.Warning);
        }

        return loadedAsm;
    }

    protected override Assembly? Load(AssemblyName assemblyName)
    {
        var executingAssembly = Assembly.GetExecutingAssembly();
        
        // The host assembly itself is returned rather than loaded again, so code in this context
        // shares its types with the host.
        if (AssemblyName.ReferenceMatchesDefinition(assemblyName, executingAssembly.GetName())) {
            return executingAssembly;
        }
        
        try
        {
            // Exceptions, including security rejections, are logged and turned into null.
            return LoadAssembly(assemblyName.Name!);
        }
        catch (Exception e)
        {
            _nativeApi.Log(e.ToString(), NativeApi.LogLevel.Error);
        }

        return null;
    }

    protected override nint LoadUnmanagedDll(string unmanagedDllName)
    {
        // Returning zero leaves native library resolution to the runtime's default handling.
        return IntPtr.Zero;
    }

    /// <summary>
    /// Only logs warnings; it never rejects an assembly.
    /// </summary>
    private void CheckAssembly(Assembly assembly)
    {
        if (assembly == null) {
            return;
        }

        if (!assembly.IsCollectible) {
            _nativeApi.Log($"{assembly.GetName().Name ?? assembly.FullName} is not collectible. The script won't support reloading.", NativeApi.LogLevel.Warning);
        }
        
        if (!assembly.IsOptimized()) {
            _nativeApi.Log($"{assembly.GetName().Name ?? assembly.FullName} is not optimized, which might result in a slower C# performance. Compile this script in Release mode to silence this warning.", NativeApi.LogLevel.Warning);
        }
    }
}
