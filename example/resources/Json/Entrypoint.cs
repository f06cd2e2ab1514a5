using CitizenFX.Base;
using Newtonsoft.Json;

namespace CitizenFX.Core;

/// <summary>
/// A script that ships the signed Newtonsoft.Json, which the server host trusts.
/// </summary>
public static class Entrypoint
{
    public static void Initialize(IDictionary<string, object> args)
    {
        var json = JsonConvert.SerializeObject(new { Resource = "json", Words = new[] { "trusted", "package" } });
        BaseEntrypoint.NativeApi.Log($"Serialized {json}", NativeApi.LogLevel.LL_Info);
    }
}
