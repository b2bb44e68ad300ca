/*
 * Wraps the Azure DevOps REST calls the app uses: the signed-in identity, projects, teams,
 * iterations, work items and their comments, field edits, story creation and pull requests. Each
 * public method builds its address with Url, sends it through SendAsync and maps the returned JSON
 * into the model classes with the Str and Date helpers. SendAsync attaches a token from
 * IAzureDevOpsAuth without prompting and turns any non-success answer into
 * AzureDevOpsApiException, unless the caller asked for null on 404. A work item query takes two
 * round trips: a WIQL POST that returns only ids, then batched fetches that ParseWorkItem turns
 * into AdoWorkItem. The HttpClient and JSON settings are shared statics; the auth and config are
 * per instance.
 */
using System.Globalization;
using System.Net;
using System.Net.Http.Headers;
using System.Text;
using AzureDevOpsCockpit.Api.Models;
using AzureDevOpsCockpit.Configuration;
using AzureDevOpsCockpit.Platform;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace AzureDevOpsCockpit.Api;

/// <summary>
/// The Azure DevOps REST API (api-version 7.1), called with the signed-in user's bearer token.
/// </summary>
public sealed class AzureDevOpsClient
{
    /// <summary>
    /// Url appends this with '?' or, when the path already has a query, with '&amp;':
    /// "_apis/wit/wiql?timePrecision=true" ends in "&amp;api-version=7.1"; passing null leaves the
    /// parameter off.
    /// </summary>
    private const string ApiVersion = "7.1";
    // The work item batch endpoint refuses more ids than this in one call.
    private const int BatchSize = 200;

    // One client for the process, so connections are pooled across calls and instances.
    private static readonly HttpClient Http = new();

    // Dates stay strings until read, so a title or tag that looks like a date is not reformatted.
    private static readonly JsonSerializerSettings JsonSettings = new() { DateParseHandling = DateParseHandling.None };

    /// <summary>
    /// Asked for a token before every request, never interactively.
    /// </summary>
    private readonly IAzureDevOpsAuth _auth;
    /// <summary>
    /// Read only by ParseWorkItem, to pick the story-points field for each work item type.
    /// </summary>
    private readonly AppConfig _config;

    public AzureDevOpsClient(IAzureDevOpsAuth auth, AppConfig config)
    {
        _auth = auth;
        _config = config;
    }

    /// <summary>
    /// A null api-version makes Url add no api-version parameter; the unique name comes from the
    /// account property nested under properties, and Str gives "" when it is absent.
    /// </summary>
    public async Task<AdoIdentity> GetConnectionDataAsync(string orgUrl, CancellationToken ct = default)
    {
        // The location service is not versioned like the other areas, so it is asked without one.
        var user = (await SendAsync(HttpMethod.Get, Url(orgUrl, "_apis/connectionData", null), null, ct))!["authenticatedUser"]!;
        return new AdoIdentity
        {
            Id = Str(user["id"]),
            DisplayName = Str(user["providerDisplayName"]),
            UniqueName = Str(user.SelectToken("properties.Account.$value")),
        };
    }

    /// <summary>
    /// Values reads the "value" array, so a response without one gives an empty list.
    /// </summary>
    public async Task<List<AdoProject>> GetProjectsAsync(string orgUrl, CancellationToken ct = default)
    {
        var json = await SendAsync(HttpMethod.Get, Url(orgUrl, "_apis/projects"), null, ct);
        return Values(json).Select(p => new AdoProject { Id = Str(p["id"]), Name = Str(p["name"]) }).ToList();
    }

    /// <summary>
    /// Esc keeps the project name inside one path segment even when it holds spaces or slashes.
    /// </summary>
    public async Task<List<AdoTeam>> GetTeamsAsync(string orgUrl, string project, CancellationToken ct = default)
    {
        var json = await SendAsync(HttpMethod.Get, Url(orgUrl, $"_apis/projects/{Esc(project)}/teams"), null, ct);
        return Values(json).Select(t => new AdoTeam { Id = Str(t["id"]), Name = Str(t["name"]) }).ToList();
    }

