/*
 * Implements the MCP tools an agent uses to turn an Azure DevOps Feature into locally stored story
 * drafts and to revise them after human review. Every tool takes the shared AdoContext, which
 * holds the config, the Azure DevOps client and the local draft store (ctx.Db), and returns a
 * plain string; validation failures come back as message text. Tools that call Azure DevOps first
 * run RequireSignInAsync, while those touching only local drafts await EnsureInitializedAsync.
 * Drafts are found by full GUID or an 8+ character prefix through ResolveDraft, and ShortId prints
 * that 8-character form, so an id shown by one tool can be passed to another.
 */
using System.ComponentModel;
using System.Text;
using AzureDevOpsCockpit.Api.Models;
using AzureDevOpsCockpit.Diagnostics;
using AzureDevOpsCockpit.Stories;
using ModelContextProtocol.Server;

namespace AzureDevOpsCockpit.Mcp.Tools;

/// <summary>
/// Tools the AI agent uses to output user stories for human review.
///
/// Typical agent workflow:
///   1. ado_status                       – confirm the desktop app is signed in
///   2. list_features                    – pick a Feature to break down
///   3. get_feature                      – read its description + acceptance criteria
///   4. (agent researches the codebase with its own file-reading tools)
///   5. save_story_drafts                – save the generated stories as drafts
///   6. later: list_story_drafts status=NeedsRework + get_story_draft, then
///      update_story_draft to apply reviewer feedback from the desktop app
///
/// Nothing here writes to Azure DevOps; every draft is approved or rejected by a
/// human in the desktop app's Story Generator tab.
/// </summary>
[McpServerToolType]
public static class StoryTools
{
    [McpServerTool(Name = "list_features"), Description(
        "List Features in an Azure DevOps project (optionally filtered by state), each with the count of " +
        "story drafts already pending in the local review queue. Use this to pick a Feature to break down " +
        "into user stories.")]
    public static async Task<string> ListFeatures(
        AdoContext ctx,
        [Description("Project name; empty = the configured default project")] string? project = null,
        [Description("Comma-separated states, e.g. 'New,Active'; empty = all states")] string? states = null,
        CancellationToken ct = default)
    {
        // A non-null result is the explanation handed back to the agent as the tool's answer; null
        // lets the tool go on to call Azure DevOps.
        var notSignedIn = await ctx.RequireSignInAsync(ct);
        if (notSignedIn is not null) return notSignedIn;

        // A trimmed explicit project wins; otherwise the configured default is used. If both are
        // blank there is nothing to query, so the tool lists the organisation's projects for the
        // agent to choose from and call again.
        var proj = string.IsNullOrWhiteSpace(project) ? ctx.Config.Project : project.Trim();
        if (string.IsNullOrWhiteSpace(proj))
        {
            var projects = await ctx.Client.GetProjectsAsync(ctx.Config.OrgUrl, ct);
            return "No project given and no default configured. Available projects:\n" +
                   string.Join("\n", projects.Select(p => $"- {p.Name}"));
        }

        // The query is limited to the Feature type in the chosen project, with the state filter
        // built by Csv; a blank states argument gives an empty list.
        var features = await ctx.Client.GetWorkItemsAsync(new WorkItemQuery
        {
            OrgUrl = ctx.Config.OrgUrl,
            Project = proj,
            Types = new[] { "Feature" },
            States = Csv(states),
            AnyAssignee = true,
        }, ct);

        if (features.Count == 0)
            return $"No Features found in '{proj}'.";

        var sb = new StringBuilder();
        sb.Append(features.Count).Append(" Feature(s) in ").Append(proj).Append(":\n");
        foreach (var f in features)
        {
            // One local-store lookup per Feature. Rejected drafts get no count of their own but
            // still make drafts.Count non-zero. So a Feature with 2 Draft and 1 Rejected draft
            // shows "(drafts: 2 pending, 0 needs-rework, 0 created)", and one with no drafts shows
            // no suffix.
            var drafts = ctx.Db.GetDraftsForFeature(f.Id);
            var pending = drafts.Count(d => d.Status == StoryDraftStatus.Draft);
            var rework = drafts.Count(d => d.Status == StoryDraftStatus.NeedsRework);
            var created = drafts.Count(d => d.Status == StoryDraftStatus.Created);
            var drafted = drafts.Count == 0
                ? ""
                : $"  (drafts: {pending} pending, {rework} needs-rework, {created} created)";
            sb.Append($"- #{f.Id}  {f.Title}  [{f.State}]{drafted}\n");
        }
        sb.Append("\nUse get_feature <id> for full detail before generating stories.");
        return sb.ToString();
    }

