extern alias host001;
extern alias host002;

using System.Data;
using System.Data.Common;
using System.Diagnostics;
using System.Formats.Tar;
using System.Linq.Expressions;
using System.Reflection;
using System.Reflection.PortableExecutable;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using DouglasDwyer.CasCore;
using MessagePack.Internal;
using MessagePack.Resolvers;
using Mono.Cecil;
using Xunit;
using static Tests.Resources;

namespace Tests;

/// <summary>
/// What the hosts let a script do, and what they refuse to load.
/// </summary>
public class SandboxTests
{
    /// <summary>
    /// Extern aliases keep the two hosts' same-named SecurityPolicy types apart.
    /// </summary>
    public static TheoryData<string, Func<CasPolicyBuilder, CasPolicyBuilder>> Policies => new()
    {
        { Server, host001::CitizenFX.Host.Security.SecurityPolicy.WithDefaultSandbox },
        { Client, host002::CitizenFX.Host.Security.SecurityPolicy.WithDefaultSandbox },
    };

    [Theory]
    [MemberData(nameof(Policies))]
    public void DefaultSandboxGrantsOrdinaryCodeOnly(string host, Func<CasPolicyBuilder, CasPolicyBuilder> withDefaultSandbox)
    {
        var policy = withDefaultSandbox(new CasPolicyBuilder()).Build();
        // GetMethod picks the overload by its exact parameter types.
        bool CanCall(Type type, string name, params Type[] parameters) => policy.CanAccess(type.GetMethod(name, parameters)!);

        // The host name is the failure message, since both hosts run this test.
        Assert.True(CanCall(typeof(string), nameof(string.Concat), typeof(string), typeof(string)), host);
        Assert.True(CanCall(typeof(Task), nameof(Task.Yield)));
        // A property is checked through its accessor method, here get_NewLine.
        Assert.True(CanCall(typeof(Environment), "get_NewLine"));
        // A binding with Accessibility.None opens only the members it names.
        Assert.False(CanCall(typeof(Environment), nameof(Environment.Exit), typeof(int)));
        Assert.False(CanCall(typeof(Process), nameof(Process.Start), typeof(string)));
        Assert.False(CanCall(typeof(System.Runtime.InteropServices.Marshal), nameof(System.Runtime.InteropServices.Marshal.ReadByte), typeof(nint)));
        // Where filters drop members from what a binding grants.
        Assert.False(policy.CanAccess(typeof(LambdaExpression).GetMethod(nameof(LambdaExpression.Compile), Type.EmptyTypes)!));
        Assert.False(policy.CanAccess(typeof(Delegate).GetMethod(nameof(Delegate.DynamicInvoke))!));
        Assert.False(CanCall(typeof(Delegate), nameof(Delegate.CreateDelegate), typeof(Type), typeof(MethodInfo)));
        // Public bindings keep protected members closed; Protected ones open them.
        Assert.False(policy.CanAccess(typeof(Encoding).GetConstructor(BindingFlags.Instance | BindingFlags.NonPublic, Type.EmptyTypes)!));
        Assert.True(policy.CanAccess(typeof(Exception).GetMethod("get_HResult")!));
        // An assembly binding reaches the types its assembly forwards.
        Assert.True(CanCall(typeof(List<>), nameof(List<int>.Add), typeof(List<>).GetGenericArguments()[0]));
        // foreach reaches the collection interfaces.
        Assert.True(CanCall(typeof(IEnumerable<>), nameof(IEnumerable<int>.GetEnumerator)), host);
        Assert.True(CanCall(typeof(IDictionary<,>), "get_Keys"), host);
        // Members that create host types by name, reach host files or certificate stores, or copy
        // raw memory stay closed, beside the overloads that do not.
        Assert.False(CanCall(typeof(CryptoConfig), nameof(CryptoConfig.CreateFromName), typeof(string), typeof(object[])));
        Assert.False(CanCall(typeof(Aes), nameof(Aes.Create), typeof(string)));
        Assert.True(CanCall(typeof(Aes), nameof(Aes.Create)));
        Assert.False(CanCall(typeof(X509Store), nameof(X509Store.Add), typeof(X509Certificate2)));
        Assert.True(CanCall(typeof(X509Store), nameof(X509Store.Open), typeof(OpenFlags)));
        Assert.False(CanCall(typeof(TarEntry), nameof(TarEntry.ExtractToFile), typeof(string), typeof(bool)));
        Assert.False(policy.CanAccess(typeof(TarEntry).GetMethod("ExtractRelativeToDirectory", BindingFlags.Instance | BindingFlags.NonPublic)!));
        Assert.False(CanCall(typeof(TarWriter), nameof(TarWriter.WriteEntry), typeof(string), typeof(string)));
        Assert.True(CanCall(typeof(TarWriter), nameof(TarWriter.WriteEntry), typeof(TarEntry)));
        Assert.False(CanCall(typeof(DataSet), nameof(DataSet.WriteXml), typeof(string)));
        Assert.False(CanCall(typeof(DataTable), nameof(DataTable.ReadXml), typeof(string)));
        Assert.True(CanCall(typeof(DataSet), nameof(DataSet.WriteXml), typeof(Stream)));
        Assert.False(CanCall(typeof(DbProviderFactories), nameof(DbProviderFactories.GetFactory), typeof(string)));
        // The typeless resolver's options and the resolver that reaches private members stay
        // closed, while the standard resolver's options are open.
        Assert.False(policy.CanAccess(typeof(TypelessContractlessStandardResolver).GetField(nameof(TypelessContractlessStandardResolver.Options))!));
        Assert.False(policy.CanAccess(typeof(StandardResolverAllowPrivate).GetField(nameof(StandardResolverAllowPrivate.Options))!));
        Assert.False(policy.CanAccess(typeof(UnsafeMemory64).GetMethod(nameof(UnsafeMemory64.WriteRaw8))!));
        Assert.True(policy.CanAccess(typeof(StandardResolver).GetField(nameof(StandardResolver.Options))!));
    }

