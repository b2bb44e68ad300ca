using AzureDevOpsCockpit.Api.Models;
using AzureDevOpsCockpit.Configuration;
using AzureDevOpsCockpit.Platform;

namespace AzureDevOpsCockpit.Api;

/// <summary>
/// The Azure DevOps REST API (api-version 7.1), called with the signed-in user's bearer token.
/// </summary>
public sealed class AzureDevOpsClient
{
    private readonly IAzureDevOpsAuth _auth;
    private readonly AppConfig _config;

    public AzureDevOpsClient(IAzureDevOpsAuth auth, AppConfig config)
    {
        _auth = auth;
        _config = config;
    }

    public Task<AdoIdentity> GetConnectionDataAsync(string orgUrl, CancellationToken ct = default) => throw new NotImplementedException();

    public Task<List<AdoProject>> GetProjectsAsync(string orgUrl, CancellationToken ct = default) => throw new NotImplementedException();

    public Task<List<AdoTeam>> GetTeamsAsync(string orgUrl, string project, CancellationToken ct = default) => throw new NotImplementedException();

    public Task<List<AdoSprint>> GetSprintsAsync(string orgUrl, string project, string team, CancellationToken ct = default) => throw new NotImplementedException();

    public Task<List<AdoWorkItem>> GetWorkItemsAsync(WorkItemQuery query, CancellationToken ct = default) => throw new NotImplementedException();

    public Task<AdoWorkItem?> GetWorkItemAsync(string orgUrl, int id, bool includeRelevantComments, CancellationToken ct = default) => throw new NotImplementedException();

    public Task<List<AdoWorkItem>> GetWorkItemsByIdsAsync(string orgUrl, IEnumerable<int> ids, bool includeDetailFields, CancellationToken ct = default) => throw new NotImplementedException();

    public Task<List<AdoComment>> GetWorkItemCommentsAsync(string orgUrl, string project, int id, CancellationToken ct = default) => throw new NotImplementedException();

    /// <summary>A null value clears the field.</summary>
    public Task<AdoWorkItem> UpdateWorkItemFieldsAsync(string orgUrl, int id, IReadOnlyList<(string Field, object? Value)> fields, string project, CancellationToken ct = default) => throw new NotImplementedException();

    /// <summary>Creates a User Story as a child of <paramref name="parentId"/>.</summary>
    public Task<AdoWorkItem> CreateUserStoryAsync(string orgUrl, string project, int parentId, IReadOnlyList<(string Field, object? Value)> fields, CancellationToken ct = default) => throw new NotImplementedException();

    public Task<List<AdoPullRequest>> GetPullRequestsAsync(string orgUrl, string project, string status, CancellationToken ct = default) => throw new NotImplementedException();

    public Task<AdoPullRequest?> GetPullRequestAsync(string orgUrl, int id, CancellationToken ct = default) => throw new NotImplementedException();
}