    [McpServerTool(Name = "get_feature"), Description(
        "Full detail of one Feature: title, state, area path, description and acceptance criteria (HTML as " +
        "stored in Azure DevOps), plus any existing local story drafts and their rework feedback. Read this " +
        "before generating stories; if drafts with status NeedsRework exist, revise those per the feedback " +
        "instead of generating new ones.")]
    public static async Task<string> GetFeature(
        AdoContext ctx,
        [Description("Feature work-item id")] int featureId,
        CancellationToken ct = default)
    {
        var notSignedIn = await ctx.RequireSignInAsync(ct);
        if (notSignedIn is not null) return notSignedIn;

        // A null result means the id was not found and becomes a message instead of an exception.
        var item = await ctx.Client.GetWorkItemAsync(ctx.Config.OrgUrl, featureId, includeRelevantComments: false, ct);
        if (item is null) return $"Work item #{featureId} not found.";

        var sb = new StringBuilder();
        sb.Append($"#{item.Id}  {item.Title}\n");
        sb.Append($"Type: {item.Type}  ·  State: {item.State}  ·  Project: {item.Project}\n");
        if (!string.IsNullOrWhiteSpace(item.AreaPath)) sb.Append($"Area: {item.AreaPath}\n");
        if (!string.IsNullOrWhiteSpace(item.Tags)) sb.Append($"Tags: {item.Tags}\n");
        sb.Append("\n--- Description (HTML) ---\n");
        sb.Append(string.IsNullOrWhiteSpace(item.Description) ? "(empty)" : item.Description).Append('\n');
        sb.Append("\n--- Acceptance criteria (HTML) ---\n");
        sb.Append(string.IsNullOrWhiteSpace(item.AcceptanceCriteria) ? "(empty)" : item.AcceptanceCriteria).Append('\n');

        // The item is still rendered when it is not a Feature. The warning tells the agent up
        // front that SaveStoryDrafts will refuse this id, since that tool applies the same
        // case-insensitive type check.
        if (!string.Equals(item.Type, "Feature", StringComparison.OrdinalIgnoreCase))
        {
            sb.Append($"\nWARNING: this is a '{item.Type}', not a Feature — save_story_drafts will reject it.\n");
        }

        // Drafts are looked up by the id the agent passed. RenderDraftLine includes reviewer
        // feedback on NeedsRework drafts, which is how the agent sees that rework is pending.
        var drafts = ctx.Db.GetDraftsForFeature(featureId);
        if (drafts.Count > 0)
        {
            sb.Append($"\n--- Existing local drafts ({drafts.Count}) ---\n");
            foreach (var d in drafts)
                sb.Append(RenderDraftLine(d));
        }
        return sb.ToString();
    }

