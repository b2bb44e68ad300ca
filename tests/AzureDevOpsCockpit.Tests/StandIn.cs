using AdoServer;
using AzureDevOpsCockpit.Platform;
using Microsoft.AspNetCore.Builder;

namespace AzureDevOpsCockpit.Tests;

/// <summary>The Azure DevOps stand-in on a free loopback port, with fresh state from its seed.</summary>
public sealed class StandIn : IDisposable
{
    private readonly WebApplication _app;

    public StandIn()
    {
        _app = AdoStandIn.Create(["--urls", "http://127.0.0.1:0", "--Logging:LogLevel:Default=Warning"]);
        _app.StartAsync().GetAwaiter().GetResult();
        OrgUrl = AdoStandIn.OrgUrl(_app);
    }

    /// <summary>What AppConfig.OrgUrl takes: {baseUrl}/Peltevex.</summary>
    public string OrgUrl { get; }

    public void Dispose() => _app.DisposeAsync().AsTask().GetAwaiter().GetResult();
}

/// <summary>Signed in as <paramref name="email"/> (null = signed out); the stand-in takes the e-mail as the token.</summary>
public sealed class TestAuth(string? email = "alex.morgan@peltevex.example") : IAzureDevOpsAuth
{
    public bool IsConfigured => true;
    public string? SignedInAccount { get; private set; } = email;
    public Task<string?> GetAccessTokenAsync(bool interactive, CancellationToken ct = default) => Task.FromResult(SignedInAccount);
    public Task SignOutAsync(CancellationToken ct = default) { SignedInAccount = null; return Task.CompletedTask; }
}
