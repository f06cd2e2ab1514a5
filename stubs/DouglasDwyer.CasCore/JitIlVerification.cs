// Stand-in for the sandbox library DouglasDwyer.CasCore, which is not available from a package
// registry here: a small replacement written from the hosts' calls.

using System.Security;
using Mono.Cecil;
using Mono.Cecil.Cil;

namespace DouglasDwyer.JitIlVerification;

/// <summary>
/// Refuses assemblies whose methods work with raw pointers or unmanaged memory: pointers in their
/// own signatures or locals, or in those of the members they reach.
/// </summary>
public static class IlVerifier
{
    public static void Verify(AssemblyDefinition assembly)
    {
        foreach (var method in assembly.Modules.SelectMany(module => module.GetTypes()).SelectMany(type => type.Methods))
        {
            if (HasUnmanagedSignature(method)
                || method.HasBody && (method.Body.Variables.Any(variable => IsUnmanaged(variable.VariableType))
                    || method.Body.Instructions.Any(instruction => instruction.OpCode.Code is Code.Calli or Code.Cpblk or Code.Initblk or Code.Localloc
                        || instruction.Operand is MethodReference callee && HasUnmanagedSignature(callee)
                        || instruction.Operand is FieldReference field && IsUnmanaged(field.FieldType))))
            {
                throw new SecurityException($"Unverifiable code is not allowed. Defined at {method.FullName}");
            }
        }
    }

    private static bool HasUnmanagedSignature(IMethodSignature method)
    {
        return IsUnmanaged(method.ReturnType) || method.Parameters.Any(parameter => IsUnmanaged(parameter.ParameterType));
    }

    private static bool IsUnmanaged(TypeReference type)
    {
        return type is PointerType or FunctionPointerType || type is TypeSpecification specification && IsUnmanaged(specification.ElementType);
    }
}
