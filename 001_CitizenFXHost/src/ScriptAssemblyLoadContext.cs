/*
 * Loads a resource's script assemblies into a sandboxed context of their own. LoadAssembly is the
 * main path: it refuses prohibited names, reuses assemblies already in Assemblies, reads bytes and
 * symbols through the ScriptAssemblyResolver search paths, loads them and follows runtime hint
 * attributes. InstrumentAssembly, the CAS loader hook, turns signature trust into skip flags and
 * rejects P/Invoke and native-code modules unless they are skipped. It wraps any failure in
 * AssemblyLoadException. Search paths must be added with AddSearchPath before loading.
 */
using System;
using System.Linq;
using System.Collections.Generic;
using System.Reflection;
using System.Security;
using System.IO;

using DouglasDwyer.CasCore;
using DouglasDwyer.JitIlVerification;
using CitizenFX.Base;
using CitizenFX.Host.Security;
using Mono.Cecil;
using Mono.Cecil.Rocks;

namespace CitizenFX.Host;

class ScriptAssemblyLoadContext : CasAssemblyLoader
{
    /// <summary>
    /// These bits are OR-ed into skipFlags: 4 allows P/Invoke methods and 8 allows modules that are
    /// not IL-only. The whole mask is then passed to the base loader.
    /// </summary>
    protected const int SkipPInvokeVerification = 4;
    protected const int SkipR2RVerification = 8;

    /// <summary>
    /// LoadAssembly uses this as a cache keyed by simple name, and Script.Initialize searches it
    /// for the entrypoint type.
    /// </summary>
    public HashSet<Assembly> Assemblies { get; } = [];
    private readonly NativeApi _nativeApi;
    private readonly ScriptAssemblyResolver _resolver;

    public ScriptAssemblyLoadContext(string resourceName, ScriptSDK sdk, NativeApi nativeApi) : base(BuildPolicy(sdk.IsServer()), resourceName, true)
    {
        _nativeApi = nativeApi;
        _resolver = new ScriptAssemblyResolver(sdk);
        // Cecil resolves referenced assemblies through the same resolver and search paths as
        // script loading.
        ReaderParameters.AssemblyResolver = _resolver;

        if (!nativeApi.IsSandboxingEnabled())
        {
            nativeApi.Log("C# Sandboxing is disabled", NativeApi.LogLevel.LL_Warning);
            ViolationHandler = new DebugViolationHandler();
        }
    }

    // Isolate base modules from loading contexts.
    public static readonly HashSet<string> IsolatedBaseModules = new(StringComparer.Ordinal)
    {
        "CitizenFX.Base",
        "MessagePack"
    };

    /// <summary>
    /// LoadAssembly returns null for these names before any lookup, so they are never read from
    /// resource files here. The ordinal comparison makes "citizenfx.base" a different name.
    /// </summary>
    public static readonly HashSet<string> ProhibitedAssemblyNames = new(StringComparer.Ordinal)
    {
        "CitizenFX.Host",
        "CitizenFX.Host.Client",
        "CitizenFX.Host.Server",
        "CitizenFX.Bootstrap",
        "CitizenFX.Base",
        "MessagePack"
    };

    private static CasPolicy BuildPolicy(bool server)
    {
        var builder = new CasPolicyBuilder();

        return SecurityPolicy.WithDefaultSandbox(builder).Build();
    }

