using Avalonia;
using Avalonia.Controls;
using Avalonia.Media;
using Avalonia.Markup.Xaml.MarkupExtensions;

namespace AzureDevOpsCockpit.UI.Theme;

/// <summary>
/// Fluent builders for GitHub-styled controls. Chrome colors use { DynamicResource Github.* }
/// → ThemeVariant-dependent → re-theme on switch. Foreground on the accent button uses
/// Github.AccentFg so it stays readable across light/dark.
/// </summary>
public static class Ui
{
    /// <summary>
    /// Binds through DynamicResourceExtension so the value follows theme switches, and returns the
    /// target so calls chain inside object initializers.
    /// </summary>
    public static T Dyn<T>(this T target, AvaloniaProperty property, string resourceKey) where T : AvaloniaObject
    {
        target.Bind(property, new DynamicResourceExtension(resourceKey));
        return target;
    }

    /// <summary>Card surface — border on a Surface background.</summary>
    public static Border Card(Control? child = null) => new Border
    {
        CornerRadius = new CornerRadius(6),
        BorderThickness = new Thickness(1),
        Padding = new Thickness(10),
        Child = child,
    }
    .Dyn(Border.BackgroundProperty, GithubTheme.Surface)
    .Dyn(Border.BorderBrushProperty, GithubTheme.Border);

    /// <summary>
    /// Heading text: semi-bold, 14 by default, in the main foreground color.
    /// </summary>
    public static TextBlock H(string text, double size = 14) => new TextBlock
    { Text = text, FontSize = size, FontWeight = Avalonia.Media.FontWeight.SemiBold }
        .Dyn(TextBlock.ForegroundProperty, GithubTheme.Fg);

    /// <summary>
    /// Secondary text: 12 by default, in the muted foreground so it reads as less prominent.
    /// </summary>
    public static TextBlock Muted(string text, double size = 12) => new TextBlock
    { Text = text, FontSize = size }
        .Dyn(TextBlock.ForegroundProperty, GithubTheme.MutedFg);

    /// <summary>Filled primary button — accent (Github.Accent) with AccentFg text.</summary>
    public static Button Primary(string text) => new Button { Content = text, Padding = new Thickness(14, 6), HorizontalContentAlignment = Avalonia.Layout.HorizontalAlignment.Center }
        .Dyn(Button.BackgroundProperty, GithubTheme.Accent)
        .Dyn(Button.ForegroundProperty, GithubTheme.AccentFg);
}
