/*
 * Parses an HTML string with HtmlDocument.Parse and builds one wrapping TextBlock per parsed block
 * inside a vertical StackPanel, returning a muted "(empty)" label when no blocks come back. Each
 * block's Scale sets its font size and top margin, its Indent sets the left offset, and list
 * blocks get a bullet or number prefix before their styled inline Runs. Colors come from
 * GithubTheme values applied through Ui.Dyn.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Documents;
using Avalonia.Layout;
using Avalonia.Media;
using AzureDevOpsCockpit.Text;
using AzureDevOpsCockpit.UI.Theme;

namespace AzureDevOpsCockpit.UI.Controls;

/// <summary>Renders the small HTML subset (paragraphs, lists, bold/italic/underline/code, links)
/// into native Avalonia TextBlocks — no WebView needed.</summary>
public static class HtmlView
{
    private static readonly FontFamily Mono = new("Consolas,Menlo,DejaVu Sans Mono,monospace");

    public static Control Render(string html, double baseSize = 13)
    {
        var blocks = HtmlDocument.Parse(html);
        if (blocks.Count == 0) return Ui.Muted("(empty)", 12);
        var stack = new StackPanel { Spacing = 4 };
        foreach (var b in blocks)
        {
            // With baseSize 13 and Scale 1.5 the text is 19.5 and gets 6 extra top space; Indent 2
            // gives a left margin of 32.
            var tb = new TextBlock { TextWrapping = TextWrapping.Wrap, FontSize = baseSize * b.Scale,
                Margin = new Thickness(b.Indent * 16, b.Scale > 1 ? 6 : 0, 0, 0) };
            Ui.Dyn(tb, TextBlock.ForegroundProperty, GithubTheme.Fg);
            if (b.Kind == HtmlBlockKind.Bullet) tb.Inlines!.Add(new Run("•  "));
            else if (b.Kind == HtmlBlockKind.Ordered) tb.Inlines!.Add(new Run($"{b.Number}.  "));
            foreach (var i in b.Inlines)
            {
                var r = new Run(i.Text) { FontWeight = i.Bold ? FontWeight.SemiBold : FontWeight.Normal,
                    FontStyle = i.Italic ? FontStyle.Italic : FontStyle.Normal };
                // Links are underlined even when the inline has no underline flag.
                if (i.Underline || i.Href != null) r.TextDecorations = TextDecorations.Underline;
                if (i.Code)
                {
                    r.FontFamily = Mono;
                    // Code runs are half a point smaller than the surrounding text, e.g. 12.5 at
                    // base 13 and Scale 1.
                    r.FontSize = baseSize * b.Scale - 0.5;
                    Ui.Dyn(r, TextElement.BackgroundProperty, GithubTheme.SurfaceAlt);
                }
                if (i.Href != null) Ui.Dyn(r, TextElement.ForegroundProperty, GithubTheme.Accent);
                tb.Inlines!.Add(r);
            }
            stack.Children.Add(tb);
        }
        return stack;
    }
}
