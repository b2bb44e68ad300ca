namespace AzureDevOpsCockpit.Api.Models;

/// <summary>A work item as the views, reports and tools read it.</summary>
public sealed class AdoWorkItem
{
    public int Id { get; set; }
    public string Title { get; set; } = "";
    public string State { get; set; } = "";
    public string Type { get; set; } = "";
    public string Project { get; set; } = "";
    public string AreaPath { get; set; } = "";
    public string IterationPath { get; set; } = "";

    /// <summary>From the points field that AppConfig.PointsFieldFor names for the type; null when unset.</summary>
    public double? StoryPoints { get; set; }
    public bool HasStoryPoints => StoryPoints.HasValue;
    public double Points => StoryPoints ?? 0;

    public string AssignedTo { get; set; } = "";
    public string AssignedToEmail { get; set; } = "";
    public string ChangedBy { get; set; } = "";
    public string ChangedByEmail { get; set; } = "";
    public DateTime? ChangedDate { get; set; }
    public DateTime? ClosedDate { get; set; }
    public string Tags { get; set; } = "";
    public int CommentCount { get; set; }
    public string Description { get; set; } = "";
    public string AcceptanceCriteria { get; set; } = "";

    public int? ParentId { get; set; }
    public IReadOnlyList<int> ChildIds { get; set; } = Array.Empty<int>();
    public IReadOnlyList<int> PullRequestIds { get; set; } = Array.Empty<int>();

    /// <summary>Filled only when the item was fetched with its comments.</summary>
    public IReadOnlyList<AdoComment> Comments { get; set; } = Array.Empty<AdoComment>();
}
