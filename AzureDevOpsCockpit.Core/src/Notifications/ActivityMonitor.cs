using AzureDevOpsCockpit.Api;
using AzureDevOpsCockpit.Api.Models;
using AzureDevOpsCockpit.Configuration;
using AzureDevOpsCockpit.Diagnostics;
using AzureDevOpsCockpit.Storage;

namespace AzureDevOpsCockpit.Notifications;

/// <summary>
/// Polls Azure DevOps for changes that affect the signed-in user and turns them into
/// <see cref="AppNotification"/>s.
///
/// State is kept per entity (last seen comment count / last seen state, last seen vote per
/// reviewer) so that a change is reported exactly once. The very first poll after install only
/// records a baseline — it never floods the user with everything that already exists.
/// </summary>
public sealed class ActivityMonitor
{
    // Only items changed within this window are considered.
    private static readonly TimeSpan ActivityWindow = TimeSpan.FromDays(30);

    private readonly AzureDevOpsClient _client;
    private readonly AppDatabase _db;
    private readonly AppConfig _config;
    private AdoIdentity? _me;

    // The "already baselined" flags are persisted rather than kept on the instance, so a new
    // instance does not re-baseline (and silently swallow real notifications).
    private const string WorkItemsSeededKey = "notify.seeded.workItems";
    private const string PrsSeededKey = "notify.seeded.prs";

    public ActivityMonitor(AzureDevOpsClient client, AppDatabase db, AppConfig config)
    {
        _client = client;
        _db = db;
        _config = config;
    }

    /// <summary>Runs one poll across every project and returns only notifications never shown before.</summary>
    public async Task<List<AppNotification>> PollAsync(CancellationToken ct = default)
    {
        // The identity is fetched once per instance and reused; IsMe and the PR filter dereference
        // it without a null check, so both polls must run after this line.
        _me ??= await _client.GetConnectionDataAsync(_config.OrgUrl, ct);

        var fresh = new List<AppNotification>();
        // Work items are polled before pull requests; each pass keeps its own baseline flag, so
        // one can finish seeding while the other has not.
        await PollWorkItemsAsync(fresh, ct);
        await PollPullRequestsAsync(fresh, ct);
        return fresh;
    }

    // ---------------------------------------------------------------- work items

    private async Task PollWorkItemsAsync(List<AppNotification> fresh, CancellationToken ct)
    {
        // One cross-project, comment-bearing query instead of a per-project fan-out: comment
        // counts come back inline.
        var items = await _client.GetWorkItemsAsync(new WorkItemQuery
        {
            OrgUrl = _config.OrgUrl, IncludeDetailFields = true,
            ChangedFrom = DateTime.UtcNow - ActivityWindow,
        }, ct);

        // On the very first poll, don't notify about everything that already exists — that would
        // be hundreds of alerts the moment the feature is switched on. Persisted across restarts.
        bool seeding = _db.GetMeta(WorkItemsSeededKey) == null;

        foreach (var item in items)
        {
            string url = AdoUrls.WorkItem(_config.OrgUrl, item.Project, item.Id);
            // A missing snapshot means the item is new to this install, not necessarily newly
            // created; the 30-day window decides what can appear.
            var snap = _db.GetWorkItemSnapshot(item.Id);

            if (snap is null)
            {
                // Never seen before. Notify only once past the baseline, and only if someone
                // else made the change.
                if (!seeding && !IsMe(item.ChangedByEmail, item.ChangedBy))
                {
                    Add(fresh, new AppNotification
                    {
                        Kind = "work-assigned",
                        Title = $"Work item assigned to you: #{item.Id}",
                        Message = $"{item.Title}  [{item.Type} · {item.State}]",
                        Url = url,
                        DedupeKey = $"wi-assigned-{item.Id}-{item.ChangedDate:yyyyMMddHHmmss}",
                    });
                }
            }
            else
            {
                // A drop in count (deleted comments) gives zero or less and raises nothing; the
                // snapshot below then lowers the stored count, so later comments are measured from
                // the smaller number.
                int newComments = item.CommentCount - snap.CommentCount;
                if (newComments > 0)
                    await NotifyNewCommentsAsync(fresh, item, snap, url, ct);

                // State compare ignores case, so a rename that only changes casing does not alert.
                if (!string.Equals(item.State, snap.State, StringComparison.OrdinalIgnoreCase)
                    && !IsMe(item.ChangedByEmail, item.ChangedBy))
                {
                    Add(fresh, new AppNotification
                    {
                        Kind = "work-state",
                        Title = $"#{item.Id} moved to {item.State}",
                        Message = $"{item.Title}  (was {snap.State})",
                        Url = url,
                        DedupeKey = $"wi-state-{item.Id}-{item.State}-{item.ChangedDate:yyyyMMddHHmmss}",
                    });
                }
            }

            // The snapshot is written for every item, including during seeding and when nothing
            // was notified, so the next poll compares against this poll's values.
            _db.UpsertWorkItemSnapshot(new WorkItemSnapshot
            {
                Id = item.Id, State = item.State, CommentCount = item.CommentCount, ChangedDate = item.ChangedDate,
            });
        }

        // The flag is set only after the whole loop; if the fetch or loop throws, the next poll
        // seeds again rather than alerting on the baseline.
        if (seeding)
            _db.SetMeta(WorkItemsSeededKey, "1");
    }

