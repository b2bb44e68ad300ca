/*
 * Shows every pull request linked to a work item in a scrolling list of cards. It first loads the
 * work item, then fetches each linked PR in turn. If any fetch throws, it shows an error box and
 * builds no dialog. Each card shows title, repository, branches, status, draft flag, author and
 * non-zero reviewer votes, with an Open button that launches the PR's web URL. With an owner the
 * dialog is modal and the returned task completes on close; without one it completes as soon as
 * the window is shown.
 */
using AzureDevOpsCockpit.Api.Models;
using AzureDevOpsCockpit.UI.Theme;

namespace AzureDevOpsCockpit.UI;

/// <summary>Read-only list of every PR linked to a work item — status, branches, draft flag and reviewer votes — with
/// an "Open" link per row straight to the PR in Azure DevOps.</summary>
public sealed class PullRequestsDialog : Window
{
    private PullRequestsDialog() { }

    public static async Task ShowAsync(Window? owner, AppSession session, AdoWorkItem item)
    {
        var prs = new System.Collections.Generic.List<AdoPullRequest>();
        // Any exception during loading aborts the whole dialog, even if some PRs were already
        // fetched.
        try
        {
            var detail = await session.Client.GetWorkItemAsync(session.Config.OrgUrl, item.Id, true);
            // A null work item or null id list gives an empty loop; PRs are fetched one at a time,
            // and null results are dropped silently.
            foreach (var id in detail?.PullRequestIds ?? System.Array.Empty<int>())
            {
                var pr = await session.Client.GetPullRequestAsync(session.Config.OrgUrl, id);
                if (pr is not null) prs.Add(pr);
            }
        }
        catch (System.Exception ex) { await MessageBoxWindow.Show(owner, "Load failed", ex.Message); return; }

        var dlg = new PullRequestsDialog
        {
            Title = $"Pull requests — #{item.Id} {item.Title}",
            Icon = Icons.App,
            Width = 680, Height = 420, MinWidth = 480, MinHeight = 280,
            WindowStartupLocation = owner is null ? WindowStartupLocation.CenterScreen : WindowStartupLocation.CenterOwner
        };
        Ui.Dyn(dlg, Window.BackgroundProperty, GithubTheme.Canvas);

        var list = new StackPanel { Spacing = 10 };
        if (prs.Count == 0)
            list.Children.Add(Ui.Muted("No pull requests are linked to this work item."));

        foreach (var pr in prs)
        {
            // Reviewers with a vote of 0 are left out, so the second meta line appears only when
            // someone has voted.
            var votes = pr.Reviewers.Where(r => r.Vote != 0).Select(r => $"{r.DisplayName}: {r.VoteLabel}").ToList();
            // Example: "repo  ·  feature → main  ·  active (draft)  ·  by Name", with votes on a
            // new line joined by "  ·  ".
            var meta = $"{pr.RepositoryName}  ·  {pr.SourceBranch} → {pr.TargetBranch}  ·  {pr.Status}" +
                       (pr.IsDraft ? " (draft)" : "") + $"  ·  by {pr.CreatedBy?.DisplayName}" +
                       (votes.Count > 0 ? "\n" + string.Join("  ·  ", votes) : "");

            var open = new Button { Content = "Open", Padding = new Thickness(10, 4), VerticalAlignment = Avalonia.Layout.VerticalAlignment.Center };
            // The URL is built once per row, before any click, from the configured org URL and the
            // PR's project, repository and id.
            var url = AdoUrls.PullRequest(session.Config.OrgUrl, pr.ProjectName, pr.RepositoryName, pr.PullRequestId);
            open.Click += async (_, _) =>
            {
                // The launcher comes from the dialog's own top level; if none is found the click
                // does nothing.
                var launcher = TopLevel.GetTopLevel(dlg)?.Launcher;
                if (launcher is not null) await launcher.LaunchUriAsync(new System.Uri(url));
            };

            var row = new StackPanel { Spacing = 2 };
            row.Children.Add(Ui.H($"!{pr.PullRequestId}  {pr.Title}", 13));
            row.Children.Add(Ui.Muted(meta));

            var inner = new DockPanel();
            DockPanel.SetDock(open, Dock.Right);
            inner.Children.Add(open);
            inner.Children.Add(row);
            list.Children.Add(Ui.Card(inner));
        }

        var close = new Button { Content = "Close", Padding = new Thickness(14, 6), IsCancel = true, HorizontalAlignment = Avalonia.Layout.HorizontalAlignment.Right, Margin = new Thickness(0, 12, 0, 0) };
        close.Click += (_, _) => dlg.Close();

        var root = new DockPanel { Margin = new Thickness(16) };
        // Close is docked first so it keeps its place at the bottom and the scroll viewer fills
        // the rest.
        DockPanel.SetDock(close, Dock.Bottom);
        root.Children.Add(close);
        root.Children.Add(new ScrollViewer { Content = list });
        dlg.Content = Zoom.Wrap(root);

        if (owner is not null) await dlg.ShowDialog(owner);
        else dlg.Show();
    }
}
