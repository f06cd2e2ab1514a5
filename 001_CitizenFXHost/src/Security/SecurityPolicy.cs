/*
 * Adds the standard collection libraries to a sandbox policy under construction, so that sandboxed
 * code can use lists, dictionaries, sets, concurrent and immutable collections and the common
 * collection interfaces. The single method takes a CasPolicyBuilder, chains one Allow call per
 * assembly or type onto it, and returns the builder for further chaining. Every binding uses
 * Accessibility.Protected.
 */
using System.Collections;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Reflection;
using DouglasDwyer.CasCore;

namespace CitizenFX.Host.Security;

public static partial class SecurityPolicy
{
    /// <summary>
    /// Returns the builder produced by the chain of Allow calls, so callers can keep chaining other
    /// policy methods after this one.
    /// </summary>
    public static CasPolicyBuilder WithSandboxedSystemCollections(CasPolicyBuilder builder)
    {
        // Each Assembly.Load runs every time this method runs, and throws if a name cannot be
        // resolved, so no rule is added when any of the five assemblies is missing. The typeof
        // bindings then name individual types and interfaces, both non-generic and open generic,
        // that are granted one by one alongside the five whole-assembly bindings.
        return builder
            .Allow(new AssemblyBinding(Assembly.Load("System.Collections.Concurrent"), Accessibility.Protected))
            .Allow(new AssemblyBinding(Assembly.Load("System.Collections"), Accessibility.Protected))
            .Allow(new AssemblyBinding(Assembly.Load("System.Collections.Immutable"), Accessibility.Protected))
            .Allow(new AssemblyBinding(Assembly.Load("System.Collections.NonGeneric"), Accessibility.Protected))
            .Allow(new AssemblyBinding(Assembly.Load("System.Collections.Specialized"), Accessibility.Protected))
            .Allow(new TypeBinding(typeof(BitArray), Accessibility.Protected))
            .Allow(new TypeBinding(typeof(ICollection), Accessibility.Protected))
            .Allow(new TypeBinding(typeof(IComparer), Accessibility.Protected))
            .Allow(new TypeBinding(typeof(IDictionary), Accessibility.Protected))
            .Allow(new TypeBinding(typeof(IDictionaryEnumerator), Accessibility.Protected))
            .Allow(new TypeBinding(typeof(IEnumerable), Accessibility.Protected))
            .Allow(new TypeBinding(typeof(IEnumerator), Accessibility.Protected))
            .Allow(new TypeBinding(typeof(IEqualityComparer), Accessibility.Protected))
            .Allow(new TypeBinding(typeof(IHashCodeProvider), Accessibility.Protected))
            .Allow(new TypeBinding(typeof(IList), Accessibility.Protected))
            .Allow(new TypeBinding(typeof(IStructuralComparable), Accessibility.Protected))
            .Allow(new TypeBinding(typeof(IStructuralEquatable), Accessibility.Protected))
            .Allow(new TypeBinding(typeof(ReadOnlyCollection), Accessibility.Protected))
            .Allow(new TypeBinding(typeof(ReadOnlySet<>), Accessibility.Protected))
            .Allow(new TypeBinding(typeof(IProducerConsumerCollection<>), Accessibility.Protected))
            .Allow(new TypeBinding(typeof(IAlternateEqualityComparer<,>), Accessibility.Protected))
            .Allow(new TypeBinding(typeof(IAsyncEnumerable<>), Accessibility.Protected))
            .Allow(new TypeBinding(typeof(IAsyncEnumerator<>), Accessibility.Protected))
            .Allow(new TypeBinding(typeof(ICollection<>), Accessibility.Protected))
            .Allow(new TypeBinding(typeof(IComparer<>), Accessibility.Protected))
            .Allow(new TypeBinding(typeof(IDictionary<,>), Accessibility.Protected))
            .Allow(new TypeBinding(typeof(IEnumerable<>), Accessibility.Protected))
            .Allow(new TypeBinding(typeof(IEnumerator<>), Accessibility.Protected))
            .Allow(new TypeBinding(typeof(IEqualityComparer<>), Accessibility.Protected))
            .Allow(new TypeBinding(typeof(IList<>), Accessibility.Protected))
            .Allow(new TypeBinding(typeof(IReadOnlyCollection<>), Accessibility.Protected))
            .Allow(new TypeBinding(typeof(IReadOnlyDictionary<,>), Accessibility.Protected))
            .Allow(new TypeBinding(typeof(IReadOnlyList<>), Accessibility.Protected))
            .Allow(new TypeBinding(typeof(ISet<>), Accessibility.Protected))
            .Allow(new TypeBinding(typeof(IReadOnlySet<>), Accessibility.Protected));
    }
}