    /// <summary>
    /// Iterations are a team setting, so both project and team come before _apis; a missing start
    /// or finish date is left null.
    /// </summary>
    public async Task<List<AdoSprint>> GetSprintsAsync(string orgUrl, string project, string team, CancellationToken ct = default)
    {
        var json = await SendAsync(HttpMethod.Get, Url(orgUrl, $"{Esc(project)}/{Esc(team)}/_apis/work/teamsettings/iterations"), null, ct);
        return Values(json).Select(s => new AdoSprint
        {
            Name = Str(s["name"]),
            Path = Str(s["path"]),
            StartDate = Date(s.SelectToken("attributes.startDate")),
            FinishDate = Date(s.SelectToken("attributes.finishDate")),
            TimeFrame = Str(s.SelectToken("attributes.timeFrame")),
        }).ToList();
    }

    public async Task<List<AdoWorkItem>> GetWorkItemsAsync(WorkItemQuery query, CancellationToken ct = default)
    {
        // Without a project the query goes to the organisation, so it spans every project.
        var route = string.IsNullOrWhiteSpace(query.Project) ? "" : Esc(query.Project) + "/";
        // The WIQL text goes in a JSON object under "query", so SendAsync sends it as plain JSON,
        // not as a patch.
        var body = new JObject { ["query"] = BuildWiql(query) };
        // timePrecision=true lets the ChangedFrom clause compare the time of day as well as the
        // date.
        var json = await SendAsync(HttpMethod.Post, Url(query.OrgUrl, route + "_apis/wit/wiql?timePrecision=true"), body, ct);
        // WIQL returns ids only; with no workItems array there are no ids, Chunk yields no batches
        // and the result is an empty list without a second request.
        var ids = ((JArray?)json!["workItems"] ?? []).Select(w => (int)w["id"]!);
        return await GetWorkItemsByIdsAsync(query.OrgUrl, ids, query.IncludeDetailFields, ct);
    }

    private static string BuildWiql(WorkItemQuery q)
    {
        var where = new List<string>();
        if (!string.IsNullOrWhiteSpace(q.Project)) where.Add($"[System.TeamProject] = {Quote(q.Project)}");
        if (q.Types.Count > 0) where.Add($"[System.WorkItemType] IN ({string.Join(", ", q.Types.Select(Quote))})");
        if (q.States.Count > 0) where.Add($"[System.State] IN ({string.Join(", ", q.States.Select(Quote))})");
        // @Me is resolved by the server to the identity whose token sent the query.
        if (!q.AnyAssignee) where.Add("[System.AssignedTo] = @Me");
        // The tag tests are ORed inside parentheses so the group acts as one AND term; a tag such
        // as O'Neil is quoted as 'O''Neil'.
        if (q.TagsAny.Count > 0) where.Add("(" + string.Join(" OR ", q.TagsAny.Select(t => $"[System.Tags] CONTAINS {Quote(t)}")) + ")");
        if (!string.IsNullOrWhiteSpace(q.TitleContains)) where.Add($"[System.Title] CONTAINS {Quote(q.TitleContains)}");
        // The date is turned into UTC and written with a trailing Z in the invariant culture, so
        // neither the machine's time zone nor its culture changes the literal.
        if (q.ChangedFrom is DateTime from)
            where.Add($"[System.ChangedDate] >= '{from.ToUniversalTime().ToString("yyyy-MM-dd'T'HH:mm:ss'Z'", CultureInfo.InvariantCulture)}'");
        if (q.IterationPaths.Count > 0) where.Add($"[System.IterationPath] IN ({string.Join(", ", q.IterationPaths.Select(Quote))})");
        // Newest change first; GetWorkItemsByIdsAsync keeps this order.
        return "SELECT [System.Id] FROM WorkItems"
               + (where.Count > 0 ? " WHERE " + string.Join(" AND ", where) : "")
               + " ORDER BY [System.ChangedDate] DESC";
    }

    // WIQL string literal: single quotes, a quote inside doubled.
    private static string Quote(string value) => "'" + value.Replace("'", "''") + "'";

    /// <summary>
    /// A missing item gives null rather than an exception; detail fields are always read here.
    /// </summary>
    public async Task<AdoWorkItem?> GetWorkItemAsync(string orgUrl, int id, bool includeRelevantComments, CancellationToken ct = default)
    {
        var json = await SendAsync(HttpMethod.Get, Url(orgUrl, $"_apis/wit/workitems/{id}?$expand=relations"), null, ct, nullOn404: true);
        if (json is null) return null;
        var item = ParseWorkItem(json, includeDetailFields: true);
        // Comments need the project, which is known only once the item is parsed, so they are
        // fetched after it.
        if (includeRelevantComments)
            item.Comments = await GetWorkItemCommentsAsync(orgUrl, item.Project, id, ct);
        return item;
    }