    private async Task NotifyNewCommentsAsync(List<AppNotification> fresh, AdoWorkItem item,
                                              WorkItemSnapshot snap, string url, CancellationToken ct)
    {
        // Fetch the individual comments to say WHO commented and to recognise my own — neither
        // is available from the count alone.
        int newCount = item.CommentCount - snap.CommentCount;
        string title;
        try
        {
            var all = await _client.GetWorkItemCommentsAsync(_config.OrgUrl, item.Project, item.Id, ct);
            // Assumes comments come back oldest first, so skipping the old count leaves the new
            // ones. Example: stored 3, now 5, list of 5 → the last 2.
            var added = all.Skip(snap.CommentCount).ToList();
            var byOthers = added.Where(c => !IsMe(c.AuthorEmail, c.AuthorName)).ToList();

            // An empty added list (count went up but the fetch returned no extra comments) still
            // falls through and notifies with the count-based title.
            if (added.Count > 0 && byOthers.Count == 0)
                return; // every new comment is my own — nothing to say

            // The author's name is used only when exactly one comment is new and it is not mine;
            // otherwise the count is shown, which may include my own comments.
            title = byOthers.Count == 1 && newCount == 1
                ? $"{byOthers[0].AuthorName} commented on #{item.Id}"
                : $"{newCount} new comment{(newCount == 1 ? "" : "s")} on #{item.Id}";
        }
        catch (Exception ex)
        {
            // Attribution failed — still worth saying that something happened.
            AppLog.Warn($"Comment attribution fetch failed for #{item.Id}: {ex.Message}");
            title = $"{newCount} new comment{(newCount == 1 ? "" : "s")} on #{item.Id}";
        }

        Add(fresh, new AppNotification
        {
            Kind = "work-comment",
            Title = title,
            Message = item.Title,
            Url = url,
            DedupeKey = $"wi-comment-{item.Id}-{item.CommentCount}",
        });
    }

    private bool IsMe(string? email, string? name)
    {
        var me = _me!;
        // Email is preferred when both sides have it; display name is only a fallback, and two
        // people sharing a name would both count as me.
        if (!string.IsNullOrEmpty(email) && !string.IsNullOrEmpty(me.UniqueName))
            return string.Equals(email, me.UniqueName, StringComparison.OrdinalIgnoreCase);
        return !string.IsNullOrEmpty(name) && !string.IsNullOrEmpty(me.DisplayName)
               && string.Equals(name, me.DisplayName, StringComparison.OrdinalIgnoreCase);
    }

