namespace AzureDevOpsCockpit.UI.Controls;

using System.Collections.ObjectModel;
using AzureDevOpsCockpit.Stories;
using AzureDevOpsCockpit.UI.Theme;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Threading;

/// <summary>
/// Review queue of the story drafts an agent saved through the MCP server: the list re-reads the
/// local store on a timer, so new drafts appear without a restart. Approve creates the draft in
/// Azure DevOps as a child User Story of its Feature; Edit, Request rework and Reject only change
/// the local draft.
/// </summary>
public sealed class StoryReviewView : UserControl {
    private readonly AppSession _session;
    private readonly ComboBox _statusCombo;
    private readonly TextBlock _status;
    private readonly DataGrid _grid;
    private readonly ScrollViewer _detail;
    private readonly Button _editButton, _reworkButton, _rejectButton, _approveButton;
    private readonly ObservableCollection<DraftRow> _rows = [];
    private readonly DispatcherTimer _timer;
    // Set while the rows are rebuilt, so the grid's selection events of a refresh neither mark a
    // draft seen nor redraw the detail halfway.
    private bool _refreshing;
    // Set while an approval is in flight, so a second click cannot create the story twice.
    private bool _busy;

    public StoryReviewView(AppSession session) {
        _session = session;
        _statusCombo = new ComboBox { MinWidth = 150, ItemsSource = new[] { "All" }.Concat(Enum.GetNames<StoryDraftStatus>()).ToList(), SelectedIndex = 0 };
        _status = Ui.Muted("No drafts loaded yet.", 12);
        _grid = new DataGrid { AutoGenerateColumns = false, IsReadOnly = true, CanUserResizeColumns = true, MinHeight = 200, SelectionMode = DataGridSelectionMode.Single };
        _detail = new ScrollViewer();
        _editButton = ActionButton("Edit…", EditAsync);
        _reworkButton = ActionButton("Request rework…", ReworkAsync);
        _rejectButton = ActionButton("Reject", RejectAsync);
        _approveButton = Ui.Primary("Approve");
        _approveButton.Click += async (_, _) => await ApproveAsync();
        // Only the local store is read on each tick; Azure DevOps is reached only by Approve.
        _timer = new DispatcherTimer { Interval = TimeSpan.FromSeconds(session.Config.StoryPollSeconds) };
        _timer.Tick += (_, _) => Refresh();
        // The tab's content is attached only while the tab is shown, so the poll runs only then,
        // and returning to the tab shows what the agent saved meanwhile at once.
        AttachedToVisualTree += (_, _) => { Refresh(); _timer.Start(); };
        DetachedFromVisualTree += (_, _) => _timer.Stop();
        Build();
    }

    public sealed class DraftRow(StoryDraft draft) {
        public StoryDraft Draft { get; } = draft;
        // The dot marks a draft the reviewer has not looked at in this version.
        public string Title => (Draft.Seen ? "" : "● ") + Draft.Title;
        public string Feature => $"#{Draft.FeatureId}";
        public string Points => Draft.StoryPoints.ToString("0.##");
        public string Classification => Draft.Classification;
        public string Status => Draft.Status.ToString();
    }

    // The visual root is the top level's host, not the window, so the window is asked for directly.
    private Window? Owner => TopLevel.GetTopLevel(this) as Window;

    private void Build() {
        _grid.Columns.Add(new DataGridTextColumn { Header = "Title", Binding = new Avalonia.Data.Binding("Title"), Width = new DataGridLength(1, DataGridLengthUnitType.Star) });
        _grid.Columns.Add(new DataGridTextColumn { Header = "Feature", Binding = new Avalonia.Data.Binding("Feature"), Width = new DataGridLength(92) });
        _grid.Columns.Add(new DataGridTextColumn { Header = "Pts", Binding = new Avalonia.Data.Binding("Points"), Width = new DataGridLength(64) });
        _grid.Columns.Add(new DataGridTextColumn { Header = "Class", Binding = new Avalonia.Data.Binding("Classification"), Width = new DataGridLength(80) });
        _grid.Columns.Add(new DataGridTextColumn { Header = "Status", Binding = new Avalonia.Data.Binding("Status"), Width = new DataGridLength(125) });
        _grid.ItemsSource = _rows;
        Ui.Dyn(_grid, DataGrid.BackgroundProperty, GithubTheme.Surface);
        _grid.SelectionChanged += (_, _) => OnSelectionChanged();
        _statusCombo.SelectionChanged += (_, _) => Refresh();

        var toolbar = new DockPanel();
        var filters = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 12 };
        filters.Children.Add(Field("Status", _statusCombo));
        DockPanel.SetDock(filters, Dock.Left);
        toolbar.Children.Add(filters);
        _status.VerticalAlignment = VerticalAlignment.Bottom;
        _status.Margin = new Thickness(12, 0, 0, 6);
        toolbar.Children.Add(_status);

