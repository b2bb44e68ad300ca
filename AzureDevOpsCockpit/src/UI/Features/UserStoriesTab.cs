/*
 * Tab titled User Stories that keeps the session and builds a new UserStoriesView from it on each
 * BuildView call.
 */
using Avalonia.Controls;
using AzureDevOpsCockpit.UI.Controls;

namespace AzureDevOpsCockpit.UI.Features;

public sealed class UserStoriesTab : IFeatureTab
{
    private readonly AppSession _session;

    public UserStoriesTab(AppSession session)
    {
        _session = session;
    }

    public string Title => "User Stories";

    public Control BuildView() => new UserStoriesView(_session);
}
