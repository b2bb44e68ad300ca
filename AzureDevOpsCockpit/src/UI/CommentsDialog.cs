/*
 * Shows a work item's comments in a window. ShowAsync fetches them first; if that fails, it
 * reports the error in a message box and opens no window. Otherwise it builds one card per
 * comment, with the author, the local time and the rendered HTML, in a scrolling list above a
 * Close button.
 */
using AzureDevOpsCockpit.Api.Models;
using AzureDevOpsCockpit.UI.Controls;
using AzureDevOpsCockpit.UI.Theme;

namespace AzureDevOpsCockpit.UI;

/// <summary>Read-only list of a work item's comments, oldest first, each with its author, local
/// time and HTML text.</summary>
public sealed class CommentsDialog : Window
{
    /// <summary>
    /// The constructor is private, so the dialog is only built through ShowAsync, after its
    /// comments have loaded.
    /// </summary>
    private CommentsDialog() { }

    public static async Task ShowAsync(Window? owner, AppSession session, AdoWorkItem item)
    {
        List<AdoComment> comments;
        // The client asks Azure DevOps for ascending order, so the list arrives oldest first.
        try { comments = await session.Client.GetWorkItemCommentsAsync(session.Config.OrgUrl, item.Project, item.Id); }
        catch (System.Exception ex) { await MessageBoxWindow.Show(owner, "Load failed", ex.Message); return; }

        var dlg = new CommentsDialog
        {
            Title = $"Comments — #{item.Id} {item.Title}",
            Icon = Icons.App,
            Width = 680, Height = 480, MinWidth = 480, MinHeight = 280,
            WindowStartupLocation = owner is null ? WindowStartupLocation.CenterScreen : WindowStartupLocation.CenterOwner
        };
        Ui.Dyn(dlg, Window.BackgroundProperty, GithubTheme.Canvas);

        var list = new StackPanel { Spacing = 10 };
        // An empty list gets a muted note instead of a blank pane.
        if (comments.Count == 0)
            list.Children.Add(Ui.Muted("No comments on this work item."));

        foreach (var c in comments)
        {
            var row = new StackPanel { Spacing = 4 };
            row.Children.Add(Ui.H(c.AuthorName, 13));
            row.Children.Add(Ui.Muted(c.CreatedDate.ToLocalTime().ToString("yyyy-MM-dd HH:mm")));
            row.Children.Add(HtmlView.Render(c.Text));
            list.Children.Add(Ui.Card(row));
        }

        var close = new Button { Content = "Close", Padding = new Thickness(14, 6), IsCancel = true, HorizontalAlignment = Avalonia.Layout.HorizontalAlignment.Right, Margin = new Thickness(0, 12, 0, 0) };
        close.Click += (_, _) => dlg.Close();

        var root = new DockPanel { Margin = new Thickness(16) };
        // The button is docked and added before the ScrollViewer, because DockPanel's last child
        // fills the space that is left.
        DockPanel.SetDock(close, Dock.Bottom);
        root.Children.Add(close);
        root.Children.Add(new ScrollViewer { Content = list });
        dlg.Content = Zoom.Wrap(root);

        // Without an owner, Show returns at once, so the task completes while the dialog is still
        // open.
        if (owner is not null) await dlg.ShowDialog(owner);
        else dlg.Show();
    }
}
