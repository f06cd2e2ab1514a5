using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.IO;
using System.Security;
using System.Runtime.InteropServices;

using CitizenFX.Base;

namespace CitizenFX.Host;

/// <summary>
/// Represents a loaded script
/// </summary>
class Script
{
    private ScriptSDK _sdk;
    private NativeApi _nativeApi;

    public string Name { get; private set; }
    public IntPtr ScriptPtr { get; }

    private ScriptAssemblyLoadContext context;

    private bool initialized;

    private Assembly assembly;

    /// <summary>
    /// The delegates below default to no-ops, so a method missing from the entrypoint leaves a
    /// callable stub rather than null.
    /// </summary>
    private Type entrypoint;
    // Called every tick
    public Action TickMethod = delegate () { };
    // Called when an event is triggered
    public Action<string, string, byte[]> OnEventMethod = delegate (string _, string _, byte[] _) { };
    // Called when a function reference is called
    public Func<uint, byte[], byte[]> FuncRefCallMethod = delegate (uint _, byte[] _) { return Array.Empty<byte>(); };
    // Called when a function reference is released
    public Action<uint> FuncRefReleaseMethod = delegate (uint _) { };
    // Called when assemblies are loaded
    public Action<Assembly> ProcessAssemblyMethod = delegate (Assembly _) { };

    // Keeps the last function reference result in place for the native caller
    private GCHandle funcRefResult;

    public Script(string resourceName, IntPtr scriptPtr, NativeApi nativeApi)
    {
        _sdk = new(scriptPtr);
        _nativeApi = nativeApi;
        context = new(resourceName, _sdk, nativeApi);
        Name = resourceName;
        ScriptPtr = scriptPtr;
    }

    /// <summary>
    /// Gets the parameter types of the Invoke method of the given delegate type
    /// </summary>
    private Type[] GetDelegateTypes<T>() where T : Delegate
    {
        // The delegate's Invoke signature is what the entrypoint method must match exactly:
        // Action<uint> gives [typeof(uint)].
        return typeof(T).GetMethod("Invoke").GetParameters().Select(p => p.ParameterType).ToArray();
    }

    /// <summary>
    /// Looks up a static method of any visibility by name and exact parameter types. On a miss, val
    /// is left unchanged and the log level depends on critical.
    /// </summary>
    private bool FindMethod<T>(string name, ref T val, bool critical = false) where T : Delegate
    {
        Type[] parameterTypes = GetDelegateTypes<T>();
        var foundEntrypoint = entrypoint?.GetMethod(name, BindingFlags.Static | BindingFlags.Public | BindingFlags.NonPublic, parameterTypes);
        if (foundEntrypoint == null)
        {
            _nativeApi.Log( "Cannot find " + name + " method in entrypoint class. Make sure you're using latest NuGet version.",
                critical ? NativeApi.LogLevel.LL_Error : NativeApi.LogLevel.LL_Warning);
            return false;
        }
        val = foundEntrypoint.CreateDelegate<T>();
        return true;
    }

    /// <summary>
    /// Walks references depth-first. The loaded set holds names already tried, which stops cycles
    /// and repeated lookups. Names the context refuses return null and are not descended into.
    /// </summary>
    private void LoadReferencedAssemblies(Assembly asm, HashSet<string?>? loaded = null)
    {
        if (loaded == null)
            loaded = new HashSet<string?>();
        foreach (var referencedAsm in asm.GetReferencedAssemblies())
        {
            if (referencedAsm.Name == null || !loaded.Add(referencedAsm.Name))
                continue;
            var loadedAsm = context.LoadAssembly(referencedAsm.Name);
            if (loadedAsm != null)
                LoadReferencedAssemblies(loadedAsm, loaded);
        }
    }

