/*
 * Builds a team's KPI report for one sprint or one calendar quarter. The combos cascade: loading
 * projects selects one, which loads its teams and selects the first, which loads that team's
 * sprints and turns them into periods with the current one selected. Pull fetches the work items
 * of the chosen period's iteration paths into _rows, each starting in the bucket the config gives
 * its state, and the Bucket column lets the operator change that bucket in place. The summary and
 * the export both rebuild the report from the rows as they stand, and the export's file extension
 * picks the exporter.
 */
using AzureDevOpsCockpit.Api.Models;
using AzureDevOpsCockpit.Reports;
using AzureDevOpsCockpit.Reports.Export;
using AzureDevOpsCockpit.UI.Theme;
using Avalonia.Controls.Templates;
using Avalonia.Data;
using Avalonia.Layout;
using Avalonia.Platform.Storage;
using System.Collections.ObjectModel;

namespace AzureDevOpsCockpit.UI.Controls;

/// <summary>
/// KPI report of one team over one sprint or one calendar quarter: pull the items, let the operator
/// move any of them to another bucket, export the figures.
/// </summary>
public sealed class ReportBuilderView : UserControl
{
    /// <summary>
    /// One shared array feeds every row's Bucket combo; its order is the order of the drop-down,
    /// and Label gives each value its text.
    /// </summary>
    private static readonly Bucket[] BucketValues = { Bucket.Achieved, Bucket.NotAchieved, Bucket.NotCounted };

    private readonly AppSession _session;
    private readonly ReportMode _mode;
    private readonly ComboBox _projectCombo = new() { MinWidth = 180 };
    private readonly ComboBox _teamCombo = new() { MinWidth = 180 };
    private readonly ComboBox _periodCombo = new() { MinWidth = 160 };
    private readonly TextBox _titleBox = new() { PlaceholderText = "Report title (optional)", Width = 220 };
    private readonly Button _pullButton = Ui.Primary("Pull items");
    private readonly Button _exportButton = new() { Content = "Export…", Padding = new Avalonia.Thickness(12, 6), IsEnabled = false };
    private readonly TextBlock _status = Ui.Muted("Pick a scope and pull.");
    private readonly TextBlock _summary = Ui.Muted("");
    private readonly DataGrid _grid = new() { AutoGenerateColumns = false, IsReadOnly = true, CanUserResizeColumns = true, MinHeight = 200 };
    private readonly ObservableCollection<WorkItemRow> _rows = new();
    /// <summary>
    /// Kept index-aligned with _periodCombo's items: LoadPeriodsAsync fills both from the same
    /// list, and PullAsync reads the entry at SelectedIndex after checking it against Count.
    /// </summary>
    private List<(string Label, List<AdoSprint> Sprints)> _periods = new();
    /// <summary>Fixed at pull time, so the export names the scope of the rows, not of the combos.</summary>
    private string _filterSummary = "";

    public ReportBuilderView(AppSession session, ReportMode mode)
    {
        _session = session;
        _mode = mode;
        Build();
        // Fire-and-forget: LoadProjectsAsync reports its own errors in the status line.
        _ = LoadProjectsAsync();
    }

    /// <summary>
    /// Names the report kind passed to ReportBuilder.Build, and is the export's suggested file name
    /// when the title box is blank.
    /// </summary>
    private string Feature => _mode == ReportMode.Sprint ? "Sprint KPIs" : "Quarter KPIs";

    private Window? Owner => TopLevel.GetTopLevel(this) as Window;

