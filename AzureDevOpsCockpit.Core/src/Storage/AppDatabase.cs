/*
 * Keeps the app's local state in one SQLite file: key-value settings, the last seen state of each
 * work item and pull request, the notification feed, story drafts with their generation runs, and
 * named secrets. The constructor opens one unpooled connection and runs Setup, which creates any
 * missing table and index, so both a new and an existing file are ready before the first call.
 * Every public method goes through Execute, Scalar or Query, which take the lock, build a
 * parameterised command and dispose it. Times are written as UTC ticks and read back by ReadDate;
 * Guids and enums are stored as text.
 */
using System.Text.Json;
using AzureDevOpsCockpit.Notifications;
using AzureDevOpsCockpit.Platform;
using AzureDevOpsCockpit.Stories;
using Microsoft.Data.Sqlite;

namespace AzureDevOpsCockpit.Storage;

/// <summary>
/// The local SQLite store that the desktop program and the MCP server share.
/// </summary>
public sealed class AppDatabase : ISecretStore, IDisposable
{
    // Both programs open the file at once: WAL lets one read while the other writes, and the busy
    // timeout makes a writer wait for the other's write instead of failing.
    private const string Setup = """
        PRAGMA busy_timeout = 5000;
        PRAGMA journal_mode = WAL;
        CREATE TABLE IF NOT EXISTS meta (key TEXT PRIMARY KEY, value TEXT NOT NULL);
        CREATE TABLE IF NOT EXISTS work_item_snapshots (id INTEGER PRIMARY KEY, state TEXT NOT NULL, comment_count INTEGER NOT NULL, changed_date INTEGER);
        CREATE TABLE IF NOT EXISTS pr_snapshots (id INTEGER PRIMARY KEY, status TEXT NOT NULL, votes TEXT NOT NULL);
        CREATE TABLE IF NOT EXISTS notifications (id INTEGER PRIMARY KEY AUTOINCREMENT, kind TEXT NOT NULL, title TEXT NOT NULL,
            message TEXT NOT NULL, url TEXT NOT NULL, dedupe_key TEXT NOT NULL UNIQUE, created_at INTEGER NOT NULL, seen INTEGER NOT NULL);
        CREATE TABLE IF NOT EXISTS story_drafts (id TEXT PRIMARY KEY, run_id TEXT NOT NULL, feature_id INTEGER NOT NULL,
            feature_title TEXT NOT NULL, project TEXT NOT NULL, repo_name TEXT NOT NULL, title TEXT NOT NULL, description TEXT NOT NULL,
            acceptance_criteria TEXT NOT NULL, story_points REAL NOT NULL, classification TEXT NOT NULL, generated_by TEXT NOT NULL,
            status TEXT NOT NULL, rework_feedback TEXT, seen INTEGER NOT NULL, created_work_item_id INTEGER,
            created_at INTEGER NOT NULL, updated_at INTEGER NOT NULL);
        CREATE INDEX IF NOT EXISTS story_drafts_feature ON story_drafts (feature_id);
        CREATE TABLE IF NOT EXISTS generation_runs (id TEXT PRIMARY KEY, feature_id INTEGER NOT NULL, feature_title TEXT NOT NULL,
            project TEXT NOT NULL, repo_name TEXT NOT NULL, repo_analysis_summary TEXT NOT NULL, agent_notes TEXT NOT NULL,
            generated_by TEXT NOT NULL, created_at INTEGER NOT NULL);
        CREATE TABLE IF NOT EXISTS secrets (name TEXT PRIMARY KEY, value TEXT NOT NULL);
        """;

    /// <summary>
    /// GetNotifications reads these columns by position, so their order and its indexes must change
    /// together.
    /// </summary>
    private const string NotificationColumns = "id, kind, title, message, url, dedupe_key, created_at, seen";
    /// <summary>
    /// Used both for the SELECTs and for the INSERT column list, so ReadDraft's indexes and
    /// UpsertDraft's VALUES order have to follow this order.
    /// </summary>
    private const string DraftColumns = "id, run_id, feature_id, feature_title, project, repo_name, title, description, " +
        "acceptance_criteria, story_points, classification, generated_by, status, rework_feedback, seen, created_work_item_id, created_at, updated_at";

    /// <summary>
    /// Opened in the constructor and released only by Dispose.
    /// </summary>
    private readonly SqliteConnection _connection;
    // One connection serves every thread of the process (UI timer, MCP tool calls), one statement at a time.
    private readonly object _gate = new();

