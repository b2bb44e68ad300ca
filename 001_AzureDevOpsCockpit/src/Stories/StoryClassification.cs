namespace AzureDevOpsCockpit.Stories;

/// <summary>Front-end, back-end or full-stack, as drafts carry it and approval tags it.</summary>
public static class StoryClassification
{
    public const string FrontEnd = "FE";
    public const string BackEnd = "BE";
    public const string FullStack = "FS";

    public static IReadOnlyList<string> All { get; } = new[] { FrontEnd, BackEnd, FullStack };

    /// <summary>The canonical code for a value, or "" when it is blank or not recognised.</summary>
    public static string Normalize(string? value) => throw new NotImplementedException();

    /// <summary>Guesses the classification from keywords of the title and description.</summary>
    public static string Infer(string? title, string? description) => throw new NotImplementedException();

    public static string Display(string classification) => throw new NotImplementedException();

    /// <summary>The Azure DevOps tags an approved draft of this classification carries.</summary>
    public static string Tags(string classification) => throw new NotImplementedException();
}
