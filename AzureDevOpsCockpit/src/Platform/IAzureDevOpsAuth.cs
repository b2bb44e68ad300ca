namespace AzureDevOpsCockpit.Platform;

/// <summary>
/// The user's sign-in to Azure DevOps; both programs share it through the secret vault.
/// </summary>
public interface IAzureDevOpsAuth
{
    bool IsConfigured { get; }

    /// <summary>The signed-in account's user name, or null when signed out.</summary>
    string? SignedInAccount { get; }

    /// <summary>
    /// A bearer token for Azure DevOps. Without <paramref name="interactive"/> only a cached sign-in
    /// is used, and null means there is none.
    /// </summary>
    Task<string?> GetAccessTokenAsync(bool interactive, CancellationToken ct = default);

    Task SignOutAsync(CancellationToken ct = default);
}
