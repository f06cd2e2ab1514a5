/*
 * Lets sandboxed code use the five System.Collections assemblies by loading each by name and
 * allowing its members up to protected accessibility.
 */
using DouglasDwyer.CasCore;
using System.Reflection;

namespace CitizenFX.Host.Security;

public static partial class SecurityPolicy
{
    public static CasPolicyBuilder WithSandboxedSystemCollections(CasPolicyBuilder builder)
    {
        // Returns the result of the final Allow so callers can keep chaining, and Assembly.Load
        // throws if a name cannot be resolved.
        return builder
            .Allow(new AssemblyBinding(Assembly.Load("System.Collections.Concurrent"), Accessibility.Protected))
            .Allow(new AssemblyBinding(Assembly.Load("System.Collections"), Accessibility.Protected))
            .Allow(new AssemblyBinding(Assembly.Load("System.Collections.Immutable"), Accessibility.Protected))
            .Allow(new AssemblyBinding(Assembly.Load("System.Collections.NonGeneric"), Accessibility.Protected))
            .Allow(new AssemblyBinding(Assembly.Load("System.Collections.Specialized"), Accessibility.Protected));
    }
}
