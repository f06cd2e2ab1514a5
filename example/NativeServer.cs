using System.Reflection;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using System.Text;

namespace Example;

/// <summary>
/// Stand-in for the native server's side of a host: it fills the native API table and a script SDK
/// table per resource, and calls the host's exported entry points through native function
/// pointers.
/// </summary>
public sealed unsafe class NativeServer
{
    /// <summary>
    /// ConstBuffer as the native side lays it out.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]
    public struct Buffer
    {
        public nint Ptr;
        public uint Length;
    }

    private static readonly string[] LevelNames = ["debug", "info", "warning", "error"];

    /// <summary>Every log line the hosts and their scripts write, as "[level] message".</summary>
    public static readonly List<string> Log = [];

    /// <summary>Whether log lines are printed as they arrive.</summary>
    public static bool Echo;

    private static bool _sandboxing;
    private static readonly Dictionary<nint, string> Folders = [];
    private static readonly Dictionary<nint, nint> FileData = [];

    private readonly Dictionary<string, nint> _scripts = [];
    private readonly nint _nativeApi;
    private readonly delegate* unmanaged[Cdecl]<nint, nint, nint, byte, uint> _initSdk;
    private readonly delegate* unmanaged[Cdecl]<nint, uint> _stopRuntime;
    private readonly delegate* unmanaged[Cdecl]<nint, nint, nint, uint> _startScript;
    private readonly delegate* unmanaged[Cdecl]<nint, uint> _tickScript;
    private readonly delegate* unmanaged[Cdecl]<nint, nint, nint, nint, int, uint> _triggerEventScript;
    private readonly delegate* unmanaged[Cdecl]<nint, uint, Buffer, Buffer*, uint> _invokeFuncRefScript;
    private readonly delegate* unmanaged[Cdecl]<nint, uint, uint> _releaseFuncRefScript;
    private readonly delegate* unmanaged[Cdecl]<nint, uint> _stopScript;

    /// <param name="hostAssembly">CitizenFX.Host.Server or CitizenFX.Host.</param>
    /// <param name="sandboxing">What the native API answers when a host asks whether scripts are sandboxed.</param>
    public NativeServer(string hostAssembly, bool sandboxing)
    {
        _sandboxing = sandboxing;
        var host = Assembly.Load(hostAssembly).GetType("CitizenFX.Host.Host", true)!;
        nint EntryPoint(string name) => host.GetMethod(name)!.MethodHandle.GetFunctionPointer();
        _initSdk = (delegate* unmanaged[Cdecl]<nint, nint, nint, byte, uint>)EntryPoint("InitSDK");
        _stopRuntime = (delegate* unmanaged[Cdecl]<nint, uint>)EntryPoint("StopRuntime");
        _startScript = (delegate* unmanaged[Cdecl]<nint, nint, nint, uint>)EntryPoint("StartScript");
        _tickScript = (delegate* unmanaged[Cdecl]<nint, uint>)EntryPoint("TickScript");
        _triggerEventScript = (delegate* unmanaged[Cdecl]<nint, nint, nint, nint, int, uint>)EntryPoint("TriggerEventScript");
        _invokeFuncRefScript = (delegate* unmanaged[Cdecl]<nint, uint, Buffer, Buffer*, uint>)EntryPoint("InvokeFuncRefScript");
        _releaseFuncRefScript = (delegate* unmanaged[Cdecl]<nint, uint, uint>)EntryPoint("ReleaseFuncRefScript");
        _stopScript = (delegate* unmanaged[Cdecl]<nint, uint>)EntryPoint("StopScript");

        // The native API table: a log function and the sandboxing switch.
        _nativeApi = Marshal.AllocHGlobal(2 * sizeof(nint));
        ((nint*)_nativeApi)[0] = (nint)(delegate* unmanaged[Cdecl]<int, nint, void>)&OnLog;
        ((nint*)_nativeApi)[1] = (nint)(delegate* unmanaged[Cdecl]<byte>)&IsSandboxingEnabled;
    }

    public uint InitSdk(bool debugLogs = true)
    {
        return WithStrings([RuntimeEnvironment.GetRuntimeDirectory()], strings => _initSdk(0, _nativeApi, strings[0], debugLogs ? (byte)1 : (byte)0));
    }

    public uint StopRuntime() => _stopRuntime(0);

