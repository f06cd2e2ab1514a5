using System;

namespace CitizenFX.Base;

/// <summary>
/// Put on a script assembly to name an assembly the server host loads with it.
/// </summary>
[AttributeUsage( AttributeTargets.Assembly, AllowMultiple = true )]
public sealed class RuntimeAssemblyHintAttribute : Attribute
{
    public string? ServerAssemblyName { get; set; }
}