        var actions = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 8 };
        actions.Children.Add(_editButton);
        actions.Children.Add(_reworkButton);
        actions.Children.Add(_rejectButton);
        actions.Children.Add(_approveButton);
        var hint = Ui.Muted("Approve creates the draft as a child User Story of its Feature in Azure DevOps.");
        hint.VerticalAlignment = VerticalAlignment.Center;
        actions.Children.Add(hint);

        var body = new Grid { ColumnDefinitions = new ColumnDefinitions("3*,8,2*") };
        var listCard = Ui.Card(_grid);
        var detailCard = Ui.Card(_detail);
        Grid.SetColumn(detailCard, 2);
        body.Children.Add(listCard);
        body.Children.Add(detailCard);

        var page = new DockPanel { Margin = new Thickness(10) };
        var toolbarCard = Ui.Card(toolbar);
        var actionsCard = Ui.Card(actions);
        DockPanel.SetDock(toolbarCard, Dock.Top);
        DockPanel.SetDock(actionsCard, Dock.Bottom);
        toolbarCard.Margin = new Thickness(0, 0, 0, 8);
        actionsCard.Margin = new Thickness(0, 8, 0, 0);
        page.Children.Add(toolbarCard);
        page.Children.Add(actionsCard);
        page.Children.Add(body);
        Content = page;
        ShowSelected();
    }

    private static Control Field(string label, Control content) => new StackPanel {
        Spacing = 4,
        Children = { Ui.Muted(label, 12), content },
    };

    private static Button ActionButton(string text, Func<Task> action) {
        var b = new Button { Content = text, Padding = new Thickness(12, 6) };
        b.Click += async (_, _) => await action();
        return b;
    }

    private StoryDraft? Selected => (_grid.SelectedItem as DraftRow)?.Draft;

    /// <summary>
    /// Null unless the selected draft can still be acted on; Rejected and Created drafts are final.
    /// </summary>
    private StoryDraft? Reviewable => Selected is { Status: StoryDraftStatus.Draft or StoryDraftStatus.NeedsRework } d ? d : null;

    private void Refresh() {
        var keep = Selected?.Id;
        List<StoryDraft> drafts;
        try {
            drafts = _session.Db.GetDrafts(Enum.TryParse<StoryDraftStatus>(_statusCombo.SelectedItem as string, out var s) ? s : null);
        }
        catch (Exception ex) {
            // A tick must not throw (it would end the program), and the MCP server may be writing
            // to the same store; the next tick tries again.
            _status.Text = "Could not read drafts: " + ex.Message;
            return;
        }
        _refreshing = true;
        try {
            _rows.Clear();
            foreach (var d in drafts) _rows.Add(new DraftRow(d));
            // Rows are new objects on every refresh, so the selection is carried over by draft id.
            _grid.SelectedItem = _rows.FirstOrDefault(r => r.Draft.Id == keep);
        }
        finally {
            _refreshing = false;
        }
        _status.Text = $"{drafts.Count} draft(s), {drafts.Count(d => !d.Seen)} unseen.";
        ShowSelected();
    }

    private void OnSelectionChanged() {
        if (_refreshing) return;
        if (Selected is { Seen: false } d) {
            d.Seen = true;
            _session.Db.UpsertDraft(d);
            // Redraws the row without its unseen mark.
            Refresh();
            return;
        }
        ShowSelected();
    }

    private void ShowSelected() {
        var enabled = !_busy && Reviewable is not null;
        _editButton.IsEnabled = _reworkButton.IsEnabled = _rejectButton.IsEnabled = _approveButton.IsEnabled = enabled;

        if (Selected is not { } d) {
            _detail.Content = Ui.Muted("Select a draft to review it.");
            return;
        }
        var run = _session.Db.GetRun(d.RunId);
        var content = new StackPanel { Spacing = 12 };
        content.Children.Add(new TextBlock { Text = d.Title, FontSize = 16, FontWeight = FontWeight.SemiBold, TextWrapping = TextWrapping.Wrap }
            .Dyn(TextBlock.ForegroundProperty, GithubTheme.Fg));
        var meta = new List<string> {
            $"Feature: #{d.FeatureId} {d.FeatureTitle}",
            $"Repo: {d.RepoName}  ·  {d.StoryPoints:0.##} pts  ·  {StoryClassification.Display(d.Classification)}",
            $"Status: {d.Status}" + (d.CreatedWorkItemId is { } created ? $"  ·  User Story #{created}" : ""),
        };
        content.Children.Add(Ui.Muted(string.Join("\n", meta)));
        if (!string.IsNullOrWhiteSpace(d.ReworkFeedback)) content.Children.Add(TextSection("Reviewer feedback", d.ReworkFeedback));
        content.Children.Add(HtmlSection("Description", d.Description));
        content.Children.Add(HtmlSection("Acceptance criteria", d.AcceptanceCriteria));
        if (run is not null) {
            content.Children.Add(TextSection("Analysis summary", run.RepoAnalysisSummary));
            content.Children.Add(TextSection("Agent notes", run.AgentNotes));
        }
        _detail.Content = content;
    }

    private static Control HtmlSection(string title, string html) =>
        new StackPanel { Spacing = 4, Children = { Ui.H(title), HtmlView.Render(html) } };

    private static Control TextSection(string title, string text) => new StackPanel {
        Spacing = 4,
        Children = {
            Ui.H(title),
            string.IsNullOrWhiteSpace(text)
                ? Ui.Muted("(empty)")
                : new TextBlock { Text = text, TextWrapping = TextWrapping.Wrap }.Dyn(TextBlock.ForegroundProperty, GithubTheme.Fg),
        },
    };

    private async Task EditAsync() {
        if (Reviewable is not { } d) return;
        if (!await StoryEditDialog.EditAsync(Owner, d)) return;
        Save(d, $"Saved the edits to '{d.Title}'.");
    }

    private async Task ReworkAsync() {
        if (Reviewable is not { } d) return;
        var (ok, feedback) = await StoryEditDialog.ReworkFeedbackAsync(Owner, d);
        if (!ok) return;
        // The agent finds the feedback through list_story_drafts status=NeedsRework.
        d.Status = StoryDraftStatus.NeedsRework;
        d.ReworkFeedback = feedback;
        Save(d, $"Sent '{d.Title}' back to the agent for rework.");
    }

    private Task RejectAsync() {
        if (Reviewable is { } d) {
            d.Status = StoryDraftStatus.Rejected;
            Save(d, $"Rejected '{d.Title}'.");
        }
        return Task.CompletedTask;
    }

    private async Task ApproveAsync() {
        if (Reviewable is not { } d) return;
        var fields = new List<(string Field, object? Value)> {
            ("System.Title", d.Title),
            ("System.Description", d.Description),
            ("Microsoft.VSTS.Common.AcceptanceCriteria", d.AcceptanceCriteria),
            (_session.Config.PointsFieldFor("User Story"), d.StoryPoints),
        };
        var tags = StoryClassification.Tags(d.Classification);
        if (tags.Length > 0) fields.Add(("System.Tags", tags));
        _busy = true;
        ShowSelected();
        _status.Text = $"Creating '{d.Title}' under Feature #{d.FeatureId}…";
        try {
            var created = await _session.Client.CreateUserStoryAsync(_session.Config.OrgUrl, d.Project, d.FeatureId, fields);
            d.Status = StoryDraftStatus.Created;
            d.CreatedWorkItemId = created.Id;
            _busy = false;
            Save(d, $"Created User Story #{created.Id} under Feature #{d.FeatureId}.");
        }
        catch (Exception ex) {
            _busy = false;
            ShowSelected();
            _status.Text = "Approve failed.";
            await MessageBoxWindow.Show(Owner, "Approve failed", ex.Message, MessageButtons.Ok);
        }
    }

    private void Save(StoryDraft draft, string message) {
        // Acting on a draft is looking at it, even one the agent revised while it stayed selected.
        draft.Seen = true;
        _session.Db.UpsertDraft(draft);
        Refresh();
        _status.Text = message;
    }
}