    public async Task<List<AdoWorkItem>> GetWorkItemsByIdsAsync(string orgUrl, IEnumerable<int> ids, bool includeDetailFields, CancellationToken ct = default)
    {
        // Each batch comes back in the order its ids were given, so the query's ORDER BY survives.
        var items = new List<AdoWorkItem>();
        // Chunk cuts the ids into arrays of at most BatchSize: 450 ids become 200, 200 and 50, so
        // three requests.
        foreach (var chunk in ids.Chunk(BatchSize))
        {
            // The ids go comma-joined into the query string.
            var json = await SendAsync(HttpMethod.Get, Url(orgUrl, $"_apis/wit/workitems?ids={string.Join(",", chunk)}&$expand=relations"), null, ct);
            items.AddRange(Values(json).Select(w => ParseWorkItem(w, includeDetailFields)));
        }
        return items;
    }

    public async Task<List<AdoComment>> GetWorkItemCommentsAsync(string orgUrl, string project, int id, CancellationToken ct = default)
    {
        // The comments area is only served as a preview version.
        var json = await SendAsync(HttpMethod.Get, Url(orgUrl, $"{Esc(project)}/_apis/wit/workItems/{id}/comments?order=asc", "7.1-preview.4"), null, ct);
        // A comment without an id gets 0, and one without a date gets default(DateTime).
        return ((JArray?)json!["comments"] ?? []).Select(c => new AdoComment
        {
            Id = (int?)c["id"] ?? 0,
            Text = Str(c["text"]),
            AuthorName = Str(c.SelectToken("createdBy.displayName")),
            AuthorEmail = Str(c.SelectToken("createdBy.uniqueName")),
            CreatedDate = Date(c["createdDate"]) ?? default,
        }).ToList();
    }

    /// <summary>A null value clears the field.</summary>
    public async Task<AdoWorkItem> UpdateWorkItemFieldsAsync(string orgUrl, int id, IReadOnlyList<(string Field, object? Value)> fields, string project, CancellationToken ct = default)
    {
        // Patch turns each null value into a remove operation and every other value into an add;
        // the answer is the updated item, parsed with its detail fields.
        var json = await SendAsync(HttpMethod.Patch, Url(orgUrl, $"{Esc(project)}/_apis/wit/workitems/{id}"), Patch(fields), ct);
        return ParseWorkItem(json!, includeDetailFields: true);
    }

    /// <summary>Creates a User Story as a child of <paramref name="parentId"/>.</summary>
    public async Task<AdoWorkItem> CreateUserStoryAsync(string orgUrl, string project, int parentId, IReadOnlyList<(string Field, object? Value)> fields, CancellationToken ct = default)
    {
        // A new item has nothing to clear, so unset values are left out rather than removed.
        var patch = Patch(fields.Where(f => f.Value is not null));
        // "/relations/-" appends to the end of the relations array; the reverse hierarchy link
        // names parentId as the new story's parent, the same rel that ParseWorkItem reads as
        // ParentId.
        patch.Add(new JObject
        {
            ["op"] = "add",
            ["path"] = "/relations/-",
            ["value"] = new JObject
            {
                ["rel"] = "System.LinkTypes.Hierarchy-Reverse",
                ["url"] = $"{orgUrl.TrimEnd('/')}/_apis/wit/workItems/{parentId}",
            },
        });
        // The work item type goes in the path after $, with its space escaped; the JArray body
        // makes SendAsync send it as a JSON patch.
        var json = await SendAsync(HttpMethod.Post, Url(orgUrl, $"{Esc(project)}/_apis/wit/workitems/$User%20Story"), patch, ct);
        return ParseWorkItem(json!, includeDetailFields: true);
    }

    public async Task<List<AdoPullRequest>> GetPullRequestsAsync(string orgUrl, string project, string status, CancellationToken ct = default)
    {
        // The status is passed through as searchCriteria.status without being checked here.
        var json = await SendAsync(HttpMethod.Get, Url(orgUrl, $"{Esc(project)}/_apis/git/pullrequests?searchCriteria.status={Esc(status)}"), null, ct);
        return Values(json).Select(ParsePullRequest).ToList();
    }

    public async Task<AdoPullRequest?> GetPullRequestAsync(string orgUrl, int id, CancellationToken ct = default)
    {
        // Fetched at organisation level, so no project is needed; a 404 gives null.
        var json = await SendAsync(HttpMethod.Get, Url(orgUrl, $"_apis/git/pullrequests/{id}"), null, ct, nullOn404: true);
        return json is null ? null : ParsePullRequest(json);
    }

