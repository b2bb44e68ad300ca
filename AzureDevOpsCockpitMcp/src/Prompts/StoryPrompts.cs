/*
 * Exposes one MCP prompt that returns fixed step-by-step instructions for an agent; only step 2
 * changes with the arguments. The text walks the agent through the StoryTools tools in order:
 * status check, Feature listing and detail, its own code research, saving drafts, and picking up
 * rework later. The tool names and the storiesJson schema quoted in the text must match the
 * McpServerTool names and the JSON parsing used by save_story_drafts, or the agent will call tools
 * that do not exist.
 */
using System.ComponentModel;
using ModelContextProtocol.Server;

namespace AzureDevOpsCockpit.Mcp.Prompts;

/// <summary>Prompt templates the desktop app surfaces to the user.</summary>
[McpServerPromptType]
public static class StoryPrompts
{
    /// <summary>
    /// The $$ raw string makes {{ }} the interpolation marks, so the single braces of the JSON
    /// schema in step 6 stay literal text. Step 2 has two forms. If featureId is blank and project
    /// is "Ops", it reads "Pick a Feature from list_features (project 'Ops') — prefer…". If
    /// featureId is "42", it reads "Target Feature #42." and project is not mentioned. featureId is
    /// a string here, so it is inserted as given and never checked as a number.
    /// </summary>
    [McpServerPrompt(Name = "generate_user_stories"), Description(
         "End-to-end workflow: pick an Azure Boards Feature, research the matching Peltevex code repository, " +
         "break the Feature into autonomous user stories (<= 13 story points each) and save them as drafts " +
         "for human review in the desktop app.")]
    public static string GenerateUserStories(
        [Description("Optional project name; empty = the configured default project")] string? project = null,
        [Description("Optional Feature work-item id to target directly; empty = pick from list_features")] string? featureId = null) =>
        $$"""
        You are generating implementation-ready user stories from an Azure Boards Feature. Follow this workflow exactly.

        1. Verify access: call ado_status. If not signed in, stop and tell the user to open the desktop app and sign in.

        2. {{(string.IsNullOrWhiteSpace(featureId)
               ? "Pick a Feature from list_features" + (string.IsNullOrWhiteSpace(project) ? "" : $" (project '{project}')") + " — prefer New/Active Features with no pending drafts, or ask the user which one."
               : $"Target Feature #{featureId}.")}}

        3. Call get_feature for the chosen Feature and read its description and acceptance criteria.
           - If it lists drafts with status NeedsRework, DO NOT generate new stories: read each item's reviewer
             feedback (get_story_draft for full text), revise with update_story_draft, and report back instead.

        4. Identify the code repository the Feature belongs to. The candidate repos are the sibling directories of
           C:\Users\briritec\source\repos (e.g. api-vessels, api-users, api-common, api-admin, api-inventory, api-uni,
           ApiListener, authserver, ATLAS, dataaccess-core, EmailApi, IdentityApi, velbeRia). Match the Feature's domain
           language to repo names and READMEs. Then research that codebase with YOUR OWN file tools (Glob/Grep/Read) —
           this MCP server does not read repositories. Understand the components the Feature touches, existing patterns
           to reuse, and where the changes land.

        5. Break the Feature into user stories. Rules:
           - Each story is AUTONOMOUS: independently implementable, testable and deliverable — no story may depend on
             an unmerged sibling story to provide value.
           - Each story is at most 13 story points (roughly 13 hours). Split anything larger.
           - Ground every story in the researched code: name the real projects/files/components affected.
           - description: the goal, context from the codebase research, and implementation guidance. Plain text or
             simple HTML (<div>, <br>, <ul><li>) — Azure DevOps renders it as HTML.
           - acceptanceCriteria: an HTML <ul> of concrete, testable statements.

        6. Save with save_story_drafts (featureId, storiesJson, repoName, repoAnalysisSummary, agentNotes,
           generatedBy). storiesJson schema: [{"title": string, "description": string, "acceptanceCriteria": string,
           "storyPoints": number, "classification": "FE"|"BE"|"FS"}]. Classify every story: FE (front-end/UI work),
           BE (API/service/database work) or FS (spans both). Nothing is written to Azure DevOps — a human approves
           each draft in the desktop app, which then creates it as a child User Story of the Feature tagged with the
           org's FE / back-end tags per the classification.

        7. Report to the user: how many drafts were saved, for which Feature and repo, and that they await review in
           the desktop app's Story Generator tab. Later runs should check list_story_drafts status=NeedsRework to pick
           up reviewer feedback.
        """;
}
