namespace AzureDevOpsCockpit.Api.Models;

public sealed class AdoProject
{
    public string Id { get; set; } = "";
    public string Name { get; set; } = "";
}

public sealed class AdoTeam
{
    public string Id { get; set; } = "";
    public string Name { get; set; } = "";
}

/// <summary>A team's iteration.</summary>
public sealed class AdoSprint
{
    public string Name { get; set; } = "";
    /// <summary>The iteration path that work items carry, e.g. "Project\Sprint 5".</summary>
    public string Path { get; set; } = "";
    public DateTime? StartDate { get; set; }
    public DateTime? FinishDate { get; set; }
    /// <summary>past, current or future.</summary>
    public string TimeFrame { get; set; } = "";
}
