namespace AzureDevOpsCockpit.Stories;

/// <summary>One story of the storiesJson array that save_story_drafts receives.</summary>
public sealed class StoryDraftPayload
{
    public string Title { get; set; } = "";
    public string Description { get; set; } = "";
    public string AcceptanceCriteria { get; set; } = "";
    public double StoryPoints { get; set; }
    public string? Classification { get; set; }

    /// <summary>
    /// Either the stories or the message that tells the agent what is wrong with the payload.
    /// </summary>
    public static (List<StoryDraftPayload> Stories, string? Error) Parse(string json) => throw new NotImplementedException();
}
