namespace AzureDevOpsCockpit.Stories;

public enum StoryDraftStatus
{
    Draft,
    NeedsRework,
    Rejected,
    Created,
}

/// <summary>A user story an agent proposed for a Feature, waiting for review in the desktop app.</summary>
public sealed class StoryDraft
{
    public Guid Id { get; set; } = Guid.NewGuid();
    public Guid RunId { get; set; }
    public int FeatureId { get; set; }
    public string FeatureTitle { get; set; } = "";
    public string Project { get; set; } = "";
    public string RepoName { get; set; } = "";
    public string Title { get; set; } = "";
    public string Description { get; set; } = "";
    public string AcceptanceCriteria { get; set; } = "";
    public double StoryPoints { get; set; }
    /// <summary>FE, BE, FS or empty; see <see cref="StoryClassification"/>.</summary>
    public string Classification { get; set; } = "";
    public string GeneratedBy { get; set; } = "";
    public StoryDraftStatus Status { get; set; } = StoryDraftStatus.Draft;
    public string? ReworkFeedback { get; set; }
    /// <summary>Whether the reviewer has looked at this version of the draft.</summary>
    public bool Seen { get; set; }
    /// <summary>The User Story that approval created in Azure DevOps.</summary>
    public int? CreatedWorkItemId { get; set; }
    public DateTime CreatedAt { get; set; } = DateTime.UtcNow;
    public DateTime UpdatedAt { get; set; } = DateTime.UtcNow;
}

/// <summary>One save_story_drafts call: the research that the run's drafts share.</summary>
public sealed class GenerationRun
{
    public Guid Id { get; set; } = Guid.NewGuid();
    public int FeatureId { get; set; }
    public string FeatureTitle { get; set; } = "";
    public string Project { get; set; } = "";
    public string RepoName { get; set; } = "";
    public string RepoAnalysisSummary { get; set; } = "";
    public string AgentNotes { get; set; } = "";
    public string GeneratedBy { get; set; } = "";
    public DateTime CreatedAt { get; set; } = DateTime.UtcNow;
}
