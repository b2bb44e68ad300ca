/*
 * Hosts the MCP server as Mcp.Program.AddCockpitMcpServer registers it, wired to an McpClient over
 * two in-memory pipes. A StandIn instance sits behind AdoContext, with a database file in a fresh
 * temp directory. Connect starts the host and the client; Call reuses that client or first
 * connects with the default account, so a test that needs another account calls Connect itself
 * beforehand. Draft writes a draft straight into the database the tools read, and the tests check
 * both the tool's text reply and what the database holds afterwards.
 */
using System.IO.Pipelines;
using AzureDevOpsCockpit.Configuration;
using AzureDevOpsCockpit.Mcp;
using AzureDevOpsCockpit.Storage;
using AzureDevOpsCockpit.Stories;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;
using ModelContextProtocol.Client;
using ModelContextProtocol.Protocol;
using Xunit;

namespace AzureDevOpsCockpit.Tests;

/// <summary>The MCP server as Program registers it, over in-memory pipes, against the stand-in.</summary>
public sealed class McpServerTests : IAsyncDisposable
{
    private readonly StandIn _ado = new();
    private readonly AppDatabase _db = new(Path.Combine(Directory.CreateTempSubdirectory("cockpit-mcp").FullName, "cockpit.db"));
    /// <summary>
    /// _host and _client stay null until Connect runs, which is why DisposeAsync checks them.
    /// </summary>
    private IHost? _host;
    private McpClient? _client;

    public async ValueTask DisposeAsync()
    {
        // The client is closed before the host stops, and the database and StandIn the server used
        // are released last.
        if (_client is not null) await _client.DisposeAsync();
        if (_host is not null) { await _host.StopAsync(); _host.Dispose(); }
        _db.Dispose();
        _ado.Dispose();
    }

    private async Task<McpClient> Connect(string? account = "alex.morgan@peltevex.example")
    {
        // Each pipe carries one direction: the server reads toServer and writes toClient, and the
        // client does the reverse.
        var toServer = new Pipe();
        var toClient = new Pipe();
        var builder = Host.CreateApplicationBuilder();
        // Clearing the providers keeps the host from writing log output during tests.
        builder.Logging.ClearProviders();
        var config = new AppConfig { OrgUrl = _ado.OrgUrl, Project = "Vessels" };
        // The account given to TestAuth decides what the tools see; null gives the signed-out
        // session used in a later test.
        Mcp.Program.AddCockpitMcpServer(builder.Services, new AdoContext(config, _db, new TestAuth(account)))
            .WithStreamServerTransport(toServer.Reader.AsStream(), toClient.Writer.AsStream());
        _host = builder.Build();
        await _host.StartAsync(TestContext.Current.CancellationToken);
        // Assigning _client here is what lets Call reuse this connection.
        return _client = await McpClient.CreateAsync(new StreamClientTransport(toServer.Writer.AsStream(), toClient.Reader.AsStream()),
            cancellationToken: TestContext.Current.CancellationToken);
    }

    private async Task<string> Call(string tool, Dictionary<string, object?>? args = null)
    {
        // Connects with the default account if the test hasn't connected yet.
        var client = _client ?? await Connect();
        var result = await client.CallToolAsync(tool, args, cancellationToken: TestContext.Current.CancellationToken);
        // Every tool reply is expected to be a single text block, and the tests compare its text.
        return Assert.IsType<TextContentBlock>(Assert.Single(result.Content)).Text;
    }

    private StoryDraft Draft(StoryDraftStatus status = StoryDraftStatus.Draft, string? feedback = null, Guid? id = null)
    {
        // Seen = true, and for Created the work item 42, let the refusal tests check that a failed
        // update leaves these fields untouched.
        var draft = new StoryDraft { Id = id ?? Guid.NewGuid(), FeatureId = 7, FeatureTitle = "Port call history", Title = "Port call list", StoryPoints = 3, Classification = "BE", Status = status, ReworkFeedback = feedback, Seen = true, CreatedWorkItemId = status == StoryDraftStatus.Created ? 42 : null };
        _db.UpsertDraft(draft);
        return draft;
    }

    [Fact]
    public async Task Ado_status_names_the_account_organisation_and_default_project()
    {
        var tools = await (await Connect()).ListToolsAsync(cancellationToken: TestContext.Current.CancellationToken);
        Assert.Contains("ado_status", tools.Select(t => t.Name));
        // The reply puts the account, the organisation and the default project on separate lines.
        Assert.Equal($"Signed in as alex.morgan@peltevex.example.\nOrganisation: {_ado.OrgUrl}\nDefault project: Vessels", await Call("ado_status"));
    }

