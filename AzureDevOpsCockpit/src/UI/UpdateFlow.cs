using Avalonia.Controls;
using Avalonia.Threading;
using AzureDevOpsCockpit.Diagnostics;
using AzureDevOpsCockpit.Platform;

namespace AzureDevOpsCockpit.UI;

/// Shared update flow: check → download (with progress) → prompt → apply & restart.
internal static class UpdateFlow
{
    /// Checks, downloads, and — once the operator says yes — restarts into
    /// the new build. Returns a status line for callers that stay put;
    /// null when already up to date.
    public static async Task<string?> CheckDownloadPromptAsync(UpdateService svc, Window? owner, Action<string>? onStatus = null)
    {
        // Posts to the UI thread because download progress callbacks may arrive off it; a null
        // onStatus makes every update a no-op.
        void Status(string s) => Dispatcher.UIThread.Post(() => onStatus?.Invoke(s));

        Status("Checking for updates…");
        var info = await svc.CheckAsync();
        // A null check result means nothing newer; no status is posted for it.
        if (info == null) return null; // caller owns the "up to date" presentation

        var version = info.TargetFullRelease.Version.ToString();
        Status("Downloading " + version + "…");
        await svc.DownloadAsync(info, pct => Status($"Downloading {version}… {pct}%"));

        var choice = await MessageBoxWindow.Show(owner, "Update ready",
            $"Azure DevOps Cockpit {version} has been downloaded (you're on {svc.CurrentVersion}).\n\n" +
            "Restart now to finish installing?", MessageButtons.YesNo);

        if (choice == MessageResult.Yes)
        {
            AppLog.Info("Updates: applying " + version + " and restarting.");
            // The returned line is only seen if ApplyAndRestart returns instead of exiting.
            svc.ApplyAndRestart(info); // exits the app
            return "Restarting into " + version + "…";
        }

        AppLog.Info("Updates: " + version + " deferred to next exit.");
        // Declining still stages the downloaded build, so it installs on the next normal exit
        // without another download.
        svc.ApplyOnExit(info);
        return version + " will be installed when you close the app.";
    }

    /// Fire-and-forget startup check; silent when nothing new (or disabled).
    public static void StartBackgroundCheck(UpdateService svc, Window? owner)
    {
        if (!svc.IsEnabled) return;
        // Runs on the UI thread so the prompt window can be shown; exceptions are caught here
        // because nothing awaits this task.
        Dispatcher.UIThread.InvokeAsync(async () =>
        {
            try { await CheckDownloadPromptAsync(svc, owner); }
            catch (Exception ex) { AppLog.Error("Updates: startup check failed", ex); }
        });
    }
}
