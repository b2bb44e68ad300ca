// Stand-in for the Azure DevOps REST API: serves exactly the calls in shared/ado-rest.md from in-memory state.
using System.Text.Encodings.Web;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Text.Json.Serialization;
using Microsoft.AspNetCore.Hosting.Server;
using Microsoft.AspNetCore.Hosting.Server.Features;
using Microsoft.AspNetCore.Mvc;

namespace AdoServer;

static class Program
{
    static Task Main(string[] args) => AdoStandIn.Create(args).RunAsync();
}

public static class AdoStandIn
{
    static readonly JsonSerializerOptions Json = new(JsonSerializerDefaults.Web)
    {
        DefaultIgnoreCondition = JsonIgnoreCondition.WhenWritingNull,
        Encoder = JavaScriptEncoder.UnsafeRelaxedJsonEscaping,
    };

    /// <summary>Builds the server; <paramref name="seedPath"/> wins over a path among <paramref name="args"/>,
    /// else seed.json beside the program. Start it, then read <see cref="BaseUrl"/> / <see cref="OrgUrl"/>.</summary>
    public static WebApplication Create(string[] args, string? seedPath = null)
    {
        // The seed path is the first argument that is neither an option nor an option's value; it is kept
        // away from the host, whose command-line parser would read a leading '/' as an option.
        var options = new List<string>();
        for (int i = 0; i < args.Length; i++)
        {
            if (args[i].StartsWith('-')) { options.Add(args[i]); if (!args[i].Contains('=') && i + 1 < args.Length) options.Add(args[++i]); }
            else seedPath ??= args[i];
        }
        var s = State.Load(seedPath ?? Path.Combine(AppContext.BaseDirectory, "seed.json"));

        var builder = WebApplication.CreateBuilder(new WebApplicationOptions { Args = [.. options], ContentRootPath = AppContext.BaseDirectory });
        if (string.IsNullOrEmpty(builder.Configuration["urls"])) builder.WebHost.UseUrls("http://127.0.0.1:5080");
        builder.Services.AddSingleton(s);
        var app = builder.Build();

        app.Use(async (c, next) =>
        {
            var org = c.Request.Path.Value?.Split('/', StringSplitOptions.RemoveEmptyEntries).FirstOrDefault();
            var auth = c.Request.Headers.Authorization.ToString();
            // The bearer token is looked up as a user's email in the seed, unlike Azure DevOps,
            // which takes an issued access token and rejects anything else.
            User? me = auth.StartsWith("Bearer ", StringComparison.OrdinalIgnoreCase) ? s.UserByEmail(auth[7..].Trim()) : null;
            IResult? fail = me is null ? Err(401, "TF400813: the user is not authorized to access this resource (no valid bearer token).")
                : !s.Organization.Equals(org, StringComparison.OrdinalIgnoreCase) ? Err(404, $"organization '{org}' not found")
                : null;
            if (fail is not null) { await fail.ExecuteAsync(c); return; }
            c.Items["me"] = me;
            await next();
        });

        app.MapGet("{org}/_apis/connectionData", (HttpContext c) => Ok(new
        {
            authenticatedUser = new
            {
                id = Me(c).Id,
                providerDisplayName = Me(c).DisplayName,
                properties = new Dictionary<string, object> { ["Account"] = new Dictionary<string, string> { ["$type"] = "System.String", ["$value"] = Me(c).UniqueName } },
            },
        }));

        app.MapGet("{org}/_apis/projects", () => { lock (s) return List(s.Projects.Select(p => new { p.Id, p.Name })); });

        app.MapGet("{org}/_apis/projects/{project}/teams", (string project) =>
        {
            lock (s) return s.FindProject(project) is { } p ? List(p.Teams.Select(t => new { t.Id, t.Name, projectId = p.Id, projectName = p.Name })) : NoProject(project);
        });

        // Every team of the project gets the project's whole sprint list, and options such as
        // $timeframe are not read; in Azure DevOps each team has its own selected iterations and
        // that filter narrows them.
        app.MapGet("{org}/{project}/{team}/_apis/work/teamsettings/iterations", (string project, string team) =>
        {
            var today = DateOnly.FromDateTime(DateTime.UtcNow);
            lock (s)
            {
                if (s.FindProject(project) is not { } p) return NoProject(project);
                if (!p.Teams.Any(t => t.Name.Equals(team, StringComparison.OrdinalIgnoreCase) || t.Id.Equals(team, StringComparison.OrdinalIgnoreCase)))
                    return Err(404, $"The team with id or name '{team}' does not exist.");
                return List(p.Sprints.Select(sp => new
                {
                    sp.Name,
                    path = $"{p.Name}\\{sp.Name}",
                    attributes = new
                    {
                        startDate = $"{sp.Start:yyyy-MM-dd}T00:00:00Z",
                        finishDate = $"{sp.Finish:yyyy-MM-dd}T00:00:00Z",
                        timeFrame = today < sp.Start ? "future" : today > sp.Finish ? "past" : "current",
                    },
                }));
            }
        });

        async Task<IResult> Query(HttpContext c)
        {
            var project = c.GetRouteValue("project") as string;
            string? query;
            try { query = (await JsonNode.ParseAsync(c.Request.Body))?["query"]?.GetValue<string>(); }
            catch (Exception e) when (e is JsonException or InvalidOperationException) { return Err(400, "The request body is not {\"query\": \"…\"}."); }
            lock (s)
            {
                var p = project is null ? null : s.FindProject(project);
                if (project is not null && p is null) return NoProject(project);
                try
                {
                    var ids = Wiql.Run(query ?? "", s.WorkItems, Me(c), p?.Name);
                    return Ok(new { queryType = "flat", queryResultType = "workItem", asOf = State.Now(), workItems = ids.Select(id => new { id, url = ItemUrl(c, id) }) });
                }
                catch (WiqlException e) { return Err(400, e.Message); }
            }
        }
        app.MapPost("{org}/_apis/wit/wiql", (Delegate)Query);
        app.MapPost("{org}/{project}/_apis/wit/wiql", (Delegate)Query);

        app.MapGet("{org}/_apis/wit/workitems", (HttpContext c, string? ids) =>
        {
            var parts = (ids ?? "").Split(',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries);
            var nums = parts.Select(x => int.TryParse(x, out var n) && n > 0 ? n : -1).ToList();
            if (nums.Count == 0 || nums.Contains(-1)) return Err(400, "The ids parameter must be a comma-separated list of work item ids.");
            if (nums.Count > 200) return Err(400, "VS402337: The number of work items requested exceeds the limit of 200.");
            lock (s)
            {
                // Any unknown id fails the whole request because errorPolicy is not read; Azure
                // DevOps can be told errorPolicy=Omit to return null in that item's place.
                if (nums.FirstOrDefault(n => s.Item(n) is null) is var missing and > 0) return NoItem(missing);
                // Every field is returned, since the fields query parameter that Azure DevOps uses
                // to pick fields is not read here.
                return List(nums.Select(n => Render(c, s.Item(n)!, Expand(c))));
            }
        });

        app.MapGet("{org}/_apis/wit/workitems/{id:int}", (HttpContext c, int id) =>
        {
            lock (s) return s.Item(id) is { } w ? Ok(Render(c, w, Expand(c))) : NoItem(id);
        });

        app.MapGet("{org}/{project}/_apis/wit/workItems/{id:int}/comments", (HttpContext c, string project, int id, string? order) =>
        {
            lock (s)
            {
                if (s.FindProject(project) is null) return NoProject(project);
                if (s.Item(id) is not { } w) return NoItem(id);
                // All comments come in one page; Azure DevOps honours $top and a continuation
                // token, which this stub ignores.
                var list = "desc".Equals(order, StringComparison.OrdinalIgnoreCase) ? w.Comments.AsEnumerable().Reverse() : w.Comments;
                return Ok(new
                {
                    totalCount = w.Comments.Count,
                    count = w.Comments.Count,
                    comments = list.Select(k => new { k.Id, workItemId = w.Id, k.Text, createdBy = State.Ident(s.UserByEmail(k.By)!), createdDate = k.Date }),
                });
            }
        });

        app.MapMethods("{org}/{project}/_apis/wit/workitems/{id:int}", ["PATCH"], async (HttpContext c, string project, int id) =>
        {
            var (ops, bad) = await ReadPatch(c);
            if (ops is null) return bad!;
            lock (s)
            {
                if (s.FindProject(project) is null) return NoProject(project);
                if (s.Item(id) is not { } w) return NoItem(id);
                return Apply(s, w, ops, Me(c)) is { } error ? Err(400, error) : Ok(Render(c, w, true));
            }
        });

        app.MapPost("{org}/{project}/_apis/wit/workitems/{type}", async (HttpContext c, string project, string type) =>
        {
            if (!type.StartsWith('$') || type.Length == 1) return Err(400, "The work item type is given as $Type.");
            var (ops, bad) = await ReadPatch(c);
            if (ops is null) return bad!;
            lock (s)
            {
                if (s.FindProject(project) is not { } p) return NoProject(project);
                var w = new WorkItem { Id = s.WorkItems.Select(x => x.Id).DefaultIfEmpty().Max() + 1 };
                w.Fields["System.WorkItemType"] = type[1..];
                w.Fields["System.TeamProject"] = p.Name;
                w.Fields["System.AreaPath"] = p.Name;
                w.Fields["System.IterationPath"] = p.Name;
                w.Fields["System.State"] = "New";
                if (Apply(s, w, ops, Me(c)) is { } error) return Err(400, error);
                // Title is the only rule checked; Azure DevOps also applies the process's rules,
                // such as allowed states and the type's required fields.
                if (w.Str("System.Title").Trim().Length == 0) return Err(400, "TF401320: Rule Error for field Title. Error code: Required, InvalidEmpty.");
                w.Fields["System.CreatedBy"] = w.Fields["System.ChangedBy"]!.DeepClone();
                w.Fields["System.CreatedDate"] = w.Fields["System.ChangedDate"]!.DeepClone();
                s.WorkItems.Add(w);
                return Ok(Render(c, w, true));
            }
        });

        app.MapGet("{org}/{project}/_apis/git/pullrequests", (string project, [FromQuery(Name = "searchCriteria.status")] string? status) =>
        {
            status ??= "active"; // Azure DevOps lists only active pull requests unless asked otherwise.
            lock (s)
            {
                if (s.FindProject(project) is not { } p) return NoProject(project);
                return List(s.PullRequests
                    .Where(pr => s.RepoOf(pr).Project == p && (status.Equals("all", StringComparison.OrdinalIgnoreCase) || pr.Status.Equals(status, StringComparison.OrdinalIgnoreCase)))
                    .OrderByDescending(pr => pr.Id).Select(pr => RenderPr(s, pr)));
            }
        });

        app.MapGet("{org}/_apis/git/pullrequests/{id:int}", (int id) =>
        {
            lock (s) return s.PullRequests.FirstOrDefault(pr => pr.Id == id) is { } pr ? Ok(RenderPr(s, pr))
                : Err(404, $"TF401180: The requested pull request was not found.");
        });

        return app;
    }

    /// <summary>The address the started server listens on, e.g. http://127.0.0.1:49152 (no trailing slash);
    /// with port 0 this is the port actually bound.</summary>
    public static string BaseUrl(WebApplication app) =>
        app.Services.GetRequiredService<IServer>().Features.Get<IServerAddressesFeature>()!.Addresses.First().TrimEnd('/');

    /// <summary>What the client takes as AppConfig.OrgUrl: <see cref="BaseUrl"/> plus the seed's organization.</summary>
    public static string OrgUrl(WebApplication app) => $"{BaseUrl(app)}/{app.Services.GetRequiredService<State>().Organization}";

    static User Me(HttpContext c) => (User)c.Items["me"]!;
    static IResult Ok(object o, int status = 200) => Results.Content(JsonSerializer.Serialize(o, Json), "application/json; charset=utf-8", null, status);
    /// <summary>
    /// Error bodies hold only a message, where Azure DevOps also sends fields such as typeKey,
    /// errorCode and eventId.
    /// </summary>
    static IResult Err(int status, string message) => Ok(new { message }, status);
    static IResult List<T>(IEnumerable<T> items) { var v = items.ToList(); return Ok(new { count = v.Count, value = v }); }
    static IResult NoProject(string p) => Err(404, $"TF200016: The following project does not exist: {p}.");
    static IResult NoItem(int id) => Err(404, $"TF401232: Work item {id} does not exist, or you do not have permissions to read it.");
    static bool Expand(HttpContext c) => c.Request.Query["$expand"].ToString().ToLowerInvariant() is "relations" or "all";
    static string OrgUrl(HttpContext c) => $"{c.Request.Scheme}://{c.Request.Host}/{c.GetRouteValue("org")}";
    static string ItemUrl(HttpContext c, int id) => $"{OrgUrl(c)}/_apis/wit/workItems/{id}";

    /// <summary>
    /// Items carry no rev number and no _links, both of which Azure DevOps includes in its work
    /// item responses.
    /// </summary>
    static object Render(HttpContext c, WorkItem w, bool relations)
    {
        var s = c.RequestServices.GetRequiredService<State>();
        var fields = new Dictionary<string, JsonNode?>(w.Fields) { ["System.Id"] = w.Id, ["System.CommentCount"] = w.Comments.Count };
        var rels = s.WorkItems.Where(x => x.Parent == w.Id).OrderBy(x => x.Id)
            .Select(x => new { rel = "System.LinkTypes.Hierarchy-Forward", url = ItemUrl(c, x.Id), attributes = new { name = "Child" } })
            .Concat(w.Parent is { } parent ? [new { rel = "System.LinkTypes.Hierarchy-Reverse", url = ItemUrl(c, parent), attributes = new { name = "Parent" } }] : [])
            .Concat(w.PullRequests.Select(id => s.PullRequests.First(pr => pr.Id == id)).Select(pr =>
            {
                var (p, r) = s.RepoOf(pr);
                return new { rel = "ArtifactLink", url = $"vstfs:///Git/PullRequestId/{p.Id}%2F{r.Id}%2F{pr.Id}", attributes = new { name = "Pull Request" } };
            })).ToList();
        // Azure DevOps leaves "relations" out when there are none or they were not asked for.
        return new { id = w.Id, fields, relations = relations && rels.Count > 0 ? rels : null, url = ItemUrl(c, w.Id) };
    }

    static object RenderPr(State s, PullRequest pr)
    {
        var (p, r) = s.RepoOf(pr);
        return new
        {
            repository = new { r.Id, r.Name, project = new { p.Id, p.Name } },
            pullRequestId = pr.Id,
            pr.Status,
            createdBy = State.Ident(s.UserByEmail(pr.CreatedBy)!),
            pr.CreationDate,
            pr.ClosedDate,
            pr.Title,
            pr.SourceRefName,
            pr.TargetRefName,
            pr.IsDraft,
            reviewers = pr.Reviewers.Select(x => s.UserByEmail(x.User)!).Zip(pr.Reviewers, (u, x) => new { u.Id, u.DisplayName, u.UniqueName, x.Vote }),
        };
    }

    static async Task<(JsonArray? Ops, IResult? Error)> ReadPatch(HttpContext c)
    {
        // Azure DevOps refuses a plain JSON body here, so a client sending one is caught early.
        if (c.Request.ContentType?.StartsWith("application/json-patch+json", StringComparison.OrdinalIgnoreCase) != true)
            return (null, Err(415, "The patch must be sent as application/json-patch+json."));
        try { if (await JsonNode.ParseAsync(c.Request.Body) is JsonArray ops) return (ops, null); }
        catch (JsonException) { }
        return (null, Err(400, "The body must be a JSON array of patch operations."));
    }

    // Stages every change and commits only when all operations are valid, as a rejected patch changes nothing.
    static string? Apply(State s, WorkItem w, JsonArray ops, User me)
    {
        var f = new Dictionary<string, JsonNode?>(w.Fields, StringComparer.OrdinalIgnoreCase);
        var parent = w.Parent;
        foreach (var op in ops.OfType<JsonObject>())
        {
            string kind = op["op"]?.ToString() ?? "", path = op["path"]?.ToString() ?? "";
            var value = op["value"]?.DeepClone();
            // Only add, replace and remove on fields, plus adding a parent link, are accepted;
            // Azure DevOps also takes the test operation and other link types.
            if (path.StartsWith("/fields/") && kind is "add" or "replace" or "remove")
            {
                var name = path["/fields/".Length..];
                if (kind == "remove" || value is null || value is JsonValue jv && jv.ToString() == "") { f.Remove(name); continue; }
                if (State.IdentityFields.Contains(name))
                {
                    var text = value is JsonObject o ? o["uniqueName"]?.ToString() ?? "" : value.ToString();
                    if (s.ResolveUser(text) is not { } u) return $"TF401320: The identity '{text}' in field {name} is not a known user.";
                    value = State.Ident(u);
                }
                f[name] = value;
            }
            else if (path == "/relations/-" && kind == "add" && value?["rel"]?.ToString() == "System.LinkTypes.Hierarchy-Reverse")
            {
                var url = value["url"]?.ToString() ?? "";
                if (!int.TryParse(url[(url.LastIndexOf('/') + 1)..], out var pid) || s.Item(pid) is null || pid == w.Id)
                    return $"The parent link '{url}' does not point to an existing work item.";
                // A further parent link replaces the current parent, where Azure DevOps refuses to
                // give a work item a second parent.
                parent = pid;
            }
            else return $"Unsupported patch operation '{kind}' on '{path}'.";
        }
        if (ops.Count != ops.OfType<JsonObject>().Count()) return "Each patch operation must be a JSON object.";

        var now = State.Now();
        string before = w.Str("System.State"), after = f.GetValueOrDefault("System.State")?.ToString() ?? "";
        // The Agile process stamps the close on entering Closed and clears it on leaving.
        if (after == "Closed" && before != "Closed") { f.TryAdd("Microsoft.VSTS.Common.ClosedDate", now); f.TryAdd("Microsoft.VSTS.Common.ClosedBy", State.Ident(me)); }
        if (after != "Closed") { f.Remove("Microsoft.VSTS.Common.ClosedDate"); f.Remove("Microsoft.VSTS.Common.ClosedBy"); }
        f["System.ChangedBy"] = State.Ident(me);
        f["System.ChangedDate"] = now;
        w.Fields = f;
        w.Parent = parent;
        return null;
    }
}
