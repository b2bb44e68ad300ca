/*
 * Builds a multi-select picker: a button that shows a summary text and a chevron, whose flyout
 * lists one CheckBox per item in a scroll viewer, optionally below Select all and Clear links.
 * SetItems replaces every item, and each later checkbox change refreshes the summary and raises
 * SelectionChanged. _entries and the _items panel are filled in the same order, which
 * SelectedValues and SelectedLabels rely on.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Layout;
using AzureDevOpsCockpit.UI.Theme;

namespace AzureDevOpsCockpit.UI.Controls;

/// <summary>
/// Multi-select dropdown: a button whose label summarises the selection, opening a flyout
/// with one check per item. Styled (Theme/Ui + GithubTheme keys) as a plain input.
/// </summary>
public sealed class CheckDropDown<T> : Button
{
    private readonly StackPanel _items = new StackPanel { Spacing = 2 };
    /// <summary>
    /// Each value is paired with its checkbox, and the checkbox's IsChecked is the only selection
    /// state, so there is no separate selected set to keep in step.
    /// </summary>
    private readonly List<(T Value, CheckBox Check)> _entries = new();
    private readonly string _emptyText;
    private readonly TextBlock _summary = new TextBlock { VerticalAlignment = VerticalAlignment.Center, TextTrimming = Avalonia.Media.TextTrimming.CharacterEllipsis };

    /// <summary>
    /// Raised from each checkbox's IsCheckedChanged handler, so SetAll over several items can raise
    /// it several times.
    /// </summary>
    public event Action? SelectionChanged;

    /// <param name="withSelectAll">Add a "Select all / Clear" row at the flyout's top.</param>
    public CheckDropDown(string emptyText, bool withSelectAll = false)
    {
        _emptyText = emptyText;
        HorizontalAlignment = HorizontalAlignment.Stretch;
        HorizontalContentAlignment = HorizontalAlignment.Stretch;
        Padding = new Avalonia.Thickness(10, 7);
        BorderThickness = new Avalonia.Thickness(1);
        // Dyn binds to Github.* resource keys, so these colors follow the active light or dark
        // variant.
        this.Dyn(BorderBrushProperty, GithubTheme.Border);
        this.Dyn(BackgroundProperty, GithubTheme.Canvas);
        _summary.Dyn(TextBlock.ForegroundProperty, GithubTheme.Fg);

        var chevron = new TextBlock { Text = "▾", FontSize = 12, Margin = new Avalonia.Thickness(8, 0, 0, 0), VerticalAlignment = VerticalAlignment.Center }
            .Dyn(TextBlock.ForegroundProperty, GithubTheme.MutedFg);
        var inner = new DockPanel { LastChildFill = true };
        // The chevron is added first and docked right, so LastChildFill gives the summary the
        // remaining width, where it trims with an ellipsis.
        DockPanel.SetDock(chevron, Dock.Right);
        inner.Children.Add(chevron);
        inner.Children.Add(_summary);
        Content = inner;

        var flyout = new StackPanel { Spacing = 6, MinWidth = 220 };
        if (withSelectAll)
        {
            var selectAll = Link("Select all", () => SetAll(true));
            var clear = Link("Clear", () => SetAll(false));
            flyout.Children.Add(new StackPanel { Orientation = Orientation.Horizontal, Spacing = 12, Children = { selectAll, clear } });
        }

        flyout.Children.Add(new ScrollViewer { MaxHeight = 320, Content = _items });
        Flyout = new Avalonia.Controls.Flyout { Content = flyout, Placement = PlacementMode.BottomEdgeAlignedLeft };
        // Shows emptyText until SetItems is called.
        UpdateLabel();
    }

    public void SetItems(IEnumerable<(T Value, string Label, bool Checked)> items)
    {
        // Both collections are cleared together so indices and order stay aligned.
        _items.Children.Clear();
        _entries.Clear();
        foreach (var (value, label, isChecked) in items)
        {
            // IsChecked is set before the handler is attached, so loading items raises no
            // SelectionChanged; the summary is refreshed once after the loop.
            var cb = new CheckBox { Content = label, IsChecked = isChecked };
            cb.IsCheckedChanged += (_, _) => { UpdateLabel(); SelectionChanged?.Invoke(); };
            _entries.Add((value, cb));
            _items.Children.Add(cb);
        }

        UpdateLabel();
    }

    /// <summary>The checked values, in item order.</summary>
    public IReadOnlyList<T> SelectedValues =>
        _entries.Where(e => e.Check.IsChecked == true).Select(e => e.Value).ToList();

    public int Count => _entries.Count;

    /// <summary>The checked items' display labels, in item order.</summary>
    public IReadOnlyList<string> SelectedLabels =>
        _entries.Where(e => e.Check.IsChecked == true)
                .Select(e => e.Check.Content?.ToString() ?? "")
                .ToList();

    /// <summary>
    /// Each checkbox whose state changes runs its handler, updating the label and raising
    /// SelectionChanged.
    /// </summary>
    public void SetAll(bool on)
    {
        foreach (var (_, check) in _entries)
        {
            check.IsChecked = on;
        }
    }

    private void UpdateLabel()
    {
        var selected = _entries.Where(e => e.Check.IsChecked == true).ToList();
        // Example with five items: none checked gives emptyText, one checked gives its label, two
        // give "2 selected", all five give "All (5)"; with a single item checked the one-item case
        // wins over "All (1)".
        _summary.Text = selected.Count switch
        {
            0 => _emptyText,
            1 => selected[0].Check.Content?.ToString() ?? _emptyText,
            _ when selected.Count == _entries.Count => $"All ({selected.Count})",
            _ => $"{selected.Count} selected",
        };
    }

    /// <summary>
    /// Borderless, transparent button with accent-colored text, used for the Select all and Clear
    /// actions.
    /// </summary>
    private static Button Link(string text, Action onClick)
    {
        var b = new Button { Content = text, Padding = new Avalonia.Thickness(2, 0), Background = Avalonia.Media.Brushes.Transparent, BorderThickness = new Avalonia.Thickness(0) };
        b.Dyn(TemplatedControl.ForegroundProperty, GithubTheme.Accent);
        b.Click += (_, _) => onClick();
        return b;
    }
}
