using System.IO;
using System.Reflection;
using System.Runtime.InteropServices;

namespace CitizenFX.Bootstrap;

/// <summary>
/// Finds the assemblies a host reads besides a script's own: the runtime's, the base assemblies the
/// host ships, and legacy fallback assemblies.
/// </summary>
public static class Bootstrap
{
    private static readonly string[] BaseAssemblyNames = [ "CitizenFX.Base", "MessagePack" ];

    private static readonly string HostDirectory = Path.GetDirectoryName( typeof( Bootstrap ).Assembly.Location )!;

    /// <summary>
    /// Opens an assembly of the running runtime's own directory, or returns null.
    /// </summary>
    public static Stream? ResolveRuntimeAssembly( AssemblyName name )
    {
        return OpenIfExists( RuntimeEnvironment.GetRuntimeDirectory(), name );
    }

    /// <summary>
    /// Opens one of the base assemblies shipped beside the host, or returns null for any other
    /// name.
    /// </summary>
    public static Stream? ResolveBaseAssembly( AssemblyName name )
    {
        return IsBaseAssembly( name ) ? OpenIfExists( HostDirectory, name ) : null;
    }

    public static bool IsBaseAssembly( AssemblyName name )
    {
        return Array.IndexOf( BaseAssemblyNames, name.Name ) >= 0;
    }

    /// <summary>
    /// Opens a legacy assembly from the fallback folder beside this assembly, or returns null.
    /// </summary>
    public static Stream? ResolveFallbackAssembly( AssemblyName name )
    {
        return OpenIfExists( Path.Combine( HostDirectory, "fallback" ), name );
    }

    private static Stream? OpenIfExists( string directory, AssemblyName name )
    {
        var path = Path.Combine( directory, name.Name + ".dll" );
        return File.Exists( path ) ? new MemoryStream( File.ReadAllBytes( path ) ) : null;
    }
}
