/*
 * Encrypts secrets with Windows DPAPI bound to the current user, stores them base64-encoded
 * through the secret store, and makes Load return null for a missing, non-base64 or undecryptable
 * entry, so callers treat it as absent.
 */
using System;
using System.Security.Cryptography;
using System.Text;

namespace AzureDevOpsCockpit.Platform.Windows;

[System.Runtime.Versioning.SupportedOSPlatform("windows")]
internal sealed class DpapiSecretVault : ISecretVault
{
    /// <summary>
    /// Protect and Unprotect must get the same entropy, so changing this string makes every stored
    /// secret load as null.
    /// </summary>
    private static readonly byte[] Entropy = Encoding.UTF8.GetBytes("AzureDevOpsCockpit.v1");
    private readonly ISecretStore _store;

    public DpapiSecretVault(ISecretStore store)
    {
        _store = store;
    }

    public void Save(string name, string secret)
    {
        var raw = Encoding.UTF8.GetBytes(secret);
        var wrapped = ProtectedData.Protect(raw, Entropy, DataProtectionScope.CurrentUser);
        _store.SetSecret(name, Convert.ToBase64String(wrapped));
    }

    public string Load(string name)
    {
        var stored = _store.GetSecret(name);
        if (string.IsNullOrEmpty(stored)) return null;
        try
        {
            var wrapped = Convert.FromBase64String(stored);
            // With CurrentUser scope, a blob written under another Windows account fails here with
            // CryptographicException.
            var raw = ProtectedData.Unprotect(wrapped, Entropy, DataProtectionScope.CurrentUser);
            return Encoding.UTF8.GetString(raw);
        }
        catch (CryptographicException)
        {
            return null;
        }
        catch (FormatException)
        {
            return null;
        }
    }

    public void Clear(string name) => _store.DeleteSecret(name);
}
