using AzureDevOpsCockpit.Api;
using AzureDevOpsCockpit.Configuration;
using AzureDevOpsCockpit.Platform;
using AzureDevOpsCockpit.Storage;

namespace AzureDevOpsCockpit.Mcp;

/// <summary>What the tools share: the desktop program's config, store and sign-in.</summary>
public sealed class AdoContext
{
    private readonly SemaphoreSlim _gate = new(1, 1);
    private AppConfig? _config;
    private AppDatabase? _db;
    private IAzureDevOpsAuth? _auth;
    private AzureDevOpsClient? _client;

    /// <summary>Null arguments are loaded on first use the way the desktop program loads them.</summary>
    public AdoContext(AppConfig? config = null, AppDatabase? db = null, IAzureDevOpsAuth? auth = null)
    {
        _config = config;
        _db = db;
        _auth = auth;
    }

    public AppConfig Config => _config!;
    public AzureDevOpsClient Client => _client!;
    public AppDatabase Db => _db!;
    public IAzureDevOpsAuth Auth => _auth!;

    /// <summary>
    /// Opens the store on the first tool call instead of at start-up, so a store that cannot be
    /// opened comes back to the agent as a tool error rather than a server that never answers.
    /// </summary>
    public async Task EnsureInitializedAsync(CancellationToken ct = default)
    {
        if (_client is not null) return;
        await _gate.WaitAsync(ct);
        try
        {
            if (_client is not null) return;
            _config ??= AppConfig.Load();
            _db ??= new AppDatabase();
            // The desktop program's sign-in over the same vault, so its sign-in serves here too.
            _auth ??= PlatformServices.CreateAzureDevOpsAuth(_config, PlatformServices.CreateSecretVault(_db));
            _client = new AzureDevOpsClient(_auth, _config);
        }
        finally
        {
            _gate.Release();
        }
    }

    /// <summary>Null when signed in; else the message that sends the agent to the desktop app.</summary>
    public async Task<string?> RequireSignInAsync(CancellationToken ct = default)
    {
        await EnsureInitializedAsync(ct);
        // Silent only: this server has no window, so signing in is left to the desktop app.
        return await Auth.GetAccessTokenAsync(interactive: false, ct) is not null
            ? null
            : "Not signed in to Azure DevOps. Open the desktop app and sign in there, then call ado_status again.";
    }
}
