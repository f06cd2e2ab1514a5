using System;
using System.Collections.Generic;

namespace CitizenFX.Base;

/// <summary>
/// The base library's own entry points. The host that shares this assembly calls Initialize; a
/// host that gives each script its own copy calls BaseInitialize on that copy.
/// </summary>
public static class BaseEntrypoint
{
    public static NativeApi NativeApi { get; private set; } = null!;

    public static void Initialize( NativeApi nativeApi )
    {
        NativeApi = nativeApi;
    }

    /// <summary>
    /// Initializes this copy of the base library from the "nativeApi" table pointer of the
    /// arguments the host hands to every script.
    /// </summary>
    public static void BaseInitialize( IDictionary<string, object> args )
    {
        Initialize( new NativeApi( (IntPtr)args["nativeApi"] ) );
    }

    /// <summary>
    /// Runs after each script tick. The base library has no work of its own scheduled here.
    /// </summary>
    public static void BaseTick()
    {
    }
}
