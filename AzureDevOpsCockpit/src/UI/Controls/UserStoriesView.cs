/*
 * Builds a filter toolbar, a read-only grid of work items and an action row, and starts loading
 * the project list as soon as it is constructed. Pulling reads every filter control into one
 * WorkItemQuery, sends it through the session client, and replaces the grid's rows with the
 * result. The action buttons, context menu and double-tap all act on the grid's current selection,
 * and a right-click first selects the row under the pointer. Edits to points or state send one
 * field update to the server, then swap the row for a rebuilt copy so the grid shows the new
 * value.
 */
namespace AzureDevOpsCockpit.UI.Controls;

using System.Collections.ObjectModel;
using AzureDevOpsCockpit.Api.Models;
using AzureDevOpsCockpit.UI.Theme;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.VisualTree;

/// <summary>
/// Manage-view: list stories (flat, not tree-shaped), filter, edit points/state, open the detail
/// dialogs. Double-click or the 'Details…' button opens the WorkItemDetailsDialog.
/// </summary>
public sealed class UserStoriesView : UserControl {
    /// <summary>
    /// Supplies Config (org URL, state map, preferred project, points field per type) and Client,
    /// which does every server call here.
    /// </summary>
    private readonly AppSession _session;
    private readonly ComboBox _projectCombo;
    private readonly ComboBox _assignedCombo;
    private readonly CheckBox _typeStory, _typeBug;
    private readonly CheckDropDown<string> _statesDropdown;
    private readonly TextBox _tagsBox, _searchBox;
    private readonly Button _pullButton;
    private readonly TextBlock _status;
    private readonly DataGrid _grid;
    /// <summary>
    /// Bound as the grid's ItemsSource, so clearing, adding or replacing by index here is what
    /// updates the grid.
    /// </summary>
    private readonly ObservableCollection<StoryRow> _rows = [];

    /// <summary>
    /// Every control is created before Build wires it into the layout and handlers.
    /// </summary>
    public UserStoriesView(AppSession session) {
        _session = session;
        _projectCombo = new ComboBox { MinWidth = 180, HorizontalAlignment = Avalonia.Layout.HorizontalAlignment.Stretch };
        _assignedCombo = new ComboBox { MinWidth = 110 };
        _typeStory = new CheckBox { Content = "User Story", IsChecked = true };
        _typeBug = new CheckBox { Content = "Bug", IsChecked = false };
        _statesDropdown = new CheckDropDown<string>("All states");
        _tagsBox = new TextBox { PlaceholderText = "Tags (comma-separated)", Width = 170 };
        _searchBox = new TextBox { PlaceholderText = "Title contains…", Width = 180 };
        _pullButton = Ui.Primary("Pull stories");
        _status = Ui.Muted("Pick filters and pull.", 12);
        _grid = new DataGrid { AutoGenerateColumns = false, IsReadOnly = true, CanUserResizeColumns = true, MinHeight = 200 };
        Build();
        // Started without awaiting; its own catch writes failures to the status text, so no
        // exception escapes the discarded task.
        _ = LoadProjectsAsync();
    }

    /// <summary>
    /// Exposes the property names that the grid columns bind to by string ("Id", "Type", …), so
    /// renaming a property needs the matching binding path changed. It has no change notification,
    /// so an edited item needs a new row object.
    /// </summary>
    public sealed class StoryRow(AdoWorkItem item) {
        public AdoWorkItem Item { get; } = item;
        public int Id => Item.Id;
        public string Type => Item.Type;
        public string Title => Item.Title;
        public string State => Item.State;
        /// <summary>
        /// Up to two decimals without trailing zeros: 3 shows "3", 2.5 shows "2.5", 1.333 shows
        /// "1.33"; no points shows a dash.
        /// </summary>
        public string Points => Item.StoryPoints?.ToString("0.##") ?? "—";
        public string Assignee => Item.AssignedTo;
        public string Tags => Item.Tags;
        public int Comments => Item.CommentCount;
        public string Iteration => Item.IterationPath;
    }

    /// <summary>
    /// Null when the view is not hosted in a Window; dialogs and message boxes receive it as it is.
    /// </summary>
    private Window? Owner => TopLevel.GetTopLevel(this) as Window;

