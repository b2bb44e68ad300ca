/*
 * Tab titled Story Generator that keeps the session and builds a new StoryReviewView from it on
 * each BuildView call.
 */
using Avalonia.Controls;
using AzureDevOpsCockpit.UI.Controls;

namespace AzureDevOpsCockpit.UI.Features;

public sealed class StoryGeneratorTab : IFeatureTab
{
    private readonly AppSession _session;

    public StoryGeneratorTab(AppSession session)
    {
        _session = session;
    }

    public string Title => "Story Generator";

    public Control BuildView() => new StoryReviewView(_session);
}