    [McpServerTool(Name = "save_story_drafts"), Description(
        "Save generated user stories as DRAFTS for human review in the desktop app — nothing is written to " +
        "Azure DevOps by this tool. storiesJson is a JSON array: " +
        "[{\"title\":string,\"description\":string,\"acceptanceCriteria\":string,\"storyPoints\":number," +
        "\"classification\":\"FE\"|\"BE\"|\"FS\"}]. " +
        "classification marks the story front-end / back-end / full-stack (inferred from keywords when omitted; " +
        "on approval it becomes the org's FE / back-end tags). Every story must be autonomous (independently " +
        "deliverable) and storyPoints must be > 0 and <= 13 (~13 hours); split larger work into more stories. " +
        "description/acceptanceCriteria may be plain text or simple HTML (<div>, <br>, <ul><li>) — Azure DevOps " +
        "renders these fields as HTML.")]
    public static async Task<string> SaveStoryDrafts(
        AdoContext ctx,
        [Description("The parent Feature work-item id")] int featureId,
        [Description("JSON array of stories (schema in the tool description)")] string storiesJson,
        [Description("Name of the code repository the stories target, e.g. 'api-vessels'")] string repoName,
        [Description("Short summary of the codebase research that informed the breakdown")] string? repoAnalysisSummary = null,
        [Description("Free-form notes for the human reviewer")] string? agentNotes = null,
        [Description("Agent/session label recorded on each draft, e.g. 'claude'")] string? generatedBy = null,
        CancellationToken ct = default)
    {
        var notSignedIn = await ctx.RequireSignInAsync(ct);
        if (notSignedIn is not null) return notSignedIn;

        // The JSON is parsed before any Azure DevOps call, so a malformed payload is refused
        // without a network round trip; a non-null parseError is returned as it is.
        var (stories, parseError) = StoryDraftPayload.Parse(storiesJson);
        if (parseError is not null) return parseError;

        // Feature title and project stored on the run and drafts come from the fetched work item,
        // not from the agent. The type check stops drafts from being attached to anything but a
        // Feature.
        var feature = await ctx.Client.GetWorkItemAsync(ctx.Config.OrgUrl, featureId, includeRelevantComments: false, ct);
        if (feature is null) return $"Feature #{featureId} not found in {ctx.Config.OrgUrl}.";
        if (!string.Equals(feature.Type, "Feature", StringComparison.OrdinalIgnoreCase))
            return $"Work item #{featureId} is a '{feature.Type}', not a Feature. Stories can only be drafted under a Feature.";

        // One run per call groups the drafts and carries the repo research. Missing optional text
        // becomes an empty string and a missing generatedBy becomes "agent". The run is upserted
        // before any draft, and each draft records run.Id.
        var run = new GenerationRun
        {
            FeatureId = feature.Id,
            FeatureTitle = feature.Title,
            Project = feature.Project,
            RepoName = repoName.Trim(),
            RepoAnalysisSummary = repoAnalysisSummary ?? "",
            AgentNotes = agentNotes ?? "",
            GeneratedBy = generatedBy ?? "agent",
        };
        ctx.Db.UpsertRun(run);
        AppLog.Info($"save_story_drafts: {stories.Count} draft(s) for Feature #{feature.Id} '{feature.Title}' " +
                    $"(repo {run.RepoName}, by {run.GeneratedBy})");

        var saved = new List<string>();
        foreach (var input in stories)
        {
            // An explicit classification is normalised first. When that yields an empty string,
            // because the value was omitted or not recognised, Infer derives one from the title
            // and description.
            var classification = StoryClassification.Normalize(input.Classification);
            if (classification.Length == 0)
                classification = StoryClassification.Infer(input.Title, input.Description);
            // Titles are trimmed, but description and acceptance criteria are kept verbatim
            // because they may carry HTML. Repo and generatedBy are copied from the run, so all
            // drafts from one call agree.
            var draft = new StoryDraft
            {
                RunId = run.Id,
                FeatureId = feature.Id,
                FeatureTitle = feature.Title,
                Project = feature.Project,
                RepoName = run.RepoName,
                Title = input.Title.Trim(),
                Description = input.Description,
                AcceptanceCriteria = input.AcceptanceCriteria,
                StoryPoints = input.StoryPoints,
                Classification = classification,
                GeneratedBy = run.GeneratedBy,
            };
            ctx.Db.UpsertDraft(draft);
            // Only the 8-character short form is reported; that length is enough for ResolveDraft
            // to accept it as a prefix.
            saved.Add(ShortId(draft.Id));
        }

        // The plural follows the count: 1 gives "story", while 0 or more gives "stories".
        return $"Saved {saved.Count} draft stor{(saved.Count == 1 ? "y" : "ies")} for Feature #{feature.Id} '{feature.Title}' " +
               $"(run {ShortId(run.Id)}). Draft ids: {string.Join(", ", saved)}.\n" +
               "Nothing was written to Azure DevOps. The reviewer will see the drafts in the desktop app's Story " +
               "Generator tab (or on next launch) and can approve, edit, reject, or request rework on each. " +
               "Check back later with list_story_drafts status=NeedsRework to pick up feedback.";
    }

