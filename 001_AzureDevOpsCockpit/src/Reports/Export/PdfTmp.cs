namespace AzureDevOpsCockpit.Reports.Export;
public sealed class PdfReportExporter : IReportExporter { public string Extension => "pdf"; public string Description => "PDF"; public void Export(FinalReport r, string p) {} }
