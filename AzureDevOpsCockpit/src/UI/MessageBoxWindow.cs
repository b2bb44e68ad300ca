using System.Threading.Tasks;
using AzureDevOpsCockpit.UI.Theme;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Layout;
using Avalonia.Media;

namespace AzureDevOpsCockpit.UI;

/// <summary>
/// A small reusable yes/no or OK dialog. Hosts an Avalonia window that asynchronously resolves
/// a <see cref="MessageResult"/> when the window closes.
/// </summary>
public sealed class MessageBoxWindow : Window
{
    private readonly TaskCompletionSource<MessageResult> _tcs = new();
    /// <summary>
    /// Closing by the title bar without a button click resolves to Cancel.
    /// </summary>
    private MessageResult _result = MessageResult.Cancel;

    private MessageBoxWindow(string title, string text, MessageButtons buttons)
    {
        Title = title;
        CanResize = false;
        SizeToContent = SizeToContent.WidthAndHeight;
        MinWidth = 380;
        WindowStartupLocation = WindowStartupLocation.CenterOwner;
        // TrySetResult is used because Closed is the single place the task completes; it resolves
        // whichever button set _result last.
        Closed += (_, _) => _tcs.TrySetResult(_result);

        Ui.Dyn(this, BackgroundProperty, GithubTheme.Canvas);

        // Footer buttons — rendered right-aligned so “OK” sits at the bottom
        // right, matching Windows convention.
        var buttonRow = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 8, HorizontalAlignment = HorizontalAlignment.Right, Margin = new Thickness(0, 14, 0, 0) };
        foreach (var (label, result, isDefault, isCancel) in ButtonsFor(buttons))
        {
            var btn = new Button { Content = label, MinWidth = 88, IsDefault = isDefault, IsCancel = isCancel };
            // The result is stored before Close so the Closed handler reports this button.
            btn.Click += (_, _) => { _result = result; Close(); };
            buttonRow.Children.Add(btn);
        }

        var body = new StackPanel { Margin = new Thickness(20), Spacing = 6 };
        body.Children.Add(Ui.Dyn(new TextBlock { Text = text, TextWrapping = TextWrapping.Wrap, MaxWidth = 520 }, TextBlock.ForegroundProperty, GithubTheme.Fg));
        body.Children.Add(buttonRow);

        Content = Zoom.Wrap(body);
    }

    private static IEnumerable<(string Label, MessageResult Result, bool IsDefault, bool IsCancel)> ButtonsFor(MessageButtons buttons) =>
        buttons switch
        {
            MessageButtons.YesNo => new[]
            {
                ("Yes", MessageResult.Yes, IsDefault: true, IsCancel: false),
                ("No", MessageResult.No, IsDefault: false, IsCancel: true)
            },
            _ => new[] { ("OK", MessageResult.Ok, true, true) }
        };

    /// <summary>Shows a modal message box and returns which button the user picked.</summary>
    public static Task<MessageResult> Show(Window owner, string title, string text, MessageButtons buttons = MessageButtons.Ok)
    {
        var win = new MessageBoxWindow(title, text, buttons);

        // Use the supplied owner for a properly centered modal dialog; without an owner, fall back
        // to a non-modal Show — the task still resolves on close.
        if (owner is not null)
            win.ShowDialog(owner);
        else
            win.Show();

        return win._tcs.Task;
    }
}
