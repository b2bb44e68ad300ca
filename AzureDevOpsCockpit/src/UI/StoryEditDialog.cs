/*
 * Shows dialogs that edit a story draft or collect rework feedback, and turns each window's
 * lifetime into a Task the caller awaits. Each public method builds its inputs and hands Frame an
 * onOk check and an onCancel action. It then hooks Closed and calls Open. One TaskCompletionSource
 * per dialog takes its result from whichever of Save, Cancel or closing comes first, because
 * TrySetResult succeeds only once.
 */
using System.Globalization;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Interactivity;
using Avalonia.Layout;
using AzureDevOpsCockpit.Stories;
using AzureDevOpsCockpit.UI.Theme;
using static AzureDevOpsCockpit.UI.Theme.Ui;

namespace AzureDevOpsCockpit.UI;

public sealed class StoryEditDialog : Window
{
    // Only the async wrappers below construct one.
    private StoryEditDialog() { }

    /// Edits a parsed story draft in place. Returns true when the operator saved edits.
    public static Task<bool> EditAsync(Window? owner, StoryDraft draft)
    {
        // Save sets true; Cancel or closing sets false. Closed also fires after Save, but by then
        // the result is already true, so its false is dropped.
        var tcs = new TaskCompletionSource<bool>();

        var title = new TextBox { Text = draft.Title, PlaceholderText = "Story title", MinWidth = 560 };
        var description = new TextBox { Text = draft.Description, AcceptsReturn = true, TextWrapping = Avalonia.Media.TextWrapping.Wrap, Height = 160, PlaceholderText = "Description (plain text or simple HTML)" };
        var criteria = new TextBox { Text = draft.AcceptanceCriteria, AcceptsReturn = true, TextWrapping = Avalonia.Media.TextWrapping.Wrap, Height = 120, PlaceholderText = "Acceptance criteria (plain text or simple HTML)" };
        // Formatted with invariant culture so the text round-trips through the invariant parse in
        // onOk: 2.5 shows as "2.5", not "2,5".
        var points = new TextBox { Text = draft.StoryPoints.ToString(CultureInfo.InvariantCulture), PlaceholderText = "Story points (0 < pts ≤ 13)", MaxWidth = 200, HorizontalAlignment = HorizontalAlignment.Left };
        // If the draft's classification is not in StoryClassification.All, IndexOf gives -1 and
        // Math.Max selects the first entry, so the box never starts empty.
        var classification = new ComboBox { ItemsSource = StoryClassification.All.Select(StoryClassification.Display).ToList(), SelectedIndex = Math.Max(0, StoryClassification.All.ToList().IndexOf(draft.Classification)), MinWidth = 160, HorizontalAlignment = HorizontalAlignment.Left };

        var stack = new StackPanel { Spacing = 10 };
        stack.Children.Add(Field("Title", title));
        stack.Children.Add(Field("Description", description));
        stack.Children.Add(Field("Acceptance criteria", criteria));
        stack.Children.Add(Field("Story points", points));
        stack.Children.Add(Field("Classification (written as FE / back-end tags on approve)", classification));

        var dlg = Frame($"Edit draft — Feature #{draft.FeatureId}", stack, onOk: () =>
        {
            // A blank or whitespace-only title returns false, which keeps the window open and
            // leaves the draft untouched.
            var t = (title.Text ?? "").Trim();
            if (t.Length == 0) return false;
            // Points must parse with invariant culture, without thousands separators, and fall in
            // (0, 13]; "2.5" passes, "1,3", "0", "14" or "abc" keep the dialog open with nothing written.
            if (!double.TryParse((points.Text ?? "").Trim(), NumberStyles.Float, CultureInfo.InvariantCulture, out var pts) || pts <= 0 || pts > 13) return false;
            // The draft is written only after both checks pass, so a refused Save changes nothing.
            // Description and criteria are stored untrimmed.
            draft.Title = t;
            draft.Description = description.Text ?? "";
            draft.AcceptanceCriteria = criteria.Text ?? "";
            draft.StoryPoints = pts;
            // A SelectedIndex of -1 (nothing chosen) maps to the first classification.
            draft.Classification = StoryClassification.All[Math.Max(0, classification.SelectedIndex)];
            tcs.TrySetResult(true);
            return true;
        }, onCancel: () => tcs.TrySetResult(false), owner: owner);

        dlg.Closed += (_, _) => tcs.TrySetResult(false);
        Open(dlg, owner);
        return tcs.Task;
    }