    [McpServerTool(Name = "list_story_drafts"), Description(
        "List local story drafts, optionally for one Feature and/or one status (Draft, NeedsRework, Rejected, " +
        "Created). Drafts with status NeedsRework include the reviewer's feedback — read it and revise via " +
        "update_story_draft.")]
    public static async Task<string> ListStoryDrafts(
        AdoContext ctx,
        [Description("Feature id; empty = all features")] int? featureId = null,
        [Description("Status filter: Draft | NeedsRework | Rejected | Created; empty = all")] string? status = null,
        CancellationToken ct = default)
    {
        // Only the local store is read, so no sign-in check is made; EnsureInitializedAsync is
        // awaited before ctx.Db is used.
        await ctx.EnsureInitializedAsync(ct);

        // A blank status means no filter. Parsing ignores case, so "needsrework" matches
        // NeedsRework; any other text returns the list of valid enum names.
        StoryDraftStatus? filter = null;
        if (!string.IsNullOrWhiteSpace(status))
        {
            if (!Enum.TryParse<StoryDraftStatus>(status.Trim(), true, out var parsed))
                return $"Unknown status '{status}'. Valid: {string.Join(", ", Enum.GetNames<StoryDraftStatus>())}.";
            filter = parsed;
        }

        // With a Feature id, the per-Feature query is used with the same optional status filter;
        // without one, drafts of every Feature are listed.
        var drafts = featureId is { } fid
            ? ctx.Db.GetDraftsForFeature(fid, filter)
            : ctx.Db.GetDrafts(filter);

        if (drafts.Count == 0)
            return "No matching drafts.";

        var sb = new StringBuilder();
        sb.Append(drafts.Count).Append(" draft(s):\n");
        foreach (var d in drafts)
            sb.Append(RenderDraftLine(d));
        sb.Append("\nUse get_story_draft <id> for the full text of a draft.");
        return sb.ToString();
    }

