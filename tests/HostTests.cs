using System.Runtime.Loader;
using System.Text;
using Xunit;
using static Tests.Resources;

namespace Tests;

/// <summary>
/// Each entry point of both hosts, called as the native server calls it.
/// </summary>
public class HostTests
{
    [Theory]
    [InlineData(Server, "server Host SDK initialized.")]
    [InlineData(Client, "CFX Host SDK initialized.")]
    public void InitSdkInitialisesInteropAndStopRuntimeReportsOk(string host, string initialized)
    {
        var server = new Example.NativeServer(host, true);
        // Cleared after construction so Log holds only what InitSdk and StopRuntime write.
        ClearLog();

        Assert.Equal(0u, server.InitSdk());
        Assert.Contains(initialized, Log());
        Assert.Contains("Interop initialized: True", Log());
        Assert.Equal(0u, server.StopRuntime());
    }

    [Theory]
    [InlineData(Server)]
    [InlineData(Client)]
    public void StartScriptRunsInitialize(string host)
    {
        var server = Start(host);

        Assert.Equal(0u, server.StartScript("Sample", Folder("sample")));
        Assert.Contains("[info] Initialize: 5 words, 29 letters, longest 'sandboxed', 35 bytes packed", Log());
        Assert.Contains("[info] Initialize arguments: assembly, nativeApi, ", Log());
        // Initialize made no call that the policy refuses.
        Assert.DoesNotContain("tried to call restricted", Log());
        server.StopScript("Sample");
    }

    [Theory]
    [InlineData(Server)]
    [InlineData(Client)]
    public void StartScriptCodes(string host)
    {
        var server = Start(host);
        // Contexts named Hinted that earlier runs left behind may stay alive until they are
        // collected, so the count is compared with this one rather than expected to be zero.
        var contexts = AssemblyLoadContext.All.Count(context => context.Name == "Hinted");

        // 3 means no assembly for the resource; 2 means it loaded but has no entrypoint class.
        Assert.Equal(3u, server.StartScript("Missing", Folder("sample")));
        // An assembly without an entrypoint; Sample, which its hint names, is not beside it.
        Assert.Equal(2u, server.StartScript("Hinted", CopyToNewFolder(Path.Combine(Folder("sample"), "Hinted.dll"))));
        Assert.Contains("Cannot find Entrypoint class", Log());
        // The failed start unloaded the context it had loaded Hinted into.
        Assert.True(AssemblyLoadContext.All.Count(context => context.Name == "Hinted") <= contexts);
    }

    [Theory]
    [InlineData(Server)]
    [InlineData(Client)]
    public void TickScriptRunsTheScriptTick(string host)
    {
        var server = Start(host);
        server.StartScript("Sample", Folder("sample"));

        Assert.Equal(0u, server.TickScript("Sample"));
        // The second tick shows the script's counter at 2.
        Assert.Equal(0u, server.TickScript("Sample"));
        Assert.Contains("[info] Tick 2", Log());
        // An unknown resource returns 2, as from the other entry points here.
        Assert.Equal(2u, server.TickScript("Unknown"));
        server.StopScript("Sample");
    }

    [Theory]
    [InlineData(Server)]
    [InlineData(Client)]
    public void TriggerEventScriptDeliversNameSourceAndPayload(string host)
    {
        var server = Start(host);
        server.StartScript("Sample", Folder("sample"));

        Assert.Equal(0u, server.TriggerEventScript("Sample", "chat", "player1", Encoding.UTF8.GetBytes("hello world")));
        Assert.Contains("[info] OnEvent chat from player1: hello world", Log());
        Assert.Equal(2u, server.TriggerEventScript("Unknown", "chat", "player1", []));
        server.StopScript("Sample");
    }

    [Theory]
    [InlineData(Server)]
    [InlineData(Client)]
    public void InvokeFuncRefScriptReturnsTheScriptResult(string host)
    {
        var server = Start(host);
        server.StartScript("Sample", Folder("sample"));

        Assert.Equal(0u, server.InvokeFuncRefScript("Sample", 2, Encoding.UTF8.GetBytes("hello"), out var result));
        // Ref 2 turns the 5-byte "hello" into "llo".
        Assert.Equal("llo", Encoding.UTF8.GetString(result));
        Assert.Contains("[info] FuncRefCall 2: 5 bytes", Log());
        Assert.Equal(2u, server.InvokeFuncRefScript("Unknown", 2, [], out _));
        server.StopScript("Sample");
    }

    [Theory]
    [InlineData(Server)]
    [InlineData(Client)]
    public void ReleaseFuncRefScriptReachesFuncRefRelease(string host)
    {
        var server = Start(host);
        server.StartScript("Sample", Folder("sample"));

        Assert.Equal(0u, server.ReleaseFuncRefScript("Sample", 7));
        Assert.Contains("[info] FuncRefRelease 7", Log());
        server.StopScript("Sample");
    }

    [Theory]
    [InlineData(Server)]
    [InlineData(Client)]
    public void StopScriptUnloadsTheScript(string host)
    {
        var server = Start(host);
        server.StartScript("Sample", Folder("sample"));

        Assert.Equal(0u, server.StopScript("Sample"));
        // After StopScript the resource is unknown, so ticking or stopping it again returns 2.
        Assert.Equal(2u, server.TickScript("Sample"));
        Assert.Equal(2u, server.StopScript("Sample"));
    }

    [Theory]
    [InlineData(Server)]
    [InlineData(Client)]
    public void ExceptionsShowTheScriptSourceLine(string host)
    {
        var server = Start(host);
        server.StartScript("Sample", Folder("sample"));

        // 4 reports an exception that the script threw.
        Assert.Equal(4u, server.TriggerEventScript("Sample", "throw", "player1", Encoding.UTF8.GetBytes("boom")));
        // The line number needs the script's debug symbols.
        Assert.Matches(@"InvalidOperationException: boom\n.*Entrypoint\.cs:line \d+", Log());
        server.StopScript("Sample");
    }

    [Theory]
    [InlineData(Server)]
    [InlineData(Client)]
    public void FallbackAssembliesRunInLegacyMode(string host)
    {
        // With Sample.dll in the fallback folder beside the host and an empty resource folder, the
        // resource starts in legacy mode.
        var fallback = Path.Combine(AppContext.BaseDirectory, "fallback");
        Directory.CreateDirectory(fallback);
        File.Copy(Path.Combine(Folder("sample"), "Sample.dll"), Path.Combine(fallback, "Sample.dll"), true);
        try
        {
            var server = Start(host);

            Assert.Equal(0u, server.StartScript("Sample", CopyToNewFolder()));
            Assert.Contains("[warning] Resource Sample is using C# Legacy backwards compatibility mode", Log());
            server.StopScript("Sample");
        }
        finally
        {
            // Removed so that later tests do not fall back to it.
            Directory.Delete(fallback, true);
        }
    }

    [Fact]
    public void ServerHostLoadsTheAssemblyAHintNames()
    {
        var server = Start(Server);

        // Only the server host is tested here. Hinted loads from the folder where Sample, the
        // assembly its hint names, lies beside it.
        Assert.Equal(0u, server.StartScript("Hinted", Folder("sample")));
        Assert.Contains("[info] Initialize: 5 words", Log());
        server.StopScript("Hinted");
    }
}