    private void Build() {
        _grid.Columns.Add(new DataGridTextColumn { Header = "Id", Binding = new Avalonia.Data.Binding("Id"), Width = new DataGridLength(70) });
        _grid.Columns.Add(new DataGridTextColumn { Header = "Type", Binding = new Avalonia.Data.Binding("Type"), Width = new DataGridLength(90) });
        _grid.Columns.Add(new DataGridTextColumn { Header = "Title", Binding = new Avalonia.Data.Binding("Title"), Width = new DataGridLength(1, DataGridLengthUnitType.Star) });
        _grid.Columns.Add(new DataGridTextColumn { Header = "State", Binding = new Avalonia.Data.Binding("State"), Width = new DataGridLength(110) });
        _grid.Columns.Add(new DataGridTextColumn { Header = "Pts", Binding = new Avalonia.Data.Binding("Points"), Width = new DataGridLength(60) });
        _grid.Columns.Add(new DataGridTextColumn { Header = "Assignee", Binding = new Avalonia.Data.Binding("Assignee"), Width = new DataGridLength(130) });
        _grid.Columns.Add(new DataGridTextColumn { Header = "Tags", Binding = new Avalonia.Data.Binding("Tags"), Width = new DataGridLength(140) });
        _grid.Columns.Add(new DataGridTextColumn { Header = "💬", Binding = new Avalonia.Data.Binding("Comments"), Width = new DataGridLength(50) });
        _grid.Columns.Add(new DataGridTextColumn { Header = "Iteration", Binding = new Avalonia.Data.Binding("Iteration"), Width = new DataGridLength(150) });
        _grid.ItemsSource = _rows;

        Ui.Dyn(_grid, DataGrid.BackgroundProperty, GithubTheme.Surface);
        // Double-tap anywhere on the grid opens details for the current selection, and does
        // nothing if no row is selected.
        _grid.DoubleTapped += async (_, _) => await DetailsAsync();

        // Right-click on a row selects it (so the context menu applies to that row) and shows
        // 'Open in browser' / 'Edit' / 'Comments…' / 'Pull requests…'.
        _grid.AddHandler(InputElement.PointerPressedEvent, OnGridPointerPressed, Avalonia.Interactivity.RoutingStrategies.Tunnel);
        // Menu items call the same methods as the action row, so both paths behave identically.
        _grid.ContextMenu = BuildContextMenu();

        _pullButton.Click += async (_, _) => await PullAsync();
        // PullAsync compares the selected text with "Me", so these strings are part of the query
        // logic.
        _assignedCombo.Items.Add("Anyone");
        _assignedCombo.Items.Add("Me");
        _assignedCombo.SelectedIndex = 0;
        BuildStateDropdown();

        var filters = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 12 };
        filters.Children.Add(Field("Project", _projectCombo));
        filters.Children.Add(Field("Assigned", _assignedCombo));
        filters.Children.Add(Field("Types", new StackPanel {
            Children = { _typeStory, _typeBug },
        }));
        filters.Children.Add(Field("States", _statesDropdown));
        filters.Children.Add(Field("Tags", _tagsBox));
        filters.Children.Add(Field("Search", _searchBox));
        // The blank muted label takes the place of a field caption so the button lines up with the
        // labelled controls beside it.
        filters.Children.Add(new StackPanel { Spacing = 4, Children = { Ui.Muted(" ", 12), _pullButton } });

        var toolbar = new DockPanel();
        DockPanel.SetDock(filters, Dock.Left);
        toolbar.Children.Add(filters);
        _status.VerticalAlignment = Avalonia.Layout.VerticalAlignment.Bottom;
        _status.Margin = new Avalonia.Thickness(12, 0, 0, 6);
        // Added after the docked filters, so the status text takes the remaining toolbar width.
        toolbar.Children.Add(_status);

