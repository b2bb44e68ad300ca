/*
 * Holds a pull request and its reviewers as ParsePullRequest maps them from the API, turning each
 * reviewer's numeric vote into a readable label.
 */
namespace AzureDevOpsCockpit.Api.Models;

public sealed class AdoPullRequest
{
    public int PullRequestId { get; set; }
    public string Title { get; set; } = "";
    public string Status { get; set; } = "";
    public bool IsDraft { get; set; }
    /// <summary>Branch names without the refs/heads/ prefix.</summary>
    public string SourceBranch { get; set; } = "";
    public string TargetBranch { get; set; } = "";
    public string RepositoryName { get; set; } = "";
    public string ProjectName { get; set; } = "";
    public AdoIdentity? CreatedBy { get; set; }
    public List<AdoReviewer> Reviewers { get; set; } = new();
}

public sealed class AdoReviewer
{
    public string Id { get; set; } = "";
    public string DisplayName { get; set; } = "";
    public string UniqueName { get; set; } = "";
    public int Vote { get; set; }

    /// <summary>
    /// Only these four votes get their own label; 0 and every other number read as "no vote".
    /// </summary>
    public string VoteLabel => Vote switch
    {
        10 => "approved",
        5 => "approved with suggestions",
        -5 => "waiting for author",
        -10 => "rejected",
        _ => "no vote",
    };
}
