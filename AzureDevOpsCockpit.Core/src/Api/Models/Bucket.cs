namespace AzureDevOpsCockpit.Api.Models;

/// <summary>How a work item counts in a KPI report.</summary>
public enum Bucket
{
    Achieved,
    NotAchieved,
    NotCounted,
}
