/*
 * Holds one shared instance of each exporter and looks one up by file extension. All builds a new
 * array on every access, in the order PDF, Excel, JSON.
 */
namespace AzureDevOpsCockpit.Reports.Export;

public static class ReportExporters
{
    public static readonly IReportExporter Json  = new JsonReportExporter();
    public static readonly IReportExporter Pdf   = new PdfReportExporter();
    public static readonly IReportExporter Excel = new ExcelReportExporter();

    public static IReadOnlyList<IReportExporter> All => new IReportExporter[] { Pdf, Excel, Json };

    public static IReportExporter ForExtension(string ext)
    {
        // Leading dots are trimmed and the case is lowered, so ".XLSX" and "xlsx" both match. An
        // unknown extension throws ArgumentException.
        ext = ext.TrimStart('.').ToLowerInvariant();
        return All.FirstOrDefault(e => e.Extension == ext)
               ?? throw new ArgumentException($"No exporter for '.{ext}'.", nameof(ext));
    }
}
