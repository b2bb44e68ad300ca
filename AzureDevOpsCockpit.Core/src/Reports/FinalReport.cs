using AzureDevOpsCockpit.Api.Models;

namespace AzureDevOpsCockpit.Reports;

/// <summary>The figures of one bucket.</summary>
public sealed class BucketBreakdown
{
    /// <summary>Summed only over items that have points.</summary>
    public double Points { get; set; }
    public int UserStories { get; set; }
    public int Bugs { get; set; }
    public int Other { get; set; }
    /// <summary>Items in the bucket without points, which the points total therefore leaves out.</summary>
    public int FlaggedNoPoints { get; set; }
}

/// <summary>A work item with the bucket the operator chose for it.</summary>
public sealed class ReportItem
{
    public AdoWorkItem Item { get; set; } = new();
    public Bucket Bucket { get; set; }
}

public sealed class MemberReport
{
    public string MemberName { get; set; } = "";
    public string MemberEmail { get; set; } = "";
    public string Summary { get; set; } = "";
    public BucketBreakdown Achieved { get; set; } = new();
    public BucketBreakdown NotAchieved { get; set; } = new();
    public BucketBreakdown NotCounted { get; set; } = new();
    public List<ReportItem> Items { get; set; } = new();
}

public sealed class FinalReport
{
    public string Title { get; set; } = "";
    public string Feature { get; set; } = "";
    public string FilterSummary { get; set; } = "";
    public string OperatorName { get; set; } = "";
    public DateTime GeneratedAt { get; set; } = DateTime.UtcNow;
    public List<MemberReport> Members { get; set; } = new();
    public BucketBreakdown TotalAchieved { get; set; } = new();
    public BucketBreakdown TotalNotAchieved { get; set; } = new();
    public BucketBreakdown TotalNotCounted { get; set; } = new();
}
