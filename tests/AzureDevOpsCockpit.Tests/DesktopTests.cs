/*
 * Runs Avalonia UI code on the headless test platform. It covers the main window's tab count, zoom
 * persistence, case-insensitive keys in the config file, and how the points edit dialog parses
 * input. The config tests go through AppConfig.Load and AppPaths.ConfigFile. The zoom test resets
 * the level in a finally block so it doesn't carry over into later tests.
 */
using Avalonia.Controls;
using Avalonia.Headless.XUnit;
using Avalonia.Interactivity;
using Avalonia.LogicalTree;
using AzureDevOpsCockpit.Api.Models;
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

        // The first TabControl in the logical tree is taken to be the main tab strip.
        var tabs = window.GetLogicalDescendants().OfType<TabControl>().First();
        Assert.Equal(5, tabs.Items.Count);
    }

    [AvaloniaFact]
    public void A_zoom_change_is_saved_to_the_config()
    {
        Zoom.In();
        // Zoom.In must write the new level to the config straight away, so a fresh Load already
        // sees it.
        try { Assert.Equal(Zoom.Level, AppConfig.Load().ZoomLevel); }
        finally { Zoom.Reset(); }
    }

    [AvaloniaFact]
    public void A_state_in_the_config_file_keeps_its_bucket_in_any_casing()
    {
        Directory.CreateDirectory(AppPaths.DefaultDirectory);
        // The keys are written in lower case: "closed" and "bug" must still match "Closed" and
        // "Bug".
        File.WriteAllText(AppPaths.ConfigFile, """{"StateBucketMap": {"closed": "Achieved"}, "PointsFieldByType": {"bug": "Custom.Effort"}}""");
        var config = AppConfig.Load();
        Assert.Equal((Bucket.Achieved, "Custom.Effort"), (config.BucketFor("Closed"), config.PointsFieldFor("Bug")));
    }

    [AvaloniaFact]
    public async Task Edit_points_takes_a_decimal_point_and_keeps_a_comma_open()
    {
        var owner = new Window();
        owner.Show();
        // The task is not awaited yet; it stays pending while the dialog is open, and the dialog
        // is found among the owner's windows.
        var edit = QuickEditDialog.EditPointsAsync(owner, 8, 5);
        var dialog = owner.OwnedWindows.OfType<QuickEditDialog>().Single();
        var save = dialog.GetLogicalDescendants().OfType<Button>().Single(b => b.Content as string == "Save");
        // With "2,5", Save does not complete the task, so the dialog stays open.
        dialog.GetLogicalDescendants().OfType<TextBox>().Single().Text = "2,5";
        save.RaiseEvent(new RoutedEventArgs(Button.ClickEvent));
        Assert.False(edit.IsCompleted);

        dialog.GetLogicalDescendants().OfType<TextBox>().Single().Text = "2.5";
        save.RaiseEvent(new RoutedEventArgs(Button.ClickEvent));
        // A number with a decimal point completes the task with (true, 2.5).
        Assert.Equal((true, 2.5), await edit);
        owner.Close();
    }
}
