using System.Diagnostics;
using CitizenFX.Base;
using Newtonsoft.Json;

namespace CitizenFX.Core;

/// <summary>
/// A script that ships the signed Newtonsoft.Json, which the server host trusts. The trust covers
/// the package, not the script: its own calls stay sandboxed.
/// </summary>
public static class Entrypoint
{
    public static void OnEvent(string name, string source, byte[] payload) => Log($"Process id {Process.GetCurrentProcess().Id}");

    public static void Initialize(IDictionary<string, object> args)
    {
        Log($"Serialized {JsonConvert.SerializeObject(new { Resource = "json", Words = new[] { "trusted", "package" } })}");
    }

    private static void Log(string message) => BaseEntrypoint.NativeApi.Log(message, NativeApi.LogLevel.LL_Info);
}
