/*
 * Drives AzureDevOpsClient end to end against a StandIn instance. It covers work item queries,
 * single reads with relations and comments, field edits, story creation, org listings, pull
 * requests and refused calls. xUnit builds a new class instance for each test, so every test gets
 * its own StandIn, AppConfig and client, and Dispose releases the StandIn. The expected ids and
 * values are the data the StandIn serves.
 */
using System.Net;
using AzureDevOpsCockpit.Api;
using AzureDevOpsCockpit.Api.Models;
using AzureDevOpsCockpit.Configuration;
using Xunit;

namespace AzureDevOpsCockpit.Tests;

public sealed class AzureDevOpsClientTests : IDisposable
{
    /// <summary>
    /// The default TestAuth account; the reads below expect it as assignee, PR creator and author
    /// of the client's own edits.
    /// </summary>
    private const string Alex = "alex.morgan@peltevex.example";
    private readonly StandIn _ado = new();
    private readonly AppConfig _config = new();
    private readonly AzureDevOpsClient _client;

    public AzureDevOpsClientTests()
    {
        // The client gets this same config object, so later changes to it in a test, such as
        // PointsFieldByType, reach the client.
        _config.OrgUrl = _ado.OrgUrl;
        _client = new AzureDevOpsClient(new TestAuth(), _config);
    }

    public void Dispose() => _ado.Dispose();

    private string Org => _ado.OrgUrl;

    /// <summary>
    /// Fills in OrgUrl so each query literal can leave it out, then keeps only the ids in the order
    /// returned, which the assertions compare exactly.
    /// </summary>
    private async Task<List<int>> Ids(WorkItemQuery q)
    {
        q.OrgUrl = Org;
        return (await _client.GetWorkItemsAsync(q)).Select(i => i.Id).ToList();
    }

    /// <summary>
    /// Every assertion here compares order: results come back most recently changed first.
    /// </summary>
    [Fact]
    public async Task Queries_return_the_matching_items_last_changed_first()
    {
        // Features of a project by state (list_features).
        Assert.Equal([1, 7], await Ids(new() { Project = "Vessels", Types = ["Feature"], States = ["New", "Active"], AnyAssignee = true }));
        // My items changed since a date, across projects (activity monitor).
        Assert.Equal([3, 26, 18, 1, 16, 9], await Ids(new() { ChangedFrom = new DateTime(2026, 12, 1, 0, 0, 0, DateTimeKind.Utc) }));
        // Any of the tags, in any case, and a title substring (features view).
        Assert.Equal([15, 7, 11], await Ids(new() { Types = ["Feature"], AnyAssignee = true, TagsAny = ["security", "REPORTING"], TitleContains = "port" }));
        // Iteration paths use a backslash separator; only items in that sprint match, still newest
        // change first.
        Assert.Equal([8, 3], await Ids(new() { AnyAssignee = true, IterationPaths = [@"Vessels\Sprint 13"] }));
        // A quote inside a value is escaped, not a broken query.
        Assert.Empty(await Ids(new() { AnyAssignee = true, TitleContains = "vessel's" }));
    }

    [Fact]
    public async Task One_item_comes_with_relations_people_and_comments_and_a_missing_one_is_null()
    {
        // Asking for comments fills Comments and CommentCount; the feature read below passes
        // false.
        var story = (await _client.GetWorkItemAsync(Org, 3, includeRelevantComments: true))!;
        // The parent id and the single linked PR come from the item's relations; StoryPoints is a
        // double, hence 3.0.
        Assert.Equal((1, 2, 3.0, "Alex Morgan", Alex, "priya.raman@peltevex.example", 3),
            (story.ParentId, Assert.Single(story.PullRequestIds), story.StoryPoints, story.AssignedTo, story.AssignedToEmail, story.ChangedByEmail, story.CommentCount));
        Assert.Equal(new DateTime(2026, 12, 11, 9, 5, 0, DateTimeKind.Utc), story.ChangedDate);
        // The description keeps its HTML markup rather than being reduced to plain text.
        Assert.Contains("<b>filter</b>", story.Description);
        Assert.Equal(["Priya Raman", "Alex Morgan", "Priya Raman"], story.Comments.Select(c => c.AuthorName));

        var feature = (await _client.GetWorkItemAsync(Org, 1, includeRelevantComments: false))!;
        // Child ids come back in ascending order.
        Assert.Equal([2, 3, 4, 5, 6], feature.ChildIds);
        // Children are listed without their detail fields, in the order asked for.
        var children = await _client.GetWorkItemsByIdsAsync(Org, [5, 2], includeDetailFields: false);
        Assert.Equal([5, 2], children.Select(c => c.Id));
        // With includeDetailFields false, both fields come back blank; because concatenation
        // treats null as empty, either null or "" passes.
        Assert.All(children, c => Assert.Equal("", c.Description + c.AcceptanceCriteria));

        // A missing id yields null rather than an exception.
        Assert.Null(await _client.GetWorkItemAsync(Org, 999, includeRelevantComments: true));
    }

