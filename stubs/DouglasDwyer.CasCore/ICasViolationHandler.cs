// Stand-in for the sandbox library DouglasDwyer.CasCore, which is not available from a package
// registry here: a small replacement written from the hosts' calls.

using System.Reflection;
using System.Security;

namespace DouglasDwyer.CasCore;

/// <summary>
/// Told when sandboxed code reaches a member its policy does not grant, just before the access.
/// </summary>
public interface ICasViolationHandler
{
    void OnViolation(Assembly caller, MemberInfo member);
}

/// <summary>
/// The handler a loader starts with: the access does not happen.
/// </summary>
internal class DefaultViolationHandler : ICasViolationHandler
{
    public void OnViolation(Assembly caller, MemberInfo member)
    {
        throw new SecurityException($"Assembly {caller} may not access {member} of {member.DeclaringType}");
    }
}
