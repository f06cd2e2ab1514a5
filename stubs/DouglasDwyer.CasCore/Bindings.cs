// Stand-in for the sandbox library DouglasDwyer.CasCore, which is not available from a package
// registry here: a small replacement written from the hosts' calls.

using System.Reflection;

namespace DouglasDwyer.CasCore;

/// <summary>
/// Grants a type's members to sandboxed code, up to an accessibility, plus the methods named one
/// by one, as long as every Where filter accepts the member.
/// </summary>
public class TypeBinding
{
    internal Type? Type { get; }

    private readonly Accessibility _accessibility;
    private readonly List<(string Name, Type[]? Parameters, Accessibility Accessibility)> _methods = [];
    private readonly List<Func<MemberInfo, bool>> _filters = [];

    public TypeBinding(Type? type, Accessibility accessibility)
    {
        Type = type;
        _accessibility = accessibility;
    }

    public TypeBinding WithMethod(string name, Accessibility accessibility)
    {
        _methods.Add((name, null, accessibility));
        return this;
    }

    public TypeBinding WithMethod(string name, Type[] parameters, Accessibility accessibility)
    {
        _methods.Add((name, parameters, accessibility));
        return this;
    }

    public TypeBinding WithConstructor(Type[] parameters, Accessibility accessibility)
    {
        return WithMethod(ConstructorInfo.ConstructorName, parameters, accessibility);
    }

    public TypeBinding Where(Func<MemberInfo, bool> filter)
    {
        _filters.Add(filter);
        return this;
    }

    internal bool Opens(MemberInfo member)
    {
        var level = LevelOf(member);
        return level <= _accessibility || _methods.Any(method => method.Name == member.Name && level <= method.Accessibility
            && (method.Parameters == null || member is MethodBase methodBase
                && methodBase.GetParameters().Select(p => p.ParameterType).SequenceEqual(method.Parameters)));
    }

    internal bool Accepts(MemberInfo member) => _filters.All(filter => filter(member));

    private static Accessibility LevelOf(MemberInfo member)
    {
        return member switch
        {
            MethodBase method when method.IsPublic => Accessibility.Public,
            MethodBase method when method.IsFamily || method.IsFamilyOrAssembly => Accessibility.Protected,
            FieldInfo field when field.IsPublic => Accessibility.Public,
            FieldInfo field when field.IsFamily || field.IsFamilyOrAssembly => Accessibility.Protected,
            _ => Accessibility.Private,
        };
    }
}

/// <summary>
/// Grants the members of every type an assembly defines or forwards, as a TypeBinding would.
/// </summary>
public class AssemblyBinding
{
    private readonly Assembly _assembly;
    private readonly Accessibility _accessibility;

    public AssemblyBinding(Assembly assembly, Accessibility accessibility)
    {
        _assembly = assembly;
        _accessibility = accessibility;
    }

    internal IEnumerable<TypeBinding> TypeBindings()
    {
        Type?[] forwarded;
        try
        {
            forwarded = _assembly.GetForwardedTypes();
        }
        catch (ReflectionTypeLoadException ex)
        {
            // Some forwards lead to assemblies this runtime does not ship.
            forwarded = ex.Types;
        }
        return _assembly.GetTypes().Concat(forwarded.OfType<Type>())
            .Select(type => new TypeBinding(type, _accessibility));
    }
}

public class CasPolicyBuilder
{
    private readonly List<TypeBinding> _types = [];
    private readonly List<AssemblyBinding> _assemblies = [];

    public CasPolicyBuilder Allow(TypeBinding binding)
    {
        _types.Add(binding);
        return this;
    }

    public CasPolicyBuilder Allow(AssemblyBinding binding)
    {
        _assemblies.Add(binding);
        return this;
    }

    public CasPolicy Build()
    {
        return new CasPolicy(_types.Concat(_assemblies.SelectMany(assembly => assembly.TypeBindings())));
    }
}

/// <summary>
/// Decides whether sandboxed code may reach a member: some binding of its declaring type (the
/// generic definition, for a generic type) must open it, and the Where filters of every binding of
/// that type must accept it, so a filter excludes a member however many bindings name the type.
/// </summary>
public class CasPolicy
{
    private readonly Dictionary<Type, List<TypeBinding>> _bindings = [];

    internal CasPolicy(IEnumerable<TypeBinding> bindings)
    {
        // A binding whose type could not be found by name grants nothing.
        foreach (var binding in bindings.Where(binding => binding.Type != null))
        {
            if (!_bindings.TryGetValue(binding.Type!, out var list))
            {
                _bindings.Add(binding.Type!, list = []);
            }
            list.Add(binding);
        }
    }

    public bool CanAccess(MemberInfo member)
    {
        var type = member.DeclaringType;
        if (type is { IsGenericType: true })
        {
            type = type.GetGenericTypeDefinition();
        }
        return type != null && _bindings.TryGetValue(type, out var list) && list.Any(binding => binding.Opens(member)) && list.All(binding => binding.Accepts(member));
    }
}
