/*
 * Treats an assembly as optimized unless its DebuggableAttribute disables the JIT optimizer; an
 * assembly without the attribute counts as optimized.
 */
using System.Diagnostics;
using System.Reflection;

namespace CitizenFX.Host;

internal static class AssemblyExtensions
{
    public static bool IsOptimized(this Assembly asm)
    {
        var attr = asm.GetCustomAttribute<DebuggableAttribute>();
        return attr == null || !attr.IsJITOptimizerDisabled;
    }
}
