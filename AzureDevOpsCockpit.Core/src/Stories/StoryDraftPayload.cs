using Newtonsoft.Json;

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
    public static (List<StoryDraftPayload> Stories, string? Error) Parse(string json)
    {
        List<StoryDraftPayload>? stories;
        try
        {
            // An explicit null keeps the property's default, so a "description": null stays "".
            stories = JsonConvert.DeserializeObject<List<StoryDraftPayload>>(json,
                new JsonSerializerSettings { NullValueHandling = NullValueHandling.Ignore });
        }
        catch (JsonException ex)
        {
            return (new(), $"storiesJson is not a JSON array of stories: {ex.Message}");
        }
        if (stories is null || stories.Count == 0)
            return (new(), "storiesJson holds no stories; pass at least one.");

        for (int i = 0; i < stories.Count; i++)
        {
            var story = stories[i];
            // A null entry ("[null]") counts as a story without a title.
            if (story is null || string.IsNullOrWhiteSpace(story.Title))
                return (new(), $"Story {i + 1} has no title; every story needs one.");
            if (story.StoryPoints <= 0 || story.StoryPoints > 13)
                return (new(), $"Story {i + 1} '{story.Title}' has storyPoints {story.StoryPoints}, out of range " +
                               "(must be > 0 and <= 13); split larger work into more stories.");
        }
        return (stories, null);
    }
}
