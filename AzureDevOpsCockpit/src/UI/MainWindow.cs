using System.Windows.Input;
using AzureDevOpsCockpit.Configuration;
using AzureDevOpsCockpit.Platform;
using AzureDevOpsCockpit.UI.Features;
using AzureDevOpsCockpit.UI.Theme;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.ApplicationLifetimes;
using Avalonia.Input;
using Avalonia.Layout;
using Avalonia.Media;

namespace AzureDevOpsCockpit.UI;

/// <summary>
/// The main application window (top-level <c>Window</c>): a tab strip of Azure DevOps features, with a
/// header/toolbar at the top holding theme, zoom and settings controls. Zoom keys (<c>Ctrl +</c> / <c>Ctrl -</c>
/// / <c>Ctrl 0</c>) are bound at window level.
/// </summary>
public sealed class MainWindow : Window
{
    private readonly AppSession _session;
    private readonly Button _themeToggle = new() { Padding = new Thickness(10, 6) };
    private readonly NotificationCenter _notifications;
    // Set by the first sign-out so a second click while it awaits opens no second login window.
    private bool _signingOut;

    public MainWindow(AppSession session)
    {
        _session = session;
        // Created once per window; it is started on Opened and disposed on Closed, so a fresh
        // window after sign-in gets its own instance.
        _notifications = new NotificationCenter(session);
        Title = "Azure DevOps Cockpit";
        Icon = Icons.App;
        Width = 1180;
        Height = 760;
        MinWidth = 820;
        MinHeight = 540;
        WindowStartupLocation = WindowStartupLocation.CenterScreen;

        Ui.Dyn(this, BackgroundProperty, GithubTheme.Canvas);

        var tabs = new TabControl { Margin = new Thickness(8, 0, 8, 8) };
        foreach (var feature in FeatureRegistry.Create(session))
            tabs.Items.Add(new TabItem { Header = feature.Title, Content = feature.BuildView() });

        var root = new DockPanel();
        var toolbar = BuildToolbar();
        DockPanel.SetDock(toolbar, Dock.Top);
        root.Children.Add(toolbar);
        root.Children.Add(tabs);

        Content = Zoom.Wrap(root);
        UpdateThemeToggleLabel();

        Opened += (_, _) =>
        {
            _notifications.Start();
            // The update check only starts after the window is open because the window is passed
            // to it.
            if (_session.Config.AutoCheckUpdates)
                UpdateFlow.StartBackgroundCheck(new UpdateService(_session.Config.UpdateFeedUrl), this);
        };

        // Shutdown hook: stop passive notification polling.
        Closed += (_, _) => _notifications.Dispose();

        // Zoom shortcuts (Ctrl +/−/0).
        KeyBindings.Add(new KeyBinding { Gesture = new KeyGesture(Key.OemPlus, KeyModifiers.Control), Command = new Relay(Zoom.In) });
        // Both the main-row and numeric-keypad plus/minus keys are bound so either keyboard layout
        // zooms.
        KeyBindings.Add(new KeyBinding { Gesture = new KeyGesture(Key.Add, KeyModifiers.Control), Command = new Relay(Zoom.In) });
        KeyBindings.Add(new KeyBinding { Gesture = new KeyGesture(Key.OemMinus, KeyModifiers.Control), Command = new Relay(Zoom.Out) });
        KeyBindings.Add(new KeyBinding { Gesture = new KeyGesture(Key.Subtract, KeyModifiers.Control), Command = new Relay(Zoom.Out) });
        // Ctrl+0 uses the top-row digit key only; the keypad zero is not bound.
        KeyBindings.Add(new KeyBinding { Gesture = new KeyGesture(Key.D0, KeyModifiers.Control), Command = new Relay(Zoom.Reset) });
    }

