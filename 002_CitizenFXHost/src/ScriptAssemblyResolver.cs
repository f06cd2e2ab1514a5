/*
 * Turns an assembly name into a stream of its bytes. ResolveAssembly tries, in order, the runtime
 * set (analysis only), the base set (analysis or isolated names), the resource's own folder read
 * through the SDK, and finally the legacy fallback set. Out flags tell the caller which source
 * answered. Both Cecil Resolve overloads always use analysis mode.
 */
using System.IO;
using System.IO.Compression;
using System.Reflection;
using CitizenFX.Bootstrap;
using Mono.Cecil;
using Mono.Cecil.Cil;

using IAssemblyResolver = Mono.Cecil.IAssemblyResolver;

namespace CitizenFX.Host;

internal class ScriptAssemblyResolver : IAssemblyResolver
{
    private ScriptSDK _sdk;
    private string _basePath;

    public ScriptAssemblyResolver(ScriptSDK sdk, string basePath)
    {
        _sdk = sdk;
        _basePath = basePath;
    }

    public void Dispose()
    {
    }

    private MemoryStream? GetFileAsStream(string path)
    {
        // The SDK read uses forward slashes, so bin\Lib.dll becomes bin/Lib.dll.
        path = path.Replace('\\', '/');
        var assemblyBytes = _sdk.ReadFile(path);

        // A missing file and an empty file both yield null, so callers cannot tell them apart.
        if (assemblyBytes == null || assemblyBytes.Length <= 0) {
            return null;
        }
        
        return new MemoryStream(assemblyBytes);
    }

    public Stream? ResolveAssembly(string name, out bool isBase, out bool isFallback, bool forAnalysis = false)
    {
        // Both flags start false and at most one is set: isBase for runtime or base hits,
        // isFallback for the legacy set.
        isBase = false;
        isFallback = false;

        if (forAnalysis) {
            var analysisAsm = CitizenFX.Bootstrap.Bootstrap.ResolveRuntimeAssembly(new AssemblyName(name));

            if (analysisAsm != null) {
                isBase = true;
                return analysisAsm;
            }
        }
        
        if (forAnalysis || ScriptAssemblyLoadContext.IsolatedBaseModules.Contains(name))
        {
            var baseAsm = CitizenFX.Bootstrap.Bootstrap.ResolveBaseAssembly(new AssemblyName(name));

            if (baseAsm != null)
            {
                isBase = true;
                return baseAsm;
            }
        }
        
        // For example, MyLib is looked up as MyLib.dll in the script path's directory; only if
        // that fails is the legacy set tried, and a hit there is marked as a fallback.
        var stream = GetFileAsStream(Path.Join(_basePath, name + ".dll"));
        
        if (stream != null)
        {
            return stream;
        }
        
        var legacyAsm = CitizenFX.Bootstrap.Bootstrap.ResolveFallbackAssembly(new AssemblyName(name));

        if (legacyAsm != null)
        {
            isFallback = true;
            return legacyAsm;
        }

        return null;
    }
    
    public Stream? ResolvePdb(string name)
    {
        return GetFileAsStream(Path.Join(_basePath, name + ".pdb"));
    }

    public AssemblyDefinition Resolve(AssemblyNameReference name)
    {
        // Cecil's own resolution during analysis always uses the runtime and base lookups first.
        // The stream stays open, since Cecil reads method bodies from it after this returns.
        var stream = ResolveAssembly(name.Name, out _, out _, forAnalysis: true);

        if (stream == null) {
            return null;
        }
        
        return AssemblyDefinition.ReadAssembly(stream, new ReaderParameters
        {
            AssemblyResolver = this
        });
    }

    public AssemblyDefinition Resolve(AssemblyNameReference name, ReaderParameters parameters)
    {
        var stream = ResolveAssembly(name.Name, out _, out _, forAnalysis: true);

        if (stream == null) {
            return null;
        }
        
        // Unlike the one-argument overload, this one uses the caller's reader parameters as given.
        return AssemblyDefinition.ReadAssembly(stream, parameters);
    }
}
