/*
 * Checks that ActivityMonitor reports nothing on its first poll, then reports only edits made
 * under another account, each once. One StandIn instance serves three clients that share one
 * AppConfig. The monitor's client and the "me" client both use the default TestAuth, so the
 * monitor treats edits made through "me" as its own.
 */
using AzureDevOpsCockpit.Api;
using AzureDevOpsCockpit.Configuration;
using AzureDevOpsCockpit.Notifications;
using AzureDevOpsCockpit.Storage;

namespace AzureDevOpsCockpit.Tests;

public sealed class ActivityMonitorTests
{
    [Fact]
    public async Task Changes_by_someone_else_are_notified_once_after_the_baseline()
    {
        using var ado = new StandIn();
        // A file in a new temp directory means the monitor starts with no stored snapshots or
        // notifications.
        using var db = new AppDatabase(Path.Combine(Directory.CreateTempSubdirectory().FullName, "cockpit.db"));
        var config = new AppConfig { OrgUrl = ado.OrgUrl };
        var monitor = new ActivityMonitor(new AzureDevOpsClient(new TestAuth(), config), db, config);
        // The first poll is the baseline: items that already exist produce no notifications.
        Assert.Empty(await monitor.PollAsync());

        var priya = new AzureDevOpsClient(new TestAuth("priya.raman@peltevex.example"), config);
        // A second account sets #3 to Resolved and assigns #5 to the monitor's own account, giving
        // one state notification and one assignment notification.
        await priya.UpdateWorkItemFieldsAsync(ado.OrgUrl, 3, [("System.State", "Resolved")], "Vessels");
        await priya.UpdateWorkItemFieldsAsync(ado.OrgUrl, 5, [("System.AssignedTo", "alex.morgan@peltevex.example")], "Vessels");
        // My own change is no news to me.
        var me = new AzureDevOpsClient(new TestAuth(), config);
        await me.UpdateWorkItemFieldsAsync(ado.OrgUrl, 2, [("System.State", "Active")], "Vessels");

        var fresh = await monitor.PollAsync();
        // Sorting by kind and title means the order within one poll doesn't matter; #2, changed by
        // the default account, produces nothing.
        Assert.Equal(["work-assigned: Work item assigned to you: #5", "work-state: #3 moved to Resolved"],
            fresh.Select(n => $"{n.Kind}: {n.Title}").Order());
        // Polling again with no new edits reports nothing, so the two were not queued twice, and
        // both remain unseen in the database.
        Assert.Empty(await monitor.PollAsync());
        Assert.Equal(2, db.CountUnseenNotifications());
    }
}
