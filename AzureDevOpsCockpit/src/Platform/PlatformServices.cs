using System;
using AzureDevOpsCockpit.Configuration;

namespace AzureDevOpsCockpit.Platform;

/// <summary>
/// Picks the right OS-specific secret storage — and sign-in — at runtime. Windows gets
/// DPAPI-backed protection; every other OS an AES-256-GCM vault whose key file only this OS account can read.
/// Everything downstream of an <see cref="ISecretVault"/> / <see cref="IAzureDevOpsAuth"/>
/// is identical on all platforms.
/// </summary>
public static class PlatformServices
{
    /// <summary>
    /// OS-native protection for stored secrets: Windows → DPAPI; anything else (macOS,
    /// Linux) → AES-256-GCM, encrypted with a random key in a file only this OS account can read.
    /// </summary>
    public static ISecretVault CreateSecretVault(ISecretStore store) =>
        OperatingSystem.IsWindows()
            ? new Windows.DpapiSecretVault(store)
            : new AesGcmSecretVault(store);

    /// <summary>
    /// The single, Entra ID + MSAL-based sign-in for every OS. No PAT path remains.
    /// </summary>
    public static IAzureDevOpsAuth CreateAzureDevOpsAuth(AppConfig config, ISecretVault vault) =>
        new EntraAzureDevOpsAuth(config, vault);
}
