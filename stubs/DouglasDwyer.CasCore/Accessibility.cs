// Stand-in for the sandbox library DouglasDwyer.CasCore, which is not available from a package
// registry here: a small replacement written from the hosts' calls.

namespace DouglasDwyer.CasCore;

/// <summary>
/// How far a binding opens its type's members. Each level includes the ones before it.
/// </summary>
public enum Accessibility
{
    /// <summary>Only the members named with WithMethod or WithConstructor.</summary>
    None = 0,
    Public = 1,
    /// <summary>Public and protected members.</summary>
    Protected = 2,
    /// <summary>Every member.</summary>
    Private = 3,
    All = 4,
}
