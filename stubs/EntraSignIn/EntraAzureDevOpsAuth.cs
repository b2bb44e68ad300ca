// Stand-in for Entra ID sign-in (built with -p:SignInStandIn=true in place of Platform/EntraAzureDevOpsAuth.cs).
using AzureDevOpsCockpit.Configuration;

namespace AzureDevOpsCockpit.Platform;

/// <summary>
/// A plain stand-in for Entra ID sign-in, compiled in place of the real one with
/// -p:SignInStandIn=true. It keeps its state where the real one keeps its token cache: the signed-in
/// e-mail in the <see cref="ISecretVault"/> under the same key, read on every call, so a sign-in in
/// the desktop program is seen by the MCP server and a restart finds it. The token it hands out is
/// that e-mail, which the Azure DevOps stand-in server takes as bearer token.
/// </summary>
public sealed class EntraAzureDevOpsAuth : IAzureDevOpsAuth
{
    private const string CacheKey = "adoTokenCache";
    // The stand-in server's seed holds this user.
    private const string Account = "alex.morgan@peltevex.example";

    private readonly AppConfig _config;
    private readonly ISecretVault _vault;

    public EntraAzureDevOpsAuth(AppConfig config, ISecretVault vault)
    {
        _config = config;
        _vault = vault;
    }

    public bool IsConfigured => _config.IsConfigured;
    public string? SignedInAccount => _vault.Load(CacheKey);

    public Task<string?> GetAccessTokenAsync(bool interactive, CancellationToken ct = default)
    {
        if (interactive) _vault.Save(CacheKey, Account);
        return Task.FromResult(_vault.Load(CacheKey));
    }

    public Task SignOutAsync(CancellationToken ct = default)
    {
        _vault.Clear(CacheKey);
        return Task.CompletedTask;
    }
}