        // Action row (same actions as the right-click menu).
        var actions = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 8 };
        actions.Children.Add(ActionButton("Details…", DetailsAsync));
        actions.Children.Add(ActionButton("Comments…", CommentsAsync));
        actions.Children.Add(ActionButton("Pull requests…", PullRequestsAsync));
        actions.Children.Add(ActionButton("Edit points…", EditPointsAsync));
        actions.Children.Add(ActionButton("Edit state…", EditStateAsync));
        actions.Children.Add(ActionButton("Open in browser", OpenAsync));

        var page = new DockPanel { Margin = new Avalonia.Thickness(10) };
        var toolbarCard = Ui.Card(toolbar);
        var actionsCard = Ui.Card(actions);
        DockPanel.SetDock(toolbarCard, Dock.Top);
        DockPanel.SetDock(actionsCard, Dock.Bottom);
        toolbarCard.Margin = new Avalonia.Thickness(0, 0, 0, 8);
        actionsCard.Margin = new Avalonia.Thickness(0, 8, 0, 0);
        page.Children.Add(toolbarCard);
        page.Children.Add(actionsCard);
        // Added last, so the DockPanel lets the grid fill the space between the top and bottom
        // cards.
        page.Children.Add(Ui.Card(_grid));
        Content = page;
    }

    private static Control Field(string label, Control content) => new StackPanel {
        Spacing = 4,
        Children = { Ui.Muted(label, 12), content },
    };

    /// <summary>
    /// Each click awaits the action on its own, so a second click can start a new run while the
    /// previous one is still waiting.
    /// </summary>
    private static Button ActionButton(string text, Func<Task> action) {
        var b = new Button { Content = text, Padding = new Avalonia.Thickness(12, 6) };
        b.Click += async (_, _) => await action();
        return b;
    }

    private ContextMenu BuildContextMenu() {
        MenuItem MenuItemFor(string header, Func<Task> action) {
            var mi = new MenuItem { Header = header };
            mi.Click += async (_, _) => await action();
            return mi;
        }
        return new ContextMenu {
            Items = {
                MenuItemFor("Details…", DetailsAsync),
                MenuItemFor("Comments…", CommentsAsync),
                MenuItemFor("Pull requests…", PullRequestsAsync),
                new Separator(),
                MenuItemFor("Edit story points…", EditPointsAsync),
                MenuItemFor("Edit state…", EditStateAsync),
                new Separator(),
                MenuItemFor("Open in browser", OpenAsync),
            },
        };
    }

    /// <summary>
    /// Registered with tunnel routing, so it runs before the grid handles the press itself.
    /// </summary>
    private void OnGridPointerPressed(object? sender, PointerPressedEventArgs e) {
        // Right-button press: hit-test to the DataGridRow under the cursor, then select it so the
        // context menu targets that row's work item.
        var point = e.GetCurrentPoint(_grid);
        // Other buttons return at once and leave selection to the grid's own handling.
        if (!point.Properties.IsRightButtonPressed) return;
        if (e.Source is not Visual src) return;
        // Climbs from the element actually hit, such as the text inside a cell, through its visual
        // parents; presses on headers or empty space find no row and leave the selection
        // unchanged.
        for (var visual = (Visual?)src; visual != null; visual = visual.GetVisualParent()) {
            if (visual is DataGridRow row) {
                _grid.SelectedItem = row.DataContext;
                return;
            }
        }
    }

    private void BuildStateDropdown() {
        // State keys are sorted case-insensitively, so "active", "Closed" and "New" come out in
        // that order; EditStateAsync offers its choices in the same order.
        var sorted = _session.Config.StateBucketMap.Keys.OrderBy(s => s, StringComparer.OrdinalIgnoreCase);
        _statesDropdown.SetItems(sorted.Select(s => (s, s, false)));
    }

    private async Task LoadProjectsAsync() {
        try {
            // If this throws, the combo stays empty with no selection, and a later pull sends an
            // empty project.
            var projects = await _session.Client.GetProjectsAsync(_session.Config.OrgUrl);
            _projectCombo.Items.Clear();
            // Index 0 holds "All projects", which PullAsync turns into an empty project filter.
            _projectCombo.Items.Add("All projects");
            foreach (var p in projects) _projectCombo.Items.Add(p.Name);
            var preferred = _session.Config.Project;
            // The configured project is preselected only if it exactly matches a loaded name
            // (case-sensitive); otherwise "All projects" is chosen.
            _projectCombo.SelectedItem = !string.IsNullOrWhiteSpace(preferred) && projects.Any(p => p.Name == preferred)
                ? preferred
                : _projectCombo.Items[0];
        }
        catch (Exception ex) {
            _status.Text = "Could not load projects: " + ex.Message;
        }
    }

    private async Task PullAsync() {
        var types = new List<string>();
        if (_typeStory.IsChecked == true) types.Add("User Story");
        if (_typeBug.IsChecked == true) types.Add("Bug");
        // With both type boxes unchecked, no request is sent.
        if (types.Count == 0) { _status.Text = "Pick at least one work-item type."; return; }

        var selectedProject = _projectCombo.SelectedItem as string;
        // " a, ,b " yields ["a", "b"]; an empty or null box yields an empty array.
        var tags = (_tagsBox.Text ?? "").Split(',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries);
        // Disabled until the finally block, so a pull cannot overlap another one started from the
        // button.
        _pullButton.IsEnabled = false;
        _status.Text = "Pulling…";
        try {
            var items = await _session.Client.GetWorkItemsAsync(new WorkItemQuery {
                OrgUrl = _session.Config.OrgUrl,
                Project = selectedProject == "All projects" ? "" : selectedProject ?? "",
                Types = types,
                States = _statesDropdown.SelectedValues.ToList(),
                AnyAssignee = _assignedCombo.SelectedItem as string != "Me",
                IncludeDetailFields = true,
                TagsAny = tags,
                TitleContains = string.IsNullOrWhiteSpace(_searchBox.Text) ? null : _searchBox.Text.Trim(),
            });
            // Rows are replaced only after a successful call; on failure the previous rows stay
            // visible.
            _rows.Clear();
            foreach (var it in items) _rows.Add(new StoryRow(it));
            _status.Text = $"{items.Count} work item(s).";
        }
        catch (Exception ex) {
            _status.Text = "Pull failed.";
            await MessageBoxWindow.Show(Owner, "Pull failed", ex.Message, MessageButtons.Ok);
        }
        finally {
            _pullButton.IsEnabled = true;
        }
    }

    private AdoWorkItem? Selected => (_grid.SelectedItem as StoryRow)?.Item;

    private async Task DetailsAsync() {
        if (Selected is not { } it) return;
        // Details receives only the id, while the comments and pull-request dialogs receive the
        // whole item.
        await WorkItemDetailsDialog.ShowAsync(Owner, _session, it.Id);
    }

    private async Task CommentsAsync() {
        if (Selected is not { } it) return;
        await CommentsDialog.ShowAsync(Owner, _session, it);
    }

    private async Task PullRequestsAsync() {
        if (Selected is not { } it) return;
        await PullRequestsDialog.ShowAsync(Owner, _session, it);
    }

    private async Task OpenAsync() {
        if (Selected is not { } it) return;
        // Uses the item's own project, so items pulled under "All projects" open in the project
        // they belong to.
        var url = AdoUrls.WorkItem(_session.Config.OrgUrl, it.Project, it.Id);
        // Does nothing when there is no top level or no launcher.
        if (TopLevel.GetTopLevel(this)?.Launcher is { } launcher) await launcher.LaunchUriAsync(new Uri(url));
    }

    private async Task EditPointsAsync() {
        // Keeps the row object itself because ReplaceRow finds the row to swap by reference.
        if (_grid.SelectedItem is not StoryRow row) return;
        var (confirmed, value) = await QuickEditDialog.EditPointsAsync(Owner, row.Item.Id, row.Item.StoryPoints);
        if (!confirmed) return;
        try {
            // The points field name comes from config by item type, so a Bug and a User Story can
            // write different fields.
            var field = _session.Config.PointsFieldFor(row.Item.Type);
            await _session.Client.UpdateWorkItemFieldsAsync(_session.Config.OrgUrl, row.Item.Id, [(field, value)], row.Item.Project);
            // The local row changes only after the server call returns; a failure leaves it
            // untouched and goes to Fail.
            ReplaceRow(row, points: value, row.Item.State);
            _status.Text = $"Updated #{row.Item.Id} story points.";
        }
        catch (Exception ex) {
            await Fail("Update failed", ex);
        }
    }

    private async Task EditStateAsync() {
        if (_grid.SelectedItem is not StoryRow row) return;
        var choices = _session.Config.StateBucketMap.Keys.OrderBy(s => s, StringComparer.OrdinalIgnoreCase);
        var (confirmed, value) = await QuickEditDialog.EditStateAsync(Owner, row.Item.Id, row.Item.State, choices);
        // A null value is treated like a cancel, so no update is sent.
        if (!confirmed || value is null) return;
        try {
            // Writes the chosen state name directly to System.State in the item's project.
            await _session.Client.UpdateWorkItemFieldsAsync(_session.Config.OrgUrl, row.Item.Id, [("System.State", value)], row.Item.Project);
            ReplaceRow(row, points: row.Item.StoryPoints, value);
            _status.Text = $"Updated #{row.Item.Id} state to {value}.";
        }
        catch (Exception ex) {
            await Fail("Update failed", ex);
        }
    }

    // An edit replaces the row with a field-by-field copy of the work item.
    private void ReplaceRow(StoryRow oldRow, double? points, string state) {
        // Searches by reference: if a pull refilled the rows while a dialog was open, the old row
        // is not found and the grid is left as is, although the server update has already been
        // applied.
        var idx = _rows.IndexOf(oldRow);
        if (idx < 0) return;
        var it = oldRow.Item;
        // Only the points and state differ from the original; every other listed field is copied
        // as is.
        var updated = new AdoWorkItem {
            Id = it.Id, Title = it.Title, State = state, Type = it.Type, StoryPoints = points,
            AssignedTo = it.AssignedTo, AssignedToEmail = it.AssignedToEmail, IterationPath = it.IterationPath,
            ChangedDate = it.ChangedDate, ClosedDate = it.ClosedDate, Tags = it.Tags, AreaPath = it.AreaPath,
            Project = it.Project, CommentCount = it.CommentCount,
        };
        _rows[idx] = new StoryRow(updated);
        // Reselects the new row object so the next action or menu targets the item just edited.
        _grid.SelectedItem = _rows[idx];
    }

    /// <summary>
    /// Shared by both edit methods: the status line gets the title plus a period, and a message box
    /// shows the exception text.
    /// </summary>
    private async Task Fail(string title, Exception ex) {
        _status.Text = title + ".";
        await MessageBoxWindow.Show(Owner, title, ex.Message, MessageButtons.Ok);
    }
}
