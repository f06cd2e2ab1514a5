using System.Runtime.InteropServices;
using CitizenFX.Base;

namespace CitizenFX.Core;

/// <summary>
/// A script that calls native code: the hosts refuse to load it.
/// </summary>
public static class Entrypoint
{
    [DllImport("libc")]
    private static extern int getpid();

    public static void Initialize(IDictionary<string, object> args) => BaseEntrypoint.NativeApi.Log($"pid {getpid()}", NativeApi.LogLevel.LL_Info);
}
