/*
 * A sample script whose every method logs through BaseEntrypoint.NativeApi, so the base library
 * must be initialized before any of them runs. Initialize round-trips a word list through
 * MessagePack and an async letter count. Both public OnEvent overloads decode their payload and
 * hand it to one private overload, which switches on the event name. The FuncRefCall overloads
 * drop leading bytes, and _ticks is shared by Tick and the "field" event.
 */
using System.Diagnostics;
using System.Reflection;
using System.Text;
using CitizenFX.Base;
using MessagePack;

namespace CitizenFX.Core;

/// <summary>
/// A sample script: each method the hosts bind logs what it received. The overloads taking byte[]
/// are bound by CitizenFX.Host.Server, those taking Memory&lt;byte&gt; and (nint, uint) by
/// CitizenFX.Host.
/// </summary>
public static class Entrypoint
{
    private static int _ticks;

    private static void Log(string message) => BaseEntrypoint.NativeApi.Log(message, NativeApi.LogLevel.LL_Info);

    public static void Initialize(IDictionary<string, object> args)
    {
        var words = new List<string> { "sandboxed", "scripts", "run", "ordinary", "C#" };
        var packed = MessagePackSerializer.Serialize(words);
        // OrderByDescending is stable, so ties keep list order; here "sandboxed" (9 letters) wins
        // outright.
        var longest = MessagePackSerializer.Deserialize<List<string>>(packed).OrderByDescending(word => word.Length).First();
        // Blocks until the count finishes; for these five words it is 9+7+3+8+2 = 29.
        var total = CountLettersAsync(words).GetAwaiter().GetResult();
        Log($"Initialize: {words.Count} words, {total} letters, longest '{longest}', {packed.Length} bytes packed");
        var keys = new List<string>();
        foreach (var key in args.Keys)
        {
            keys.Add(key);
        }
        Log($"Initialize arguments: {string.Join(", ", keys)}");
    }

    private static async Task<int> CountLettersAsync(IEnumerable<string> words)
    {
        // Yielding makes the rest of the method run as a continuation, so the caller really waits
        // on an unfinished task.
        await Task.Yield();
        var letters = 0;
        foreach (var word in words)
        {
            letters += word.Length;
        }
        return letters;
    }

    public static void Tick() => Log($"Tick {++_ticks}");

    /// <summary>
    /// Both payload forms decode as UTF-8, so an event behaves the same under either host.
    /// </summary>
    public static void OnEvent(string name, string source, byte[] payload) => OnEvent(name, source, Encoding.UTF8.GetString(payload));

    public static void OnEvent(string name, string source, Memory<byte> payload) => OnEvent(name, source, Encoding.UTF8.GetString(payload.Span));

    private static void OnEvent(string name, string source, string payload)
    {
        Log($"OnEvent {name} from {source}: {payload}");
        switch (name)
        {
            // The sandbox denies the process API.
            case "pid":
                Log($"Process id {Process.GetCurrentProcess().Id}");
                break;
            case "throw":
                // The payload text becomes the exception message, and the exception leaves OnEvent
                // unhandled.
                throw new InvalidOperationException(payload);
            // Virtual calls are decided by the member that runs: FileStream's Read and RuntimeType's
            // Name are granted, RtFieldInfo's GetValue is not.
            case "file":
                using (var stream = new FileStream(payload, FileMode.Open))
                {
                    var buffer = new byte[64];
                    Log($"Read {stream.Read(buffer, 0, buffer.Length)} bytes into a {buffer.GetType().Name}");
                }
                break;
            case "field":
                Log($"Ticks {typeof(Entrypoint).GetField(nameof(_ticks), BindingFlags.NonPublic | BindingFlags.Static)!.GetValue(null)}");
                break;
        }
    }

    /// <summary>
    /// Returns the arguments less their first refId bytes.
    /// </summary>
    public static byte[] FuncRefCall(uint refId, byte[] args)
    {
        Log($"FuncRefCall {refId}: {args.Length} bytes");
        // Clamping keeps the range start within bounds: refId 3 on 10 bytes returns the last 7,
        // and refId 20 on 5 bytes returns an empty array.
        return args[(int)Math.Min(refId, (uint)args.Length)..];
    }

    public static (nint, uint) FuncRefCall(uint refId, (nint, uint) args)
    {
        Log($"FuncRefCall {refId}: {args.Item2} bytes");
        // The same clamp on a pointer and length with no copy: (p, 10) with refId 3 gives (p+3,
        // 7), inside the caller's buffer.
        var skip = Math.Min(refId, args.Item2);
        return (args.Item1 + (nint)skip, args.Item2 - skip);
    }

    public static void FuncRefRelease(uint refId) => Log($"FuncRefRelease {refId}");

    public static void ProcessAssembly(Assembly assembly) => Log("ProcessAssembly " + assembly);
}
