// ReSharper disable InconsistentNaming

using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;

using CitizenFX.Base;

namespace CitizenFX.Host;

/// <summary>
/// Provides methods to interact with the .NET Core runtime.
/// </summary>
public static class Host
{
    [DllImport("interop", EntryPoint = "InitializeInterop")]
    private static extern bool InitializeInterop(IntPtr sdk, IntPtr runtimePath);

    /// <summary>
    /// Kept from InitSDK so every StartScript can hand the same SDK and native API pointers to
    /// Script.Initialize.
    /// </summary>
    private static IntPtr _sdkPtr = IntPtr.Zero;
    private static IntPtr _nativeApiPtr = IntPtr.Zero;

    /// <summary>
    /// Set by InitSDK. Every other entry point logs through it, so InitSDK must run first.
    /// </summary>
    internal static NativeApi NativeApi = null;

    /// <summary>
    /// This function initializes the .NET Host and must be called before any other function.
    /// </summary>
    /// <param name="sdk">A pointer to the Host SDK.</param>
    /// <param name="nativeApi">A pointer to the NativeApi instance.</param>
    /// <param name="runtimePathPtr">A pointer to the runtime directory path.</param>
    /// <param name="debugLogsByte">1 to enable debug logs, 0 otherwise.</param>
    [UnmanagedCallersOnly(  CallConvs = [typeof( System.Runtime.CompilerServices.CallConvCdecl )])]  // MUST be a uint because of something break when returning an enum.
    public static unsafe uint InitSDK(IntPtr sdk, IntPtr nativeApi, IntPtr runtimePathPtr, byte debugLogsByte)
    {
        var debugLogs = debugLogsByte != 0;
        _sdkPtr = sdk;
        _nativeApiPtr = nativeApi;
        // NativeApi is created before any log call and before BaseEntrypoint receives it.
        NativeApi = new NativeApi(nativeApi);
        BaseEntrypoint.Initialize(NativeApi);

        if ( debugLogs )
        {
            NativeApi.Log("BRATETO server Host SDK initialized.", NativeApi.LogLevel.LL_Debug);
        }

        // The interop result is only logged. InitSDK reports Ok either way.
        var interopInitialized = InitializeInterop( sdk, runtimePathPtr );
        if ( debugLogs )
        {
            NativeApi.Log( "Interop initialized: " + interopInitialized, NativeApi.LogLevel.LL_Debug );
        }

        return (uint)InitResult.Ok;
    }

    /// <summary>
    /// Stops the .NET runtime. This is no longer used and will be removed in the future.
    /// </summary>
    /// <param name="parameter">Unused.</param>
    [UnmanagedCallersOnly(  CallConvs = [typeof( System.Runtime.CompilerServices.CallConvCdecl )])]  // MUST be a uint because of something break when returning an enum.
    public static uint StopRuntime(IntPtr parameter)
    {
        // Always reports Ok, and nothing is stopped here.
        return (uint)StopRuntimeResult.Ok;
    }

    /// <summary>
    /// Holds one Script per native script pointer. Start, stop, tick, event and release calls all
    /// look it up here.
    /// </summary>
    private static readonly Dictionary<IntPtr, Script> Scripts = [];

    /// <summary>
    /// Starts a .NET script. This calls the Initialize method of the Entrypoint class.
    /// </summary>
    /// <param name="scriptPtr">A pointer to the script SDK instance.</param>
    /// <param name="resourceNamePtr">A pointer to the resource name.</param>
    /// <param name="pathPtr">A pointer to the script file path.</param>
    [UnmanagedCallersOnly(  CallConvs = [typeof( System.Runtime.CompilerServices.CallConvCdecl )])]  // MUST be a uint because of something break when returning an enum.
    public static uint StartScript(IntPtr scriptPtr, IntPtr resourceNamePtr, IntPtr pathPtr)
    {
        var resourceName = Marshal.PtrToStringUTF8( resourceNamePtr );
        var path = Marshal.PtrToStringUTF8( pathPtr );
        // Decoding a null pointer gives null, which is rejected before any Script is created.
        if ( resourceName == null || path == null )
        {
            NativeApi.Log( "Invalid parameters for StartScript.", NativeApi.LogLevel.LL_Error );
            return (uint)StartScriptResult.InvalidParameters;
        }

        try
        {
            // A pointer that is already registered reuses its Script, so a second start loads into
            // the same context. The entrypoint's Initialize runs only once per Script.
            if ( !Scripts.TryGetValue(scriptPtr, out var script) )
            {
                script = new Script(resourceName, scriptPtr, NativeApi);
                Scripts.Add( scriptPtr, script );
            }

            var result = script.Initialize( _sdkPtr, _nativeApiPtr, path );
            if ( result != (uint)StartScriptResult.Ok )
            {
                // A failed start drops the entry and unloads its context, so a later call builds a
                // fresh Script.
                Scripts.Remove( scriptPtr );
                script.Unload();
                return result;
            }
        }
        catch ( Exception ex )
        {
            NativeApi.Log( $"Unhandled exception while initializing {resourceName} ({path}): {ex}", NativeApi.LogLevel.LL_Error );
            Scripts.Remove( scriptPtr );
            return (uint)StartScriptResult.RuntimeException;
        }

        return (uint)StartScriptResult.Ok;
    }

