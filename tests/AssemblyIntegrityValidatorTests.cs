extern alias host001;

using Mono.Cecil;
using Xunit;
using Validator = host001::AssemblyIntegrityValidator;

namespace Tests;

/// <summary>
/// The server host's check of trusted packages, on the real signed Newtonsoft.Json 13.0.3.
/// </summary>
public class AssemblyIntegrityValidatorTests
{
    private static readonly byte[] Newtonsoft = File.ReadAllBytes(Path.Combine(Resources.Folder("json"), "Newtonsoft.Json.dll"));

    private static Validator.ValidationResult Validate(byte[] bytes, out Validator.TrustScope[] scopes)
    {
        // The validator gets a stream of its own, so Cecil reading its copy leaves this one
        // unmoved.
        var stream = new MemoryStream(bytes);
        using var assembly = AssemblyDefinition.ReadAssembly(new MemoryStream(bytes));
        return Validator.Validate(assembly, stream, out scopes);
    }

    [Fact]
    public void SignedPackageIsValidWithItsScopes()
    {
        Assert.Equal(Validator.ValidationResult.Valid, Validate(Newtonsoft, out var scopes));
        Assert.Equal([Validator.TrustScope.SkipIlVerification, Validator.TrustScope.SkipCasVerification], scopes);
    }

    [Fact]
    public void OneChangedByteInvalidatesTheSignature()
    {
        var bytes = (byte[])Newtonsoft.Clone();
        // Flips the low bit of the middle byte; in a 1000-byte file that is byte 500.
        bytes[bytes.Length / 2] ^= 1;

        Assert.Equal(Validator.ValidationResult.SignatureInvalid, Validate(bytes, out var scopes));
        Assert.Empty(scopes);
    }

    [Fact]
    public void UntrustedVersionsAndNamesAreNotTrusted()
    {
        var stream = new MemoryStream();
        using (var assembly = AssemblyDefinition.ReadAssembly(new MemoryStream(Newtonsoft)))
        {
            assembly.Name.Version = new Version(12, 0, 0, 0);
            assembly.Write(stream);
        }
        Assert.Equal(Validator.ValidationResult.UntrustedVersion, Validate(stream.ToArray(), out _));
        Assert.Equal(["13.0.0.0"], Validator.GetTrustedVersions("Newtonsoft.Json"));

        var sample = File.ReadAllBytes(Path.Combine(Resources.Folder("sample"), "Sample.dll"));
        // Sample is not among the trusted names.
        Assert.Equal(Validator.ValidationResult.UntrustedAssemblyName, Validate(sample, out _));
    }
}
