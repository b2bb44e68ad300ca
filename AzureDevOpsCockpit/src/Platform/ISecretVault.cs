namespace AzureDevOpsCockpit.Platform;

/// <summary>
/// Named secrets, protected by the OS account before they reach the <see cref="ISecretStore"/>.
/// </summary>
public interface ISecretVault
{
    void Save(string name, string secret);

    /// <summary>Null when the secret is absent or can no longer be unprotected.</summary>
    string? Load(string name);

    void Clear(string name);
}
