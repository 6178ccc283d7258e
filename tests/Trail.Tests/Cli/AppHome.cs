using System.Runtime.CompilerServices;
using Xunit;

namespace Trail.Tests.Cli;

/// <summary>
/// The program reads TRAILAPP_HOME once per process, so every test that runs the app's own code in
/// this process shares one fresh data folder, set before anything reads it, and runs alone.
/// </summary>
[CollectionDefinition(Name, DisableParallelization = true)]
public static class AppHome
{
    public const string Name = "app";

    public static string Folder { get; } = Directory.CreateTempSubdirectory("trail-home-").FullName;

    [ModuleInitializer]
    internal static void Set()
    {
        Environment.SetEnvironmentVariable("TRAILAPP_HOME", Folder);
        // The device stand-ins and the keychain's keep their files in the local data folder: a fresh one too.
        Environment.SetEnvironmentVariable("XDG_DATA_HOME", Directory.CreateTempSubdirectory("trail-device-").FullName);
    }

    public static string Fresh(string name) => Directory.CreateTempSubdirectory("trail-" + name + "-").FullName;
}
