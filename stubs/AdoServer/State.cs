// Stand-in for the Azure DevOps REST API: the in-memory organization, loaded from the seed file.
using System.Globalization;
using System.Text.Json;
using System.Text.Json.Nodes;

namespace AdoServer;

sealed record User(string Id, string DisplayName, string UniqueName);
sealed record Team(string Id, string Name);
sealed record Sprint(string Name, DateOnly Start, DateOnly Finish);
sealed record Repo(string Id, string Name);
sealed record Project(string Id, string Name, List<Team> Teams, List<Sprint> Sprints, List<Repo> Repositories);
sealed record Reviewer(string User, int Vote);
sealed record PullRequest(int Id, string Repository, string Title, string Status, bool IsDraft, string SourceRefName,
    string TargetRefName, string CreatedBy, string CreationDate, string? ClosedDate, List<Reviewer> Reviewers);

sealed class Comment
{
    public int Id { get; set; }
    public string By { get; set; } = "";
    public string Date { get; set; } = "";
    public string Text { get; set; } = "";
}

sealed class WorkItem
{
    public int Id { get; set; }
    public string Type { get; set; } = "";
    public string Project { get; set; } = "";
    public int? Parent { get; set; }
    public Dictionary<string, JsonNode?> Fields { get; set; } = new(StringComparer.OrdinalIgnoreCase);
    public List<Comment> Comments { get; set; } = [];
    public List<int> PullRequests { get; set; } = [];

    public string Str(string field) => Fields.GetValueOrDefault(field) is JsonValue v ? v.ToString() : "";
    public DateTimeOffset Changed => State.ParseDate(Str("System.ChangedDate")) ?? DateTimeOffset.MinValue;
}

sealed class State
{
    // Identity-typed fields are held as identity objects so the rendered JSON already has the Azure DevOps shape.
    public static readonly HashSet<string> IdentityFields = new(StringComparer.OrdinalIgnoreCase)
    {
        "System.AssignedTo", "System.ChangedBy", "System.CreatedBy",
        "Microsoft.VSTS.Common.ClosedBy", "Microsoft.VSTS.Common.ActivatedBy", "Microsoft.VSTS.Common.ResolvedBy",
    };

    public string Organization { get; set; } = "";
    public List<User> Users { get; set; } = [];
    public List<Project> Projects { get; set; } = [];
    public List<WorkItem> WorkItems { get; set; } = [];
    public List<PullRequest> PullRequests { get; set; } = [];

    public static State Load(string path)
    {
        var s = JsonSerializer.Deserialize<State>(File.ReadAllText(path), new JsonSerializerOptions(JsonSerializerDefaults.Web))
            ?? throw new InvalidDataException($"empty seed {path}");
        int commentId = 0;
        foreach (var w in s.WorkItems)
        {
            var f = new Dictionary<string, JsonNode?>(StringComparer.OrdinalIgnoreCase);
            foreach (var (k, v) in w.Fields)
                f[k] = IdentityFields.Contains(k) ? Ident(s.UserOrThrow(v!.GetValue<string>())) : v?.DeepClone();
            f["System.WorkItemType"] = w.Type;
            f["System.TeamProject"] = w.Project;
            f.TryAdd("System.AreaPath", w.Project);
            f.TryAdd("System.IterationPath", w.Project);
            f.TryAdd("System.CreatedDate", f["System.ChangedDate"]?.DeepClone());
            f.TryAdd("System.CreatedBy", f["System.ChangedBy"]?.DeepClone());
            w.Fields = f;
            w.Comments = [.. w.Comments.OrderBy(c => ParseDate(c.Date))];
            foreach (var c in w.Comments) { s.UserOrThrow(c.By); c.Id = ++commentId; }
        }
        return s;
    }

    public User? UserByEmail(string email) =>
        Users.FirstOrDefault(u => u.UniqueName.Equals(email, StringComparison.OrdinalIgnoreCase));

    User UserOrThrow(string email) => UserByEmail(email) ?? throw new InvalidDataException($"seed: unknown user {email}");

    // Accepts the forms Azure DevOps accepts for an identity value: e-mail, display name, "Name <e-mail>".
    public User? ResolveUser(string text)
    {
        text = text.Trim();
        int lt = text.LastIndexOf('<');
        if (lt >= 0 && text.EndsWith('>')) text = text[(lt + 1)..^1];
        return UserByEmail(text) ?? Users.FirstOrDefault(u => u.DisplayName.Equals(text, StringComparison.OrdinalIgnoreCase));
    }

    public User UserById(string id) => Users.First(u => u.Id == id);

    public Project? FindProject(string nameOrId) => Projects.FirstOrDefault(p =>
        p.Name.Equals(nameOrId, StringComparison.OrdinalIgnoreCase) || p.Id.Equals(nameOrId, StringComparison.OrdinalIgnoreCase));

    public (Project Project, Repo Repo) RepoOf(PullRequest pr) => Projects
        .SelectMany(p => p.Repositories.Select(r => (p, r)))
        .First(x => x.r.Name.Equals(pr.Repository, StringComparison.OrdinalIgnoreCase));

    public WorkItem? Item(int id) => WorkItems.FirstOrDefault(w => w.Id == id);

    /// <summary>
    /// Identity objects carry only displayName, uniqueName and id, whereas Azure DevOps identity
    /// references also carry fields such as url and imageUrl.
    /// </summary>
    public static JsonObject Ident(User u) => new() { ["displayName"] = u.DisplayName, ["uniqueName"] = u.UniqueName, ["id"] = u.Id };

    public static DateTimeOffset? ParseDate(string s) => DateTimeOffset.TryParse(s, CultureInfo.InvariantCulture,
        DateTimeStyles.AssumeUniversal | DateTimeStyles.AdjustToUniversal, out var d) ? d : null;

    public static string Now() => DateTime.UtcNow.ToString("yyyy-MM-dd'T'HH:mm:ss.fff'Z'", CultureInfo.InvariantCulture);
}
