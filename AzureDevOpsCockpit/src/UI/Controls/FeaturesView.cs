/*
 * Fetches Feature work items from Azure DevOps for one project or all projects, then filters and
 * lists them in a read-only grid. The constructor builds the layout and starts loading the project
 * list in the background. The Pull button sends a server query built from the project, tags and
 * title text, and keeps the full result in _all. ApplyFilter narrows _all locally by the checked
 * states and the search text, then refills the row collection the grid is bound to. A double-click
 * or the footer buttons act on the selected row, either opening a details dialog or the item's web
 * page.
 */
using AzureDevOpsCockpit.Api.Models;
using AzureDevOpsCockpit.UI.Theme;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Input;
using Avalonia.Layout;
using System.Collections.ObjectModel;

namespace AzureDevOpsCockpit.UI.Controls;

/// <summary>Pull + browse ADO <b>Features</b> across projects.</summary>
public sealed class FeaturesView : UserControl
{
    private readonly AppSession _session;
    private readonly ComboBox _projectCombo = new() { MinWidth = 200, HorizontalAlignment = HorizontalAlignment.Stretch };
    private readonly CheckDropDown<string> _statesDropdown = new("All states");
    private readonly TextBox _tagsBox = new() { PlaceholderText = "Tags (comma-separated)" };
    private readonly TextBox _searchBox = new() { PlaceholderText = "Title contains…" };
    private readonly Button _pullButton = Ui.Primary("Pull features");
    private readonly TextBlock _status = Ui.Muted("Pick a scope and pull.");
    private readonly DataGrid _grid = new() { AutoGenerateColumns = false, IsReadOnly = true, CanUserResizeColumns = true, MinHeight = 200 };
    /// <summary>
    /// This is the grid's ItemsSource, so it is cleared and refilled in place rather than replaced;
    /// the grid follows through collection change notifications.
    /// </summary>
    private readonly ObservableCollection<FeatureRow> _rows = new();
    /// <summary>
    /// Holds the last unfiltered pull result. PullAsync replaces it and ApplyFilter reads it. It
    /// stays empty until the first successful pull.
    /// </summary>
    private List<AdoWorkItem> _all = new();

    /// <summary>
    /// Read-only adapter whose property names match the column bindings in Build. It keeps the
    /// source Item for the open and details actions.
    /// </summary>
    public sealed class FeatureRow
    {
        public FeatureRow(AdoWorkItem item) => Item = item;
        public AdoWorkItem Item { get; }
        public int Id => Item.Id;
        public string Title => Item.Title;
        public string State => Item.State;
        public string Project => Item.Project;
        public string Area => Item.AreaPath;
        public string Tags => Item.Tags;
        /// <summary>
        /// Converts to local time as, for example, "2024-03-05 14:07". A null ChangedDate gives an
        /// empty cell.
        /// </summary>
        public string Changed => Item.ChangedDate?.ToLocalTime().ToString("yyyy-MM-dd HH:mm") ?? "";
    }

    public FeaturesView(AppSession session)
    {
        _session = session;
        Build();
        // Not awaited. LoadProjectsAsync catches its own errors and reports them in the status
        // line.
        _ = LoadProjectsAsync();
    }

    /// <summary>
    /// Null while the view is not attached to a Window. It is passed as the owner of message and
    /// details dialogs.
    /// </summary>
    private Window? Owner => TopLevel.GetTopLevel(this) as Window;