    [McpServerTool(Name = "get_story_draft"), Description(
        "Full text of one story draft: description, acceptance criteria, points, status and any rework feedback.")]
    public static async Task<string> GetStoryDraft(
        AdoContext ctx,
        [Description("Draft id (or a unique id prefix, at least 8 characters)")] string draftId,
        CancellationToken ct = default)
    {
        await ctx.EnsureInitializedAsync(ct);
        // ResolveDraft returns either a draft with a null error or a null draft with a message, so
        // after the error check the draft is non-null.
        var (draft, error) = ResolveDraft(ctx, draftId);
        if (error is not null) return error;
        var d = draft!;

        var sb = new StringBuilder();
        sb.Append($"Draft {d.Id}\n");
        sb.Append($"Feature: #{d.FeatureId} {d.FeatureTitle}  ·  Project: {d.Project}  ·  Repo: {d.RepoName}\n");
        // UpdatedAt is printed to the minute with a UTC label. The work-item id is appended only
        // when CreatedWorkItemId has a value.
        sb.Append($"Status: {d.Status}  ·  Points: {d.StoryPoints}  ·  Classification: {StoryClassification.Display(d.Classification)}  ·  Updated: {d.UpdatedAt:yyyy-MM-dd HH:mm} UTC");
        if (d.CreatedWorkItemId is { } created) sb.Append($"  ·  ADO #{created}");
        sb.Append('\n');
        sb.Append($"\nTitle: {d.Title}\n");
        sb.Append("\n--- Description ---\n").Append(string.IsNullOrWhiteSpace(d.Description) ? "(empty)" : d.Description).Append('\n');
        sb.Append("\n--- Acceptance criteria ---\n").Append(string.IsNullOrWhiteSpace(d.AcceptanceCriteria) ? "(empty)" : d.AcceptanceCriteria).Append('\n');
        // The feedback section appears only when feedback text is present.
        if (!string.IsNullOrWhiteSpace(d.ReworkFeedback))
            sb.Append("\n--- Reviewer feedback ---\n").Append(d.ReworkFeedback).Append('\n');
        return sb.ToString();
    }

    [McpServerTool(Name = "update_story_draft"), Description(
        "Revise a story draft in place (only while its status is Draft or NeedsRework). Omitted parameters are " +
        "left unchanged. Resets the status to Draft, clears the rework feedback and marks it unseen so the " +
        "reviewer re-reviews it.")]
    public static async Task<string> UpdateStoryDraft(
        AdoContext ctx,
        [Description("Draft id (or a unique id prefix, at least 8 characters)")] string draftId,
        [Description("New title")] string? title = null,
        [Description("New description (plain text or simple HTML)")] string? description = null,
        [Description("New acceptance criteria (plain text or simple HTML)")] string? acceptanceCriteria = null,
        [Description("New story points (> 0 and <= 13)")] double? storyPoints = null,
        [Description("New classification: FE | BE | FS")] string? classification = null,
        CancellationToken ct = default)
    {
        await ctx.EnsureInitializedAsync(ct);
        var (found, error) = ResolveDraft(ctx, draftId);
        if (error is not null) return error;
        var draft = found!;

        // Only Draft and NeedsRework drafts can be edited. Rejected and Created drafts are
        // refused, and for Created the message also gives the work-item id.
        if (draft.Status is not (StoryDraftStatus.Draft or StoryDraftStatus.NeedsRework))
            return $"Draft {ShortId(draft.Id)} has status {draft.Status} and can no longer be revised"
                 + (draft.Status == StoryDraftStatus.Created ? $" (already created as ADO #{draft.CreatedWorkItemId})." : ".");

        // Every check runs before any field is changed and before the upsert, so a refused call
        // leaves the stored draft untouched. A call with all optional arguments null is refused as
        // having nothing to do.
        if (title is null && description is null && acceptanceCriteria is null && storyPoints is null && classification is null)
            return "Nothing to update — pass at least one of title, description, acceptanceCriteria, storyPoints, classification.";
        if (title is not null && string.IsNullOrWhiteSpace(title)) return "title must not be blank.";
        // The range is exclusive at zero and inclusive at 13: 0 and 13.5 are refused, while 0.5
        // and 13 are accepted.
        if (storyPoints is { } points && (points <= 0 || points > 13))
            return $"storyPoints {points} is out of range (must be > 0 and <= 13).";
        // A classification that normalises to empty is refused only if it has non-space text. "XY"
        // therefore fails, while a blank value passes this check and is stored in its normalised
        // form below.
        if (classification is not null && StoryClassification.Normalize(classification).Length == 0
            && classification.Trim().Length > 0)
            return $"Unknown classification '{classification}'. Valid: FE, BE, FS.";

        if (title is not null) draft.Title = title.Trim();
        if (description is not null) draft.Description = description;
        if (acceptanceCriteria is not null) draft.AcceptanceCriteria = acceptanceCriteria;
        if (storyPoints is { } newPoints) draft.StoryPoints = newPoints;
        if (classification is not null) draft.Classification = StoryClassification.Normalize(classification);
        // Any successful edit puts the draft back in the review queue: the status returns to
        // Draft, old feedback is dropped and Seen is cleared.
        draft.Status = StoryDraftStatus.Draft;
        draft.ReworkFeedback = null;
        draft.Seen = false;

        ctx.Db.UpsertDraft(draft);
        return $"Updated draft {ShortId(draft.Id)} '{draft.Title}' ({draft.StoryPoints} pts). Status reset to Draft for re-review.";
    }

