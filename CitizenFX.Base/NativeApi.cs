using System;
using System.Runtime.InteropServices;

namespace CitizenFX.Base;

/// <summary>
/// Calls into the native API table the server hands to the host: a log function and the
/// sandboxing switch.
/// </summary>
public class NativeApi
{
    /// <summary>
    /// Field order must match the native table.
    /// </summary>
    private unsafe struct Table
    {
        public delegate* unmanaged[Cdecl]< LogLevel, IntPtr, void > Log;
        public delegate* unmanaged[Cdecl]< byte > IsSandboxingEnabled;
    }

    public enum LogLevel : int
    {
        LL_Debug = 0,
        LL_Info = 1,
        LL_Warning = 2,
        LL_Error = 3,

        Debug = LL_Debug,
        Info = LL_Info,
        Warning = LL_Warning,
        Error = LL_Error,
    }

    private readonly Table _table;

    public NativeApi( IntPtr table )
    {
        _table = Marshal.PtrToStructure<Table>( table );
    }

    public unsafe void Log( string message, LogLevel level )
    {
        var utf8 = Marshal.StringToCoTaskMemUTF8( message );
        try
        {
            _table.Log( level, utf8 );
        }
        finally
        {
            Marshal.FreeCoTaskMem( utf8 );
        }
    }

    public unsafe bool IsSandboxingEnabled()
    {
        return _table.IsSandboxingEnabled() != 0;
    }
}