    private void Build()
    {
        _grid.Columns.Add(new DataGridTextColumn { Header = "Id", Binding = new Avalonia.Data.Binding("Id"), Width = new DataGridLength(70) });
        _grid.Columns.Add(new DataGridTextColumn { Header = "Title", Binding = new Avalonia.Data.Binding("Title"), Width = new DataGridLength(1, DataGridLengthUnitType.Star) });
        _grid.Columns.Add(new DataGridTextColumn { Header = "State", Binding = new Avalonia.Data.Binding("State"), Width = new DataGridLength(100) });
        _grid.Columns.Add(new DataGridTextColumn { Header = "Project", Binding = new Avalonia.Data.Binding("Project"), Width = new DataGridLength(130) });
        _grid.Columns.Add(new DataGridTextColumn { Header = "Area", Binding = new Avalonia.Data.Binding("Area"), Width = new DataGridLength(140) });
        _grid.Columns.Add(new DataGridTextColumn { Header = "Tags", Binding = new Avalonia.Data.Binding("Tags"), Width = new DataGridLength(160) });
        _grid.Columns.Add(new DataGridTextColumn { Header = "Changed", Binding = new Avalonia.Data.Binding("Changed"), Width = new DataGridLength(120) });
        _grid.ItemsSource = _rows;
        Ui.Dyn(_grid, BackgroundProperty, GithubTheme.Surface);

        // The search box re-filters locally on every key release without a new pull. The tags box
        // has no handler, so tag edits only take effect on the next pull.
        _grid.DoubleTapped += async (_, _) => await ShowDetailsAsync();
        _pullButton.Click += async (_, _) => await PullAsync();
        _statesDropdown.SelectionChanged += ApplyFilter;
        _searchBox.KeyUp += (_, _) => ApplyFilter();

        var openButton = new Button { Content = "Open in browser", Padding = new Avalonia.Thickness(12, 6) };
        openButton.Click += async (_, _) => await OpenSelectedAsync();
        var detailsButton = new Button { Content = "Details…", Padding = new Avalonia.Thickness(12, 6) };
        detailsButton.Click += async (_, _) => await ShowDetailsAsync();

        var toolbar = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 12 };
        toolbar.Children.Add(Field("Project", _projectCombo));
        toolbar.Children.Add(Field("States", _statesDropdown));
        toolbar.Children.Add(Field("Tags", WithWidth(_tagsBox, 180)));
        toolbar.Children.Add(Field("Search", WithWidth(_searchBox, 200)));
        // The blank muted label lines the button up with the labelled fields beside it.
        toolbar.Children.Add(new StackPanel { Spacing = 4, Children = { Ui.Muted(" "), _pullButton } });

        _status.VerticalAlignment = VerticalAlignment.Bottom;
        _status.Margin = new Avalonia.Thickness(12, 0, 0, 6);
        var controlRow = new DockPanel();
        DockPanel.SetDock(toolbar, Dock.Left);
        controlRow.Children.Add(toolbar);
        // Added last, so with the DockPanel's default last-child fill the status takes the width
        // left after the left-docked toolbar.
        controlRow.Children.Add(_status);

