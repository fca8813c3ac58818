using System.Runtime.CompilerServices;

namespace Diktat.Tests;

/// <summary>
/// Points the profile folders at a temporary one before any test runs, so Settings and
/// AppFolders never write into the real profile.
/// </summary>
internal static class TestEnvironment
{
    [ModuleInitializer]
    internal static void Init()
    {
        var home = Directory.CreateTempSubdirectory("diktat-home").FullName;
        Environment.SetEnvironmentVariable("HOME", home);
        // GetFolderPath answers "" for a folder that does not exist, so both are made here.
        Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", Directory.CreateDirectory(Path.Combine(home, ".config")).FullName);
        Environment.SetEnvironmentVariable("XDG_DATA_HOME", Directory.CreateDirectory(Path.Combine(home, ".local", "share")).FullName);
    }
}
