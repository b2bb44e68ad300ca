namespace AzureDevOpsCockpit.Storage;

/// <summary>
/// Where the desktop program and the MCP server keep their shared files: the user's local
/// application-data folder, so both find the same config, database and log.
/// </summary>
public static class AppPaths
{
    public static string DefaultDirectory { get; } = Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData, Environment.SpecialFolderOption.Create),
        "AzureDevOpsCockpit");

    public static string ConfigFile => Path.Combine(DefaultDirectory, "config.json");
    public static string DatabaseFile => Path.Combine(DefaultDirectory, "cockpit.db");
    public static string LogFile => Path.Combine(DefaultDirectory, "cockpit.log");
}