        var footer = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 8 };
        footer.Children.Add(detailsButton);
        footer.Children.Add(openButton);
        footer.Children.Add(Ui.Muted("Double-click a row for details.  Use the Story Generator tab (or an agent) to break a Feature into stories."));
        foreach (var c in footer.Children) if (c is TextBlock tb) tb.VerticalAlignment = VerticalAlignment.Center;

        var stack = new DockPanel { Margin = new Avalonia.Thickness(10) };
        var controlBar = Ui.Card(controlRow);
        var footerBar = Ui.Card(footer);
        DockPanel.SetDock(controlBar, Dock.Top);
        DockPanel.SetDock(footerBar, Dock.Bottom);
        controlBar.Margin = new Avalonia.Thickness(0, 0, 0, 8);
        footerBar.Margin = new Avalonia.Thickness(0, 8, 0, 0);
        stack.Children.Add(controlBar);
        stack.Children.Add(footerBar);
        // The grid card is the last child, so it fills the space between the top and bottom bars.
        stack.Children.Add(Ui.Card(_grid));
        Content = stack;
    }

    private static Control Field(string label, Control content)
        => new StackPanel { Spacing = 4, Children = { Ui.Muted(label), content } };

    private static Control WithWidth(Control c, double w) { c.Width = w; return c; }

    private async Task LoadProjectsAsync()
    {
        try
        {
            var projects = await _session.Client.GetProjectsAsync(_session.Config.OrgUrl);
            // "All projects" always sits at index 0. PullAsync compares against that exact string
            // to mean no project filter.
            _projectCombo.Items.Clear();
            _projectCombo.Items.Add("All projects");
            foreach (var p in projects) _projectCombo.Items.Add(p.Name);
            // prefer the configured project, otherwise "All projects"
            var preferred = _session.Config.Project;
            // The configured project is chosen only if a loaded project has exactly that name;
            // otherwise the "All projects" entry is selected.
            _projectCombo.SelectedItem = !string.IsNullOrWhiteSpace(preferred) && projects.Any(p => p.Name == preferred)
                ? preferred
                : _projectCombo.Items[0];
        }
        catch (Exception ex) { _status.Text = "Could not load projects: " + ex.Message; }
    }

    private async Task PullAsync()
    {
        var project = _projectCombo.SelectedItem as string;
        // " ui, ,backend " becomes ["ui", "backend"]. Empty or null text gives an empty array.
        var tagsAny = (_tagsBox.Text ?? "").Split(',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries);
        // Disabling the button stops overlapping pulls. The finally block turns it back on whether
        // the pull succeeds or fails.
        _pullButton.IsEnabled = false; _status.Text = "Pulling features…";
        try
        {
            var q = new WorkItemQuery
            {
                OrgUrl = _session.Config.OrgUrl,
                Project = project == "All projects" ? "" : project ?? "",
                Types = new[] { "Feature" },
                AnyAssignee = true,          // features are not necessarily assigned to you
                IncludeDetailFields = true,
                TagsAny = tagsAny,
                TitleContains = string.IsNullOrWhiteSpace(_searchBox.Text) ? null : _searchBox.Text!.Trim()
            };
            var items = await _session.Client.GetWorkItemsAsync(q);
            _all = items;

            // Checked states are captured before SetItems rebuilds the list, so they survive a
            // pull. The list is rebuilt from the new results, de-duplicated and sorted
            // case-insensitively. A checked state missing from the new results disappears.
            var picked = _statesDropdown.SelectedValues.ToHashSet(StringComparer.OrdinalIgnoreCase);
            var states = _all.Select(f => f.State).Distinct(StringComparer.OrdinalIgnoreCase).OrderBy(s => s, StringComparer.OrdinalIgnoreCase);
            _statesDropdown.SetItems(states.Select(s => (s, s, picked.Contains(s))));
            ApplyFilter();
        }
        catch (Exception ex) { _status.Text = "Pull failed."; await MessageBoxWindow.Show(Owner, "Pull failed", ex.Message, MessageButtons.Ok); }
        finally { _pullButton.IsEnabled = true; }
    }

    private void ApplyFilter()
    {
        var states = _statesDropdown.SelectedValues.ToHashSet(StringComparer.OrdinalIgnoreCase);
        var search = (_searchBox.Text ?? "").Trim();
        // An empty state set means no state filter. For example, states {Active} with search
        // "login" keep only Active items whose title contains "login" in any case.
        var filtered = _all
            .Where(f => states.Count == 0 || states.Contains(f.State))
            .Where(f => search.Length == 0 || f.Title.Contains(search, StringComparison.OrdinalIgnoreCase))
            .ToList();
        _rows.Clear();
        foreach (var f in filtered) _rows.Add(new FeatureRow(f));
        // For example, 10 pulled items with 3 passing the filter shows "3 of 10 feature(s)."
        _status.Text = $"{filtered.Count} of {_all.Count} feature(s).";
    }

    private async Task OpenSelectedAsync()
    {
        // Does nothing when no row is selected.
        if (_grid.SelectedItem is not FeatureRow row) return;
        var url = AdoUrls.WorkItem(_session.Config.OrgUrl, row.Item.Project, row.Item.Id);
        // If the view has no top level or no launcher, nothing is opened.
        if (TopLevel.GetTopLevel(this)?.Launcher is { } launcher) await launcher.LaunchUriAsync(new Uri(url));
    }

    private async Task ShowDetailsAsync()
    {
        if (_grid.SelectedItem is not FeatureRow row) return;
        // The dialog receives only the id and the session, not the row's data.
        await WorkItemDetailsDialog.ShowAsync(Owner, _session, row.Item.Id);
    }
}