    /// <summary>
    /// A null path uses AppPaths.DatabaseFile.
    /// </summary>
    public AppDatabase(string? path = null)
    {
        path ??= AppPaths.DatabaseFile;
        // GetFullPath gives a bare file name a directory, so GetDirectoryName has a folder to
        // create.
        Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(path))!);
        // No pooling, so Dispose really releases the file.
        _connection = new SqliteConnection(new SqliteConnectionStringBuilder { DataSource = path, Pooling = false }.ToString());
        _connection.Open();
        // Runs before any other statement, so every table exists when the first public method is
        // called.
        Execute(Setup);
    }

    /// <summary>
    /// Null when no row has the key.
    /// </summary>
    public string? GetMeta(string key) =>
        Query("SELECT value FROM meta WHERE key = @key", r => r.GetString(0), ("@key", key)).FirstOrDefault();

    /// <summary>
    /// The key is the primary key, so INSERT OR REPLACE overwrites an earlier value.
    /// </summary>
    public void SetMeta(string key, string value) =>
        Execute("INSERT OR REPLACE INTO meta (key, value) VALUES (@key, @value)", ("@key", key), ("@value", value));

    /// <summary>
    /// Null when the item has no snapshot yet; a null changed_date reads back as a null
    /// ChangedDate.
    /// </summary>
    public WorkItemSnapshot? GetWorkItemSnapshot(int id) =>
        Query("SELECT id, state, comment_count, changed_date FROM work_item_snapshots WHERE id = @id", r => new WorkItemSnapshot
        {
            Id = r.GetInt32(0), State = r.GetString(1), CommentCount = r.GetInt32(2), ChangedDate = ReadDate(r, 3),
        }, ("@id", id)).FirstOrDefault();

    /// <summary>
    /// A null ChangedDate gives null ticks, which Command binds as a NULL column.
    /// </summary>
    public void UpsertWorkItemSnapshot(WorkItemSnapshot snapshot) =>
        Execute("INSERT OR REPLACE INTO work_item_snapshots (id, state, comment_count, changed_date) VALUES (@id, @state, @count, @changed)",
            ("@id", snapshot.Id), ("@state", snapshot.State), ("@count", snapshot.CommentCount), ("@changed", snapshot.ChangedDate?.Ticks));

    /// <summary>
    /// Votes are stored as a JSON object of reviewer to vote; the JSON null literal reads back as
    /// an empty dictionary.
    /// </summary>
    public PrSnapshot? GetPrSnapshot(int id) =>
        Query("SELECT id, status, votes FROM pr_snapshots WHERE id = @id", r => new PrSnapshot
        {
            Id = r.GetInt32(0), Status = r.GetString(1),
            VotesByReviewer = JsonSerializer.Deserialize<Dictionary<string, int>>(r.GetString(2)) ?? new(),
        }, ("@id", id)).FirstOrDefault();

    /// <summary>
    /// Replaces any earlier snapshot of the same pull request whole.
    /// </summary>
    public void UpsertPrSnapshot(PrSnapshot snapshot) =>
        Execute("INSERT OR REPLACE INTO pr_snapshots (id, status, votes) VALUES (@id, @status, @votes)",
            ("@id", snapshot.Id), ("@status", snapshot.Status), ("@votes", JsonSerializer.Serialize(snapshot.VotesByReviewer)));

    /// <summary>False when a notification with the same DedupeKey is already stored.</summary>
    public bool AddNotificationIfNew(AppNotification notification)
    {
        // When the dedupe key already exists, ON CONFLICT DO NOTHING inserts no row and RETURNING
        // yields none, so ExecuteScalar gives null; otherwise it gives the new row id.
        var id = Scalar("""
            INSERT INTO notifications (kind, title, message, url, dedupe_key, created_at, seen)
            VALUES (@kind, @title, @message, @url, @key, @created, @seen)
            ON CONFLICT (dedupe_key) DO NOTHING RETURNING id
            """,
            ("@kind", notification.Kind), ("@title", notification.Title), ("@message", notification.Message),
            ("@url", notification.Url), ("@key", notification.DedupeKey), ("@created", notification.CreatedAtUtc.Ticks),
            ("@seen", notification.Seen));
        if (id is null) return false;
        // The new id is written back onto the caller's object.
        notification.Id = (long)id;
        return true;
    }

    /// <summary>
    /// COUNT comes back as a 64-bit integer and is converted to int.
    /// </summary>
    public int CountUnseenNotifications() => Convert.ToInt32(Scalar("SELECT COUNT(*) FROM notifications WHERE seen = 0"));

    /// <summary>Newest first.</summary>
    public List<AppNotification> GetNotifications(int limit) =>
        Query($"SELECT {NotificationColumns} FROM notifications ORDER BY created_at DESC, id DESC LIMIT @limit", r => new AppNotification
        {
            Id = r.GetInt64(0), Kind = r.GetString(1), Title = r.GetString(2), Message = r.GetString(3), Url = r.GetString(4),
            DedupeKey = r.GetString(5), CreatedAtUtc = ReadDate(r, 6)!.Value, Seen = r.GetBoolean(7),
        }, ("@limit", limit));

    /// <summary>
    /// An unknown id updates no row and raises no error.
    /// </summary>
    public void MarkNotificationSeen(long id) => Execute("UPDATE notifications SET seen = 1 WHERE id = @id", ("@id", id));

    /// <summary>
    /// Only rows still unseen are touched.
    /// </summary>
    public void MarkAllNotificationsSeen() => Execute("UPDATE notifications SET seen = 1 WHERE seen = 0");

    /// <summary>
    /// Deletes rows created before now minus age; this works as a plain number comparison because
    /// created_at holds UTC ticks.
    /// </summary>
    public void PruneNotifications(TimeSpan age) =>
        Execute("DELETE FROM notifications WHERE created_at < @cutoff", ("@cutoff", (DateTime.UtcNow - age).Ticks));

    // Newest first, so the latest run of an agent leads the lists.
    public List<StoryDraft> GetDraftsForFeature(int featureId, StoryDraftStatus? status = null) =>
        Query($"SELECT {DraftColumns} FROM story_drafts WHERE feature_id = @feature AND (@status IS NULL OR status = @status) ORDER BY created_at DESC",
            ReadDraft, ("@feature", featureId), ("@status", status?.ToString()));

    /// <summary>
    /// A null status binds as NULL, which makes the first test true and returns drafts of every
    /// status; otherwise the enum name is compared as text.
    /// </summary>
    public List<StoryDraft> GetDrafts(StoryDraftStatus? status = null) =>
        Query($"SELECT {DraftColumns} FROM story_drafts WHERE @status IS NULL OR status = @status ORDER BY created_at DESC",
            ReadDraft, ("@status", status?.ToString()));

    /// <summary>
    /// Ids are stored as Guid text, so the Guid is turned into a string to match.
    /// </summary>
    public StoryDraft? GetDraft(Guid id) =>
        Query($"SELECT {DraftColumns} FROM story_drafts WHERE id = @id", ReadDraft, ("@id", id.ToString())).FirstOrDefault();

    public void UpsertDraft(StoryDraft draft)
    {
        // Set before writing, so the caller's draft carries the same time as the stored row.
        draft.UpdatedAt = DateTime.UtcNow;
        // INSERT OR REPLACE on the id replaces the whole row, so every column must be supplied,
        // not only the changed ones.
        Execute($"""
            INSERT OR REPLACE INTO story_drafts ({DraftColumns})
            VALUES (@id, @run, @feature, @featureTitle, @project, @repo, @title, @description, @criteria, @points,
                    @classification, @generatedBy, @status, @feedback, @seen, @workItem, @created, @updated)
            """,
            ("@id", draft.Id.ToString()), ("@run", draft.RunId.ToString()), ("@feature", draft.FeatureId),
            ("@featureTitle", draft.FeatureTitle), ("@project", draft.Project), ("@repo", draft.RepoName),
            ("@title", draft.Title), ("@description", draft.Description), ("@criteria", draft.AcceptanceCriteria),
            ("@points", draft.StoryPoints), ("@classification", draft.Classification), ("@generatedBy", draft.GeneratedBy),
            ("@status", draft.Status.ToString()), ("@feedback", draft.ReworkFeedback), ("@seen", draft.Seen),
            ("@workItem", draft.CreatedWorkItemId), ("@created", draft.CreatedAt.Ticks), ("@updated", draft.UpdatedAt.Ticks));
    }

    /// <summary>
    /// Null when no run has this id; the created time reads back as UTC.
    /// </summary>
    public GenerationRun? GetRun(Guid id) =>
        Query("""
            SELECT id, feature_id, feature_title, project, repo_name, repo_analysis_summary, agent_notes, generated_by, created_at
            FROM generation_runs WHERE id = @id
            """, r => new GenerationRun
        {
            Id = Guid.Parse(r.GetString(0)), FeatureId = r.GetInt32(1), FeatureTitle = r.GetString(2), Project = r.GetString(3),
            RepoName = r.GetString(4), RepoAnalysisSummary = r.GetString(5), AgentNotes = r.GetString(6),
            GeneratedBy = r.GetString(7), CreatedAt = ReadDate(r, 8)!.Value,
        }, ("@id", id.ToString())).FirstOrDefault();

    /// <summary>
    /// Replaces an earlier run with the same id whole.
    /// </summary>
    public void UpsertRun(GenerationRun run) =>
        Execute("""
            INSERT OR REPLACE INTO generation_runs
                (id, feature_id, feature_title, project, repo_name, repo_analysis_summary, agent_notes, generated_by, created_at)
            VALUES (@id, @feature, @featureTitle, @project, @repo, @summary, @notes, @generatedBy, @created)
            """,
            ("@id", run.Id.ToString()), ("@feature", run.FeatureId), ("@featureTitle", run.FeatureTitle), ("@project", run.Project),
            ("@repo", run.RepoName), ("@summary", run.RepoAnalysisSummary), ("@notes", run.AgentNotes),
            ("@generatedBy", run.GeneratedBy), ("@created", run.CreatedAt.Ticks));

    /// <summary>
    /// Null when no secret has this name.
    /// </summary>
    public string? GetSecret(string name) =>
        Query("SELECT value FROM secrets WHERE name = @name", r => r.GetString(0), ("@name", name)).FirstOrDefault();

    /// <summary>
    /// Overwrites an earlier value under the same name.
    /// </summary>
    public void SetSecret(string name, string value) =>
        Execute("INSERT OR REPLACE INTO secrets (name, value) VALUES (@name, @value)", ("@name", name), ("@value", value));

    /// <summary>
    /// Deleting a name that is not stored does nothing.
    /// </summary>
    public void DeleteSecret(string name) => Execute("DELETE FROM secrets WHERE name = @name", ("@name", name));

    public void Dispose()
    {
        // Taken under the lock so the connection is not closed while another thread runs a
        // statement on it.
        lock (_gate) _connection.Dispose();
    }

    /// <summary>
    /// Indexes follow DraftColumns; rework_feedback and created_work_item_id may be NULL and are
    /// checked first, and a status name that is not a StoryDraftStatus member throws.
    /// </summary>
    private static StoryDraft ReadDraft(SqliteDataReader r) => new()
    {
        Id = Guid.Parse(r.GetString(0)), RunId = Guid.Parse(r.GetString(1)), FeatureId = r.GetInt32(2), FeatureTitle = r.GetString(3),
        Project = r.GetString(4), RepoName = r.GetString(5), Title = r.GetString(6), Description = r.GetString(7),
        AcceptanceCriteria = r.GetString(8), StoryPoints = r.GetDouble(9), Classification = r.GetString(10),
        GeneratedBy = r.GetString(11), Status = Enum.Parse<StoryDraftStatus>(r.GetString(12)),
        ReworkFeedback = r.IsDBNull(13) ? null : r.GetString(13), Seen = r.GetBoolean(14),
        CreatedWorkItemId = r.IsDBNull(15) ? null : r.GetInt32(15), CreatedAt = ReadDate(r, 16)!.Value, UpdatedAt = ReadDate(r, 17)!.Value,
    };

    // Times are stored as UTC ticks: exact round trip, and ordering and pruning compare plain numbers.
    private static DateTime? ReadDate(SqliteDataReader r, int i) =>
        r.IsDBNull(i) ? null : new DateTime(r.GetInt64(i), DateTimeKind.Utc);

    /// <summary>
    /// Null arguments are bound as DBNull so SQL sees NULL; callers hold the lock while this runs.
    /// </summary>
    private SqliteCommand Command(string sql, (string Name, object? Value)[] args)
    {
        var command = _connection.CreateCommand();
        command.CommandText = sql;
        foreach (var (name, value) in args)
            command.Parameters.AddWithValue(name, value ?? DBNull.Value);
        return command;
    }

    /// <summary>
    /// Holds the lock for the whole statement, so statements from different threads run one at a
    /// time.
    /// </summary>
    private void Execute(string sql, params (string Name, object? Value)[] args)
    {
        lock (_gate)
        {
            using var command = Command(sql, args);
            command.ExecuteNonQuery();
        }
    }

    /// <summary>
    /// Returns the first column of the first row, or null when no row comes back.
    /// </summary>
    private object? Scalar(string sql, params (string Name, object? Value)[] args)
    {
        lock (_gate)
        {
            using var command = Command(sql, args);
            return command.ExecuteScalar();
        }
    }

    /// <summary>
    /// All rows are read into the list before the lock is released, so the reader never outlives
    /// it.
    /// </summary>
    private List<T> Query<T>(string sql, Func<SqliteDataReader, T> read, params (string Name, object? Value)[] args)
    {
        lock (_gate)
        {
            using var command = Command(sql, args);
            using var reader = command.ExecuteReader();
            var rows = new List<T>();
            while (reader.Read()) rows.Add(read(reader));
            return rows;
        }
    }
}
