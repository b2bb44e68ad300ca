/*
 * Creates the five feature tabs in a fixed order, each sharing the AppSession passed in.
 */
using System.Collections.Generic;

namespace AzureDevOpsCockpit.UI.Features;

public static class FeatureRegistry
{
    public static IReadOnlyList<IFeatureTab> Create(AppSession session)
    {
        return new IFeatureTab[]
        {
            new FeaturesTab(session),
            new UserStoriesTab(session),
            new SprintKpiTab(session),
            new QuarterKpiTab(session),
            new StoryGeneratorTab(session),
        };
    }
}
