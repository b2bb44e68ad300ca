/*
 * Tab titled Quarter KPIs; each BuildView call creates a new ReportBuilderView over the stored
 * session in ReportMode.Quarter.
 */
using Avalonia.Controls;
using AzureDevOpsCockpit.UI.Controls;

namespace AzureDevOpsCockpit.UI.Features;

public sealed class QuarterKpiTab : IFeatureTab
{
    private readonly AppSession _session;

    public QuarterKpiTab(AppSession session)
    {
        _session = session;
    }

    public string Title => "Quarter KPIs";

    public Control BuildView() => new ReportBuilderView(_session, ReportMode.Quarter);
}
