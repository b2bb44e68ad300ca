using Avalonia.Controls;

namespace AzureDevOpsCockpit.UI.Features;

/// <summary>
/// Contract for a feature tab: a title and the control tree it builds.
/// </summary>
public interface IFeatureTab
{
    /// <summary>
    /// The tab's display title.
    /// </summary>
    string Title { get; }

    /// <summary>Builds the tab's view.</summary>
    Control BuildView();
}
