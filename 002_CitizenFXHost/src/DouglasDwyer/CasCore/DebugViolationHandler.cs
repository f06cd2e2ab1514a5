using CitizenFX.Base;
using DouglasDwyer.CasCore;
using System.Reflection;

namespace DouglasDwyer.CasCore;

/// <summary>
/// Represents a handler for a sandbox violation that logs to the console.
/// </summary>
public class DebugViolationHandler : ICasViolationHandler
{
    /// <inheritdoc/>
    public void OnViolation(Assembly caller, MemberInfo member)
    {
        // Only installed when sandboxing is disabled, so a restricted call is logged at Info level
        // instead of being blocked.
        CitizenFX.Host.Host.NativeApi.Log($"Assembly {caller} tried to call restricted {member} of {member.DeclaringType}", NativeApi.LogLevel.Info);
    }
}
