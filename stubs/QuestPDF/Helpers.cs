// Stand-in for QuestPDF: the members PdfReportExporter calls, handed on to MigraDocCore.
namespace QuestPDF.Helpers;

/// <summary>Sizes are in points, the unit the page margins use too.</summary>
public sealed class PageSize
{
    internal PageSize(float width, float height) => (Width, Height) = (width, height);

    internal float Width { get; }
    internal float Height { get; }
}

public static class PageSizes
{
    // 210 x 297 mm.
    public static readonly PageSize A4 = new(595.28f, 841.89f);
}

/// <summary>Plain "#RRGGBB" strings; only the shades the exporter uses.</summary>
public static class Colors
{
    // The Material Design grey scale.
    public static class Grey
    {
        public const string Darken1 = "#757575";
        public const string Medium = "#9E9E9E";
        public const string Lighten1 = "#BDBDBD";
        public const string Lighten3 = "#EEEEEE";
    }
}
