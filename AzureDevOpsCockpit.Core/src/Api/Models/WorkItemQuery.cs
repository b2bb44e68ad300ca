namespace AzureDevOpsCockpit.Api.Models;

/// <summary>A work item query; every empty list or blank value adds no clause.</summary>
public sealed class WorkItemQuery
{
    public string OrgUrl { get; set; } = "";
    /// <summary>Blank = every project.</summary>
    public string Project { get; set; } = "";
    public IReadOnlyList<string> Types { get; set; } = Array.Empty<string>();
    public IReadOnlyList<string> States { get; set; } = Array.Empty<string>();
    /// <summary>False = assigned to the signed-in user only.</summary>
    public bool AnyAssignee { get; set; }
    /// <summary>Description and acceptance criteria are only kept when asked for.</summary>
    public bool IncludeDetailFields { get; set; }
    /// <summary>Items carrying any of these tags.</summary>
    public IReadOnlyList<string> TagsAny { get; set; } = Array.Empty<string>();
    public string? TitleContains { get; set; }
    public DateTime? ChangedFrom { get; set; }
    public IReadOnlyList<string> IterationPaths { get; set; } = Array.Empty<string>();
}
