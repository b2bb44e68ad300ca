namespace AzureDevOpsCockpit.Text;

/// <summary>
/// Ein Run im HTML-Rich-Text (Strong / Emphasis / Underline / Code / Link / Plain).
/// </summary>
public sealed record HtmlInline(
    string Text,
    bool Bold = false,
    bool Italic = false,
    bool Underline = false,
    bool Code = false,
    string? Href = null);
