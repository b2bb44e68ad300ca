/*
 * Builds an .xlsx workbook from a FinalReport using ClosedXML. Export creates the workbook, writes
 * a "Summary" sheet and then a "Work items" sheet, and saves it to the given path. The summary
 * sheet is filled top to bottom, with each writer step returning the next free row index. The
 * items sheet lists every item of every member under a frozen header row.
 */
using AzureDevOpsCockpit.Api.Models;
using ClosedXML.Excel;

namespace AzureDevOpsCockpit.Reports.Export;

/// <summary>Excel export — a per-member/per-bucket summary sheet plus a sheet listing every work
/// item, its bucket, and whether it has story points.</summary>
public sealed class ExcelReportExporter : IReportExporter
{
    public string Extension => "xlsx";
    public string Description => "Excel workbook";

    public void Export(FinalReport report, string path)
    {
        // The using declaration disposes the workbook when Export returns, including when a write
        // or the save throws.
        using var workbook = new XLWorkbook();

        // The call order sets the tab order, so "Summary" is the first sheet and "Work items" the
        // second.
        WriteSummarySheet(workbook, report);
        WriteItemsSheet(workbook, report);

        workbook.SaveAs(path);
    }

    // ---- Sheet 1: Summary ----------------------------------------------------------

    private static void WriteSummarySheet(XLWorkbook wb, FinalReport report)
    {
        var ws = wb.Worksheets.Add("Summary");
        var row = 1;

        // If Title is null, empty or whitespace, the heading falls back to Feature.
        ws.Cell(row, 1).Value = string.IsNullOrWhiteSpace(report.Title) ? report.Feature : report.Title;
        ws.Cell(row, 1).Style.Font.Bold = true;
        ws.Cell(row, 1).Style.Font.FontSize = 14;
        row++;

        ws.Cell(row, 1).Value = $"{report.Feature}  ·  {report.FilterSummary}";
        row++;
        ws.Cell(row, 1).Value = $"Operator: {report.OperatorName}   Generated: {report.GeneratedAt.ToLocalTime():yyyy-MM-dd HH:mm}";
        // Skipping two rows leaves row 4 blank, so the table header lands on row 5.
        row = row + 2;

        var header = new[] { "Member", "Bucket", "Story points", "User stories", "Bugs", "Other", "No points" };
        for (var i = 0; i < header.Length; i++)
        {
            var cell = ws.Cell(row, i + 1);
            cell.Value = header[i];
            cell.Style.Font.Bold = true;
            cell.Style.Fill.BackgroundColor = XLColor.LightGray;
        }
        row++;

        foreach (var m in report.Members)
        {
            // Each member takes three consecutive rows in a fixed bucket order. For example, with
            // two members the data fills rows 6 to 11.
            row = WriteBucketRow(ws, row, m.MemberName, "Achieved", m.Achieved);
            row = WriteBucketRow(ws, row, m.MemberName, "Not achieved", m.NotAchieved);
            row = WriteBucketRow(ws, row, m.MemberName, "Not counted", m.NotCounted);
        }
        // This leaves one blank row before the totals. With two members, the totals occupy rows 13
        // to 15.
        row++;

        row = WriteBucketRow(ws, row, "TOTAL", "Achieved", report.TotalAchieved, bold: true);
        row = WriteBucketRow(ws, row, "TOTAL", "Not achieved", report.TotalNotAchieved, bold: true);
        row = WriteBucketRow(ws, row, "TOTAL", "Not counted", report.TotalNotCounted, bold: true);

        // Widths are sized only after every cell is written, so they fit the longest value in each
        // column.
        ws.Columns().AdjustToContents();
    }

    /// <summary>
    /// Writes one seven-column row and returns row + 1, which lets callers chain calls without
    /// tracking the index themselves.
    /// </summary>
    private static int WriteBucketRow(IXLWorksheet ws, int row, string member, string bucket,
        BucketBreakdown b, bool bold = false)
    {
        ws.Cell(row, 1).Value = member;
        ws.Cell(row, 2).Value = bucket;
        ws.Cell(row, 3).Value = b.Points;
        ws.Cell(row, 4).Value = b.UserStories;
        ws.Cell(row, 5).Value = b.Bugs;
        ws.Cell(row, 6).Value = b.Other;
        ws.Cell(row, 7).Value = b.FlaggedNoPoints;
        // Bold covers only columns 1 to 7, the same width as the header.
        if (bold) ws.Range(row, 1, row, 7).Style.Font.Bold = true;
        return row + 1;
    }

    // ---- Sheet 2: every work item -------------------------------------------------

    private static void WriteItemsSheet(XLWorkbook wb, FinalReport report)
    {
        var ws = wb.Worksheets.Add("Work items");

        string[] header = { "Member", "Id", "Type", "Title", "State", "Story points",
                            "Has points", "Bucket", "Iteration" };
        for (var i = 0; i < header.Length; i++)
        {
            var cell = ws.Cell(1, i + 1);
            cell.Value = header[i];
            cell.Style.Font.Bold = true;
            cell.Style.Fill.BackgroundColor = XLColor.LightGray;
        }

        // Data starts on row 2 because row 1 holds the header.
        var row = 2;
        foreach (var m in report.Members)
        {
            foreach (var s in m.Items)
            {
                var it = s.Item;
                ws.Cell(row, 1).Value = m.MemberName;
                ws.Cell(row, 2).Value = it.Id;
                ws.Cell(row, 3).Value = it.Type;
                ws.Cell(row, 4).Value = it.Title;
                ws.Cell(row, 5).Value = it.State;
                // When StoryPoints is null, the cell is left empty rather than set to zero.
                if (it.StoryPoints is { } pts) ws.Cell(row, 6).Value = pts;
                ws.Cell(row, 7).Value = it.HasStoryPoints ? "yes" : "NO";
                ws.Cell(row, 8).Value = BucketName(s.Bucket);
                ws.Cell(row, 9).Value = it.IterationPath;
                row++;
            }
        }

        ws.Columns().AdjustToContents();
        // Freezing row 1 keeps the header visible while scrolling through long item lists.
        ws.SheetView.FreezeRows(1);
    }

    /// <summary>
    /// Any value other than Achieved or NotAchieved, including an undefined enum value, is labelled
    /// "Not counted".
    /// </summary>
    private static string BucketName(Bucket b) => b switch
    {
        Bucket.Achieved => "Achieved",
        Bucket.NotAchieved => "Not achieved",
        _ => "Not counted"
    };
}
