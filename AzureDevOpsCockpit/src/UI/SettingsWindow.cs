/*
 * A modal-style settings dialog that copies values from the session's AppConfig into editor
 * controls when it is built and writes them back only when Save is clicked, so Cancel leaves the
 * configuration untouched. Apply normalizes and clamps the edited text, replaces the type,
 * points-field and state-bucket collections wholesale, pushes the theme through the session and
 * then persists the config. The state-to-bucket editor keeps a list of (state, combo) pairs
 * alongside the visual rows, and Apply reads that list rather than the panel. The manual update
 * check builds its service from whatever feed URL is currently typed, not from the saved config.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Templates;
using Avalonia.Interactivity;
using Avalonia.Layout;
using AzureDevOpsCockpit.Api.Models;
using AzureDevOpsCockpit.Configuration;
using AzureDevOpsCockpit.Diagnostics;
using AzureDevOpsCockpit.Platform;
using AzureDevOpsCockpit.UI.Theme;

namespace AzureDevOpsCockpit.UI;

/// <summary>Application settings: Entra/Azure DevOps connection, work-item types, and the state→bucket scoring map.</summary>
public sealed class SettingsWindow : Window
{
    /// <summary>
    /// Held for SetTheme in Apply; the config object itself is edited in place through _cfg.
    /// </summary>
    private readonly AppSession _session;
    private readonly AppConfig _cfg;

    private readonly TextBox _clientId, _tenantId, _orgUrl, _project, _types, _pointsField;
    private readonly ComboBox _theme;
    private readonly StackPanel _statesPanel;
    private readonly TextBox _newState;
    /// <summary>
    /// Every row created by StateRow is recorded here. Apply builds the new map from this list, so
    /// it must stay aligned with the rows shown in _statesPanel.
    /// </summary>
    private readonly List<(string State, ComboBox Combo)> _stateRows = new();

    private readonly CheckBox _notifyEnabled;
    private readonly TextBox _notifyPoll, _storyPoll, _updateFeed;
    private readonly CheckBox _autoUpdate;
    private readonly Button _checkUpdates;
    private readonly TextBlock _updateStatus;
    /// <summary>
    /// Re-entry guard for CheckForUpdates. It is set before the first await, so a second click
    /// during a check returns immediately.
    /// </summary>
    private bool _checking;

    public SettingsWindow(AppSession session)
    {
        _session = session;
        _cfg = session.Config;
        Title = "Settings";
        Icon = Icons.App;
        Width = 620; Height = 720;
        WindowStartupLocation = WindowStartupLocation.CenterOwner;
        this.Dyn(BackgroundProperty, GithubTheme.Canvas);

        _clientId = new TextBox { HorizontalAlignment = HorizontalAlignment.Stretch };
        _tenantId = new TextBox { HorizontalAlignment = HorizontalAlignment.Stretch };
        _orgUrl = new TextBox { HorizontalAlignment = HorizontalAlignment.Stretch };
        _project = new TextBox { HorizontalAlignment = HorizontalAlignment.Stretch, PlaceholderText = "(optional) default project name" };
        _types = new TextBox { HorizontalAlignment = HorizontalAlignment.Stretch };
        _pointsField = new TextBox { HorizontalAlignment = HorizontalAlignment.Stretch };

        _theme = new ComboBox { MinWidth = 160 };
        _statesPanel = new StackPanel { Spacing = 4 };
        _newState = new TextBox { PlaceholderText = "Add a state name…", MinWidth = 200 };

        _notifyEnabled = new CheckBox { Content = "Poll Azure DevOps for activity involving me (bell + Windows toasts)" };
        _notifyPoll = new TextBox { MaxWidth = 120, HorizontalAlignment = HorizontalAlignment.Left };
        _storyPoll = new TextBox { MaxWidth = 120, HorizontalAlignment = HorizontalAlignment.Left };
        _updateFeed = new TextBox { HorizontalAlignment = HorizontalAlignment.Stretch, PlaceholderText = "https://…/releases  (empty = updates disabled)" };
        _autoUpdate = new CheckBox { Content = "Check for updates automatically at startup" };
        _checkUpdates = new Button { Content = "Check for updates", Padding = new Thickness(10, 6) };
        _updateStatus = Ui.Muted("");

        // Populate
        _clientId.Text = _cfg.ClientId;
        _tenantId.Text = _cfg.TenantId;
        _orgUrl.Text = _cfg.OrgUrl;
        _project.Text = _cfg.Project;
        _types.Text = string.Join(", ", _cfg.Types);
        // Only the "User Story" points field is shown. Apply writes this single value back for
        // every configured type.
        _pointsField.Text = _cfg.PointsFieldFor("User Story");
        _theme.ItemsSource = new[] { "GitHub Dark", "GitHub Light" };
        // Index 0 is dark and index 1 is light, matching the ItemsSource order above and the index
        // test in Apply.
        _theme.SelectedIndex = GithubTheme.IsDark(_cfg.ThemeName) ? 0 : 1;
        _notifyEnabled.IsChecked = _cfg.NotifyEnabled;
        _notifyPoll.Text = _cfg.NotifyPollSeconds.ToString();
        _storyPoll.Text = _cfg.StoryPollSeconds.ToString();
        _updateFeed.Text = _cfg.UpdateFeedUrl;
        _autoUpdate.IsChecked = _cfg.AutoCheckUpdates;
        _updateStatus.VerticalAlignment = VerticalAlignment.Center;
        // CheckForUpdates catches its own exceptions and always re-enables the button in its
        // finally block.
        _checkUpdates.Click += async (_, _) => await CheckForUpdates();

        BuildStateRows();

        var save = Ui.Primary("Save");
        // Close follows Apply, so the config is mutated and saved before the window goes away.
        save.Click += (_, _) => { Apply(); Close(); };
        var cancel = new Button { Content = "Cancel", Padding = new Thickness(14, 6) };
        cancel.Click += (_, _) => Close();
        var resetEntra = new Button { Content = "Reset Entra to defaults", Padding = new Thickness(10, 6) };
        // This only changes the text boxes. Nothing reaches the config until Save runs Apply.
        resetEntra.Click += (_, _) =>
        {
            _clientId.Text = "00000000-0000-0000-0000-000000000000";
            _tenantId.Text = "00000000-0000-0000-0000-000000000000";
            _orgUrl.Text = AppConfig.DefaultOrgUrl;
        };

        var addBtn = new Button { Content = "Add state", Padding = new Thickness(10, 4) };
        addBtn.Click += (_, _) =>
        {
            var name = (_newState.Text ?? "").Trim();
            // A blank name, or one that matches an existing row ignoring case, is ignored. For
            // example, "active" is rejected when "Active" is already listed.
            if (name.Length > 0 && !_stateRows.Any(r => string.Equals(r.State, name, StringComparison.OrdinalIgnoreCase)))
            {
                // StateRow also registers the new row in _stateRows, which is how Apply sees
                // states added here. New states start at the config's DefaultBucket.
                _statesPanel.Children.Add(StateRow(name, _cfg.DefaultBucket));
                _newState.Text = "";
            }
        };

        var stack = new StackPanel
        {
            Spacing = 14,
            Margin = new Thickness(18),
            Children =
            {
                Ui.H("Azure DevOps / Entra"),
                Field("Client id (Entra app)", _clientId),
                Field("Tenant id", _tenantId),
                Field("Organization URL", _orgUrl),
                Field("Default project", _project),
                resetEntra,

                Ui.H("Work items"),
                Field("Types (comma-separated)", _types),
                Field("Story-points field", _pointsField),

                Ui.H("Default state → bucket mapping"),
                Ui.Muted("Seeds each pulled item; the operator can override per row. Unknown states default to Not achieved."),
                _statesPanel,
                new StackPanel
                {
                    Orientation = Orientation.Horizontal, Spacing = 8,
                    Children = { _newState, addBtn }
                },

                Ui.H("Notifications & polling"),
                _notifyEnabled,
                Field("Activity poll interval, seconds (30–3600; several API calls per poll)", _notifyPoll),
                Field("Story Generator refresh interval, seconds (5–600; local DB only)", _storyPoll),
                Ui.Muted("Poll interval changes apply after restarting the app."),

                Ui.H("Appearance"),
                Field("Theme", _theme),

                Ui.H("Software updates"),
                Ui.Muted($"Installed version {UpdateService.AssemblyVersion}."),
                Field("Update feed URL", _updateFeed),
                _autoUpdate,
                new StackPanel
                {
                    Orientation = Orientation.Horizontal, Spacing = 8,
                    Children = { _checkUpdates, _updateStatus }
                },

                new StackPanel
                {
                    Orientation = Orientation.Horizontal, Spacing = 8,
                    HorizontalAlignment = HorizontalAlignment.Right,
                    Margin = new Thickness(0, 8, 0, 0),
                    Children = { cancel, save }
                }
            }
        };

        Content = Zoom.Wrap(new ScrollViewer { Content = stack });
    }

    private async Task CheckForUpdates()
    {
        if (_checking) return;
        _checking = true;
        _checkUpdates.IsEnabled = false;
        try
        {
            // The service is built from the unsaved feed text, so a URL can be tried before
            // pressing Save.
            var svc = new UpdateService((_updateFeed.Text ?? "").Trim());
            if (!svc.IsEnabled)
            {
                // When the service is disabled, an empty feed means nothing is configured.
                // Otherwise the copy is not an installed build.
                _updateStatus.Text = (_updateFeed.Text ?? "").Trim().Length == 0
                    ? "No update feed configured."
                    : "Updates need an installed build (this copy is portable or run from source).";
                return;
            }
            // The callback streams progress into the status line. A null result means no newer
            // version was found, and that case falls back to the "latest version" message.
            _updateStatus.Text = await UpdateFlow.CheckDownloadPromptAsync(svc, this, s => _updateStatus.Text = s)
                ?? $"You're on the latest version ({svc.CurrentVersion}).";
        }
        catch (Exception ex)
        {
            AppLog.Error("Updates: manual check failed", ex);
            _updateStatus.Text = "Check failed: " + ex.Message;
        }
        finally { _checking = false; _checkUpdates.IsEnabled = true; }
    }

    /// <summary>
    /// Fixed order of choices in every bucket combo box.
    /// </summary>
    private static readonly Bucket[] BucketValues = { Bucket.Achieved, Bucket.NotAchieved, Bucket.NotCounted };

    private void BuildStateRows()
    {
        // Both collections are cleared together so the panel and _stateRows never disagree.
        _statesPanel.Children.Clear();
        _stateRows.Clear();
        // Rows are sorted by state name ignoring case, so the display order does not depend on
        // dictionary order.
        foreach (var kv in _cfg.StateBucketMap.OrderBy(k => k.Key, StringComparer.OrdinalIgnoreCase))
            _statesPanel.Children.Add(StateRow(kv.Key, kv.Value));
    }

    private Control StateRow(string state, Bucket bucket)
    {
        var combo = new ComboBox
        {
            ItemsSource = BucketValues,
            MinWidth = 150,
            SelectedItem = bucket,
            ItemTemplate = new FuncDataTemplate<Bucket>((b, _) => new TextBlock { Text = Label(b) }, supportsRecycling: false)
        };
        _stateRows.Add((state, combo));

        var grid = new Grid { ColumnDefinitions = new ColumnDefinitions("*,Auto") };
        var lbl = new TextBlock { Text = state, VerticalAlignment = VerticalAlignment.Center }.Dyn(TextBlock.ForegroundProperty, GithubTheme.Fg);
        Grid.SetColumn(lbl, 0);
        Grid.SetColumn(combo, 1);
        grid.Children.Add(lbl);
        grid.Children.Add(combo);
        return grid;
    }

    private void Apply()
    {
        _cfg.ClientId = (_clientId.Text ?? "").Trim();
        _cfg.TenantId = (_tenantId.Text ?? "").Trim();
        _cfg.OrgUrl = (_orgUrl.Text ?? "").Trim();
        _cfg.Project = (_project.Text ?? "").Trim();

        // Entries are trimmed, blanks are dropped and case-insensitive duplicates are removed,
        // keeping the first spelling. For example, "Bug, bug , ,Task" becomes ["Bug", "Task"].
        _cfg.Types = (_types.Text ?? "").Split(',', StringSplitOptions.TrimEntries | StringSplitOptions.RemoveEmptyEntries)
            .Distinct(StringComparer.OrdinalIgnoreCase).ToList();
        var points = (_pointsField.Text ?? "").Trim();
        // An empty points box falls back to AppConfig.DefaultPointsField instead of storing an
        // empty field name.
        if (points.Length == 0) points = AppConfig.DefaultPointsField;
        // The per-type map is rebuilt from scratch. Any per-type values not shown in this window
        // are replaced by the single field for every listed type.
        _cfg.PointsFieldByType = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        foreach (var t in _cfg.Types) _cfg.PointsFieldByType[t] = points;

        // The map is replaced with a case-insensitive dictionary filled only from the rows.
        // Because the rows were seeded from every existing key plus any additions, no state is
        // lost. Duplicate keys differing in case collapse, and the later row wins.
        _cfg.StateBucketMap = new Dictionary<string, Bucket>(StringComparer.OrdinalIgnoreCase);
        foreach (var (state, combo) in _stateRows)
            _cfg.StateBucketMap[state] = combo.SelectedItem is Bucket b ? b : Bucket.NotAchieved;

        _cfg.UpdateFeedUrl = (_updateFeed.Text ?? "").Trim();
        _cfg.AutoCheckUpdates = _autoUpdate.IsChecked == true;
        _cfg.NotifyEnabled = _notifyEnabled.IsChecked == true;
        // Text that does not parse keeps the previous value. Parsed values are clamped, so 10
        // becomes 30 and 5000 becomes 3600.
        if (int.TryParse((_notifyPoll.Text ?? "").Trim(), out int np)) _cfg.NotifyPollSeconds = Math.Clamp(np, 30, 3600);
        // Same rule with bounds 5 to 600. For example, 1 becomes 5.
        if (int.TryParse((_storyPoll.Text ?? "").Trim(), out int sp)) _cfg.StoryPollSeconds = Math.Clamp(sp, 5, 600);

        // Any index other than 0, including -1 for no selection, maps to the light theme.
        var theme = _theme.SelectedIndex == 0 ? AppConfig.ThemeDark : AppConfig.ThemeLight;
        // The theme goes through the session before the save, so it takes effect even if writing
        // the file throws.
        _session.SetTheme(theme);

        try { _cfg.Save(); }
        catch (Exception ex) { _ = MessageBoxWindow.Show(this, "Save failed", ex.Message, MessageButtons.Ok); }
    }

    /// <summary>
    /// Any value other than Achieved or NotAchieved is labelled "Not counted".
    /// </summary>
    private static string Label(Bucket b) => b switch { Bucket.Achieved => "Achieved", Bucket.NotAchieved => "Not achieved", _ => "Not counted" };

    /// <summary>
    /// Stacks a muted caption above its editor. Every labelled setting in the constructor uses it.
    /// </summary>
    private static Control Field(string label, Control content)
    {
        var s = new StackPanel { Spacing = 4 };
        s.Children.Add(Ui.Muted(label));
        s.Children.Add(content);
        return s;
    }
}
