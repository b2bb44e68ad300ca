using AzureDevOpsCockpit.Api.Models;

namespace AzureDevOpsCockpit.UI;

public sealed class CommentsDialog : Window
{
    public static Task ShowAsync(Window? owner, AppSession session, AdoWorkItem item) => throw new NotImplementedException();
}
