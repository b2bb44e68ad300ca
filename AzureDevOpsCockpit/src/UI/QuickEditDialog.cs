using System.Globalization;
using AzureDevOpsCockpit.UI.Theme;

namespace AzureDevOpsCockpit.UI;

/// <summary>
/// Small single-purpose windows for editing a work item's story points or state.
/// </summary>
public sealed class QuickEditDialog : Window
{
    private QuickEditDialog() { }

    /// <summary>Numeric field. Leaving it blank commits "clear story points"; non-numeric or negative input is rejected inline
    /// rather than thrown at the server.</summary>
    public static Task<(bool applied, double? value)> EditPointsAsync(Window? owner, int id, double? current)
    {
        var tcs = new TaskCompletionSource<(bool, double?)>();
        var box = new TextBox { Text = current?.ToString(CultureInfo.InvariantCulture) ?? "", PlaceholderText = "Story points (blank = none)", MinWidth = 220 };
        var dlg = Frame($"Edit story points — #{id}", box, () =>
        {
            var text = (box.Text ?? "").Trim();
            // Blank or whitespace-only text applies a null value, meaning "clear story points".
            if (text.Length == 0) { tcs.TrySetResult((true, null)); return true; }
            // Parsing uses the invariant culture without thousands separators, so "2.5" is accepted
            // and "2,5" keeps the dialog open rather than saving 25; negatives keep it open too.
            if (double.TryParse(text, NumberStyles.Float, CultureInfo.InvariantCulture, out var n) && n >= 0)
            { tcs.TrySetResult((true, n)); return true; }
            // Returning false leaves the dialog open and the task unresolved so the user can
            // correct the input.
            return false;
        }, () => tcs.TrySetResult((false, null)), owner);
        // TrySetResult makes this a no-op after Save or Cancel already completed the task; only
        // closing by other means resolves it as not applied.
        dlg.Closed += (_, _) => tcs.TrySetResult((false, null)); // X button — treat as cancelled so the caller never hangs
        Open(dlg, owner);
        return tcs.Task;
    }

    public static Task<(bool applied, string? value)> EditStateAsync(Window? owner, int id, string current, System.Collections.Generic.IEnumerable<string> choices)
    {
        var tcs = new TaskCompletionSource<(bool, string?)>();
        var combo = new ComboBox { ItemsSource = choices.ToList(), SelectedItem = current, MinWidth = 220 };
        var dlg = Frame($"Edit state — #{id}", combo, () =>
        {
            // Save only succeeds with a non-blank string selected; otherwise the dialog stays
            // open.
            if (combo.SelectedItem is string s && !string.IsNullOrWhiteSpace(s)) { tcs.TrySetResult((true, s)); return true; }
            return false;
        }, () => tcs.TrySetResult((false, null)), owner);
        dlg.Closed += (_, _) => tcs.TrySetResult((false, null));
        Open(dlg, owner);
        return tcs.Task;
    }

    private static QuickEditDialog Frame(string title, Control input, Func<bool> onOk, Action onCancel, Window? owner)
    {
        var dlg = new QuickEditDialog
        {
            Title = title, Icon = Icons.App, CanResize = false, SizeToContent = SizeToContent.WidthAndHeight,
            WindowStartupLocation = owner is null ? WindowStartupLocation.CenterScreen : WindowStartupLocation.CenterOwner
        };
        Ui.Dyn(dlg, Window.BackgroundProperty, GithubTheme.Canvas);

        var save = Ui.Primary("Save");
        var cancel = new Button { Content = "Cancel", Padding = new Thickness(14, 6), IsCancel = true };
        save.IsDefault = true;
        // The dialog closes only when onOk accepts the input.
        save.Click += (_, _) => { if (onOk()) dlg.Close(); };
        cancel.Click += (_, _) => { onCancel(); dlg.Close(); };

        dlg.Content = Zoom.Wrap(new StackPanel
        {
            Margin = new Thickness(20), Spacing = 12, MinWidth = 280,
            Children =
            {
                Ui.H(title),
                input,
                new StackPanel { Orientation = Avalonia.Layout.Orientation.Horizontal, Spacing = 8, HorizontalAlignment = Avalonia.Layout.HorizontalAlignment.Right, Children = { cancel, save } }
            }
        });
        return dlg;
    }

    private static void Open(QuickEditDialog dlg, Window? owner)
    {
        // ShowDialog is not awaited; callers wait on the TaskCompletionSource instead, which the
        // Closed handler always completes.
        if (owner is not null) dlg.ShowDialog(owner);
        else dlg.Show();
    }
}
