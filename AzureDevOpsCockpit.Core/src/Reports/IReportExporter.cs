namespace AzureDevOpsCockpit.Reports;

/// <summary>Writes a <see cref="FinalReport"/> to a file of one format.</summary>
public interface IReportExporter
{
    /// <summary>Lower case, without the dot.</summary>
    string Extension { get; }
    string Description { get; }
    void Export(FinalReport report, string path);
}
