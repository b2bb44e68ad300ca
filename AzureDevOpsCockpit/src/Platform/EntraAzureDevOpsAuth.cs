using System.Linq;
using AzureDevOpsCockpit.Configuration;
using Microsoft.Identity.Client;

namespace AzureDevOpsCockpit.Platform;

/// <summary>
/// Signs in to Azure DevOps with the signed-in user's own identity (Entra ID, MSAL
/// public client) — no PATs. Scope "499b84ac-1321-427f-aa17-267ca6975798/.default" is
/// the fixed Azure DevOps resource. The token cache is serialized into the
/// credential store via <see cref="ISecretVault"/> (OS-native encrypted file storage),
/// so silent refresh works across restarts.
/// </summary>
public sealed class EntraAzureDevOpsAuth : IAzureDevOpsAuth
{
    private const string CacheKey = "adoTokenCache";
    private static readonly string[] Scopes = { "499b84ac-1321-427f-aa17-267ca6975798/.default" };

    private readonly ISecretVault _vault;
    private readonly AppConfig _config;
    /// <summary>
    /// Lazy defers building the MSAL app to first use. A null from BuildApp is cached too, so
    /// IsConfigured is checked only once per instance.
    /// </summary>
    private readonly System.Lazy<IPublicClientApplication> _app;
    private IAccount _account;

    public EntraAzureDevOpsAuth(AppConfig config, ISecretVault vault)
    {
        _config = config;
        _vault = vault;
        _app = new System.Lazy<IPublicClientApplication>(BuildApp);
    }

    public bool IsConfigured => _config.IsConfigured;
    public string SignedInAccount => _account?.Username;

    public async System.Threading.Tasks.Task<string> GetAccessTokenAsync(
        bool interactive, System.Threading.CancellationToken ct = default)
    {
        var app = _app.Value;
        if (app is null) return null;

        // After a restart, the account comes back from the persisted token cache. This lets silent
        // refresh run without a prompt.
        _account ??= (await app.GetAccountsAsync()).FirstOrDefault();

        if (_account is not null)
        {
            try
            {
                var silent = await app.AcquireTokenSilent(Scopes, _account).ExecuteAsync(ct);
                // Keep the account MSAL returns so later silent calls use the same one.
                _account = silent.Account;
                return silent.AccessToken;
            }
            catch (MsalUiRequiredException) { /* fall through to interactive below */ }
        }

        // Non-interactive callers get null instead of a browser prompt. This happens when silent
        // acquisition failed or no account is cached.
        if (!interactive) return null;

        // SelectAccount prompt: lets the user switch to a different Azure DevOps login
        // when needed.
        var result = await app.AcquireTokenInteractive(Scopes)
            .WithUseEmbeddedWebView(false)
            .WithPrompt(Prompt.SelectAccount)
            .ExecuteAsync(ct);
        _account = result.Account;
        return result.AccessToken;
    }

    public async System.Threading.Tasks.Task SignOutAsync(System.Threading.CancellationToken ct = default)
    {
        var app = _app.Value;
        if (app is not null)
        {
            foreach (var acc in await app.GetAccountsAsync())
            {
                await app.RemoveAsync(acc);
            }
        }
        _account = null;
        // This must run after RemoveAsync: each removal fires SetAfterAccess, which writes the
        // cache back to the vault.
        _vault.Clear(CacheKey);
    }

    private IPublicClientApplication BuildApp()
    {
        if (!IsConfigured) return null;

        var app = PublicClientApplicationBuilder.Create(_config.ClientId.Trim())
            // Work/school accounts of the configured directory only.
            .WithAuthority(AzureCloudInstance.AzurePublic, _config.TenantId.Trim())
            // Public clients use the system-browser loopback flow.
            .WithRedirectUri("http://localhost")
            .Build();

        app.UserTokenCache.SetBeforeAccess(args =>
        {
            var blob = _vault.Load(CacheKey);
            if (!string.IsNullOrEmpty(blob))
            {
                // A blob that is not valid base64 is ignored, so MSAL starts with an empty cache
                // and the user signs in again.
                try { args.TokenCache.DeserializeMsalV3(System.Convert.FromBase64String(blob)); }
                catch (System.FormatException) { }
            }
        });
        app.UserTokenCache.SetAfterAccess(args =>
        {
            // Only write when MSAL changed the cache, so reads do not rewrite the vault entry.
            if (!args.HasStateChanged) return;
            var blob = args.TokenCache.SerializeMsalV3();
            _vault.Save(CacheKey, System.Convert.ToBase64String(blob));
        });
        return app;
    }
}