    [Theory]
    [InlineData(Server)]
    [InlineData(Client)]
    public void DeniedCallFailsWhenItRuns(string host)
    {
        var server = Start(host);
        server.StartScript("Sample", Folder("sample"));

        // The denied call fails when it runs, not when the assembly loads: the resource started,
        // and the event returns 4.
        Assert.Equal(4u, server.TriggerEventScript("Sample", "pid", "player1", []));
        Assert.Contains("SecurityException: Assembly Sample, Version=1.0.0.0, Culture=neutral, PublicKeyToken=null may not access System.Diagnostics.Process GetCurrentProcess()", Log());
        // The call threw before the script could log the id.
        Assert.DoesNotContain("Process id", Log());
        server.StopScript("Sample");
    }

    [Theory]
    [InlineData(Server)]
    [InlineData(Client)]
    public void DeniedCallIsLoggedWhenSandboxingIsOff(string host)
    {
        var server = Start(host, sandboxing: false);
        server.StartScript("Sample", Folder("sample"));

        // With sandboxing off the same call runs, returns 0 and is only logged.
        Assert.Equal(0u, server.TriggerEventScript("Sample", "pid", "player1", []));
        Assert.Contains("[warning] C# Sandboxing is disabled", Log());
        Assert.Contains("[info] Assembly Sample, Version=1.0.0.0, Culture=neutral, PublicKeyToken=null tried to call restricted System.Diagnostics.Process GetCurrentProcess() of System.Diagnostics.Process", Log());
        Assert.Contains($"[info] Process id {Environment.ProcessId}", Log());
        server.StopScript("Sample");
    }

    [Theory]
    [InlineData(Server)]
    [InlineData(Client)]
    public void VirtualCallRunsWhenTheReceiversImplementationIsGranted(string host)
    {
        // "receiver" is 8 ASCII bytes, the count the script logs.
        var file = Path.GetTempFileName();
        File.WriteAllText(file, "receiver");
        var server = Start(host);
        server.StartScript("Sample", Folder("sample"));

        // Stream.Read and MemberInfo.Name are not granted; FileStream's and RuntimeType's are.
        Assert.Equal(0u, server.TriggerEventScript("Sample", "file", "player1", Encoding.UTF8.GetBytes(file)));
        Assert.Contains("[info] Read 8 bytes into a Byte[]", Log());
        server.StopScript("Sample");
    }

    [Theory]
    [InlineData(Server)]
    [InlineData(Client)]
    public void VirtualCallFailsWhenTheReceiversImplementationIsDenied(string host)
    {
        var server = Start(host);
        server.StartScript("Sample", Folder("sample"));

        // The policy checks GetValue's implementation on RtFieldInfo, and that one is denied.
        Assert.Equal(4u, server.TriggerEventScript("Sample", "field", "player1", []));
        Assert.Contains("SecurityException: Assembly Sample, Version=1.0.0.0, Culture=neutral, PublicKeyToken=null may not access System.Object GetValue(System.Object) of System.Reflection.RtFieldInfo", Log());
        // Nothing after the denied call was logged.
        Assert.DoesNotContain("Ticks", Log());
        server.StopScript("Sample");
    }

    /// <summary>
    /// The server refuses unsafe code through IL verification and names the method; the client
    /// refuses the whole assembly as unsafe. Both refuse P/Invoke and name the method and the file.
    /// </summary>
    [Theory]
    [InlineData(Server, "Unsafe", "Failed to load assembly Unsafe: Unverifiable code is not allowed. Defined at System.Int32 CitizenFX.Core.Entrypoint::Poke(System.Int32*)")]
    [InlineData(Client, "Unsafe", "Failed to load assembly Unsafe: Unsafe assemblies are not allowed.")]
    [InlineData(Server, "PInvoke", "Failed to load assembly PInvoke: P/Invoke is not allowed. Defined at System.Int32 CitizenFX.Core.Entrypoint::getpid() (PInvoke.dll)")]
    [InlineData(Client, "PInvoke", "Failed to load assembly PInvoke: P/Invoke is not allowed. Defined at System.Int32 CitizenFX.Core.Entrypoint::getpid() (PInvoke.dll)")]
    public void UnsafeAssembliesAreRefused(string host, string resource, string message)
    {
        var server = Start(host);

        // Each resource's folder is its name in lower case.
        Assert.Equal(3u, server.StartScript(resource, Folder(resource.ToLowerInvariant())));
        Assert.Contains(message, Log());
    }

