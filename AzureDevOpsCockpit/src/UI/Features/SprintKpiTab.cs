/*
 * Tab titled Sprint KPIs; each BuildView call creates a new ReportBuilderView over the stored
 * session in ReportMode.Sprint.
 */
using Avalonia.Controls;
using AzureDevOpsCockpit.UI.Controls;

namespace AzureDevOpsCockpit.UI.Features;

public sealed class SprintKpiTab : IFeatureTab
{
    private readonly AppSession _session;

    public SprintKpiTab(AppSession session)
    {
        _session = session;
    }

    public string Title => "Sprint KPIs";

    public Control BuildView() => new ReportBuilderView(_session, ReportMode.Sprint);
}
