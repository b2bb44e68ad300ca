using System.Runtime.CompilerServices;

namespace AzureDevOpsCockpit.Tests;

internal static class TestEnvironment
{
    /// <summary>
    /// Runs before any test touches AppPaths, so config, database and log of a test run land in a
    /// folder of its own instead of the user's (the local application-data folder follows
    /// XDG_DATA_HOME here).
    /// </summary>
    [ModuleInitializer]
    internal static void Isolate() =>
        Environment.SetEnvironmentVariable("XDG_DATA_HOME", Directory.CreateTempSubdirectory("cockpit-tests").FullName);
}