    [Fact]
    public async Task Edits_are_seen_by_the_next_read_and_points_follow_the_types_field()
    {
        // The points field name comes from config for each type, so the test doesn't hard-code it.
        var points = _config.PointsFieldFor("User Story");
        await _client.UpdateWorkItemFieldsAsync(Org, 5, [(points, 8.0), ("System.State", "Active")], "Vessels");
        var edited = (await _client.GetWorkItemAsync(Org, 5, false))!;
        // The edit is credited to the client's own account.
        Assert.Equal((8.0, "Active", Alex), (edited.StoryPoints, edited.State, edited.ChangedByEmail));

        // Sending null for a field clears it, and HasStoryPoints then reports false.
        await _client.UpdateWorkItemFieldsAsync(Org, 5, [(points, null)], "Vessels");
        Assert.False((await _client.GetWorkItemAsync(Org, 5, false))!.HasStoryPoints);

        // Remapping Bug on the shared config makes the client read Bug points from Custom.Effort,
        // so the int 2 sent comes back as the double 2.0.
        _config.PointsFieldByType["Bug"] = "Custom.Effort";
        // The update returns the edited item, so no separate read is needed.
        var bug = await _client.UpdateWorkItemFieldsAsync(Org, 18, [("Custom.Effort", 2)], "Platform");
        Assert.Equal(2.0, bug.StoryPoints);
    }

    [Fact]
    public async Task A_story_is_created_as_a_child_of_its_feature()
    {
        // The feature id becomes the parent, and the fields go as name/value pairs, the same way
        // an update sends them.
        var created = await _client.CreateUserStoryAsync(Org, "Vessels", 7,
            [("System.Title", "Import port calls"), (_config.PointsFieldFor("User Story"), 3.0), ("System.Tags", "back-end")]);

        Assert.Equal((7, "User Story", "Import port calls", 3.0), (created.ParentId, created.Type, created.Title, created.StoryPoints));
        // Reading the feature again shows the new story among its ChildIds.
        Assert.Contains(created.Id, (await _client.GetWorkItemAsync(Org, 7, false))!.ChildIds);
    }

    [Fact]
    public async Task The_org_lists_me_projects_teams_and_sprints()
    {
        var me = await _client.GetConnectionDataAsync(Org);
        // The id, display name and unique name come from the connection data of the signed-in
        // account.
        Assert.Equal(("d2dba40d-19d4-460d-80d0-085c41db28bc", "Alex Morgan", Alex), (me.Id, me.DisplayName, me.UniqueName));
        Assert.Equal(["Vessels", "Platform"], (await _client.GetProjectsAsync(Org)).Select(p => p.Name));
        var team = Assert.Single(await _client.GetTeamsAsync(Org, "Vessels"));
        var sprints = await _client.GetSprintsAsync(Org, "Vessels", team.Name);
        // Vessels has one team with 15 sprints; the first one is in the past, and its dates are
        // whole days.
        Assert.Equal(15, sprints.Count);
        Assert.Equal(("Sprint 1", @"Vessels\Sprint 1", new DateTime(2026, 6, 22), new DateTime(2026, 7, 3), "past"),
            (sprints[0].Name, sprints[0].Path, sprints[0].StartDate, sprints[0].FinishDate, sprints[0].TimeFrame));
    }

    [Fact]
    public async Task Pull_requests_list_by_project_one_by_id_and_null_when_missing()
    {
        // Only active PRs of the project are listed, highest id first.
        Assert.Equal([3, 2], (await _client.GetPullRequestsAsync(Org, "Vessels", "active")).Select(p => p.PullRequestId));

        var pr = (await _client.GetPullRequestAsync(Org, 2))!;
        // Repository and project names come back as plain fields on the PR.
        Assert.Equal(("feature/flag-filter", "main", "api-vessels", "Vessels", Alex, false),
            (pr.SourceBranch, pr.TargetBranch, pr.RepositoryName, pr.ProjectName, pr.CreatedBy?.UniqueName, pr.IsDraft));
        // Reviewer votes come back as readable labels, in the order the reviewers are listed.
        Assert.Equal(["approved with suggestions", "waiting for author"], pr.Reviewers.Select(r => r.VoteLabel));

        Assert.Null(await _client.GetPullRequestAsync(Org, 99));
    }

    [Fact]
    public async Task A_refused_call_throws_with_the_status_and_the_servers_message()
    {
        // An account the StandIn does not recognise is refused with 401.
        var stranger = new AzureDevOpsClient(new TestAuth("nobody@elsewhere.example"), _config);
        var denied = await Assert.ThrowsAsync<AzureDevOpsApiException>(() => stranger.GetProjectsAsync(Org));
        Assert.Equal(HttpStatusCode.Unauthorized, denied.StatusCode);
        // The exception message carries the error text from the server's reply.
        Assert.Contains("TF400813", denied.Message);

        // Only a single item or PR turns 404 into null; elsewhere it is an error.
        var missing = await Assert.ThrowsAsync<AzureDevOpsApiException>(() => _client.GetTeamsAsync(Org, "Nowhere"));
        // A team list for an unknown project throws on 404, unlike GetWorkItemAsync and
        // GetPullRequestAsync, which return null.
        Assert.Equal(HttpStatusCode.NotFound, missing.StatusCode);
    }
}
