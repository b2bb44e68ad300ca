/*
 * Renders a FinalReport as an A4 PDF with QuestPDF. The page has a header block, a content column
 * and a page-numbered footer. The content holds one section per member followed by grand totals.
 * Member sections and the totals both go through BucketTable, so they share the same five columns,
 * none of which shows the "Other" count. A static constructor sets the license before any document
 * is built.
 */
using AzureDevOpsCockpit.Api.Models;
using QuestPDF.Fluent;
using QuestPDF.Helpers;
using QuestPDF.Infrastructure;

namespace AzureDevOpsCockpit.Reports.Export;

/// <summary>
/// PDF export — one section per member (achieved / not-achieved / not-counted buckets with
/// story points, user stories, bugs and items without points), plus grand totals. QuestPDF runs
/// with the Community license, configured once here.
/// </summary>
public sealed class PdfReportExporter : IReportExporter
{
    /// <summary>
    /// The static constructor runs before the type is first used, so the license is already set
    /// when Export builds a document.
    /// </summary>
    static PdfReportExporter() => QuestPDF.Settings.License = LicenseType.Community;

    public string Extension => "pdf";
    public string Description => "PDF document";

    public void Export(FinalReport report, string path)
    {
        Document.Create(doc =>
        {
            doc.Page(page =>
            {
                // QuestPDF measures in points by default, so this margin is half an inch on each
                // side.
                page.Margin(36);
                page.Size(PageSizes.A4);
                page.DefaultTextStyle(t => t.FontSize(10));

                page.Header().Column(col =>
                {
                    col.Item().Text(string.IsNullOrWhiteSpace(report.Title) ? report.Feature : report.Title)
                       .FontSize(18).SemiBold();
                    col.Item().Text(t =>
                    {
                        // A null Feature becomes an empty span. The separator and the filter text
                        // are added only when FilterSummary is not blank.
                        t.Span(report.Feature ?? "").FontColor(Colors.Grey.Darken1);
                        if (!string.IsNullOrWhiteSpace(report.FilterSummary))
                            t.Span($"  ·  {report.FilterSummary}").FontColor(Colors.Grey.Darken1);
                    });
                    col.Item().Text($"Operator: {report.OperatorName}   Generated: {report.GeneratedAt.ToLocalTime():yyyy-MM-dd HH:mm}")
                       .FontSize(9).FontColor(Colors.Grey.Medium);
                });

                page.Content().PaddingVertical(10).Column(col =>
                {
                    col.Spacing(14);

                    foreach (var m in report.Members)
                        col.Item().Element(c => MemberSection(c, m));

                    col.Item().PaddingTop(6).LineHorizontal(1).LineColor(Colors.Grey.Lighten1);

                    col.Item().Text("Grand totals").FontSize(13).SemiBold();
                    // The totals reuse the member table layout, with the report-wide breakdowns in
                    // place of a member's.
                    col.Item().Element(c => BucketTable(c,
                        report.TotalAchieved, report.TotalNotAchieved, report.TotalNotCounted));
                });

                // Renders as, for example, "Page 2 / 5", with the total filled in by QuestPDF once
                // layout is done.
                page.Footer().AlignRight().Text(t =>
                {
                    t.Span("Page ");
                    t.CurrentPageNumber();
                    t.Span(" / ");
                    t.TotalPages();
                });
            });
        }).GeneratePdf(path);
    }

    private static void MemberSection(IContainer container, MemberReport m)
    {
        container.Column(col =>
        {
            col.Item().Text(m.MemberName).FontSize(13).SemiBold();
            if (!string.IsNullOrWhiteSpace(m.MemberEmail))
                col.Item().Text(m.MemberEmail).FontSize(8).FontColor(Colors.Grey.Medium);
            col.Item().PaddingTop(2).Text(m.Summary).Italic();
            col.Item().PaddingTop(4).Element(c => BucketTable(c, m.Achieved, m.NotAchieved, m.NotCounted));
        });
    }

    private static void BucketTable(IContainer container, BucketBreakdown achieved,
        BucketBreakdown notAchieved, BucketBreakdown notCounted)
    {
        container.Table(table =>
        {
            // Relative widths split the row 3:2:2:2:2, so the label column gets 3/11 of the width
            // and each number column gets 2/11.
            table.ColumnsDefinition(c =>
            {
                c.RelativeColumn(3);
                c.RelativeColumn(2);
                c.RelativeColumn(2);
                c.RelativeColumn(2);
                c.RelativeColumn(2);
            });

            // Cells are placed left to right and wrap after five, so these five header calls fill
            // exactly the first row.
            void Header(string s)
                => table.Cell().Background(Colors.Grey.Lighten3).Padding(4).Text(s).SemiBold();

            Header("Bucket");
            Header("Story points");
            Header("User stories");
            Header("Bugs");
            Header("No points");

            void Row(string name, BucketBreakdown b)
            {
                table.Cell().Padding(4).Text(name);
                table.Cell().Padding(4).Text(Fmt(b.Points));
                table.Cell().Padding(4).Text(b.UserStories.ToString());
                table.Cell().Padding(4).Text(b.Bugs.ToString());
                table.Cell().Padding(4).Text(b.FlaggedNoPoints.ToString());
            }

            // Each Row call adds five cells, making one table row per bucket in a fixed order.
            Row("Achieved", achieved);
            Row("Not achieved", notAchieved);
            Row("Not counted", notCounted);
        });
    }

    /// <summary>
    /// Whole numbers print without decimals, and other values print with at most two. For example,
    /// 8.0 gives "8", 2.5 gives "2.5", and 1.333 gives "1.33".
    /// </summary>
    private static string Fmt(double v) => v == Math.Floor(v) ? ((long)v).ToString() : v.ToString("0.##");
}