    /// <summary>Header bar: title on the left; account identity + notification bell + zoom −/reset/+ +
    /// light/dark toggle + the Settings button + logout on the right.</summary>
    private Control BuildToolbar()
    {
        // Read once when the toolbar is built; the label does not follow later account changes in
        // this window.
        var account = _session.Auth.SignedInAccount;
        var identity = Ui.Muted(account is null ? "Signed in" : "Signed in: " + account, 12);
        identity.VerticalAlignment = VerticalAlignment.Center;

        _themeToggle.Click += (_, _) =>
        {
            // Any theme not reported as dark switches to github-dark; dark switches to
            // github-light.
            var next = GithubTheme.IsDark(_session.Config.ThemeName) ? AppConfig.ThemeLight : AppConfig.ThemeDark;
            _session.SetTheme(next);
            UpdateThemeToggleLabel();
        };
        var zoomOut = ToolButton("A−", Zoom.Out);
        var zoomReset = ToolButton("100%", Zoom.Reset);
        var zoomIn = ToolButton("A+", Zoom.In);
        var settings = new Button { Content = "⚙ Settings", Padding = new Thickness(10, 6) };
        settings.Click += async (_, _) =>
        {
            await new SettingsWindow(_session).ShowDialog(this);
            // Settings can change the theme, so the toggle label is refreshed after the dialog
            // closes.
            UpdateThemeToggleLabel();
        };
        var logout = new Button { Content = "Sign out", Padding = new Thickness(10, 6) };
        logout.Click += async (_, _) => await SignOutAsync();

        // Brand block (title) docked to the left edge.
        var brand = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 10, VerticalAlignment = VerticalAlignment.Center };
        brand.Children.Add(Ui.Dyn(new TextBlock { Text = "Azure DevOps Cockpit", FontWeight = FontWeight.SemiBold, VerticalAlignment = VerticalAlignment.Center }, TextBlock.ForegroundProperty, GithubTheme.Fg));

        var right = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 6, HorizontalAlignment = HorizontalAlignment.Right, VerticalAlignment = VerticalAlignment.Center };
        right.Children.Add(identity);
        right.Children.Add(_notifications.Control);
        right.Children.Add(Ui.Dyn(new Border { Width = 1, Margin = new Thickness(6, 4) }, Border.BackgroundProperty, GithubTheme.Border));
        right.Children.Add(zoomOut);
        right.Children.Add(zoomReset);
        right.Children.Add(zoomIn);
        right.Children.Add(_themeToggle);
        right.Children.Add(settings);
        right.Children.Add(logout);

        // Two-cell grid so the brand sits on the left, right actions on the right — opposite ends.
        var grid = new Grid { Margin = new Thickness(12, 8) };
        // The auto column sizes to the title and the star column takes the rest, so the
        // right-aligned panel sits at the far edge.
        grid.ColumnDefinitions.Add(new ColumnDefinition(GridLength.Auto));
        grid.ColumnDefinitions.Add(new ColumnDefinition(GridLength.Star));
        Grid.SetColumn(brand, 0);
        Grid.SetColumn(right, 1);
        grid.Children.Add(brand);
        grid.Children.Add(right);

        var bar = new Border { Child = grid, BorderThickness = new Thickness(0, 0, 0, 1) };
        return Ui.Dyn(Ui.Dyn(bar, Border.BackgroundProperty, GithubTheme.SurfaceAlt), Border.BorderBrushProperty, GithubTheme.Border);
    }

    private static Button ToolButton(string text, Action onClick)
    {
        var b = new Button { Content = text, Padding = new Thickness(10, 6), MinWidth = 44 };
        b.Click += (_, _) => onClick();
        return b;
    }

    /// <summary>Signs out (clears the cached token) and swaps to the login window in the same process.</summary>
    private async Task SignOutAsync()
    {
        if (_signingOut) return;
        _signingOut = true;
        // A sign-out failure does not stop the switch back to the login window.
        try { await _session.Auth.SignOutAsync(); } catch { /* best effort */ }

        var login = new LoginWindow(_session);
        // The login window becomes the lifetime's main window before this one closes, so closing
        // here does not end the process.
        if (Application.Current?.ApplicationLifetime is IClassicDesktopStyleApplicationLifetime classic)
            classic.MainWindow = login;
        login.Show();
        Close();
    }

    private void UpdateThemeToggleLabel() =>
        _themeToggle.Content = GithubTheme.IsDark(_session.Config.ThemeName) ? "☀ Light" : "🌙 Dark";

    /// <summary>Tiny relay command for the window-level zoom key bindings.</summary>
    private sealed class Relay : ICommand
    {
        private readonly Action _run;
        public Relay(Action run) => _run = run;
        /// <summary>
        /// CanExecute is always true, so the event never needs subscribers and its accessors do
        /// nothing.
        /// </summary>
        public event EventHandler? CanExecuteChanged { add { } remove { } }
        public bool CanExecute(object? parameter) => true;
        public void Execute(object? parameter) => _run();
    }
}
