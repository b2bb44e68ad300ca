/*
 * Loads one work item and its direct children, then shows them in a read-only window. ShowAsync
 * builds the window only after both fetches succeed; a null item or any exception from either
 * request ends in a message box and no window. The summary, HTML sections and a row per child go
 * into a scrolling panel. The Open and Open in browser buttons build work item URLs and pass them
 * to the window's launcher. With an owner the call awaits the modal window's close; without one it
 * returns once the window is shown.
 */
using Avalonia.Controls;
using Avalonia.Interactivity;
using Avalonia.Layout;
using AzureDevOpsCockpit.Api.Models;
using AzureDevOpsCockpit.UI.Controls;
using AzureDevOpsCockpit.UI.Theme;
using static AzureDevOpsCockpit.UI.Theme.Ui;

namespace AzureDevOpsCockpit.UI;

/// Read-only window: work item summary, HTML description and acceptance
/// criteria, a list of child items with open buttons, and an explicit
/// Open-in-browser action.
public sealed class WorkItemDetailsDialog : Window
{
    // Only ShowAsync (below) constructs one.
    private WorkItemDetailsDialog() { }

    public static async Task ShowAsync(Window? owner, AppSession session, int workItemId)
    {
        // Assigned inside the try; both failure paths return, so it is always set where it is read
        // below.
        AdoWorkItem item;
        var children = new List<AdoWorkItem>();
        try
        {
            item = await session.Client.GetWorkItemAsync(session.Config.OrgUrl, workItemId, true);
            if (item == null)
            {
                await MessageBoxWindow.Show(owner, "Not found", $"Work item #{workItemId} no longer exists."); return;
            }
            // The second request runs only when the item lists child ids. Otherwise children stays
            // empty and the Children heading is left out.
            if (item.ChildIds.Count > 0)
                children = await session.Client.GetWorkItemsByIdsAsync(session.Config.OrgUrl, item.ChildIds, false);
        }
        catch (Exception ex)
        {
            await MessageBoxWindow.Show(owner, "Load failed", ex.Message); return;
        }

        var dlg = new WorkItemDetailsDialog
        {
            Title = $"#{item.Id}  {item.Title}",
            Icon = Icons.App,
            Width = 760, Height = 640, MinWidth = 520, MinHeight = 400,
            WindowStartupLocation = owner == null ? WindowStartupLocation.CenterScreen : WindowStartupLocation.CenterOwner,
        };
        Ui.Dyn(dlg, BackgroundProperty, GithubTheme.Canvas);

        // Type, state and project always appear; the other parts appear only when present. Points
        // use "0.##": 3 shows as "3 pts", 2.5 as "2.5 pts", 1.333 as "1.33 pts".
        var meta = new List<string> { item.Type + " · " + item.State, "Project: " + item.Project };
        if (!string.IsNullOrWhiteSpace(item.AssignedTo)) meta.Add("Assigned: " + item.AssignedTo);
        if (item.StoryPoints is double pts) meta.Add($"{pts:0.##} pts");
        if (!string.IsNullOrWhiteSpace(item.Tags)) meta.Add("Tags: " + item.Tags);
        if (item.ParentId is int par) meta.Add($"Parent: #{par}");

        var content = new StackPanel { Spacing = 12 };
        content.Children.Add(H($"#{item.Id}  {item.Title}", 16));
        content.Children.Add(Muted(string.Join("  ·  ", meta)));
        content.Children.Add(Section("Description", item.Description));
        content.Children.Add(Section("Acceptance criteria", item.AcceptanceCriteria));
        if (children.Count > 0)
        {
            content.Children.Add(H($"Children ({children.Count})"));
            foreach (var c in children)
            {
                var open = new Button { Content = "Open", Padding = new Avalonia.Thickness(8, 2) };
                var url = AdoUrls.WorkItem(session.Config.OrgUrl, item.Project, c.Id);
                // When the window has no top level or launcher, the click does nothing.
                open.Click += async (_, _) => { if (TopLevel.GetTopLevel(dlg)?.Launcher is { } l) await l.LaunchUriAsync(new Uri(url)); };
                // Points are appended only when the child has them; the label is centered
                // vertically against the Open button.
                var label = Muted($"#{c.Id}  {c.Title}  [{c.Type} · {c.State}]" + (c.StoryPoints is double cp ? $"  {cp:0.##} pts" : ""));
                label.VerticalAlignment = VerticalAlignment.Center;
                content.Children.Add(new StackPanel
                {
                    Orientation = Orientation.Horizontal,
                    Spacing = 8,
                    Children =
                    {
                        open,
                        label,
                    },
                });
            }
        }

        var openBtn = Primary("Open in browser");
        openBtn.Click += async (_, _) =>
        {
            var url = AdoUrls.WorkItem(session.Config.OrgUrl, item.Project, item.Id);
            if (TopLevel.GetTopLevel(dlg)?.Launcher is { } l) await l.LaunchUriAsync(new Uri(url));
        };
        var closeBtn = new Button { Content = "Close", Padding = new Avalonia.Thickness(14, 6), IsCancel = true };
        closeBtn.Click += (_, _) => dlg.Close();

        var footer = new DockPanel { Margin = new Avalonia.Thickness(16) };
        var buttons = new StackPanel
        {
            Orientation = Orientation.Horizontal,
            Spacing = 8,
            HorizontalAlignment = HorizontalAlignment.Right,
            Margin = new Avalonia.Thickness(0, 12, 0, 0),
            Children = { closeBtn, openBtn },
        };
        // The button row is added before the ScrollViewer. The ScrollViewer, as the last child,
        // then fills the remaining space, and the buttons stay at the bottom.
        DockPanel.SetDock(buttons, Dock.Bottom);
        footer.Children.Add(buttons);
        footer.Children.Add(new ScrollViewer { Content = content });

        dlg.Content = Zoom.Wrap(footer);
        if (owner != null) await dlg.ShowDialog(owner); else dlg.Show();
    }

    /// <summary>
    /// Puts a heading over the HTML that HtmlView renders. This is used for both the description
    /// and the acceptance criteria, either of which may be null.
    /// </summary>
    private static Control Section(string title, string? html)
    {
        var p = new StackPanel { Spacing = 4 };
        p.Children.Add(H(title));
        p.Children.Add(HtmlView.Render(html));
        return p;
    }
}
