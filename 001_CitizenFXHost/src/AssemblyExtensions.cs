using System.Diagnostics;
using System.Reflection;

namespace CitizenFX.Host;

static class AssemblyExtensions
{
    /// <summary>
    /// Checks if the assembly was compiled with optimizations enabled.
    /// </summary>
    /// <returns>true if the assembly was compiled with optimizations enabled.</returns>
    public static bool IsOptimized(this Assembly asm)
    {
        var attribute = asm.GetCustomAttribute<DebuggableAttribute>();
        // A missing DebuggableAttribute counts as optimized, and so does one that leaves the JIT
        // optimizer enabled.
        return attribute == null || attribute.IsJITOptimizerDisabled == false;
    }
}