    /// <summary>
    /// Builds the one-line summary shared by get_feature and list_story_drafts. The classification
    /// follows the points only when non-empty, as in "(5 pts, BE)". The Feature suffix is skipped
    /// for ids of 0 or less, and the feedback line appears only for NeedsRework drafts that have
    /// feedback.
    /// </summary>
    private static string RenderDraftLine(StoryDraft d)
    {
        var sb = new StringBuilder();
        sb.Append($"- [{d.Status}] {ShortId(d.Id)}  {d.Title}  ({d.StoryPoints} pts{(d.Classification.Length > 0 ? ", " + d.Classification : "")})");
        if (d.FeatureId > 0) sb.Append($"  · Feature #{d.FeatureId}");
        if (d.CreatedWorkItemId is { } created) sb.Append($"  · ADO #{created}");
        sb.Append('\n');
        if (d.Status == StoryDraftStatus.NeedsRework && !string.IsNullOrWhiteSpace(d.ReworkFeedback))
            sb.Append($"    Feedback: {d.ReworkFeedback}\n");
        return sb.ToString();
    }

    /// <summary>Resolve a draft id that is either a full GUID or a unique prefix (>= 8 chars).</summary>
    private static (StoryDraft? Draft, string? Error) ResolveDraft(AdoContext ctx, string draftId)
    {
        // Any string Guid.TryParse accepts is looked up directly and never falls through to prefix
        // matching, even when no draft has that id.
        var id = draftId.Trim();
        if (Guid.TryParse(id, out var guid))
        {
            var found = ctx.Db.GetDraft(guid);
            return found is not null ? (found, null) : (null, $"No draft with id {id}.");
        }

        // The minimum length is checked on the trimmed input before its hyphens are removed.
        if (id.Length < 8)
            return (null, "Draft id prefix must be at least 8 characters.");

        // Prefix matching loads every draft and compares against the 32-digit hyphen-free form.
        // Hyphens are stripped from the input too and case is ignored, so "3F2A9C1E" and
        // "3f2a9c1e" find the same draft.
        var matches = ctx.Db.GetDrafts()
            .Where(d => d.Id.ToString("N").StartsWith(id.Replace("-", ""), StringComparison.OrdinalIgnoreCase))
            .ToList();
        // Zero matches and several matches are both errors; only a single match resolves to a
        // draft.
        return matches.Count switch
        {
            0 => (null, $"No draft matches id prefix '{id}'."),
            1 => (matches[0], null),
            _ => (null, $"Id prefix '{id}' is ambiguous ({matches.Count} matches) — use more characters."),
        };
    }

    /// <summary>
    /// The first 8 hex digits of the hyphen-free GUID, which equals ResolveDraft's minimum prefix
    /// length.
    /// </summary>
    private static string ShortId(Guid id) => id.ToString("N")[..8];

    /// <summary>
    /// Splits on commas, trimming entries and dropping empty ones: " New, Active,," gives ["New",
    /// "Active"], and null or blank gives an empty list.
    /// </summary>
    private static List<string> Csv(string? value) =>
        string.IsNullOrWhiteSpace(value)
            ? new()
            : value.Split(',', StringSplitOptions.TrimEntries | StringSplitOptions.RemoveEmptyEntries).ToList();
}
