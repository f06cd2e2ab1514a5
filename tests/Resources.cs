using System.Reflection;
using Example;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Tests;

/// <summary>
/// The example's sample resources, and a server stand-in per test that records the log.
/// </summary>
public static class Resources
{
    public const string Server = "CitizenFX.Host.Server";
    public const string Client = "CitizenFX.Host";

    public static readonly string Bin = typeof(Resources).Assembly.GetCustomAttributes<AssemblyMetadataAttribute>()
        .Single(attribute => attribute.Key == "Resources").Value!;

    public static string Folder(string name) => Path.Combine(Bin, name);

    /// <summary>
    /// A host initialised through the example's native side, with the log cleared.
    /// </summary>
    public static NativeServer Start(string host, bool sandboxing = true)
    {
        var server = new NativeServer(host, sandboxing);
        Assert.Equal(0u, server.InitSdk());
        ClearLog();
        return server;
    }

    public static void ClearLog()
    {
        lock (NativeServer.Log)
        {
            NativeServer.Log.Clear();
        }
    }

    public static string Log()
    {
        lock (NativeServer.Log)
        {
            return string.Join("\n", NativeServer.Log);
        }
    }

    /// <summary>
    /// A new folder holding a copy of the given files.
    /// </summary>
    public static string CopyToNewFolder(params string[] files)
    {
        var folder = Directory.CreateTempSubdirectory().FullName;
        foreach (var file in files)
        {
            File.Copy(file, Path.Combine(folder, Path.GetFileName(file)));
        }
        return folder;
    }
}
