using AzureDevOpsCockpit.Api;
using AzureDevOpsCockpit.Configuration;
using AzureDevOpsCockpit.Diagnostics;
using AzureDevOpsCockpit.Platform;
using AzureDevOpsCockpit.Storage;
using AzureDevOpsCockpit.UI.Theme;

namespace AzureDevOpsCockpit.UI;

/// <summary>
/// What every window and view of one signed-in run shares: the config, the local store, the
/// sign-in and the Azure DevOps client over it.
/// </summary>
public sealed class AppSession
{
    /// <param name="auth">Null takes the platform's sign-in over the secret vault in <paramref name="db"/>.</param>
    public AppSession(AppConfig config, AppDatabase db, IAzureDevOpsAuth? auth = null)
    {
        Config = config;
        Db = db;
        Auth = auth ?? PlatformServices.CreateAzureDevOpsAuth(config, PlatformServices.CreateSecretVault(db));
        Client = new AzureDevOpsClient(Auth, config);
    }

    public AppConfig Config { get; }
    public AppDatabase Db { get; }
    public IAzureDevOpsAuth Auth { get; }
    public AzureDevOpsClient Client { get; }

    /// <summary>Applies the theme at once and keeps it for the next start.</summary>
    public void SetTheme(string name)
    {
        Config.ThemeName = name;
        if (Application.Current is { } app) GithubTheme.Apply(app, name);
        try { Config.Save(); }
        catch (Exception ex) { AppLog.Error("Saving the theme failed", ex); }
    }
}
