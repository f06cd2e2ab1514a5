/*
 * Native entry points that the host calls through cdecl function pointers to drive C# scripts.
 * InitSDK must run first: it stores the SDK and native API pointers and creates the shared
 * NativeApi logger that every other entry uses. StartScript builds a Script and registers it in
 * Scripts, keyed by its native pointer. The tick, event, function-reference and stop entries look
 * the script up by that key and forward to its bound delegates. Each entry reports a status code:
 * 0 success, 1 invalid string parameters, 2 script not found or entrypoint setup failed, 3
 * assembly load failure, 4 unhandled exception.
 */
using CitizenFX.Base;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using System.Runtime.Loader;

namespace CitizenFX.Host;

public static class Host
{
    private static nint _sdkPtr = nint.Zero;
    private static nint _nativeApiPtr = nint.Zero;
    internal static NativeApi? NativeApi = null;
    /// <summary>
    /// Keyed by the native script pointer; entries are added in StartScript and removed either by a
    /// failed start or by StopScript.
    /// </summary>
    private static readonly Dictionary<nint, Script> Scripts = new();

    [UnmanagedCallersOnly(CallConvs = new[] { typeof(CallConvCdecl) })]
    public static uint InitSDK(nint sdk, nint nativeApi, nint runtimePathPtr, byte debugLogsByte)
    {
        // Any nonzero byte enables the debug log lines below.
        var debugLogs = debugLogsByte != 0;

        _sdkPtr = sdk;
        _nativeApiPtr = nativeApi;
        
        NativeApi = new NativeApi(nativeApi);

        if (debugLogs) {
            NativeApi.Log("CFX Host SDK initialized.", NativeApi.LogLevel.Debug);
        }
        
        // The interop result is only logged; InitSDK reports 0 whether or not it succeeded.
        var result = InitializeInterop(sdk, runtimePathPtr);

        if (debugLogs) {
            NativeApi.Log("Interop initialized: " + result, NativeApi.LogLevel.Debug);
        }

        return 0;
    }

    [UnmanagedCallersOnly(CallConvs = new[] { typeof(CallConvCdecl) })]
    public static uint StopRuntime(nint parameter)
    {
        return 0;
    }

    [UnmanagedCallersOnly(CallConvs = new[] { typeof(CallConvCdecl) })]
    public static uint StartScript(nint scriptPtr, nint resourceNamePtr, nint pathPtr)
    {
        var name = Marshal.PtrToStringUTF8(resourceNamePtr);
        var path = Marshal.PtrToStringUTF8(pathPtr);
        
        if (name == null || path == null) {
            NativeApi.Log("Invalid parameters for StartScript.", NativeApi.LogLevel.Error);
            return 1;
        }

        // The script is registered before Initialize runs and removed again if Initialize returns
        // nonzero or throws, so a failed start leaves no entry behind.
        var script = new Script(name, path, scriptPtr, NativeApi!);
        Scripts.Add(scriptPtr, script);
        
        try {
            // Nonzero codes from Script.Initialize pass through unchanged: 2 for a missing
            // Entrypoint class or Initialize method, 3 for a load failure. Exceptions that escape
            // it, such as one raised while loading the base assembly, become 4.
            var ret = script.Initialize(_sdkPtr, _nativeApiPtr);
            
            if (ret != 0) {
                Scripts.Remove(scriptPtr);
                return ret;
            }
        } catch (Exception e) {
            NativeApi.Log($"Unhandled exception while initializing {name}: {e}", NativeApi.LogLevel.Error);
            Scripts.Remove(scriptPtr);
            return 4;
        }
        
        return 0;
    }