    private void Build()
    {
        // Columns bind WorkItemRow properties by name in strings, so renaming a property leaves
        // its column empty rather than breaking the build.
        _grid.Columns.Add(new DataGridTextColumn { Header = "Member", Binding = new Binding("AssignedTo"), Width = new DataGridLength(150) });
        _grid.Columns.Add(new DataGridTextColumn { Header = "Id", Binding = new Binding("Id"), Width = new DataGridLength(70) });
        _grid.Columns.Add(new DataGridTextColumn { Header = "Type", Binding = new Binding("Type"), Width = new DataGridLength(100) });
        _grid.Columns.Add(new DataGridTextColumn { Header = "Title", Binding = new Binding("Title"), Width = new DataGridLength(1, DataGridLengthUnitType.Star) });
        _grid.Columns.Add(new DataGridTextColumn { Header = "State", Binding = new Binding("State"), Width = new DataGridLength(110) });
        _grid.Columns.Add(new DataGridTextColumn { Header = "Pts", Binding = new Binding("PointsDisplay"), Width = new DataGridLength(90) });
        _grid.Columns.Add(new DataGridTemplateColumn
        {
            Header = "Bucket",
            Width = new DataGridLength(160),
            CellTemplate = new FuncDataTemplate<WorkItemRow>((_, _) =>
            {
                var combo = new ComboBox
                {
                    ItemsSource = BucketValues,
                    MinWidth = 145,
                    ItemTemplate = new FuncDataTemplate<Bucket>((b, _) => new TextBlock { Text = Label(b) }, supportsRecycling: false),
                };
                // TwoWay writes the picked bucket straight into the row's SelectedBucket, which
                // BuildReport reads for both the summary and the export.
                combo.Bind(ComboBox.SelectedItemProperty, new Binding(nameof(WorkItemRow.SelectedBucket)) { Mode = BindingMode.TwoWay });
                return combo;
            }, supportsRecycling: false),
        });
        _grid.ItemsSource = _rows;
        Ui.Dyn(_grid, BackgroundProperty, GithubTheme.Surface);

        // A project change reloads the teams; LoadTeamsAsync then sets SelectedIndex to 0, which
        // fires the team handler and reloads the periods.
        _projectCombo.SelectionChanged += async (_, _) => await LoadTeamsAsync();
        _teamCombo.SelectionChanged += async (_, _) => await LoadPeriodsAsync();
        // Pull and export run from async lambdas; both methods catch their own exceptions and
        // report them in the status line and a message box.
        _pullButton.Click += async (_, _) => await PullAsync();
        _exportButton.Click += async (_, _) => await ExportAsync();

        var toolbar = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 12 };
        toolbar.Children.Add(Field("Project", _projectCombo));
        toolbar.Children.Add(Field("Team", _teamCombo));
        toolbar.Children.Add(Field(_mode == ReportMode.Sprint ? "Sprint" : "Quarter", _periodCombo));
        toolbar.Children.Add(Field("Title", _titleBox));
        toolbar.Children.Add(new StackPanel { Spacing = 4, Children = { Ui.Muted(" "), _pullButton } });

        _status.VerticalAlignment = VerticalAlignment.Bottom;
        _status.Margin = new Avalonia.Thickness(12, 0, 0, 6);
        var controlRow = new DockPanel();
        DockPanel.SetDock(toolbar, Dock.Left);
        controlRow.Children.Add(toolbar);
        controlRow.Children.Add(_status);

        var footer = new DockPanel();
        DockPanel.SetDock(_exportButton, Dock.Right);
        _exportButton.VerticalAlignment = VerticalAlignment.Top;
        footer.Children.Add(_exportButton);
        footer.Children.Add(_summary);

