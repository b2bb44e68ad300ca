using Avalonia.Controls;
using Avalonia.Headless.XUnit;
using Avalonia.LogicalTree;
using AzureDevOpsCockpit.Configuration;
using AzureDevOpsCockpit.Storage;
using AzureDevOpsCockpit.UI;
using AzureDevOpsCockpit.UI.Theme;
using Xunit;

namespace AzureDevOpsCockpit.Tests;

public sealed class DesktopTests
{
    [AvaloniaFact]
    public void The_main_window_builds_its_five_tabs_for_a_session()
    {
        using var db = new AppDatabase();
        var window = new MainWindow(new AppSession(AppConfig.Load(), db, new TestAuth()));

        var tabs = window.GetLogicalDescendants().OfType<TabControl>().First();
        Assert.Equal(5, tabs.Items.Count);
    }

    [AvaloniaFact]
    public void A_zoom_change_is_saved_to_the_config()
    {
        Zoom.In();
        try { Assert.Equal(Zoom.Level, AppConfig.Load().ZoomLevel); }
        finally { Zoom.Reset(); }
    }
}
