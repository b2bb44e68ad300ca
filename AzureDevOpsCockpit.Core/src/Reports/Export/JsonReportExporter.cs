/*
 * Serializes the whole FinalReport to indented JSON with Newtonsoft.Json and writes it to the path
 * as text.
 */
using Newtonsoft.Json;

namespace AzureDevOpsCockpit.Reports.Export;

/// <summary>JSON export — the FinalReport serialized as-is.</summary>
public sealed class JsonReportExporter : IReportExporter
{
    public string Extension => "json";
    public string Description => "JSON file";

    public void Export(FinalReport report, string path)
    {
        var json = JsonConvert.SerializeObject(report, Formatting.Indented);
        File.WriteAllText(path, json);
    }
}
