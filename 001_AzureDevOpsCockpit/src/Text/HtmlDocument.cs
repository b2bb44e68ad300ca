namespace AzureDevOpsCockpit.Text;

public enum HtmlBlockKind { Paragraph, Bullet, Ordered, Heading }

public sealed class HtmlBlock
{
    public HtmlBlockKind Kind { get; set; }
    public double Scale { get; set; } = 1;
    public int Indent { get; set; }
    public int Number { get; set; }
    public List<HtmlInline> Inlines { get; } = new();
}

public static class HtmlDocument
{
    public static IReadOnlyList<HtmlBlock> Parse(string? html) => throw new NotImplementedException();
}