    /// <summary>
    /// Stops a .NET script.
    /// </summary>
    /// <param name="scriptPtr">A pointer to the script SDK instance.</param>
    [UnmanagedCallersOnly(  CallConvs = [typeof( System.Runtime.CompilerServices.CallConvCdecl )])]  // MUST be a uint because of something break when returning an enum.
    public static uint StopScript(IntPtr scriptPtr)
    {
        // The entry is removed before unloading, so the pointer is unknown afterwards even if
        // Unload throws.
        if ( !Scripts.Remove(scriptPtr, out var script) )
        {
            NativeApi.Log( "Script not found (stop script).", NativeApi.LogLevel.LL_Error );
            return (uint)StopScriptResult.ScriptNotFound;
        }

        try
        {
            script.Unload();
        }
        catch ( Exception ex )
        {
            NativeApi.Log( $"Unhandled exception while unloading script: {ex}", NativeApi.LogLevel.LL_Error );
            return (uint)StopScriptResult.RuntimeException;
        }

        return (uint)StopScriptResult.Ok;
    }

    /// <summary>
    /// Calls a Tick() method defined in the entrypoint class of the script.
    /// </summary>
    /// <param name="scriptPtr">A pointer to the script SDK instance.</param>
    [UnmanagedCallersOnly(  CallConvs = [typeof( System.Runtime.CompilerServices.CallConvCdecl )])]  // MUST be a uint because of something break when returning an enum.
    public static uint TickScript(IntPtr scriptPtr)
    {
        // Unlike the other entry points, an unknown pointer here returns without logging.
        if ( !Scripts.TryGetValue(scriptPtr, out var script) )
        {
            return (uint)TickScriptResult.ScriptNotFound;
        }

        try
        {
            // The script tick runs before the base tick. If the script tick throws, BaseTick is
            // skipped for this call.
            script.Tick();
            BaseEntrypoint.BaseTick();
        }
        catch ( Exception ex )
        {
            NativeApi.Log( $"Unhandled exception while executing tick handler: {ex}", NativeApi.LogLevel.LL_Error );
            return (uint)TickScriptResult.RuntimeException;
        }

        return (uint)TickScriptResult.Ok;
    }

    /// <summary>
    /// Calls a OnEvent() method defined in the entrypoint class of the script.
    /// </summary>
    /// <param name="scriptPtr">A pointer to the script SDK instance.</param>
    /// <param name="eventNamePtr">A pointer to the event name.</param>
    /// <param name="eventSourcePtr">A pointer to the event source.</param>
    /// <param name="eventData">A pointer to the event data.</param>
    /// <param name="eventDataLength">The length of the event data.</param>
    [UnmanagedCallersOnly(  CallConvs = [typeof( System.Runtime.CompilerServices.CallConvCdecl )])]  // MUST be a uint because of something break when returning an enum.
    public static uint TriggerEventScript(IntPtr scriptPtr, IntPtr eventNamePtr, IntPtr eventSourcePtr, IntPtr eventData, int eventDataLength)
    {
        // The script is looked up before the strings are decoded, so an unknown pointer reports
        // ScriptNotFound even when the names are invalid.
        if ( !Scripts.TryGetValue(scriptPtr, out var script) )
        {
            NativeApi.Log( "Script not found (trigger event).", NativeApi.LogLevel.LL_Error );
            return (uint)TriggerEventScriptResult.ScriptNotFound;
        }

        var eventName = Marshal.PtrToStringUTF8( eventNamePtr );
        var eventSource = Marshal.PtrToStringUTF8( eventSourcePtr );
        if ( eventName == null || eventSource == null )
        {
            NativeApi.Log( "Invalid parameters for TriggerEventScript.", NativeApi.LogLevel.LL_Error );
            return (uint)TriggerEventScriptResult.InvalidParameters;
        }

        try
        {
            // The length arrives as an int and is reinterpreted as a uint for the buffer.
            var buffer = new ConstBuffer(eventData, (uint)eventDataLength);
            script.OnEventMethod( eventName, eventSource, buffer.Read() );
        }
        catch ( Exception ex )
        {
            NativeApi.Log( $"Unhandled exception while executing event handler for {eventName} (source {eventSource}): {ex}", NativeApi.LogLevel.LL_Error );
            return (uint)TriggerEventScriptResult.RuntimeException;
        }

        return (uint)TriggerEventScriptResult.Ok;
    }

