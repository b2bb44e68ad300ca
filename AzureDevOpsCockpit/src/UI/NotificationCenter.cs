/*
 * Shows a bell button whose badge counts unseen notifications and whose flyout lists recent ones.
 * A UI-thread timer calls PollAsync, which asks ActivityMonitor for new items, prunes old rows,
 * refreshes the badge and tooltip, and raises a Windows toast for anything fresh. The flyout reads
 * from the session database rather than from poll results. It is rebuilt each time it opens and
 * after each mark-read action, so badge and list both follow the stored Seen flags. Start must be
 * called for polling to begin, and Dispose only stops the timer.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Interactivity;
using Avalonia.Platform;
using Avalonia.Threading;
using AzureDevOpsCockpit.Diagnostics;
using AzureDevOpsCockpit.Notifications;
using AzureDevOpsCockpit.Platform.Windows;
using AzureDevOpsCockpit.Storage;
using AzureDevOpsCockpit.UI.Theme;
using Avalonia.Platform.Storage;

namespace AzureDevOpsCockpit.UI;

/// <summary>
/// The bell/popup control: owns the poller, the flyout list, the badge and the Windows toast. The poll runs on
/// its own timer without a cancellation token, so work cancellation can't reach it.
/// </summary>
public sealed class NotificationCenter : System.IDisposable
{
    private readonly AppSession _session;
    private readonly ActivityMonitor _monitor;
    private readonly DispatcherTimer _timer;
    private readonly Button _bell;
    private readonly Flyout _flyout;
    private readonly StackPanel _feed;
    /// <summary>
    /// Reentrancy guard: timer ticks and the startup one-shot both run on the UI thread, so a tick
    /// that fires while an earlier poll is still awaiting is skipped rather than queued.
    /// </summary>
    private bool _polling;

    public NotificationCenter(AppSession session)
    {
        _session = session;
        _monitor = new ActivityMonitor(session.Client, session.Db, session.Config);

        _bell = new Button { Padding = new Thickness(10, 6), MinWidth = 44 };
        _flyout = new Flyout { Placement = PlacementMode.BottomEdgeAlignedRight };
        _feed = new StackPanel { Spacing = 6, Width = 380 };
        _flyout.Content = BuildFlyoutContent();
        // Rebuilding on Opening means the list shows the database as it is when the user clicks,
        // including items marked seen elsewhere, not a snapshot from the last poll.
        _flyout.Opening += (_, _) => RebuildFeed();
        _bell.Flyout = _flyout;

        // Interval is clamped to at least 30 seconds: NotifyPollSeconds of 10 gives 30, and 120
        // gives 120.
        _timer = new DispatcherTimer { Interval = System.TimeSpan.FromSeconds(System.Math.Max(30, session.Config.NotifyPollSeconds)) };
        _timer.Tick += async (_, _) => await PollAsync();

        // Badge is filled from stored data immediately, so unseen items from earlier sessions show
        // a count before any poll runs.
        UpdateBadge();
    }

    public Control Control => _bell;

    public void Start()
    {
        // With polling disabled the toast service is never initialised and the timer never starts;
        // only the tooltip explains why the badge stays static.
        if (!_session.Config.NotifyEnabled)
        {
            ToolTip.SetTip(_bell, "Activity polling is disabled (NotifyEnabled in settings JSON).");
            return;
        }
        ToastService.Initialize(ExtractIcon());
        _timer.Start();
        // One early poll three seconds after start, so the user need not wait a full interval for
        // the first check.
        DispatcherTimer.RunOnce(() => _ = PollAsync(), System.TimeSpan.FromSeconds(3));
    }

    public void Dispose() => _timer.Stop();

    private async Task PollAsync()
    {
        if (_polling) return;
        _polling = true;
        try
        {
            var fresh = await _monitor.PollAsync();
            // Rows older than 30 days are pruned after every poll and before the badge is
            // recounted, so the count never includes pruned items.
            _session.Db.PruneNotifications(System.TimeSpan.FromDays(30));
            UpdateBadge();
            ToolTip.SetTip(_bell, $"Notifications — last checked {System.DateTime.Now:HH:mm}");

            if (fresh.Count > 0)
            {
                AppLog.Info($"Activity poll: {fresh.Count} new — " + string.Join("; ", fresh.Select(n => $"[{n.Kind}] {n.Title}")));
                Toast(fresh);
            }
        }
        catch (System.Exception ex)
        {
            AppLog.Error("Activity poll failed", ex);
            ToolTip.SetTip(_bell, "Last activity poll failed: " + ex.Message);
        }
        finally { _polling = false; }
    }

    private static void Toast(System.Collections.Generic.IReadOnlyList<AppNotification> fresh)
    {
        // A single item is shown with its own title and message; several are summarised instead.
        if (fresh.Count == 1)
        {
            ToastService.Show(fresh[0].Title, fresh[0].Message);
            return;
        }

        // For 5 fresh items: heading "5 new notifications", three bullet titles, then "…and 2
        // more".
        var lines = fresh.Take(3).Select(n => "• " + n.Title).ToList();
        if (fresh.Count > 3) lines.Add($"…and {fresh.Count - 3} more");
        ToastService.Show($"{fresh.Count} new notifications", string.Join("\n", lines));
    }

    private void UpdateBadge()
    {
        var unseen = _session.Db.CountUnseenNotifications();
        _bell.Content = unseen > 0 ? $"🔔 {unseen}" : "🔔";
    }

    // ---- flyout ----

    private Control BuildFlyoutContent()
    {
        var markAll = new Button { Content = "Mark all read", Padding = new Thickness(8, 3) };
        markAll.Click += (_, _) =>
        {
            // Marks everything seen, then recounts the badge and redraws the open list so the dots
            // disappear at once.
            _session.Db.MarkAllNotificationsSeen();
            UpdateBadge();
            RebuildFeed();
        };

        var header = new DockPanel { Margin = new Thickness(0, 0, 0, 6) };
        DockPanel.SetDock(markAll, Dock.Right);
        header.Children.Add(markAll);
        header.Children.Add(Ui.H("Notifications"));

        var stack = new StackPanel();
        stack.Children.Add(header);
        stack.Children.Add(new ScrollViewer { Content = _feed, MaxHeight = 420 });
        return stack;
    }

    private void RebuildFeed()
    {
        _feed.Children.Clear();
        var all = _session.Db.GetNotifications(50);

        if (all.Count == 0)
        {
            // Shown when the store has no notifications at all, seen or not.
            _feed.Children.Add(Ui.Muted("No notifications yet. Activity involving you (assigned work, comments, PR reviews) shows up here."));
            return;
        }

        foreach (var n in all)
        {
            // Unseen items get a leading dot; at most 50 rows are shown, in whatever order
            // GetNotifications returns.
            var title = Ui.H((n.Seen ? "" : "● ") + n.Title, 12.5);
            title.TextWrapping = Avalonia.Media.TextWrapping.Wrap;
            var message = Ui.Muted(n.Message, 11.5);
            message.TextWrapping = Avalonia.Media.TextWrapping.Wrap;
            var when = Ui.Muted(n.CreatedAtUtc.ToLocalTime().ToString("yyyy-MM-dd HH:mm"), 10.5);
            var row = new Button
            {
                HorizontalAlignment = Avalonia.Layout.HorizontalAlignment.Stretch,
                HorizontalContentAlignment = Avalonia.Layout.HorizontalAlignment.Stretch,
                Padding = new Thickness(8, 6),
                Content = new StackPanel { Spacing = 2, Children = { title, message, when } }
            };
            row.Click += async (_, _) =>
            {
                // The item is marked seen and the feed redrawn before launching, which removes
                // this button from the panel; the captured n still supplies the URL.
                _session.Db.MarkNotificationSeen(n.Id);
                UpdateBadge();
                RebuildFeed();
                if (!string.IsNullOrWhiteSpace(n.Url))
                {
                    // The launcher comes from the bell's top-level window; if the bell is not
                    // attached to one, nothing opens.
                    var launcher = TopLevel.GetTopLevel(_bell)?.Launcher;
                    if (launcher is not null) await launcher.LaunchUriAsync(new System.Uri(n.Url));
                }
            };
            _feed.Children.Add(row);
        }
    }

    /// <summary>Writes the embedded app icon to a real file so Windows toasts can display it (toasts need a file path).</summary>
    private static string? ExtractIcon()
    {
        try
        {
            var uri = new System.Uri("avares://AzureDevOpsCockpit/Assets/appicon.png");
            // Returns null when the asset is missing or anything throws, and the result is passed
            // to ToastService.Initialize in either case.
            if (!AssetLoader.Exists(uri)) return null;

            var path = System.IO.Path.Combine(AppPaths.DefaultDirectory, "appicon.png");
            // An existing file at the path is reused as is and not overwritten.
            if (!System.IO.File.Exists(path))
            {
                using var source = AssetLoader.Open(uri);
                using var target = System.IO.File.Create(path);
                source.CopyTo(target);
            }
            return path;
        }
        catch
        {
            return null;
        }
    }
}