    /// <summary>
    /// The validator may grant trust scopes. With the scopes SkipIlVerification and
    /// SkipPInvokeVerification and incoming flags of 0, skipFlags becomes 1 | 4 = 5, so the
    /// P/Invoke check is skipped, the IL-only check still runs and the base receives 5.
    /// </summary>
    protected override void InstrumentAssembly(AssemblyDefinition assembly, MemoryStream assemblyStream, int skipFlags)
    {
        var result = AssemblyIntegrityValidator.Validate(assembly, assemblyStream, out var scopes);
        switch(result)
        {
            case AssemblyIntegrityValidator.ValidationResult.UntrustedVersion:
                _nativeApi.Log($"Only following versions of {assembly.Name.Name} can be excluded from sandboxing:  {string.Join(", ", AssemblyIntegrityValidator.GetTrustedVersions(assembly.Name.Name))}", NativeApi.LogLevel.LL_Warning);
                break;
            case AssemblyIntegrityValidator.ValidationResult.UntrustedAssemblyName:
                break;
            case AssemblyIntegrityValidator.ValidationResult.ParseError:
            // Parse errors and unlisted results are logged but add no skip bits, so the assembly
            // still gets every check.
            default:
                _nativeApi.Log($"Assembly {assembly.Name.Name} {assembly.Name.Version} should be excluded from sandboxing, however the signature of the provided dll is invalid ({result})", NativeApi.LogLevel.LL_Error);
                break;
            case AssemblyIntegrityValidator.ValidationResult.Valid:
                _nativeApi.Log($"Assembly {assembly.Name.Name} {assembly.Name.Version} is excluded from sandboxing ({string.Join(", ", scopes.Select(e => e.ToString()))})", NativeApi.LogLevel.LL_Info);
                foreach(var scope in scopes)
                {
                    skipFlags |= scope switch
                    {
                        AssemblyIntegrityValidator.TrustScope.SkipCasVerification => 2,
                        AssemblyIntegrityValidator.TrustScope.SkipIlVerification => 1,
                        AssemblyIntegrityValidator.TrustScope.SkipR2RVerification => SkipR2RVerification,
                        AssemblyIntegrityValidator.TrustScope.SkipPInvokeVerification => SkipPInvokeVerification,
                        _ => 0,
                    };
                }
                break;
        }            

        try
        {
            foreach (var module in assembly.Modules)
            {
                var mainModuleName = $" ({assembly.MainModule.Name})";

                // GetAllTypes includes nested types, and the message names the first P/Invoke
                // method found.
                if ((skipFlags & SkipPInvokeVerification) == 0 && module.GetAllTypes().SelectMany(ty => ty.Methods)
                        .Any(method => method.IsPInvokeImpl))
                    throw new SecurityException("P/Invoke is not allowed. Defined at " + module.GetAllTypes().SelectMany(ty => ty.Methods)
                        .Where(method => method.IsPInvokeImpl).First().FullName + mainModuleName);

                // A module lacking ILOnly carries native code, as ReadyToRun output does.
                if ((skipFlags & SkipR2RVerification) == 0 && ((module.Attributes & ModuleAttributes.ILOnly) == 0))
                    throw new SecurityException("Mixed-mode assemblies are not allowed. Disable ReadyToRun in your project configuration." + mainModuleName);
            }

            // Go ahead and instrument the assembly.
            base.InstrumentAssembly(assembly, assemblyStream, skipFlags);
        }
        catch (Exception ex)
        {
            // The name travels with the error so Script.Initialize can report which assembly
            // failed.
            throw new AssemblyLoadException(assembly.Name.Name, ex);
        }
    }

    /// <summary>
    /// Pushes a path to the AssemblyResolver for a more performant file lookup
    /// </summary>
    public void AddSearchPath(string path)
    {
        // A null directory, which Path.GetDirectoryName returns for a root path, becomes ".".
        _resolver.AddBasePath(path ?? ".");
    }

    /// <summary>
    /// Attempts to load the given assembly.
    /// </summary>
    public Assembly LoadAssembly(string name)
    {
        if (ProhibitedAssemblyNames.Contains(name))
            return null;

        // A repeated request for the same simple name returns the loaded instance rather than
        // reading the file again.
        var matchingAssembly = Assemblies.FirstOrDefault(a => a.GetName().Name == name);
        if(matchingAssembly != null)
            return matchingAssembly;

        using (var assemblyStream = _resolver.ResolveAssembly( name, out var isBase, out var isFallback ))
        {
            if (assemblyStream == null || isBase)
                return null;

            using (var pdbStream = isFallback ? null : _resolver.ResolvePdb(name))
            {
                var asm = LoadFromStream(assemblyStream, pdbStream);
                // The assembly is cached before hints are followed, so a hint that leads back here
                // hits the cache instead of recursing.
                Assemblies.Add(asm);
                CheckAssembly(asm);

                if (isFallback)
                {
                    _nativeApi.Log("Resource " + Name + " is using C# Legacy backwards compatibility mode", NativeApi.LogLevel.LL_Warning);
                }

                foreach (var hintAttribute in asm.GetCustomAttributes<RuntimeAssemblyHintAttribute>())
                {
                    if (hintAttribute.ServerAssemblyName != null)
                    {
                        LoadAssembly(hintAttribute.ServerAssemblyName);
                    }
                }
                return asm;
            }
        }
    }

    /// <summary>
    /// Runtime resolution of script references lands here. A match for this host assembly returns
    /// the running instance, and anything else goes through LoadAssembly. A null result, also after
    /// a logged exception, lets the runtime fall back to the default context.
    /// </summary>
    protected override Assembly Load(AssemblyName assemblyName)
    {
        var asm = Assembly.GetExecutingAssembly();
        if (AssemblyName.ReferenceMatchesDefinition(assemblyName, asm.GetName()))
            return asm;

        try
        {
            return LoadAssembly(assemblyName.Name);
        }
        catch (Exception ex)
        {
            _nativeApi.Log(ex.ToString(), NativeApi.LogLevel.LL_Error);
        }

        return null;
    }

    protected override IntPtr LoadUnmanagedDll(string unmanagedDllName)
    {
        return IntPtr.Zero;
    }

    /// <summary>
    /// This only warns. An assembly with no DebuggableAttribute counts as optimized.
    /// </summary>
    private void CheckAssembly(Assembly assembly)
    {
        if (assembly == null) return;
        if (!assembly.IsCollectible)
        {
            _nativeApi.Log((assembly.GetName().Name ?? assembly.FullName) + " is not collectible. The script won't support reloading.", NativeApi.LogLevel.LL_Warning);
        }
        if (!assembly.IsOptimized())
        {
            _nativeApi.Log((assembly.GetName().Name ?? assembly.FullName) + " is not optimized, which might result in a slower C# performance. Compile this script in Release mode to silence this warning.", NativeApi.LogLevel.LL_Warning);
        }
    }
}
