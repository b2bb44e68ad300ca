using AzureDevOpsCockpit.Api;
using AzureDevOpsCockpit.Configuration;
using AzureDevOpsCockpit.Storage;

namespace AzureDevOpsCockpit.Mcp;

/// <summary>What the tools share: the desktop program's config, store and sign-in.</summary>
public sealed class AdoContext
{
    public AppConfig Config => throw new NotImplementedException();
    public AzureDevOpsClient Client => throw new NotImplementedException();
    public AppDatabase Db => throw new NotImplementedException();

    public Task EnsureInitializedAsync(CancellationToken ct = default) => throw new NotImplementedException();

    /// <summary>Null when signed in; else the message that sends the agent to the desktop app.</summary>
    public Task<string?> RequireSignInAsync(CancellationToken ct = default) => throw new NotImplementedException();
}