        var page = new DockPanel { Margin = new Avalonia.Thickness(10) };
        var controlBar = Ui.Card(controlRow);
        var footerBar = Ui.Card(footer);
        DockPanel.SetDock(controlBar, Dock.Top);
        DockPanel.SetDock(footerBar, Dock.Bottom);
        controlBar.Margin = new Avalonia.Thickness(0, 0, 0, 8);
        footerBar.Margin = new Avalonia.Thickness(0, 8, 0, 0);
        page.Children.Add(controlBar);
        page.Children.Add(footerBar);
        // Added last so the DockPanel gives the grid the space between the bars.
        page.Children.Add(Ui.Card(_grid));
        Content = page;
    }

    private static Control Field(string label, Control content)
        => new StackPanel { Spacing = 4, Children = { Ui.Muted(label), content } };

    private static string Label(Bucket b) => b switch { Bucket.Achieved => "Achieved", Bucket.NotAchieved => "Not achieved", _ => "Not counted" };

    private async Task LoadProjectsAsync()
    {
        try
        {
            var projects = await _session.Client.GetProjectsAsync(_session.Config.OrgUrl);
            _projectCombo.Items.Clear();
            foreach (var p in projects) _projectCombo.Items.Add(p.Name);
            // A team belongs to one project, so there is no "All projects" entry to fall back to.
            var preferred = _session.Config.Project;
            // Falls back to the first project when the configured one is absent, and to null when
            // the list is empty; setting SelectedItem raises SelectionChanged, which starts
            // LoadTeamsAsync.
            _projectCombo.SelectedItem = projects.Any(p => p.Name == preferred) ? preferred : projects.FirstOrDefault()?.Name;
        }
        catch (Exception ex) { _status.Text = "Could not load projects: " + ex.Message; }
    }

    private async Task LoadTeamsAsync()
    {
        _teamCombo.Items.Clear();
        // With no project selected, the team list stays empty.
        if (_projectCombo.SelectedItem is not string project) return;
        try
        {
            var teams = await _session.Client.GetTeamsAsync(_session.Config.OrgUrl, project);
            foreach (var t in teams) _teamCombo.Items.Add(t.Name);
            if (_teamCombo.Items.Count > 0) _teamCombo.SelectedIndex = 0;
        }
        catch (Exception ex) { _status.Text = "Could not load teams: " + ex.Message; }
    }

    private async Task LoadPeriodsAsync()
    {
        _periodCombo.Items.Clear();
        // Reset before the await, so a pull started meanwhile, or after a failed load, finds no
        // period rather than one belonging to the previous team.
        _periods = new();
        if (_projectCombo.SelectedItem is not string project || _teamCombo.SelectedItem is not string team) return;
        try
        {
            var sprints = await _session.Client.GetSprintsAsync(_session.Config.OrgUrl, project, team);
            _periods = Periods(_mode, sprints, DateTime.Today);
            foreach (var p in _periods) _periodCombo.Items.Add(p.Label);
            if (_periods.Count > 0) _periodCombo.SelectedIndex = 0;
        }
        catch (Exception ex) { _status.Text = "Could not load sprints: " + ex.Message; }
    }

    /// <summary>
    /// The choices of the period combo, the current one first: in Sprint mode each sprint; in
    /// Quarter mode each calendar quarter in which one of the sprints finishes, taking those sprints.
    /// </summary>
    internal static List<(string Label, List<AdoSprint> Sprints)> Periods(ReportMode mode, IEnumerable<AdoSprint> sprints, DateTime today)
    {
        // Sprint mode: ordering by the bool puts the sprint whose TimeFrame is current first (true
        // sorts after false, so descending leads with it), then the rest with the newest start
        // first; each sprint is a period of its own.
        if (mode == ReportMode.Sprint)
            return sprints.OrderByDescending(s => s.TimeFrame == "current").ThenByDescending(s => s.StartDate)
                          .Select(s => (s.Name, new List<AdoSprint> { s })).ToList();
        // The quarter key is year*10 + quarter: a finish in August gives (8-1)/3+1 = 3, so the key
        // is year*10+3, which the label turns back into Q3 and the year with %10 and /10. Keys
        // sort by time because the quarter digit never exceeds 4.
        static int Quarter(DateTime d) => d.Year * 10 + (d.Month - 1) / 3 + 1;
        var current = Quarter(today);
        // Sprints without a finish date drop out, and a sprint counts in the quarter it finishes
        // in, even when it started in the one before; the current quarter leads only if some
        // sprint finishes in it.
        return sprints.Where(s => s.FinishDate.HasValue)
                      .GroupBy(s => Quarter(s.FinishDate!.Value))
                      .OrderByDescending(g => g.Key == current).ThenByDescending(g => g.Key)
                      .Select(g => ($"Q{g.Key % 10} {g.Key / 10}", g.OrderBy(s => s.FinishDate).ToList())).ToList();
    }

    private async Task PullAsync()
    {
        var index = _periodCombo.SelectedIndex;
        // Without a sprint the query would have no iteration clause and pull every item.
        if (_projectCombo.SelectedItem is not string project || _teamCombo.SelectedItem is not string team
            || index < 0 || index >= _periods.Count)
        {
            _status.Text = _mode == ReportMode.Sprint ? "Pick a sprint." : "Pick a quarter.";
            return;
        }
        var (label, sprints) = _periods[index];
        // The button stays disabled while the query runs, so a second click cannot start an
        // overlapping pull; finally re-enables it on every path.
        _pullButton.IsEnabled = false; _status.Text = "Pulling…";
        try
        {
            // AnyAssignee takes every member's items; the iteration paths are those of the chosen
            // period's sprints, one for a sprint and several for a quarter.
            var items = await _session.Client.GetWorkItemsAsync(new WorkItemQuery
            {
                OrgUrl = _session.Config.OrgUrl,
                Project = project,
                Types = _session.Config.Types,
                AnyAssignee = true,
                IterationPaths = sprints.Select(s => s.Path).ToList(),
            });
            // Rows are replaced only after the query succeeds, so a failed pull keeps the previous
            // rows and their filter summary.
            _rows.Clear();
            // Sorted by member ignoring case, with blank assignees as (unassigned), then by id;
            // '(' comes before letters and digits in ordinal order, so unassigned items come
            // first.
            foreach (var it in items.OrderBy(i => string.IsNullOrWhiteSpace(i.AssignedTo) ? "(unassigned)" : i.AssignedTo, StringComparer.OrdinalIgnoreCase).ThenBy(i => i.Id))
            {
                // Each row starts in the bucket the config maps its state to; BucketChanged
                // refreshes the summary when the operator moves it.
                var row = new WorkItemRow(it, _session.Config.BucketFor(it.State));
                row.BucketChanged += UpdateSummary;
                _rows.Add(row);
            }
            _filterSummary = _mode == ReportMode.Sprint
                ? $"Project: {project} · Team: {team} · Sprint: {label}"
                : $"Project: {project} · Team: {team} · Quarter: {label} ({string.Join(", ", sprints.Select(s => s.Name))})";
            UpdateSummary();
            _exportButton.IsEnabled = _rows.Count > 0;
            _status.Text = $"{items.Count} work item(s).";
        }
        catch (Exception ex) { _status.Text = "Pull failed."; await MessageBoxWindow.Show(Owner, "Pull failed", ex.Message, MessageButtons.Ok); }
        finally { _pullButton.IsEnabled = true; }
    }

    /// <summary>
    /// Rebuilds the whole report on each change and shows one line per member.
    /// </summary>
    private void UpdateSummary()
        => _summary.Text = string.Join("\n", BuildReport().Members.Select(m => $"{m.MemberName}: {m.Summary}"));

    /// <summary>The report of the rows as they stand, with the buckets the operator chose.</summary>
    internal FinalReport BuildReport()
        => ReportBuilder.Build(_rows.Select(r => new ReportItem { Item = r.Item, Bucket = r.SelectedBucket }),
            (_titleBox.Text ?? "").Trim(), Feature, _filterSummary, _session.Auth.SignedInAccount ?? "");

    private async Task ExportAsync()
    {
        // Without a top level's storage provider there is no picker, and the export silently does
        // nothing.
        if (TopLevel.GetTopLevel(this)?.StorageProvider is not { } storage) return;
        try
        {
            var result = await storage.SaveFilePickerWithResultAsync(new FilePickerSaveOptions
            {
                Title = "Export report",
                SuggestedFileName = string.IsNullOrWhiteSpace(_titleBox.Text) ? Feature : _titleBox.Text.Trim(),
                FileTypeChoices = ReportExporters.All.Select(e => new FilePickerFileType(e.Description) { Patterns = new[] { "*." + e.Extension } }).ToList(),
            });
            // A cancelled picker, or a file with no local path, ends the export without a message.
            if (result.File?.TryGetLocalPath() is not { } path) return;
            // Some pickers (the managed one on Linux) return the name as typed, without the chosen
            // type's extension, which picks the exporter.
            if (!Path.HasExtension(path) && result.SelectedFileType?.Patterns?.FirstOrDefault() is { } pattern)
                path += pattern.TrimStart('*');
            // The final extension picks the exporter, and the report is rebuilt here so it carries
            // the buckets and title as they stand now.
            ReportExporters.ForExtension(Path.GetExtension(path)).Export(BuildReport(), path);
            _status.Text = "Exported to " + path;
        }
        catch (Exception ex) { _status.Text = "Export failed."; await MessageBoxWindow.Show(Owner, "Export failed", ex.Message, MessageButtons.Ok); }
    }
}