    /// <summary>
    /// Calls the FuncRefCall() method defined in the entrypoint class.
    /// </summary>
    /// <param name="scriptPtr">A pointer to the script SDK instance.</param>
    /// <param name="refId">The reference ID to call.</param>
    /// <param name="args">The serialized arguments.</param>
    /// <param name="res">Receives the serialized result, valid until the next call on this script or its stop.</param>
    [UnmanagedCallersOnly( CallConvs = [typeof( System.Runtime.CompilerServices.CallConvCdecl )] )] // MUST be a uint because of something break when returning an enum.
    public static unsafe uint InvokeFuncRefScript(IntPtr scriptPtr, uint refId, ConstBuffer args, ConstBuffer* res)
    {
        if ( !Scripts.TryGetValue( scriptPtr, out var script ) )
        {
            NativeApi.Log( "Script not found (invoke func ref).", NativeApi.LogLevel.LL_Error );
            return (uint)InvokeFuncRefScriptResult.ScriptNotFound;
        }

        try
        {
            *res = script.InvokeFuncRef( refId, args.Read() );
        }
        catch ( Exception ex )
        {
            NativeApi.Log( $"Unhandled exception while invoking function reference {refId}: {ex}", NativeApi.LogLevel.LL_Error );
            return (uint)InvokeFuncRefScriptResult.RuntimeException;
        }
        return (uint)InvokeFuncRefScriptResult.Ok;
    }

    /// <summary>
    /// Calls the FuncRefRelease() method defined in the entrypoint class.
    /// </summary>
    /// <param name="scriptPtr">A pointer to the script SDK instance.</param>
    /// <param name="refId">The reference ID to release.</param>
    [UnmanagedCallersOnly( CallConvs = [typeof( System.Runtime.CompilerServices.CallConvCdecl )] )] // MUST be a uint because of something break when returning an enum.
    public static uint ReleaseFuncRefScript(IntPtr scriptPtr, uint refId)
    {
        if ( !Scripts.TryGetValue( scriptPtr, out var script ) )
        {
            NativeApi.Log( "Script not found (release func ref).", NativeApi.LogLevel.LL_Error );
            return (uint)ReleaseFuncRefScriptResult.ScriptNotFound;
        }

        try
        {
            script.FuncRefReleaseMethod( refId );
        }
        catch ( Exception ex )
        {
            NativeApi.Log( $"Unhandled exception while releasing function reference {refId}: {ex}", NativeApi.LogLevel.LL_Error );
            return (uint)ReleaseFuncRefScriptResult.RuntimeException;
        }
        return (uint)ReleaseFuncRefScriptResult.Ok;
    }

    /// <summary>
    /// Codes line up across these enums: 0 is Ok, 2 is ScriptNotFound (EntrypointNotFound for
    /// start), 3 is AssemblyNotFound and 4 is RuntimeException.
    /// </summary>
    private enum InitResult : uint
    {
        Ok = 0,
        Failed = 1
    };

    private enum StopRuntimeResult : uint
    {
        Ok = 0,
        Failed = 1
    };

    /// <summary>
    /// Internal so Script.Initialize can return these codes.
    /// </summary>
    internal enum StartScriptResult : uint
    {
        Ok = 0,
        InvalidParameters = 1,
        EntrypointNotFound = 2,
        AssemblyNotFound = 3,
        RuntimeException = 4,
    }

    private enum StopScriptResult : uint
    {
        Ok = 0,
        ScriptNotFound = 2,
        RuntimeException = 4,
    }

    private enum TickScriptResult : uint
    {
        Ok = 0,
        ScriptNotFound = 2,
        RuntimeException = 4,
    }

    private enum TriggerEventScriptResult : uint
    {
        Ok = 0,
        InvalidParameters = 1,
        ScriptNotFound = 2,
        AssemblyNotFound = 3,
        RuntimeException = 4,
    }

    private enum InvokeFuncRefScriptResult : uint
    {
        Ok = 0,
        ScriptNotFound = 2,
        RuntimeException = 4,
    }

    private enum ReleaseFuncRefScriptResult : uint
    {
        Ok = 0,
        ScriptNotFound = 2,
        RuntimeException = 4,
    }
}
