using System.Net;

namespace AzureDevOpsCockpit.Api;

/// <summary>A non-success answer from the Azure DevOps REST API.</summary>
public sealed class AzureDevOpsApiException : Exception
{
    public AzureDevOpsApiException(HttpStatusCode statusCode, string message)
        : base($"Azure DevOps answered {(int)statusCode} {statusCode}: {message}")
    {
        StatusCode = statusCode;
    }

    public HttpStatusCode StatusCode { get; }
}
