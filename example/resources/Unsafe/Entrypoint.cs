using CitizenFX.Base;

namespace CitizenFX.Core;

/// <summary>
/// A script that writes through a raw pointer: the hosts refuse to load it.
/// </summary>
public static class Entrypoint
{
    private static unsafe int Poke(int* target)
    {
        *target = 42;
        return *target;
    }

    public static unsafe void Initialize(IDictionary<string, object> args)
    {
        var value = 0;
        BaseEntrypoint.NativeApi.Log($"poked {Poke(&value)}", NativeApi.LogLevel.LL_Info);
    }
}
