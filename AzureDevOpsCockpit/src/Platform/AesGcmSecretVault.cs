using System;
using System.Security.Cryptography;
using System.Text;
using AzureDevOpsCockpit.Storage;

namespace AzureDevOpsCockpit.Platform;

/// <summary>
/// macOS/Linux <see cref="ISecretVault"/>: AES-256-GCM with a random key kept in a file
/// that only this OS account can read, so secrets are encrypted at rest even without a
/// native keychain API. Only the *protection* mechanism differs from Windows' DPAPI.
/// </summary>
internal sealed class AesGcmSecretVault : ISecretVault
{
    private const int NonceSize = 12;
    private const int TagSize = 16;

    private readonly ISecretStore _store;
    private readonly byte[] _key;
    private readonly byte[] _accountKey;

    public AesGcmSecretVault(ISecretStore store)
    {
        _store = store;
        // 256-bit random key, made once beside the database but outside it, so a copy of the
        // database alone opens nothing; both programs read the same file.
        var keyFile = Path.Combine(AppPaths.DefaultDirectory, "vault.key");
        if (!File.Exists(keyFile))
        {
            Directory.CreateDirectory(AppPaths.DefaultDirectory);
            try
            {
                using var file = new FileStream(keyFile, new FileStreamOptions { Mode = FileMode.CreateNew, Access = FileAccess.Write, UnixCreateMode = UnixFileMode.UserRead | UnixFileMode.UserWrite });
                file.Write(RandomNumberGenerator.GetBytes(32));
            }
            catch (IOException) when (File.Exists(keyFile)) { /* the other program made it first */ }
        }
        _key = File.ReadAllBytes(keyFile);
        // Secrets saved before the key file existed were sealed with a key anyone can recompute
        // from the OS-account identity (machine name + user name + an app salt); they are still
        // read, and the next Save seals them with the random key.
        var anchor = $"{Environment.MachineName}|{Environment.UserName}|AzureDevOpsCockpit.v1";
        _accountKey = SHA256.HashData(Encoding.UTF8.GetBytes(anchor));
    }

    public void Save(string name, string secret)
    {
        var nonce = RandomNumberGenerator.GetBytes(NonceSize);
        var plaintext = Encoding.UTF8.GetBytes(secret);
        var cipher = new byte[plaintext.Length];
        var tag = new byte[TagSize];
        using (var gcm = new AesGcm(_key, TagSize))
        {
            gcm.Encrypt(nonce, plaintext, cipher, tag);
        }
        var blob = new byte[nonce.Length + tag.Length + cipher.Length];
        Buffer.BlockCopy(nonce, 0, blob, 0, nonce.Length);
        Buffer.BlockCopy(tag, 0, blob, nonce.Length, tag.Length);
        Buffer.BlockCopy(cipher, 0, blob, nonce.Length + tag.Length, cipher.Length);
        _store.SetSecret(name, Convert.ToBase64String(blob));
    }

    public string Load(string name)
    {
        var stored = _store.GetSecret(name);
        if (string.IsNullOrEmpty(stored)) return null;
        try
        {
            var blob = Convert.FromBase64String(stored);
            var nonce = blob[..NonceSize];
            var tag = blob[NonceSize..(NonceSize + TagSize)];
            var cipher = blob[(NonceSize + TagSize)..];
            var plaintext = new byte[cipher.Length];
            try
            {
                using var gcm = new AesGcm(_key, TagSize);
                gcm.Decrypt(nonce, cipher, tag, plaintext);
            }
            catch (CryptographicException)
            {
                using var gcm = new AesGcm(_accountKey, TagSize);
                gcm.Decrypt(nonce, cipher, tag, plaintext);
            }
            return Encoding.UTF8.GetString(plaintext);
        }
        catch (Exception ex) when (ex is CryptographicException or FormatException or ArgumentException)
        {
            // Wrong key (different machine/user), tampered data, or unreadable blob: treat
            // as absent/corrupt and leave the caller to prompt again.
            return null;
        }
    }

    public void Clear(string name) => _store.DeleteSecret(name);
}
