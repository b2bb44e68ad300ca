/*
 * Tests the story rules without any UI. StoryDraftPayload.Parse reads a JSON array of drafts,
 * StoryClassification.Normalize maps spellings to a code, and Infer picks a code from keywords.
 * Display and Tags give each code's label and tags.
 */
using AzureDevOpsCockpit.Stories;
using Xunit;

namespace AzureDevOpsCockpit.Tests;

public class StoryRulesTests
{
    [Fact]
    public void Parse_reads_the_schema_of_the_tool_description()
    {
        // Both "title" and "Title" are read, a null description becomes "", and a missing
        // classification stays null.
        var (stories, error) = StoryDraftPayload.Parse(
            """[{"title":"A","description":null,"acceptanceCriteria":"<ul><li>x</li></ul>","storyPoints":13,"classification":"fe"},{"Title":"B","StoryPoints":0.5}]""");

        Assert.Null(error);
        Assert.Equal(("A", "", 13.0, "fe"), (stories[0].Title, stories[0].Description, stories[0].StoryPoints, stories[0].Classification));
        Assert.Equal(("B", 0.5, null), (stories[1].Title, stories[1].StoryPoints, stories[1].Classification));
    }

    /// <summary>
    /// An object instead of an array, an empty array, a blank title, and points of 0 or above 13
    /// are each refused, with stories counted from 1. 0.5 and 13 are accepted in the test above.
    /// </summary>
    [Theory]
    [InlineData("not json", "not a JSON array")]
    [InlineData("""{"title":"A","storyPoints":3}""", "not a JSON array")]
    [InlineData("[]", "no stories")]
    [InlineData("""[{"title":"A","storyPoints":3},{"title":"  ","storyPoints":3}]""", "Story 2 has no title")]
    [InlineData("""[{"title":"A","storyPoints":0}]""", "Story 1 'A' has storyPoints 0")]
    [InlineData("""[{"title":"A","storyPoints":3},{"title":"B","storyPoints":13.5}]""", "Story 2 'B' has storyPoints 13.5")]
    public void Parse_refuses_with_a_message_naming_the_story(string json, string message)
    {
        var (stories, error) = StoryDraftPayload.Parse(json);
        // On any error, no stories are returned, even those that were valid.
        Assert.Empty(stories);
        Assert.Contains(message, error);
    }

    /// <summary>
    /// Case, surrounding spaces and hyphens are ignored. Unknown, blank and null input all give "".
    /// </summary>
    [Theory]
    [InlineData(" fe ", "FE")]
    [InlineData("Front-End", "FE")]
    [InlineData("frontend", "FE")]
    [InlineData("BE", "BE")]
    [InlineData("back-end", "BE")]
    [InlineData("FULLSTACK", "FS")]
    [InlineData("full-stack", "FS")]
    [InlineData("mobile", "")]
    [InlineData("  ", "")]
    [InlineData(null, "")]
    public void Normalize_maps_spellings_to_the_code(string? value, string code) =>
        Assert.Equal(code, StoryClassification.Normalize(value));

    /// <summary>
    /// Text in the description counts too: the third row's title alone names no back-end work, yet
    /// the code is FS.
    /// </summary>
    [Theory]
    [InlineData("Add a Save button", "", "FE")]
    [InlineData("Expose the vessels endpoint", "with a database migration", "BE")]
    [InlineData("Vessel page", "backed by a new API", "FS")]
    [InlineData("User guide", "more information", "BE")]
    public void Infer_reads_keywords_as_whole_words(string title, string description, string code) =>
        Assert.Equal(code, StoryClassification.Infer(title, description));

    /// <summary>
    /// FS tags as both the front-end and back-end tags joined by "; ", and an empty code gives no
    /// tags.
    /// </summary>
    [Theory]
    [InlineData("FE", "FE — front-end", "FE")]
    [InlineData("BE", "BE — back-end", "back-end")]
    [InlineData("FS", "FS — full-stack", "FE; back-end")]
    [InlineData("", "(unclassified)", "")]
    public void A_code_shows_and_tags_as_the_org_names_it(string code, string display, string tags) =>
        Assert.Equal((display, tags), (StoryClassification.Display(code), StoryClassification.Tags(code)));
}
