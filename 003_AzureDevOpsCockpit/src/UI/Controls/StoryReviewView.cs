namespace AzureDevOpsCockpit.UI.Controls;

public sealed class StoryReviewView : UserControl
{
    public StoryReviewView(AppSession session) => throw new NotImplementedException();
}
