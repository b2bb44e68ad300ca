namespace AzureDevOpsCockpit.UI.Controls;

public sealed class ReportBuilderView : UserControl
{
    public ReportBuilderView(AppSession session, ReportMode mode) => throw new NotImplementedException();
}