    [Fact]
    public async Task List_features_shows_the_projects_features_with_their_draft_counts()
    {
        // One Draft-status draft for feature 7 is what shows up as "1 pending".
        Draft();
        // States are passed as one comma-separated string.
        var text = await Call("list_features", new() { ["states"] = "New, Active" });
        Assert.Contains("2 Feature(s) in Vessels:", text);
        Assert.Contains("- #7  Port call history  [New]  (drafts: 1 pending, 0 needs-rework, 0 created)", text);
        // Feature #1 has no drafts, so its line ends right after the state, with no draft counts.
        Assert.Contains("- #1  Vessel tracking dashboard  [Active]\n", text);
    }

    [Fact]
    public async Task Get_feature_shows_its_fields_and_local_drafts()
    {
        Draft();
        var text = await Call("get_feature", new() { ["featureId"] = 7 });
        Assert.StartsWith("#7  Port call history\nType: Feature", text);
        // get_feature adds the local drafts after the work item's fields.
        Assert.Contains("--- Existing local drafts (1) ---\n- [Draft]", text);
    }

    [Fact]
    public async Task Save_story_drafts_stores_one_run_of_classified_drafts()
    {
        var text = await Call("save_story_drafts", new()
        {
            ["featureId"] = 7, ["repoName"] = " api-vessels ",
            ["storiesJson"] = """[{"title":" Port call table ","storyPoints":5,"classification":"fe"},{"title":"Port call endpoint","description":"a new API","storyPoints":3}]""",
        });
        Assert.StartsWith("Saved 2 draft stories for Feature #7 'Port call history'", text);
        var drafts = _db.GetDraftsForFeature(7).OrderBy(d => d.Title).ToList();
        // The titles and repo name are trimmed, "fe" is stored as FE, and the story with no
        // classification gets BE.
        Assert.Equal([("Port call endpoint", "BE", "api-vessels"), ("Port call table", "FE", "api-vessels")], drafts.Select(d => (d.Title, d.Classification, d.RepoName)));
        // Drafts saved through the tool belong to a run whose GeneratedBy is "agent".
        Assert.Equal("agent", _db.GetRun(drafts[0].RunId)!.GeneratedBy);
    }

    /// <summary>
    /// Each case is refused with no drafts written: malformed JSON, 14 points, a work item that
    /// isn't a Feature, and an unknown id.
    /// </summary>
    [Theory]
    [InlineData(7, "[{", "storiesJson is not a JSON array")]
    [InlineData(7, """[{"title":"Too big","storyPoints":14}]""", "Story 1 'Too big' has storyPoints 14")]
    [InlineData(3, """[{"title":"A","storyPoints":3}]""", "Work item #3 is a 'User Story', not a Feature.")]
    [InlineData(999, """[{"title":"A","storyPoints":3}]""", "Feature #999 not found")]
    public async Task Save_story_drafts_refuses_and_saves_nothing(int featureId, string json, string message)
    {
        Assert.StartsWith(message, await Call("save_story_drafts", new() { ["featureId"] = featureId, ["storiesJson"] = json, ["repoName"] = "api-vessels" }));
        Assert.Empty(_db.GetDrafts());
    }

    [Fact]
    public async Task List_story_drafts_filters_by_status_and_shows_the_feedback()
    {
        Draft();
        var rework = Draft(StoryDraftStatus.NeedsRework, "Split by vessel");
        // The status filter ignores case, so "needsrework" selects NeedsRework and leaves out the
        // Draft-status draft.
        var text = await Call("list_story_drafts", new() { ["featureId"] = 7, ["status"] = "needsrework" });
        // A draft is listed by the first 8 characters of its id in "N" form, followed by its
        // title, points and classification.
        Assert.StartsWith($"1 draft(s):\n- [NeedsRework] {rework.Id.ToString("N")[..8]}  Port call list  (3 pts, BE)", text);
        Assert.Contains("    Feedback: Split by vessel\n", text);
    }

    [Fact]
    public async Task Get_story_draft_finds_a_draft_by_its_short_id()
    {
        var draft = Draft(StoryDraftStatus.NeedsRework, "Split by vessel");
        // Upper-casing the 8-character prefix checks that the lookup ignores case.
        var text = await Call("get_story_draft", new() { ["draftId"] = draft.Id.ToString("N")[..8].ToUpperInvariant() });
        // The detail view shows the full id, not the prefix.
        Assert.StartsWith($"Draft {draft.Id}\nFeature: #7 Port call history", text);
        Assert.Contains("--- Reviewer feedback ---\nSplit by vessel", text);
    }

    [Fact]
    public async Task Update_story_draft_revises_and_sends_it_back_for_review()
    {
        var draft = Draft(StoryDraftStatus.NeedsRework, "Split by vessel");
        // The title is trimmed, 13 points is accepted, and a blank classification is stored as an
        // empty string.
        var text = await Call("update_story_draft", new() { ["draftId"] = draft.Id.ToString(), ["title"] = " Port calls ", ["storyPoints"] = 13.0, ["classification"] = " " });
        Assert.Equal($"Updated draft {draft.Id.ToString("N")[..8]} 'Port calls' (13 pts). Status reset to Draft for re-review.", text);
        var saved = _db.GetDraft(draft.Id)!;
        // A successful update resets the status to Draft, drops the feedback and sets Seen back to
        // false.
        Assert.Equal(("Port calls", 13.0, "", StoryDraftStatus.Draft, null, false), (saved.Title, saved.StoryPoints, saved.Classification, saved.Status, saved.ReworkFeedback, saved.Seen));
    }

