/*
 * Tab titled Features that keeps the session and builds a new FeaturesView from it on each
 * BuildView call.
 */
using Avalonia.Controls;
using AzureDevOpsCockpit.UI.Controls;

namespace AzureDevOpsCockpit.UI.Features;

public sealed class FeaturesTab : IFeatureTab
{
    private readonly AppSession _session;

    public FeaturesTab(AppSession session)
    {
        _session = session;
    }

    public string Title => "Features";

    public Control BuildView() => new FeaturesView(_session);
}
