/*
 * Drives the report builder view headlessly against a StandIn server, then checks the quarter
 * grouping of sprints on its own. The first test follows the user's path: it waits for the sprint
 * list to load, picks a sprint, clicks Pull items, and waits for the grid to fill. It then moves
 * one item to another bucket by hand and builds the report. Both waits go through Until, because
 * the view loads its data asynchronously.
 */
using Avalonia.Controls;
using Avalonia.Headless.XUnit;
using Avalonia.Interactivity;
using Avalonia.LogicalTree;
using AzureDevOpsCockpit.Api.Models;
using AzureDevOpsCockpit.Configuration;
using AzureDevOpsCockpit.Storage;
using AzureDevOpsCockpit.UI;
using AzureDevOpsCockpit.UI.Controls;
using Xunit;

namespace AzureDevOpsCockpit.Tests;

public sealed class ReportBuilderViewTests
{
    [AvaloniaFact]
    public async Task A_bucket_changed_by_hand_moves_the_items_points_in_the_member_figures_and_the_report()
    {
        using var server = new StandIn();
        using var db = new AppDatabase();
        var view = new ReportBuilderView(new AppSession(new AppConfig { OrgUrl = server.OrgUrl, Project = "Vessels" }, db, new TestAuth()), ReportMode.Sprint);
        // The third ComboBox in logical order is the sprint picker, so this test breaks if the
        // view's controls are reordered.
        var sprint = view.GetLogicalDescendants().OfType<ComboBox>().ElementAt(2);
        await Until(() => sprint.Items.Contains("Sprint 13"));

        sprint.SelectedItem = "Sprint 13";
        // Raising ClickEvent runs the button's handler without pointer input.
        view.GetLogicalDescendants().OfType<Button>().First(b => b.Content as string == "Pull items").RaiseEvent(new RoutedEventArgs(Button.ClickEvent));
        // The reference is taken once and polled below, so the test relies on the view filling
        // this same collection rather than replacing ItemsSource.
        var rows = (IEnumerable<WorkItemRow>)view.GetLogicalDescendants().OfType<DataGrid>().Single().ItemsSource!;
        await Until(() => rows.Any());
        Assert.Equal(new[] { ("Alex Morgan", 3), ("Jonas Keller", 8) }, rows.Select(r => (r.AssignedTo, r.Id)));

        // The first row is item 3; marking it Achieved should move its points into the achieved
        // figures.
        rows.First().SelectedBucket = Bucket.Achieved;

        var report = view.BuildReport();
        // After the change, item 3's points count as achieved (3) and the other assignee's item
        // stays not achieved (5).
        Assert.Equal((3, 5), (report.TotalAchieved.Points, report.TotalNotAchieved.Points));
        // The operator name is the account TestAuth reports as signed in.
        Assert.Equal(("Sprint KPIs", "alex.morgan@peltevex.example"), (report.Feature, report.OperatorName));
        Assert.Contains("Sprint 13", report.FilterSummary);
        Assert.Contains(view.GetLogicalDescendants().OfType<TextBlock>(), t => t.Text?.StartsWith("Alex Morgan: 3 of 3 points achieved") == true);
    }

    [Fact]
    public void A_quarter_takes_the_sprints_that_finish_in_it_the_current_quarter_first()
    {
        static AdoSprint S(string name, string start, string finish) => new() { Name = name, StartDate = DateTime.Parse(start), FinishDate = DateTime.Parse(finish) };
        var sprints = new[]
        {
            S("S1", "2026-06-22", "2026-07-03"), S("S2", "2026-09-21", "2026-10-02"),
            S("S3", "2026-12-21", "2027-01-01"), S("S4", "2026-09-07", "2026-09-18"), new AdoSprint { Name = "Undated" },
        };

        // Sprints group by the quarter their finish date falls in, and 15 Oct 2026 makes Q4 2026
        // current and first. S2 (finish 2 Oct) goes to Q4, S3 (finish 1 Jan 2027) to Q1 2027, and
        // S1 and S4 to Q3 2026. The undated sprint lands in no period.
        var periods = ReportBuilderView.Periods(ReportMode.Quarter, sprints, new DateTime(2026, 10, 15));

        Assert.Equal(new[] { "Q4 2026: S2", "Q1 2027: S3", "Q3 2026: S1, S4" },
            periods.Select(p => $"{p.Label}: {string.Join(", ", p.Sprints.Select(s => s.Name))}"));
    }

    private static async Task Until(Func<bool> done)
    {
        // Polls for at most 200 × 25 ms = 5 s, then asserts once more so a timeout fails the test.
        for (var i = 0; i < 200 && !done(); i++) await Task.Delay(25);
        Assert.True(done());
    }
}
