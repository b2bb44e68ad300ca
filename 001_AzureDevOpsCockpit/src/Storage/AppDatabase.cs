using AzureDevOpsCockpit.Notifications;
using AzureDevOpsCockpit.Platform;
using AzureDevOpsCockpit.Stories;

namespace AzureDevOpsCockpit.Storage;

/// <summary>
/// The local SQLite store that the desktop program and the MCP server share.
/// </summary>
public sealed class AppDatabase : ISecretStore, IDisposable
{
    public AppDatabase(string? path = null) => throw new NotImplementedException();

    public string? GetMeta(string key) => throw new NotImplementedException();
    public void SetMeta(string key, string value) => throw new NotImplementedException();

    public WorkItemSnapshot? GetWorkItemSnapshot(int id) => throw new NotImplementedException();
    public void UpsertWorkItemSnapshot(WorkItemSnapshot snapshot) => throw new NotImplementedException();
    public PrSnapshot? GetPrSnapshot(int id) => throw new NotImplementedException();
    public void UpsertPrSnapshot(PrSnapshot snapshot) => throw new NotImplementedException();

    /// <summary>False when a notification with the same DedupeKey is already stored.</summary>
    public bool AddNotificationIfNew(AppNotification notification) => throw new NotImplementedException();
    public int CountUnseenNotifications() => throw new NotImplementedException();
    /// <summary>Newest first.</summary>
    public List<AppNotification> GetNotifications(int limit) => throw new NotImplementedException();
    public void MarkNotificationSeen(long id) => throw new NotImplementedException();
    public void MarkAllNotificationsSeen() => throw new NotImplementedException();
    public void PruneNotifications(TimeSpan age) => throw new NotImplementedException();

    public List<StoryDraft> GetDraftsForFeature(int featureId, StoryDraftStatus? status = null) => throw new NotImplementedException();
    public List<StoryDraft> GetDrafts(StoryDraftStatus? status = null) => throw new NotImplementedException();
    public StoryDraft? GetDraft(Guid id) => throw new NotImplementedException();
    public void UpsertDraft(StoryDraft draft) => throw new NotImplementedException();
    public GenerationRun? GetRun(Guid id) => throw new NotImplementedException();
    public void UpsertRun(GenerationRun run) => throw new NotImplementedException();

    public string? GetSecret(string name) => throw new NotImplementedException();
    public void SetSecret(string name, string value) => throw new NotImplementedException();
    public void DeleteSecret(string name) => throw new NotImplementedException();

    public void Dispose() => throw new NotImplementedException();
}
