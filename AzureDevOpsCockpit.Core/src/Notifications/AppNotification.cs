namespace AzureDevOpsCockpit.Notifications;

/// <summary>One entry of the bell's feed.</summary>
public sealed class AppNotification
{
    public long Id { get; set; }
    public string Kind { get; set; } = "";
    public string Title { get; set; } = "";
    public string Message { get; set; } = "";
    public string Url { get; set; } = "";
    /// <summary>The same change always yields the same key, so it is recorded once.</summary>
    public string DedupeKey { get; set; } = "";
    public DateTime CreatedAtUtc { get; set; } = DateTime.UtcNow;
    public bool Seen { get; set; }
}
