/*
 * Turns work items, each with the bucket the operator chose, into a FinalReport. Items are grouped
 * per assignee; each item's points, type and missing-points flag are added both to its member's
 * breakdown and to the report total for the same bucket, so the totals always equal the sum over
 * members. Each member then gets a one-line summary.
 */
using AzureDevOpsCockpit.Api.Models;

namespace AzureDevOpsCockpit.Reports;

/// <summary>Builds the KPI report from work items and the bucket chosen for each.</summary>
public static class ReportBuilder
{
    public static FinalReport Build(IEnumerable<ReportItem> items, string title, string feature,
        string filterSummary, string operatorName)
    {
        var report = new FinalReport
        {
            Title = title, Feature = feature, FilterSummary = filterSummary, OperatorName = operatorName,
        };
        // One member per assignee; the e-mail tells apart two people who share a display name.
        foreach (var group in items.GroupBy(i => (Name: Blank(i.Item.AssignedTo, "(unassigned)"), Email: i.Item.AssignedToEmail ?? ""))
                                   .OrderBy(g => g.Key.Name, StringComparer.OrdinalIgnoreCase))
        {
            // The grouping key is (name, e-mail); a blank name becomes "(unassigned)" and a null
            // e-mail becomes "", and members are ordered by name ignoring case.
            var member = new MemberReport { MemberName = group.Key.Name, MemberEmail = group.Key.Email, Items = group.ToList() };
            foreach (var entry in member.Items)
            {
                // The same item goes into the member's breakdown and the report total, so both
                // stay in step.
                Add(BucketOf(member.Achieved, member.NotAchieved, member.NotCounted, entry.Bucket), entry.Item);
                Add(BucketOf(report.TotalAchieved, report.TotalNotAchieved, report.TotalNotCounted, entry.Bucket), entry.Item);
            }
            member.Summary = Summary(member);
            report.Members.Add(member);
        }
        return report;
    }

    /// <summary>
    /// Achieved and NotAchieved map to their own breakdowns; any other value counts as not counted.
    /// </summary>
    private static BucketBreakdown BucketOf(BucketBreakdown achieved, BucketBreakdown notAchieved,
        BucketBreakdown notCounted, Bucket bucket) => bucket switch
    {
        Bucket.Achieved => achieved,
        Bucket.NotAchieved => notAchieved,
        _ => notCounted,
    };

    /// <summary>
    /// An item adds its points or, when it has none, one to FlaggedNoPoints, never both; types
    /// other than User Story and Bug, compared ignoring case, count as Other.
    /// </summary>
    private static void Add(BucketBreakdown b, AdoWorkItem item)
    {
        if (item.HasStoryPoints) b.Points += item.Points;
        else b.FlaggedNoPoints++;
        if (string.Equals(item.Type, "User Story", StringComparison.OrdinalIgnoreCase)) b.UserStories++;
        else if (string.Equals(item.Type, "Bug", StringComparison.OrdinalIgnoreCase)) b.Bugs++;
        else b.Other++;
    }

    /// <summary>Not-counted points stay out of the percentage, as the bucket's name says.</summary>
    private static string Summary(MemberReport m)
    {
        // Only achieved and not-achieved points are planned; with 8 achieved and 2 not achieved,
        // planned is 10 and the percentage is 80 in P0 format under the current culture.
        var planned = m.Achieved.Points + m.NotAchieved.Points;
        // With no planned points the percentage is left out instead of dividing by zero.
        var percent = planned > 0 ? $" ({m.Achieved.Points / planned:P0})" : "";
        var noPoints = m.Achieved.FlaggedNoPoints + m.NotAchieved.FlaggedNoPoints + m.NotCounted.FlaggedNoPoints;
        return $"{m.Achieved.Points:0.##} of {planned:0.##} points achieved{percent}; {m.Items.Count} item(s), {noPoints} without points.";
    }

    /// <summary>
    /// Null, empty and whitespace-only values all take the fallback.
    /// </summary>
    private static string Blank(string? value, string fallback) => string.IsNullOrWhiteSpace(value) ? fallback : value;
}
