/*
 * Holds one work item comment as GetWorkItemCommentsAsync reads it; CreatedDate is UTC, or default
 * when the server gave none.
 */
namespace AzureDevOpsCockpit.Api.Models;

public sealed class AdoComment
{
    public int Id { get; set; }
    /// <summary>HTML as stored in Azure DevOps.</summary>
    public string Text { get; set; } = "";
    public string AuthorName { get; set; } = "";
    public string AuthorEmail { get; set; } = "";
    public DateTime CreatedDate { get; set; }
}
