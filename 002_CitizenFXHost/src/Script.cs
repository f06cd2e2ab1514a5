/*
 * Holds one resource's C# code and the load context it runs in. Initialize loads the base library,
 * the resource assembly and its references, then finds the Entrypoint type and binds its static
 * methods to the public delegate fields, falling back to BaseEntrypoint for any method that
 * Entrypoint lacks. Those fields start as no-ops, so a method that is never found is simply
 * skipped when Host calls Tick, OnEventMethod or the function-reference delegates. Unload discards
 * the load context.
 */
using System.IO;
using System.Reflection;
using System.Security;
using System.Security.Cryptography;
using CitizenFX.Base;
using Mono.Cecil;

namespace CitizenFX.Host;

public class Script
{
    private ScriptSDK _sdk;
    private NativeApi _nativeApi;
    private ScriptAssemblyLoadContext context;
    private Assembly? assembly;
    private Type? entrypoint;
    private Type? baseEntrypoint;

    public string   Name      { get; }
    public string   Path      { get; }
    public nint     ScriptPtr { get; }
    
    public Action TickMethod = () => { };
    public Action BaseTickMethod = () => { };
    public Action<string, string, Memory<byte>> OnEventMethod = (_, _, _) => { };
    public Func<uint, (nint, uint), (nint, uint)> FuncRefCallMethod = (_, _) => default;
    public Action<uint> FuncRefReleaseMethod = (_) => { };

    public Script(string resourceName, string path, nint scriptPtr, NativeApi nativeApi)
    {
        _sdk        = new ScriptSDK(scriptPtr);
        _nativeApi = nativeApi;
        context     = new ScriptAssemblyLoadContext(path, resourceName, _sdk, nativeApi);
        Name        = resourceName;
        Path        = path;
        ScriptPtr   = scriptPtr;
    }

    private Type[] GetDelegateTypes<T>() where T: Delegate
    {
        // Uses the parameters of the delegate's Invoke method, so Action<uint> yields [uint];
        // return types play no part in the lookup.
        return typeof(T).GetMethod("Invoke").GetParameters().Select(p => p.ParameterType).ToArray();
    }

    /// <summary>
    /// Looks in Entrypoint first, then in BaseEntrypoint, for a static method of any visibility
    /// whose parameters match T. If neither has one it logs (as an error when critical) and leaves
    /// val untouched, so the field keeps its default.
    /// </summary>
    private bool FindMethod<T>(string name, ref T val, bool critical = false) where T : Delegate
    {
        var types = GetDelegateTypes<T>();
        var method = entrypoint?.GetMethod(name, BindingFlags.Public 
                                               | BindingFlags.Static 
                                               | BindingFlags.NonPublic, types);

        method ??= baseEntrypoint?.GetMethod(name, BindingFlags.Public 
                                                   | BindingFlags.Static 
                                                   | BindingFlags.NonPublic, types);
        
        if (method == null) {
            _nativeApi.Log($"Cannot find {name} method in entrypoint class", critical ? NativeApi.LogLevel.Error : NativeApi.LogLevel.Warning);
            return false;
        }
        
        val = method.CreateDelegate<T>();
        
        return true;
    }
    
    public uint Initialize(nint sdkPtr, nint nativeApiPtr)
    {
        // This load sits outside the try, so an exception here propagates to the caller instead of
        // becoming code 3.
        var baseAssembly = context.LoadAssembly("CitizenFX.Base");

        try {
            assembly = context.LoadAssembly(System.IO.Path.GetFileNameWithoutExtension(Path));

            if (assembly == null) {
                throw new Exception("Assembly was null.");
            }

            foreach (var assemblyName in assembly.GetReferencedAssemblies()) {
                if (assemblyName.Name != null) {
                    context.LoadAssembly(assemblyName.Name);
                }
            }
            
            // Forces every type to load now, so a broken type or missing dependency fails here,
            // inside the catch, rather than later during a call.
            assembly.GetTypes();
            
            // Searches every assembly the context has loaded and takes the first match in set
            // enumeration order, so Entrypoint may come from a referenced assembly rather than
            // from the resource's own.
            entrypoint = context.Assemblies.Select(e => e.GetType("CitizenFX.Core.Entrypoint", throwOnError: false)).FirstOrDefault(e => e != null);
            baseEntrypoint = baseAssembly?.GetType("CitizenFX.Base.BaseEntrypoint", throwOnError: false);

            if (entrypoint == null) {
                _nativeApi.Log("Cannot find Entrypoint class", NativeApi.LogLevel.Error);
                context.Unload();
                return 2;
            }
            
            // This is only logged: without BaseEntrypoint, the base methods are looked up in
            // Entrypoint alone and keep their no-op defaults if absent.
            if (baseEntrypoint == null) {
                _nativeApi.Log("Cannot find BaseEntrypoint class", NativeApi.LogLevel.Error);
            }

            Action<IDictionary<string, object>> baseInitializeMethod = (_) => { };
            
            FindMethod("BaseInitialize", ref baseInitializeMethod);
            
            Action<IDictionary<string, object>>? initializeMethod = null;
            
            // Initialize is the only required method; when it is missing, the context is unloaded
            // and 2 is returned.
            if (!FindMethod("Initialize", ref initializeMethod, critical: true)) {
                context.Unload();
                return 2;
            }
            
            FindMethod("Tick", ref TickMethod);
            FindMethod("BaseTick", ref BaseTickMethod);
            FindMethod("OnEvent", ref OnEventMethod);
            FindMethod("FuncRefCall", ref FuncRefCallMethod);
            FindMethod("FuncRefRelease", ref FuncRefReleaseMethod);

            var args = new Dictionary<string, object>
            {
                { "assembly", assembly },
                { "nativeApi", nativeApiPtr },
                { "sdk", sdkPtr },
                { "scriptPtr", ScriptPtr }
            };
            
            baseInitializeMethod(args);
            initializeMethod(args);
            
            return 0;
        } catch (Exception e) {
            string? asmName = null;

            // Unwraps the load context's wrapper so the log names the failing assembly and shows
            // the real cause. Security rejections show only their message; other exceptions show
            // their full text.
            if (e is AssemblyLoadException ale)
            {
                e = ale.InnerException!;
                asmName = ale.AssemblyName;
            }

            var asmNamePrefix = asmName == null ? "Failed to load: " : $"Failed to load assembly {asmName}: ";
            _nativeApi.Log($"{asmNamePrefix}{(e is SecurityException se ? se.Message : e)}", NativeApi.LogLevel.Error);
            context.Unload();
            return 3;
        } 
    }
    
    /// <summary>
    /// The script's Tick runs before BaseTick; an exception from the first skips the second and
    /// reaches Host.TickScript.
    /// </summary>
    public void Tick()
    {
        TickMethod();
        BaseTickMethod();
    }

    public void Unload()
    {
        context.Unload();
    }
}
