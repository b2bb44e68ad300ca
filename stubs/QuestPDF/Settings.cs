// Stand-in for QuestPDF: the members PdfReportExporter calls, handed on to MigraDocCore.
using QuestPDF.Infrastructure;

namespace QuestPDF;

public static class Settings
{
    /// <summary>Kept only so the exporter's license line compiles; MigraDocCore needs no license.</summary>
    public static LicenseType? License { get; set; }
}