    /// <summary>
    /// Starts the resource whose main assembly is &lt;resource&gt;.dll in the given folder.
    /// </summary>
    public uint StartScript(string resource, string folder)
    {
        var script = Script(resource);
        Folders[script] = Path.GetFullPath(folder);
        return WithStrings([resource, resource + ".dll"], strings => _startScript(script, strings[0], strings[1]));
    }

    public uint TickScript(string resource) => _tickScript(Script(resource));

    public uint TriggerEventScript(string resource, string name, string source, byte[] payload)
    {
        fixed (byte* data = payload)
        {
            var eventData = (nint)data;
            return WithStrings([name, source], strings => _triggerEventScript(Script(resource), strings[0], strings[1], eventData, payload.Length));
        }
    }

    public uint InvokeFuncRefScript(string resource, uint refId, byte[] args, out byte[] result)
    {
        fixed (byte* data = args)
        {
            var res = new Buffer();
            var code = _invokeFuncRefScript(Script(resource), refId, new Buffer { Ptr = (nint)data, Length = (uint)args.Length }, &res);
            result = new ReadOnlySpan<byte>((void*)res.Ptr, (int)res.Length).ToArray();
            return code;
        }
    }

    public uint ReleaseFuncRefScript(string resource, uint refId) => _releaseFuncRefScript(Script(resource), refId);

    public uint StopScript(string resource) => _stopScript(Script(resource));

    /// <summary>
    /// The script SDK table of a resource, made on first use. Its address is the script pointer
    /// the host keys the script by.
    /// </summary>
    private nint Script(string resource)
    {
        if (!_scripts.TryGetValue(resource, out var table))
        {
            // Slots: hidden data, user data, GetResourceName, GetResourcePath, SetCallbacks,
            // LoadFile, GetFileData, GetPublicMountPath, DoesFileExist, Print, IsServer.
            table = Marshal.AllocHGlobal(11 * sizeof(nint));
            new Span<nint>((void*)table, 11).Clear();
            ((nint*)table)[6] = (nint)(delegate* unmanaged[Cdecl]<nint, nint, Buffer>)&GetFileData;
            ((nint*)table)[8] = (nint)(delegate* unmanaged[Cdecl]<nint, nint, byte>)&DoesFileExist;
            ((nint*)table)[10] = (nint)(delegate* unmanaged[Cdecl]<nint, byte>)&IsServer;
            _scripts.Add(resource, table);
        }
        return table;
    }

    private static uint WithStrings(string[] values, Func<nint[], uint> call)
    {
        var strings = values.Select(Marshal.StringToCoTaskMemUTF8).ToArray();
        try
        {
            return call(strings);
        }
        finally
        {
            Array.ForEach(strings, Marshal.FreeCoTaskMem);
        }
    }

    private static string FilePath(nint script, nint path) => Path.Combine(Folders[script], Marshal.PtrToStringUTF8(path)!);

    [UnmanagedCallersOnly(CallConvs = [typeof(CallConvCdecl)])]
    private static void OnLog(int level, nint message)
    {
        var line = $"[{LevelNames[level]}] {Marshal.PtrToStringUTF8(message)}";
        lock (Log)
        {
            Log.Add(line);
        }
        if (Echo)
        {
            Console.WriteLine(line);
        }
    }

    [UnmanagedCallersOnly(CallConvs = [typeof(CallConvCdecl)])]
    private static byte IsSandboxingEnabled() => _sandboxing ? (byte)1 : (byte)0;

    /// <summary>
    /// The returned memory stays valid until the next read for the same script.
    /// </summary>
    [UnmanagedCallersOnly(CallConvs = [typeof(CallConvCdecl)])]
    private static Buffer GetFileData(nint script, nint path)
    {
        var bytes = File.ReadAllBytes(FilePath(script, path));
        if (FileData.Remove(script, out var previous))
        {
            Marshal.FreeHGlobal(previous);
        }
        var data = FileData[script] = Marshal.AllocHGlobal(bytes.Length);
        Marshal.Copy(bytes, 0, data, bytes.Length);
        return new Buffer { Ptr = data, Length = (uint)bytes.Length };
    }

    [UnmanagedCallersOnly(CallConvs = [typeof(CallConvCdecl)])]
    private static byte DoesFileExist(nint script, nint path) => File.Exists(FilePath(script, path)) ? (byte)1 : (byte)0;

    [UnmanagedCallersOnly(CallConvs = [typeof(CallConvCdecl)])]
    private static byte IsServer(nint script) => 1;
}
