namespace AzureDevOpsCockpit.Platform;

/// <summary>Raw storage for the already-protected secret blobs of an <see cref="ISecretVault"/>.</summary>
public interface ISecretStore
{
    string? GetSecret(string name);
    void SetSecret(string name, string value);
    void DeleteSecret(string name);
}