    // ---------------------------------------------------------------- transport

    private static string Url(string orgUrl, string path, string? apiVersion = ApiVersion) =>
        $"{orgUrl.TrimEnd('/')}/{path}" + (apiVersion is null ? "" : $"{(path.Contains('?') ? '&' : '?')}api-version={apiVersion}");

    /// <summary>
    /// Escapes the whole segment, so a "/" inside a name becomes %2F instead of starting a new
    /// segment.
    /// </summary>
    private static string Esc(string segment) => Uri.EscapeDataString(segment);

    private async Task<JToken?> SendAsync(HttpMethod method, string url, JToken? body, CancellationToken ct, bool nullOn404 = false)
    {
        // The request and the response below are disposed when the method returns, after the body
        // has been read.
        using var request = new HttpRequestMessage(method, url);
        // Without a cached sign-in the request goes out bare and the server's 401 is reported.
        var token = await _auth.GetAccessTokenAsync(interactive: false, ct);
        if (token is not null) request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", token);
        if (body is not null)
        {
            // Field edits and creation take a JSON patch document; every other body is plain JSON.
            var mediaType = body is JArray ? "application/json-patch+json" : "application/json";
            // Compact JSON, sent as UTF-8 with the media type chosen above.
            request.Content = new StringContent(body.ToString(Formatting.None), Encoding.UTF8, mediaType);
        }

        using var response = await Http.SendAsync(request, ct);
        // The body is read before the status check so that an error answer can still report the
        // server's message.
        var text = await response.Content.ReadAsStringAsync(ct);
        // The 404 test comes before the success test, so only callers that pass nullOn404 get
        // null; for all others a 404 throws like any other failure.
        if (nullOn404 && response.StatusCode == HttpStatusCode.NotFound) return null;
        if (!response.IsSuccessStatusCode)
            throw new AzureDevOpsApiException(response.StatusCode, ErrorMessage(text, response.ReasonPhrase));
        // JsonSettings keeps date strings as text, and Date parses them later.
        return JsonConvert.DeserializeObject<JToken>(text, JsonSettings);
    }

    /// <summary>
    /// Prefers the "message" string of a JSON object body; a body that is not such an object, or
    /// lacks that string, is returned whole, and an empty body falls back to the reason phrase,
    /// then to "".
    /// </summary>
    private static string ErrorMessage(string body, string? reason)
    {
        try
        {
            if ((JsonConvert.DeserializeObject<JToken>(body, JsonSettings) as JObject)?["message"] is JValue { Value: string m })
                return m;
        }
        catch (JsonException) { /* not JSON (e.g. a proxy's HTML page): the raw body says more than nothing */ }
        return body.Length > 0 ? body : reason ?? "";
    }

    /// <summary>
    /// Each pair becomes one patch operation: ("System.Title", "X") gives op add, path
    /// /fields/System.Title, value "X", while ("System.Tags", null) gives op remove with no value.
    /// </summary>
    private static JArray Patch(IEnumerable<(string Field, object? Value)> fields) =>
        new(fields.Select(f => f.Value is null
            ? new JObject { ["op"] = "remove", ["path"] = "/fields/" + f.Field }
            : new JObject { ["op"] = "add", ["path"] = "/fields/" + f.Field, ["value"] = JToken.FromObject(f.Value) }));

    // ---------------------------------------------------------------- parsing

    private static IEnumerable<JToken> Values(JToken? json) => (JArray?)json?["value"] ?? [];

    /// <summary>
    /// Both a missing token and a JSON null give "", and any other scalar is returned as its text.
    /// </summary>
    private static string Str(JToken? token) => token is null || token.Type == JTokenType.Null ? "" : (string?)token ?? "";

    /// <summary>
    /// An empty or missing value gives null; a string without an offset is taken as UTC and one
    /// with an offset is converted to UTC.
    /// </summary>
    private static DateTime? Date(JToken? token) =>
        Str(token) is { Length: > 0 } s
            ? DateTime.Parse(s, CultureInfo.InvariantCulture, DateTimeStyles.AssumeUniversal | DateTimeStyles.AdjustToUniversal)
            : null;

    /// <summary>
    /// Parses the text after the last slash: ".../workItems/42" gives 42; text that is not a number
    /// throws FormatException.
    /// </summary>
    private static int IdFromUrl(string url) => int.Parse(url[(url.LastIndexOf('/') + 1)..], CultureInfo.InvariantCulture);

