using System;
using System.Reflection;
using System.Threading.Tasks;
using AzureDevOpsCockpit.Diagnostics;
using Velopack;

namespace AzureDevOpsCockpit.Platform;

/// <summary>
/// Self-updater backed by Velopack.
///
/// Everything is OPTIONAL: a blank or malformed feed disables updates (never crashes),
/// and a non-Velopack install (dev build, portable run) simply reports the updater as
/// disabled instead of erroring.
///
/// <c>IsEnabled</c> reports <i>genuine</i> Velopack install state (`IsInstalled`).
/// </summary>
public sealed class UpdateService
{
    /// <summary>
    /// Null means the updater is disabled; every member tolerates that.
    /// </summary>
    private readonly UpdateManager _mgr;

    public UpdateService(string feedUrl)
    {
        var url = (feedUrl ?? "").Trim();
        // Null, empty and whitespace-only feeds all disable updates.
        if (url.Length == 0)
        {
            AppLog.Info("Updates: no feed configured — updater disabled.");
            return;
        }
        try
        {
            var candidate = new UpdateManager(url);
            // Without a Velopack install there is nothing to update, even if the feed is valid.
            if (candidate.IsInstalled)
            {
                _mgr = candidate;
            }
            else
            {
                AppLog.Info("Updates: not a Velopack install (dev or portable build) — updater disabled.");
            }
        }
        catch (System.Exception ex)
        {
            // Any exception from the constructor leaves _mgr null, so updates stay disabled rather
            // than crashing startup.
            AppLog.Error($"Updates: unusable feed '{url}'", ex);   // leave it disabled
        }
    }

    public bool IsEnabled => _mgr is not null;
    /// <summary>
    /// When disabled, the entry assembly's version is shown instead.
    /// </summary>
    public string CurrentVersion => _mgr?.CurrentVersion?.ToString() ?? AssemblyVersion;

    /// <summary>
    /// The slim display version: "1.1.8" — the InformationalVersion minus any
    /// commit-hash suffix ("1.1.8+59fe95e" → "1.1.8").
    /// </summary>
    public static string AssemblyVersion
    {
        get
        {
            var asm = Assembly.GetEntryAssembly();
            var info = asm?.GetCustomAttribute<AssemblyInformationalVersionAttribute>()?.InformationalVersion;
            if (!string.IsNullOrWhiteSpace(info)) return info.Split('+')[0];
            return asm?.GetName().Version?.ToString(3) ?? "unknown";
        }
    }

    /// <summary>
    /// Returns the update to install, or null when up to date / disabled.
    /// Throws when the feed check logged an error.
    /// </summary>
    public async Task<UpdateInfo> CheckAsync()
    {
        if (_mgr is null) return null;
        // Clear errors from earlier checks first. Afterwards, null plus no error means up to date,
        // while null plus an error means the feed failed.
        VelopackLog.Instance.ResetErrors();
        var info = await _mgr.CheckForUpdatesAsync();
        if (info is null)
        {
            var err = VelopackLog.Instance.LastError;
            if (err is not null) throw new System.InvalidOperationException(err);
        }
        AppLog.Info(info is null
            ? $"Updates: {CurrentVersion} is current."
            : $"Updates: {info.TargetFullRelease.Version} available (have {CurrentVersion}).");
        return info;
    }

    /// <summary>
    /// Completes at once when the updater is disabled.
    /// </summary>
    public Task DownloadAsync(UpdateInfo updates, Action<int> progress = null,
        System.Threading.CancellationToken ct = default)
        => _mgr?.DownloadUpdatesAsync(updates, progress, ct) ?? Task.CompletedTask;

    /// <summary>Applies the downloaded update and restarts the app now.</summary>
    public void ApplyAndRestart(UpdateInfo updates) => _mgr?.ApplyUpdatesAndRestart(updates.TargetFullRelease);

    /// <summary>
    /// The download is already staged, and the manager silently swaps the new version in
    /// once THIS process exits — no restart.
    /// </summary>
    public void ApplyOnExit(UpdateInfo updates) => _mgr?.WaitExitThenApplyUpdates(updates.TargetFullRelease, true, false);
}