    /// <summary>
    /// Created and Rejected drafts are locked. A Draft-status draft still refuses an update with no
    /// fields, a blank title, 0 or 13.5 points, and an unknown classification.
    /// </summary>
    [Theory]
    [InlineData(StoryDraftStatus.Created, "title", "X", "can no longer be revised (already created as ADO #42).")]
    [InlineData(StoryDraftStatus.Rejected, "title", "X", "has status Rejected and can no longer be revised.")]
    [InlineData(StoryDraftStatus.Draft, null, null, "Nothing to update")]
    [InlineData(StoryDraftStatus.Draft, "title", "  ", "title must not be blank.")]
    [InlineData(StoryDraftStatus.Draft, "storyPoints", 0.0, "storyPoints 0 is out of range")]
    [InlineData(StoryDraftStatus.Draft, "storyPoints", 13.5, "storyPoints 13.5 is out of range")]
    [InlineData(StoryDraftStatus.Draft, "classification", "mobile", "Unknown classification 'mobile'.")]
    public async Task Update_story_draft_refuses_and_leaves_the_draft_as_it_was(StoryDraftStatus status, string? field, object? value, string message)
    {
        var draft = Draft(status, "Split by vessel");
        var args = new Dictionary<string, object?> { ["draftId"] = draft.Id.ToString() };
        // With no field the call carries only the id, which produces "Nothing to update".
        if (field is not null) args[field] = value;
        Assert.Contains(message, await Call("update_story_draft", args));
        var kept = _db.GetDraft(draft.Id)!;
        // Title, points, status, feedback and Seen all stay as Draft wrote them.
        Assert.Equal(("Port call list", 3.0, status, "Split by vessel", true), (kept.Title, kept.StoryPoints, kept.Status, kept.ReworkFeedback, kept.Seen));
    }

    [Theory]
    [InlineData("aaaaaaa", "Draft id prefix must be at least 8 characters.")]
    [InlineData("AAAA-AAAA", "Id prefix 'AAAA-AAAA' is ambiguous (2 matches)")]
    [InlineData("bbbbbbbb", "No draft matches id prefix 'bbbbbbbb'.")]
    [InlineData("bbbbbbbb-0000-0000-0000-000000000000", "No draft with id bbbbbbbb-0000-0000-0000-000000000000.")]
    public async Task A_draft_id_must_name_exactly_one_draft(string draftId, string message)
    {
        // Both ids start with aaaaaaaa. "AAAA-AAAA" matches both because hyphens and case are
        // ignored, "aaaaaaa" is one character too short, and a full id that matches nothing gets
        // its own message.
        Draft(id: Guid.Parse("aaaaaaaa-0000-0000-0000-000000000001"));
        Draft(id: Guid.Parse("aaaaaaaa-0000-0000-0000-000000000002"));
        Assert.StartsWith(message, await Call("get_story_draft", new() { ["draftId"] = draftId }));
    }

    [Fact]
    public async Task Signed_out_the_draft_tools_still_work_and_the_others_send_the_agent_to_the_desktop_app()
    {
        // Connecting with null first means every Call below reuses this signed-out client.
        await Connect(account: null);
        Draft();
        const string signIn = "Not signed in to Azure DevOps. Open the desktop app and sign in there";
        Assert.StartsWith(signIn, await Call("ado_status"));
        Assert.StartsWith(signIn, await Call("list_features"));
        Assert.StartsWith(signIn, await Call("get_feature", new() { ["featureId"] = 7 }));
        // Malformed JSON still gets the sign-in message, so the sign-in check runs before the
        // stories are parsed.
        Assert.StartsWith(signIn, await Call("save_story_drafts", new() { ["featureId"] = 7, ["storiesJson"] = "[{", ["repoName"] = "r" }));
        // The draft tools read only the local database, so they work while signed out.
        Assert.StartsWith("1 draft(s):", await Call("list_story_drafts"));
    }

    [Fact]
    public async Task The_prompt_walks_the_agent_through_the_tools_for_the_given_feature()
    {
        // Prompt arguments are sent as strings, hence "7".
        var prompt = await (await Connect()).GetPromptAsync("generate_user_stories", new Dictionary<string, object?> { ["featureId"] = "7" },
            cancellationToken: TestContext.Current.CancellationToken);
        // The prompt is a single message whose text tells the agent to call ado_status first and
        // names the target feature.
        var text = Assert.IsType<TextContentBlock>(Assert.Single(prompt.Messages).Content).Text;
        Assert.Contains("call ado_status", text);
        Assert.Contains("Target Feature #7.", text);
    }
}
