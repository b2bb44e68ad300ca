using System.ComponentModel;
using ModelContextProtocol.Server;

namespace AzureDevOpsCockpit.Mcp.Tools;

/// <summary>The agent's first call: whether the other tools can reach Azure DevOps, and where.</summary>
[McpServerToolType]
public static class StatusTools
{
    [McpServerTool(Name = "ado_status"), Description(
        "Whether the desktop app is signed in to Azure DevOps and as which account, plus the organisation and " +
        "default project the other tools use. Call this first; if not signed in, ask the user to open the " +
        "desktop app and sign in.")]
    public static async Task<string> AdoStatus(AdoContext ctx, CancellationToken ct = default)
    {
        var notSignedIn = await ctx.RequireSignInAsync(ct);
        var project = string.IsNullOrWhiteSpace(ctx.Config.Project)
            ? "(none set: pass a project to list_features)"
            : ctx.Config.Project;
        // The scope is shown signed out too, so a wrong organisation can be spotted before signing in.
        return (notSignedIn ?? $"Signed in as {ctx.Auth.SignedInAccount}.") +
               $"\nOrganisation: {ctx.Config.OrgUrl}\nDefault project: {project}";
    }
}