    [Theory]
    [InlineData(Server)]
    [InlineData(Client)]
    public void PInvokeInANestedTypeIsRefused(string host)
    {
        var folder = CopyToNewFolder();
        using (var assembly = AssemblyDefinition.ReadAssembly(Path.Combine(Folder("pinvoke"), "PInvoke.dll")))
        {
            var entrypoint = assembly.MainModule.GetType("CitizenFX.Core.Entrypoint");
            // Moving getpid into an internal nested type checks that nested types are scanned as
            // well.
            var native = new TypeDefinition("", "Native", Mono.Cecil.TypeAttributes.NestedAssembly | Mono.Cecil.TypeAttributes.Abstract | Mono.Cecil.TypeAttributes.Sealed, assembly.MainModule.TypeSystem.Object);
            entrypoint.NestedTypes.Add(native);
            var getpid = entrypoint.Methods.Single(method => method.IsPInvokeImpl);
            entrypoint.Methods.Remove(getpid);
            getpid.IsAssembly = true;
            native.Methods.Add(getpid);
            // Written to a fresh folder so the shared PInvoke.dll stays as built.
            assembly.Write(Path.Combine(folder, "PInvoke.dll"));
        }
        var server = Start(host);

        Assert.Equal(3u, server.StartScript("PInvoke", folder));
        Assert.Contains("Failed to load assembly PInvoke: P/Invoke is not allowed. Defined at System.Int32 CitizenFX.Core.Entrypoint/Native::getpid() (PInvoke.dll)", Log());
    }

    [Theory]
    [InlineData(Server)]
    [InlineData(Client)]
    public void MixedModeAssembliesAreRefused(string host)
    {
        var folder = CopyToNewFolder();
        var bytes = File.ReadAllBytes(Path.Combine(Folder("sample"), "Sample.dll"));
        using (var reader = new PEReader(new MemoryStream(bytes)))
        {
            // The flags of the CLI header follow its size, versions and metadata directory.
            bytes[reader.PEHeaders.CorHeaderStartOffset + 16] &= 0xFE;
        }
        File.WriteAllBytes(Path.Combine(folder, "Sample.dll"), bytes);
        var server = Start(host);

        Assert.Equal(3u, server.StartScript("Sample", folder));
        Assert.Contains("Failed to load assembly Sample: Mixed-mode assemblies are not allowed.", Log());
    }

    [Fact]
    public void TrustedPackageIsExcludedFromSandboxing()
    {
        var server = Start(Server);

        Assert.Equal(0u, server.StartScript("Json", Folder("json")));
        // Both trust scopes are reported for the package.
        Assert.Contains("[info] Assembly Newtonsoft.Json 13.0.0.0 is excluded from sandboxing (SkipIlVerification, SkipCasVerification)", Log());
        Assert.Contains("""[info] Serialized {"Resource":"json","Words":["trusted","package"]}""", Log());
        // The resource's own assembly is still sandboxed; only the signed package is excluded.
        Assert.Equal(4u, server.TriggerEventScript("Json", "pid", "player1", []));
        Assert.Contains("SecurityException: Assembly Json, Version=1.0.0.0, Culture=neutral, PublicKeyToken=null may not access", Log());
        server.StopScript("Json");
    }

    [Fact]
    public void ChangedTrustedPackageIsSandboxed()
    {
        // Json.dll alone in a new folder, with the changed package written beside it.
        var folder = CopyToNewFolder(Path.Combine(Folder("json"), "Json.dll"));
        var bytes = File.ReadAllBytes(Path.Combine(Folder("json"), "Newtonsoft.Json.dll"));
        var text = Encoding.ASCII.GetBytes("JsonConvert");
        // XOR with 0x20 flips the ASCII case of the first "JsonConvert", 'J' to 'j', so the
        // signature no longer matches.
        bytes[bytes.AsSpan().IndexOf(text)] ^= 0x20;
        File.WriteAllBytes(Path.Combine(folder, "Newtonsoft.Json.dll"), bytes);
        var server = Start(Server);

        // With its signature invalid, the package falls back to IL verification and fails it, so
        // the start returns 3.
        Assert.Equal(3u, server.StartScript("Json", folder));
        Assert.Contains("[error] Assembly Newtonsoft.Json 13.0.0.0 should be excluded from sandboxing, however the signature of the provided dll is invalid (SignatureInvalid)", Log());
        Assert.Contains("Failed to load assembly Newtonsoft.Json: Unverifiable code is not allowed.", Log());
    }
}
