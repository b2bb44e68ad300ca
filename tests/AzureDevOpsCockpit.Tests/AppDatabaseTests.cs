/*
 * Exercises AppDatabase against real database files in fresh temp directories. Two instances open
 * on one path see each other's writes, and state written before disposal is read back after
 * reopening. Notifications are deduplicated by key and pruned by age, and a secret saved through
 * the platform vault is not stored as its plain text. TempDb gives each test its own file, so the
 * tests share no state.
 */
using AzureDevOpsCockpit.Notifications;
using AzureDevOpsCockpit.Platform;
using AzureDevOpsCockpit.Storage;
using AzureDevOpsCockpit.Stories;
using Xunit;

namespace AzureDevOpsCockpit.Tests;

public class AppDatabaseTests
{
    /// <summary>
    /// Each call creates a new temp subdirectory, so no two tests touch the same database file.
    /// </summary>
    private static string TempDb() => Path.Combine(Directory.CreateTempSubdirectory("cockpit-db").FullName, "cockpit.db");

    [Fact]
    public void Drafts_saved_by_the_mcp_server_reach_the_desktop_program_and_back()
    {
        var path = TempDb();
        using var server = new AppDatabase(path);
        // Two instances on the same file act as the MCP server and the desktop program; each must
        // see the other's writes without reopening.
        using var desktop = new AppDatabase(path);
        var run = new GenerationRun { FeatureId = 7, RepoAnalysisSummary = "api-vessels" };
        server.UpsertRun(run);
        var draft = new StoryDraft { RunId = run.Id, FeatureId = 7, Title = "Vessel list", StoryPoints = 2.5, Classification = "FE" };
        server.UpsertDraft(draft);

        var seen = Assert.Single(desktop.GetDraftsForFeature(7, StoryDraftStatus.Draft));
        // StoryPoints keeps its fraction (2.5), and RunId links the draft back to the run saved
        // first.
        Assert.Equal(("Vessel list", 2.5, "FE", run.Id), (seen.Title, seen.StoryPoints, seen.Classification, seen.RunId));
        Assert.Equal("api-vessels", desktop.GetRun(run.Id)!.RepoAnalysisSummary);
        // Setting NeedsRework with feedback and upserting from the desktop side is what moves the
        // draft out of the server's Draft list below.
        seen.Status = StoryDraftStatus.NeedsRework;
        seen.ReworkFeedback = "Split it";
        desktop.UpsertDraft(seen);

        Assert.Equal("Split it", Assert.Single(server.GetDrafts(StoryDraftStatus.NeedsRework)).ReworkFeedback);
        Assert.Empty(server.GetDraftsForFeature(7, StoryDraftStatus.Draft));
        // A feature with no drafts returns an empty list, and an unknown draft id returns null
        // rather than throwing.
        Assert.Empty(server.GetDraftsForFeature(8));
        Assert.Null(server.GetDraft(Guid.NewGuid()));
    }

    [Fact]
    public void Monitor_state_survives_a_restart()
    {
        var path = TempDb();
        // The using block disposes this instance before the next one opens, so the values below
        // must come from the file itself.
        using (var db = new AppDatabase(path))
        {
            db.SetMeta("notify.seeded.prs", "1");
            db.UpsertWorkItemSnapshot(new WorkItemSnapshot { Id = 5, State = "Active", CommentCount = 3 });
            db.UpsertPrSnapshot(new PrSnapshot { Id = 9, Status = "active", VotesByReviewer = { ["r1"] = 10, ["r2"] = -5 } });
        }
        using var reopened = new AppDatabase(path);
        Assert.Equal("1", reopened.GetMeta("notify.seeded.prs"));
        Assert.Equal(3, reopened.GetWorkItemSnapshot(5)!.CommentCount);
        // Reviewer keys and negative votes both survive the round trip in the dictionary.
        Assert.Equal(new Dictionary<string, int> { ["r1"] = 10, ["r2"] = -5 }, reopened.GetPrSnapshot(9)!.VotesByReviewer);
        // Snapshots are kept per kind: work item 5 does not make PR 5 exist.
        Assert.Null(reopened.GetPrSnapshot(5));
    }

    [Fact]
    public void A_notification_is_recorded_once_per_dedupe_key_and_old_ones_are_pruned()
    {
        using var db = new AppDatabase(TempDb());
        var fresh = new AppNotification { Title = "new", DedupeKey = "pr-review-1" };
        // At 31 days old this one falls outside the 30-day prune below, while fresh, created now,
        // stays.
        var old = new AppNotification { Title = "old", DedupeKey = "pr-review-2", CreatedAtUtc = DateTime.UtcNow.AddDays(-31) };

        Assert.True(db.AddNotificationIfNew(old));
        Assert.True(db.AddNotificationIfNew(fresh));
        // It reuses fresh's key, so it is refused and not stored, even with a different title.
        Assert.False(db.AddNotificationIfNew(new AppNotification { DedupeKey = "pr-review-1" }));
        // Notifications are listed newest first, so the backdated one comes last.
        Assert.Equal(new[] { "new", "old" }, db.GetNotifications(10).Select(n => n.Title));
        Assert.Equal(2, db.CountUnseenNotifications());

        db.MarkNotificationSeen(fresh.Id);
        Assert.Equal(1, db.CountUnseenNotifications());
        db.PruneNotifications(TimeSpan.FromDays(30));
        // Only fresh survives the prune, and it is the one marked seen above.
        Assert.True(Assert.Single(db.GetNotifications(10)).Seen);
        db.AddNotificationIfNew(new AppNotification { DedupeKey = "pr-review-3" });
        // This also marks pr-review-3, which was added unseen just before, so the count drops to
        // zero.
        db.MarkAllNotificationsSeen();
        Assert.Equal(0, db.CountUnseenNotifications());
    }

    [Fact]
    public void A_secret_comes_back_only_through_the_vault()
    {
        var path = TempDb();
        using (var db = new AppDatabase(path))
        {
            PlatformServices.CreateSecretVault(db).Save("refresh-token", "s3cret-value");
            // The raw stored value must not contain the plain text; the test does not check what
            // form it takes instead.
            Assert.DoesNotContain("s3cret-value", db.GetSecret("refresh-token"));
        }
        using var other = new AppDatabase(path);
        // A second instance on the same file must read the value back, so loading depends only on
        // the file, not on the instance that saved it.
        var vault = PlatformServices.CreateSecretVault(other);
        Assert.Equal("s3cret-value", vault.Load("refresh-token"));
        vault.Clear("refresh-token");
        // After Clear, Load returns null rather than an empty string.
        Assert.Null(vault.Load("refresh-token"));
    }
}