    [UnmanagedCallersOnly(CallConvs = new[] { typeof(CallConvCdecl) })]
    public static uint StopScript(nint scriptPtr)
    {
        // The script is removed before Unload runs, so it is gone from the map even if unloading
        // throws.
        if (!Scripts.Remove(scriptPtr, out var script)) {
            NativeApi.Log("Script not found.", NativeApi.LogLevel.Error);
            return 2;
        }
        
        try {
            script.Unload();
        } catch (Exception e) {
            NativeApi.Log($"Unhandled exception while unloading script: {e}", NativeApi.LogLevel.Error);
            return 4;
        }

        return 0;
    }
    
    [UnmanagedCallersOnly(CallConvs = new[] { typeof(CallConvCdecl) })]
    public static uint TickScript(nint scriptPtr)
    {
        // Unlike the other lookups, a missing script here returns 2 without logging.
        if (!Scripts.TryGetValue(scriptPtr, out var script)) {
            return 2;
        }
        
        try {
            script.Tick();
        } catch (Exception e) {
            NativeApi.Log($"Unhandled exception while executing tick handler: {e}", NativeApi.LogLevel.Error);
            return 4;
        }
        
        return 0;
    }

    [UnmanagedCallersOnly(CallConvs = new[] { typeof(CallConvCdecl) })]
    public static uint TriggerEventScript(nint scriptPtr, nint eventNamePtr, nint eventSourcePtr, nint eventData, int eventDataLength)
    {
        if (!Scripts.TryGetValue(scriptPtr, out var script)) {
            NativeApi.Log("Script not found.", NativeApi.LogLevel.Error);
            return 2;
        }
        
        var eventName = Marshal.PtrToStringUTF8(eventNamePtr);
        var eventSource = Marshal.PtrToStringUTF8(eventSourcePtr);

        if (eventName == null || eventSource == null) {
            NativeApi.Log("Invalid parameters for TriggerEventScript.", NativeApi.LogLevel.Error);
            return 1;
        }

        try {
            // The manager wraps the native event bytes and is disposed when the try block exits,
            // right after the handler returns.
            using var manager = new UnmanagedMemoryManager<byte>(eventData, eventDataLength);
            
            script.OnEventMethod(eventName, eventSource, manager.Memory);
        } catch (Exception e) {
            NativeApi.Log($"Unhandled exception while executing event handler for {eventName} (source {eventSource}): {e}", NativeApi.LogLevel.Error);
            return 4;
        }
        
        return 0;
    }

    [UnmanagedCallersOnly(CallConvs = new[] { typeof(CallConvCdecl) })]
    public static unsafe uint InvokeFuncRefScript(nint scriptPtr, uint refId, ConstBuffer args, ConstBuffer* res)
    {
        if (!Scripts.TryGetValue(scriptPtr, out var script)) {
            NativeApi.Log("Script not found.", NativeApi.LogLevel.Error);
            return 2;
        }

        try {
            // The result is written through res only on success; on an exception the caller's
            // buffer is left untouched and 4 is returned.
            var funcRes = script.FuncRefCallMethod(refId, args.ToTuple());
            *res = new ConstBuffer(funcRes);
        } catch (Exception e) {
            NativeApi.Log($"Unhandled exception while invoking function reference {refId}: {e}", NativeApi.LogLevel.Error);
            return 4;
        }

        return 0;
    }

    [UnmanagedCallersOnly(CallConvs = new[] { typeof(CallConvCdecl) })]
    public static uint ReleaseFuncRefScript(nint scriptPtr, uint refId)
    {
        if (!Scripts.TryGetValue(scriptPtr, out var script)) {
            NativeApi.Log("Script not found.", NativeApi.LogLevel.Error);
            return 2;
        }

        try {
            script.FuncRefReleaseMethod(refId);
        } catch (Exception e) {
            NativeApi.Log($"Unhandled exception while releasing function reference {refId}: {e}", NativeApi.LogLevel.Error);
            return 4;
        }

        return 0;
    }

    [DllImport("interop", EntryPoint = "InitializeInterop")]
    private static extern bool InitializeInterop(nint sdk, nint runtimePath);
}