    /// <summary>
    /// Initializes the script, loads the entrypoint class and the main function
    /// </summary>
    /// <param name="sdkPtr">A pointer to the client SDK</param>
    /// <param name="nativeApiPtr">A pointer to the NativeAPI functions.</param>
    /// <param name="path">The path to the script.</param>
    public uint Initialize(IntPtr sdkPtr, IntPtr nativeApiPtr, string path)
    {
        // Add base path
        context.AddSearchPath(Path.GetDirectoryName(path));
        // The script's directory is added as a search path before any load, so the main assembly
        // and its dependencies resolve from there.
        try
        {
            // Scan all assemblies for the entrypoint and process it
            assembly = context.LoadAssembly(Path.GetFileNameWithoutExtension(path));
            if (assembly == null)
            {
                _nativeApi.Log("Failed to load assembly for "+path, NativeApi.LogLevel.LL_Error);
                return ((uint)Host.StartScriptResult.AssemblyNotFound);
            }

            LoadReferencedAssemblies(assembly);
            // The entrypoint is located and initialized once per Script. Later calls only load
            // assemblies and run ProcessAssembly.
            if (!initialized)
            {
                // Uses the first assembly in the context's set that defines
                // CitizenFX.Core.Entrypoint.
                entrypoint = context.Assemblies.Select(e => e.GetType("CitizenFX.Core.Entrypoint", false))
                    .FirstOrDefault(e => e != null);
                if (entrypoint == null)
                {
                    _nativeApi.Log("Cannot find Entrypoint class in " + path, NativeApi.LogLevel.LL_Error);
                    return ((uint)Host.StartScriptResult.EntrypointNotFound);
                }

                Action<IDictionary<string, object>> initMethod = null;
                if (!FindMethod("Initialize", ref initMethod, true))
                {
                    _nativeApi.Log("Cannot find init method in " + entrypoint, NativeApi.LogLevel.LL_Error);
                    return ((uint)Host.StartScriptResult.EntrypointNotFound);
                }

                FindMethod("Tick", ref TickMethod);
                FindMethod("OnEvent", ref OnEventMethod);
                FindMethod("FuncRefCall", ref FuncRefCallMethod);
                FindMethod("FuncRefRelease", ref FuncRefReleaseMethod);
                FindMethod("ProcessAssembly", ref ProcessAssemblyMethod);

                var data = new Dictionary<string, object>
                {
                    { "assembly", assembly },
                    { "nativeApi", nativeApiPtr },
                    { "nativeApiClass", BaseEntrypoint.NativeApi },
                    { "sdk", sdkPtr },
                    { "scriptPtr", ScriptPtr },
                };

                initMethod(data);
                // Set only after initMethod returns, so an Initialize that throws is retried on
                // the next start.
                initialized = true;
            }

            // Runs on every successful Initialize, including repeat starts of the same Script.
            ProcessAssemblyMethod(assembly);

            // return
            return (uint)Host.StartScriptResult.Ok;
        }
        catch (Exception ex)
        {
            string assemblyName = null;
            // Load failures from the context arrive wrapped. Unwrapping gives the inner cause and
            // the assembly name for the log.
            if (ex is AssemblyLoadException asmEx)
            {
                ex = asmEx.InnerException;
                assemblyName = asmEx.AssemblyName;
            }
            // Security exceptions log only their message, while others log the full exception.
            // Every failure here returns AssemblyNotFound.
            _nativeApi.Log((assemblyName == null ? "Failed to load: " : $"Failed to load assembly {assemblyName}: ") + (ex is SecurityException ? ex.Message : ex?.ToString()), NativeApi.LogLevel.LL_Error );
            return ((uint)Host.StartScriptResult.AssemblyNotFound);
        }
    }

    /// <summary>
    /// Tick handler
    /// </summary>
    public void Tick()
    {
        TickMethod();
    }

    /// <summary>
    /// Calls a function reference. The result stays pinned until the next call or the unload.
    /// </summary>
    public ConstBuffer InvokeFuncRef(uint refId, byte[] args)
    {
        var result = FuncRefCallMethod(refId, args) ?? Array.Empty<byte>();
        FreeFuncRefResult();
        funcRefResult = GCHandle.Alloc(result, GCHandleType.Pinned);
        return new ConstBuffer(funcRefResult.AddrOfPinnedObject(), (uint)result.Length);
    }

    private void FreeFuncRefResult()
    {
        if (funcRefResult.IsAllocated)
            funcRefResult.Free();
    }

    /// <summary>
    /// Only the load context is unloaded. Host has already removed this Script from its table.
    /// </summary>
    public void Unload()
    {
        FreeFuncRefResult();
        // Unload AssemblyLoadContext
        context.Unload();
    }
}
