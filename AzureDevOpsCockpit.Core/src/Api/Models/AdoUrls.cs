/*
 * Builds browser links by trimming any trailing slash from the organisation URL and escaping
 * project and repository names as single path segments.
 */
namespace AzureDevOpsCockpit.Api.Models;

/// <summary>Browser links into the Azure DevOps web UI.</summary>
public static class AdoUrls
{
    public static string WorkItem(string orgUrl, string project, int id) =>
        $"{orgUrl.TrimEnd('/')}/{Uri.EscapeDataString(project)}/_workitems/edit/{id}";

    public static string PullRequest(string orgUrl, string project, string repo, int id) =>
        $"{orgUrl.TrimEnd('/')}/{Uri.EscapeDataString(project)}/_git/{Uri.EscapeDataString(repo)}/pullrequest/{id}";
}
