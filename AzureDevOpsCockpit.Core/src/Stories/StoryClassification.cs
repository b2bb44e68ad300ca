using System.Text.RegularExpressions;

namespace AzureDevOpsCockpit.Stories;

/// <summary>Front-end, back-end or full-stack, as drafts carry it and approval tags it.</summary>
public static class StoryClassification
{
    public const string FrontEnd = "FE";
    public const string BackEnd = "BE";
    public const string FullStack = "FS";

    public static IReadOnlyList<string> All { get; } = new[] { FrontEnd, BackEnd, FullStack };

    /// <summary>The canonical code for a value, or "" when it is blank or not recognised.</summary>
    public static string Normalize(string? value) =>
        (value ?? "").Trim().Replace("-", "").Replace(" ", "").ToLowerInvariant() switch
        {
            "fe" or "frontend" => FrontEnd,
            "be" or "backend" => BackEnd,
            "fs" or "fullstack" => FullStack,
            _ => "",
        };

    /// <summary>Guesses the classification from keywords of the title and description.</summary>
    /// <remarks>
    /// Without a keyword it answers back-end rather than "": the stored value then always names
    /// one of <see cref="All"/>, which the edit dialog can show as it is.
    /// </remarks>
    public static string Infer(string? title, string? description)
    {
        var text = $"{title} {description}";
        bool front = FrontEndWords.IsMatch(text);
        bool back = BackEndWords.IsMatch(text);
        return front && back ? FullStack : front ? FrontEnd : BackEnd;
    }

    public static string Display(string classification) => classification switch
    {
        FrontEnd => "FE — front-end",
        BackEnd => "BE — back-end",
        FullStack => "FS — full-stack",
        _ => "(unclassified)",
    };

    /// <summary>The Azure DevOps tags an approved draft of this classification carries.</summary>
    public static string Tags(string classification) => classification switch
    {
        FrontEnd => "FE",
        BackEnd => "back-end",
        FullStack => "FE; back-end",
        _ => "",
    };

    // Whole words only, so "guide" is no UI and "information" no form.
    private static readonly Regex FrontEndWords = new(
        @"\b(ui|ux|screens?|pages?|components?|css|buttons?|forms?|views?|dialogs?|front-?end)\b",
        RegexOptions.IgnoreCase | RegexOptions.Compiled);

    private static readonly Regex BackEndWords = new(
        @"\b(apis?|endpoints?|services?|databases?|migrations?|quer(y|ies)|sql|back-?end)\b",
        RegexOptions.IgnoreCase | RegexOptions.Compiled);
}
