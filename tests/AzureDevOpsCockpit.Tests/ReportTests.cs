/*
 * Checks how ReportBuilder.Build totals a fixed six-item sample per member and overall, then reads
 * each exporter's file back. The PDF check looks only at the file header, while the xlsx and json
 * checks compare real totals.
 */
using AzureDevOpsCockpit.Api.Models;
using AzureDevOpsCockpit.Reports;
using AzureDevOpsCockpit.Reports.Export;
using ClosedXML.Excel;
using Newtonsoft.Json.Linq;
using Xunit;

namespace AzureDevOpsCockpit.Tests;

public sealed class ReportTests
{
    /// <summary>
    /// An empty name and e-mail model an unassigned item.
    /// </summary>
    private static ReportItem Item(int id, string type, double? points, Bucket bucket, string who = "", string email = "")
        => new() { Item = new AdoWorkItem { Id = id, Type = type, StoryPoints = points, AssignedTo = who, AssignedToEmail = email }, Bucket = bucket };

    /// <summary>
    /// The sample covers a bug without points, a NotCounted task, an unassigned bug, and one name
    /// used with two e-mail addresses.
    /// </summary>
    private static FinalReport Sample() => ReportBuilder.Build(new[]
    {
        Item(1, "User Story", 5, Bucket.Achieved, "Dana", "dana@x"),
        Item(2, "Bug", null, Bucket.Achieved, "Dana", "dana@x"),
        Item(3, "User Story", 3, Bucket.NotAchieved, "Dana", "dana@x"),
        Item(4, "Task", 8, Bucket.NotCounted, "Dana", "dana@x"),
        Item(5, "User Story", 2, Bucket.Achieved, "Dana", "other-dana@x"),
        Item(6, "Bug", 1, Bucket.NotAchieved),
    }, "Title", "Sprint KPIs", "Project P", "op@x");

    [Fact]
    public void Build_SumsPointsWherePresent_FlagsTheRest_OneMemberPerAssignee()
    {
        var r = Sample();

        // Members are keyed by e-mail, so "Dana" with two addresses yields two members, and the
        // unassigned item gets its own "(unassigned)" member.
        Assert.Equal(new[] { "(unassigned)", "Dana", "Dana" }, r.Members.Select(m => m.MemberName));
        var dana = r.Members.Single(m => m.MemberEmail == "dana@x");
        // Item 1 adds 5 points as a user story; item 2 adds no points but counts as a bug and is
        // flagged for having none.
        Assert.Equal((5, 1, 1, 1), (dana.Achieved.Points, dana.Achieved.UserStories, dana.Achieved.Bugs, dana.Achieved.FlaggedNoPoints));
        // A Task counts under Other.
        Assert.Equal((8, 1), (dana.NotCounted.Points, dana.NotCounted.Other));
        // Not-counted points stay out of the planned total.
        Assert.StartsWith("5 of 8 points achieved", dana.Summary);
        // Achieved totals 5 + 2 = 7 with item 2 flagged; not achieved totals 3 + 1 = 4; item 4's 8
        // points appear in neither.
        Assert.Equal((7, 1, 4), (r.TotalAchieved.Points, r.TotalAchieved.FlaggedNoPoints, r.TotalNotAchieved.Points));
    }

    [Theory]
    [InlineData("pdf")]
    [InlineData("xlsx")]
    [InlineData("json")]
    public void Exporter_WritesTheFigures(string extension)
    {
        // A fresh temp folder per case keeps the three outputs apart.
        var path = Path.Combine(Directory.CreateTempSubdirectory().FullName, "report." + extension);
        ReportExporters.ForExtension(extension).Export(Sample(), path);

        switch (extension)
        {
            case "pdf":
                // Every PDF file begins with the ASCII bytes "%PDF".
                Assert.Equal("%PDF", System.Text.Encoding.ASCII.GetString(File.ReadAllBytes(path), 0, 4));
                break;
            case "xlsx":
                using (var wb = new XLWorkbook(path))
                {
                    // Columns 2, 3 and 7 of the TOTAL row must agree with the achieved total
                    // above: 7 points and the one flagged item.
                    var total = wb.Worksheet("Summary").RowsUsed().First(row => row.Cell(1).GetString() == "TOTAL");
                    Assert.Equal(("Achieved", 7.0, 1), (total.Cell(2).GetString(), total.Cell(3).GetDouble(), total.Cell(7).GetValue<int>()));
                    // Seven used rows are expected for the six sample items.
                    Assert.Equal(7, wb.Worksheet("Work items").RowsUsed().Count());
                }
                break;
            default:
                var json = JObject.Parse(File.ReadAllText(path));
                Assert.Equal(7, (double)json["TotalAchieved"]!["Points"]!);
                // Index 1 is the dana@x member, the only one with 5 achieved points, given the
                // member order asserted above.
                Assert.Equal(5, (double)json["Members"]![1]!["Achieved"]!["Points"]!);
                break;
        }
    }
}
