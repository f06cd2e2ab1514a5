/*
 * Wraps a load failure with the failing assembly's simple name, which Script.Initialize unwraps to
 * log both the name and the inner cause.
 */
using System.Diagnostics.CodeAnalysis;

namespace CitizenFX.Host;

public class AssemblyLoadException : Exception
{
    public string? AssemblyName { get; set; }

    public AssemblyLoadException(string? assemblyName, Exception innerException) : base($"Failed to load assembly {assemblyName}", innerException)
    {
        AssemblyName = assemblyName;
    }
}
