// Stand-in for QuestPDF: the members PdfReportExporter calls, handed on to MigraDocCore.
namespace QuestPDF.Infrastructure;

public enum LicenseType { Community }

/// <summary>
/// A place to put content. Its operations are extension methods in QuestPDF.Fluent, as the
/// exporter's usings expect.
/// </summary>
public interface IContainer { }

public sealed class TextStyle
{
    internal float? Size { get; private init; }

    public TextStyle FontSize(float value) => new() { Size = value };
}
