using AzureDevOpsCockpit.Configuration;
using AzureDevOpsCockpit.Diagnostics;
using AzureDevOpsCockpit.Storage;
using AzureDevOpsCockpit.UI;
using AzureDevOpsCockpit.UI.Theme;
using Avalonia.Controls.ApplicationLifetimes;
using Avalonia.Markup.Xaml.Styling;
using Avalonia.Themes.Fluent;

namespace AzureDevOpsCockpit;

public sealed class App : Application
{
    public override void Initialize()
    {
        Styles.Add(new FluentTheme());
        Styles.Add(new StyleInclude(new Uri("avares://AzureDevOpsCockpit/"))
        {
            Source = new Uri("avares://Avalonia.Controls.DataGrid/Themes/Fluent.xaml"),
        });
    }

    public override void OnFrameworkInitializationCompleted()
    {
        // One config for the whole run, the session's too: the views save it as well, and a second
        // copy would write its stale zoom or theme over theirs.
        var config = AppConfig.Load();
        GithubTheme.Apply(this, config.ThemeName);
        Zoom.Initialize(config.ZoomLevel);
        Zoom.Changed += () =>
        {
            config.ZoomLevel = Zoom.Level;
            try { config.Save(); }
            catch (Exception ex) { AppLog.Error("Saving the zoom level failed", ex); }
        };

        // Headless test runs have no desktop lifetime; they build their own windows and sessions.
        if (ApplicationLifetime is IClassicDesktopStyleApplicationLifetime desktop)
            desktop.MainWindow = new LoginWindow(new AppSession(config, new AppDatabase()));

        base.OnFrameworkInitializationCompleted();
    }
}