    private AdoWorkItem ParseWorkItem(JToken json, bool includeDetailFields)
    {
        // Without a fields object every field below reads as "", null or 0 instead of failing.
        var f = json["fields"] ?? new JObject();
        var type = Str(f["System.WorkItemType"]);
        var children = new List<int>();
        var prs = new List<int>();
        int? parent = null;
        // Relations are present only when they were expanded; without them the item has no parent,
        // children or pull requests.
        foreach (var rel in (JArray?)json["relations"] ?? [])
        {
            var url = Str(rel["url"]);
            switch (Str(rel["rel"]))
            {
                // Forward hierarchy links point from this item down to a child.
                case "System.LinkTypes.Hierarchy-Forward": children.Add(IdFromUrl(url)); break;
                // A reverse hierarchy link points up to the parent; if several appear, the last
                // one read wins.
                case "System.LinkTypes.Hierarchy-Reverse": parent = IdFromUrl(url); break;
                // Other artifact links (commits, branches, builds) share the rel; only PRs are kept.
                case "ArtifactLink" when url.StartsWith("vstfs:///Git/PullRequestId/", StringComparison.OrdinalIgnoreCase):
                    // The part after the prefix is escaped as a whole, so unescaping brings back
                    // its slashes and IdFromUrl takes the last piece as the pull request id.
                    prs.Add(IdFromUrl(Uri.UnescapeDataString(url))); break;
            }
        }

        // A missing points field converts to null rather than 0, which is what HasStoryPoints
        // tests; description and acceptance criteria stay "" unless detail fields were asked for.
        return new AdoWorkItem
        {
            Id = (int)json["id"]!,
            Title = Str(f["System.Title"]),
            State = Str(f["System.State"]),
            Type = type,
            Project = Str(f["System.TeamProject"]),
            AreaPath = Str(f["System.AreaPath"]),
            IterationPath = Str(f["System.IterationPath"]),
            StoryPoints = (double?)f[_config.PointsFieldFor(type)],
            AssignedTo = Str(f["System.AssignedTo"]?["displayName"]),
            AssignedToEmail = Str(f["System.AssignedTo"]?["uniqueName"]),
            ChangedBy = Str(f["System.ChangedBy"]?["displayName"]),
            ChangedByEmail = Str(f["System.ChangedBy"]?["uniqueName"]),
            ChangedDate = Date(f["System.ChangedDate"]),
            ClosedDate = Date(f["Microsoft.VSTS.Common.ClosedDate"]),
            Tags = Str(f["System.Tags"]),
            CommentCount = (int?)f["System.CommentCount"] ?? 0,
            Description = includeDetailFields ? Str(f["System.Description"]) : "",
            AcceptanceCriteria = includeDetailFields ? Str(f["Microsoft.VSTS.Common.AcceptanceCriteria"]) : "",
            ParentId = parent,
            ChildIds = children,
            PullRequestIds = prs,
        };
    }

    private static AdoPullRequest ParsePullRequest(JToken json)
    {
        // Strips the refs/heads/ prefix by ordinal comparison; any other ref name is kept whole.
        static string Branch(JToken? token)
        {
            var name = Str(token);
            return name.StartsWith("refs/heads/", StringComparison.Ordinal) ? name["refs/heads/".Length..] : name;
        }
        // With no createdBy the request gets a null CreatedBy; missing reviewers give an empty
        // list, and a missing vote counts as 0.
        var by = json["createdBy"];
        return new AdoPullRequest
        {
            PullRequestId = (int)json["pullRequestId"]!,
            Title = Str(json["title"]),
            Status = Str(json["status"]),
            IsDraft = (bool?)json["isDraft"] ?? false,
            SourceBranch = Branch(json["sourceRefName"]),
            TargetBranch = Branch(json["targetRefName"]),
            RepositoryName = Str(json["repository"]?["name"]),
            ProjectName = Str(json.SelectToken("repository.project.name")),
            CreatedBy = by is null ? null : new AdoIdentity { Id = Str(by["id"]), DisplayName = Str(by["displayName"]), UniqueName = Str(by["uniqueName"]) },
            Reviewers = ((JArray?)json["reviewers"] ?? []).Select(r => new AdoReviewer
            {
                Id = Str(r["id"]),
                DisplayName = Str(r["displayName"]),
                UniqueName = Str(r["uniqueName"]),
                Vote = (int?)r["vote"] ?? 0,
            }).ToList(),
        };
    }
}