    // ---------------------------------------------------------------- pull requests

    private async Task PollPullRequestsAsync(List<AppNotification> fresh, CancellationToken ct)
    {
        var me = _me!;
        bool seeding = _db.GetMeta(PrsSeededKey) == null;

        var projects = await _client.GetProjectsAsync(_config.OrgUrl, ct);
        foreach (var project in projects)
        {
            List<AdoPullRequest> prs;
            try { prs = await _client.GetPullRequestsAsync(_config.OrgUrl, project.Name, "active", ct); }
            catch (AzureDevOpsApiException ex) { AppLog.Warn($"PR poll skipped project '{project.Name}': {ex.Message}"); continue; }

            foreach (var pr in prs)
            {
                var mine = pr.Reviewers.FirstOrDefault(r => r.Id == me.Id);
                bool iCreated = pr.CreatedBy?.Id == me.Id;
                if (mine is null && !iCreated) continue;

                string url = AdoUrls.PullRequest(_config.OrgUrl, pr.ProjectName, pr.RepositoryName, pr.PullRequestId);
                var snap = _db.GetPrSnapshot(pr.PullRequestId);

                // A PR assigned to me as reviewer that wasn't there before.
                if (snap is null && !seeding && mine is not null && !iCreated)
                {
                    Add(fresh, new AppNotification
                    {
                        Kind = "pr-review",
                        Title = $"PR assigned to you for review: !{pr.PullRequestId}",
                        Message = $"{pr.Title}  ({pr.RepositoryName}, {pr.SourceBranch} → {pr.TargetBranch}, by {pr.CreatedBy?.DisplayName})",
                        Url = url,
                        DedupeKey = $"pr-review-{pr.PullRequestId}",
                    });
                }

                // Votes on PRs the user authored (approve / reject / wait / etc.).
                if (snap is not null && iCreated)
                {
                    // A vote reset to 0 is skipped, and the reset is stored by omission, so a
                    // later return to the same vote alerts again but the dedupe key then
                    // suppresses it.
                    foreach (var r in pr.Reviewers.Where(r => r.Id != me.Id && r.Vote != 0))
                    {
                        // A reviewer absent from the snapshot reads as vote 0, so a first non-zero
                        // vote counts as a change.
                        snap.VotesByReviewer.TryGetValue(r.Id, out int before);
                        if (r.Vote != before)
                        {
                            Add(fresh, new AppNotification
                            {
                                Kind = "pr-vote",
                                Title = $"{r.DisplayName} {r.VoteLabel} your PR !{pr.PullRequestId}",
                                Message = $"{pr.Title}  ({pr.RepositoryName})",
                                Url = url,
                                DedupeKey = $"pr-vote-{pr.PullRequestId}-{r.Id}-{r.Vote}",
                            });
                        }
                    }
                }

                _db.UpsertPrSnapshot(new PrSnapshot
                {
                    Id = pr.PullRequestId,
                    Status = pr.Status,
                    VotesByReviewer = pr.Reviewers.Where(r => r.Vote != 0).ToDictionary(r => r.Id, r => r.Vote),
                });
            }
        }

        if (seeding)
            _db.SetMeta(PrsSeededKey, "1");
    }

    private void Add(List<AppNotification> fresh, AppNotification n)
    {
        // The database is the single record of what has been shown; only notifications it accepts
        // as new are returned to the caller.
        if (_db.AddNotificationIfNew(n))
            fresh.Add(n);
    }
}

/// <summary>Last-seen state of a work item.</summary>
public sealed class WorkItemSnapshot
{
    public int Id { get; set; }
    public string State { get; set; } = "";
    public int CommentCount { get; set; }
    public DateTime? ChangedDate { get; set; }
}

/// <summary>Last-seen state of a pull request, including every reviewer's vote.</summary>
public sealed class PrSnapshot
{
    public int Id { get; set; }
    public string Status { get; set; } = "";
    public Dictionary<string, int> VotesByReviewer { get; set; } = new();
}