    /// <summary>
    /// Prefills any earlier feedback. It returns (true, trimmed text) on Save and (false, null) on
    /// Cancel or close; empty feedback keeps the window open.
    /// </summary>
    public static Task<(bool Ok, string? Feedback)> ReworkFeedbackAsync(Window? owner, StoryDraft draft)
    {
        var tcs = new TaskCompletionSource<(bool, string?)>();
        var box = new TextBox { Text = draft.ReworkFeedback ?? "", AcceptsReturn = true, TextWrapping = Avalonia.Media.TextWrapping.Wrap, Height = 140, MinWidth = 480, PlaceholderText = "What should the agent change about this story?" };

        var dlg = Frame("Request rework — " + draft.Title, Field("Feedback for the agent", box), onOk: () =>
        {
            var text = (box.Text ?? "").Trim();
            if (text.Length == 0) return false;
            tcs.TrySetResult((true, text));
            return true;
        }, onCancel: () => tcs.TrySetResult((false, null)), owner: owner);

        dlg.Closed += (_, _) => tcs.TrySetResult((false, null));
        Open(dlg, owner);
        return tcs.Task;
    }

    private static Control Field(string label, Control content) =>
        new StackPanel { Spacing = 4, Children = { Muted(label), content } };

    /// <summary>
    /// Lays out the heading, the input, then Cancel and Save on the right. Save closes only when
    /// onOk returns true, while Cancel always runs onCancel and closes. The window centers on the
    /// owner when there is one.
    /// </summary>
    private static StoryEditDialog Frame(string title, Control input, Func<bool> onOk, Action onCancel, Window? owner)
    {
        var dlg = new StoryEditDialog
        {
            Title = title,
            Icon = Icons.App,
            CanResize = true,
            SizeToContent = SizeToContent.WidthAndHeight,
            WindowStartupLocation = owner == null ? WindowStartupLocation.CenterScreen : WindowStartupLocation.CenterOwner,
        };
        Ui.Dyn(dlg, TemplatedControl.BackgroundProperty, GithubTheme.Canvas);

        var ok = Primary("Save");
        // IsCancel lets Escape trigger this button, so Escape also reports false.
        var cancel = new Button { Content = "Cancel", Padding = new Avalonia.Thickness(14, 6), IsCancel = true };
        ok.IsDefault = false;

        ok.Click += (_, _) => { if (onOk()) dlg.Close(); };
        cancel.Click += (_, _) => { onCancel(); dlg.Close(); };

        var stack = new StackPanel { Margin = new Avalonia.Thickness(20), Spacing = 12, MinWidth = 480, MaxWidth = 720 };
        stack.Children.Add(H(title));
        stack.Children.Add(input);
        stack.Children.Add(new StackPanel
        {
            Orientation = Orientation.Horizontal,
            Spacing = 8,
            HorizontalAlignment = HorizontalAlignment.Right,
            Children = { cancel, ok },
        });
        dlg.Content = Zoom.Wrap(stack);
        return dlg;
    }

    private static void Open(StoryEditDialog dlg, Window? owner)
    {
        // The ShowDialog task is not awaited. Callers wait on the TaskCompletionSource instead,
        // which works the same for the modal and non-modal paths.
        if (owner != null) dlg.ShowDialog(owner); else dlg.Show();
    }
}
