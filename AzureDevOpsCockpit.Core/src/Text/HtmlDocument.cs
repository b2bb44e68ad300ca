using System.Globalization;
using System.Text;
using System.Text.RegularExpressions;

namespace AzureDevOpsCockpit.Text;

public enum HtmlBlockKind { Paragraph, Heading, Bullet, Ordered }

/// <summary>
/// One line-level block: Scale is the font size relative to body text (above 1 for headings),
/// Indent the list nesting depth, Number the position within an ordered list.
/// </summary>
public sealed record HtmlBlock(HtmlBlockKind Kind, IReadOnlyList<HtmlInline> Inlines, double Scale = 1,
    int Indent = 0, int Number = 0);

/// <summary>
/// Reads the small HTML subset Azure DevOps stores in rich-text fields. Hand-written, because only a
/// handful of tags occur there and a full HTML parser would be a large dependency for them.
/// </summary>
public static class HtmlDocument
{
    // A comment, a start or end tag, a text run, or a lone '<' that opens no tag and so is text.
    private static readonly Regex Token = new(@"<!--.*?-->|<(/?)([a-zA-Z][a-zA-Z0-9]*)([^>]*)>|[^<]+|<",
        RegexOptions.Singleline | RegexOptions.Compiled);
    private static readonly Regex Href = new(@"\bhref\s*=\s*(?:""([^""]*)""|'([^']*)'|([^\s>]+))",
        RegexOptions.IgnoreCase | RegexOptions.Compiled);
    private static readonly Regex Entity = new(@"&(#[0-9]+|#[xX][0-9a-fA-F]+|[a-zA-Z]+);", RegexOptions.Compiled);

    // h1 first; the steps mirror a browser's default heading sizes, toned down for a side panel.
    private static readonly double[] HeadingScale = [1.6, 1.4, 1.25, 1.15, 1.1, 1.05];

    public static IReadOnlyList<HtmlBlock> Parse(string? html)
    {
        var blocks = new List<HtmlBlock>();
        if (!string.IsNullOrWhiteSpace(html)) new Parser(blocks).Run(html);
        return blocks;
    }

    private static string Decode(string text) => Entity.Replace(text, m =>
    {
        var e = m.Groups[1].Value;
        if (e[0] != '#')
            return e switch
            {
                "amp" => "&", "lt" => "<", "gt" => ">", "quot" => "\"", "apos" => "'",
                // Kept distinct from a space until the run is cut, so whitespace collapsing spares it.
                "nbsp" => "\u00A0",
                _ => m.Value,
            };
        var ok = e[1] is 'x' or 'X'
            ? int.TryParse(e.AsSpan(2), NumberStyles.HexNumber, null, out var n)
            : int.TryParse(e.AsSpan(1), out n);
        // Unpaired surrogates and out-of-range code points stay as written rather than throwing.
        return ok && n is > 0 and (< 0xD800 or (> 0xDFFF and <= 0x10FFFF)) ? char.ConvertFromUtf32(n) : m.Value;
    });

    private sealed class Parser(List<HtmlBlock> blocks)
    {
        private readonly List<HtmlInline> _inlines = [];
        private readonly StringBuilder _text = new();
        private readonly List<(bool Ordered, int Count)> _lists = [];
        private readonly Stack<string?> _links = new();
        // Counters rather than flags, so nested <b><strong>..</strong></b> stays bold until the outer close.
        private int _bold, _italic, _underline, _code;
        private HtmlBlockKind _kind;
        private double _scale = 1;
        private int _indent, _number;
        // True at a block start and after whitespace, so the next whitespace is dropped as a browser does.
        private bool _space = true;

        public void Run(string html)
        {
            foreach (Match m in Token.Matches(html))
            {
                if (m.Value.StartsWith("<!--", StringComparison.Ordinal)) continue;
                if (!m.Groups[2].Success) Write(Decode(m.Value));
                else if (m.Groups[1].Length > 0) Close(m.Groups[2].Value.ToLowerInvariant());
                else Open(m.Groups[2].Value.ToLowerInvariant(), m.Groups[3].Value);
            }
            EndBlock();
        }

        private void Open(string tag, string attributes)
        {
            switch (tag)
            {
                // Inside a list item that has no text yet, a <p> or <div> carries the item's own text.
                case "p" or "div": if (HasText()) EndBlock(); break;
                case ['h', >= '1' and <= '6']:
                    StartBlock(HtmlBlockKind.Heading, HeadingScale[tag[1] - '1'], _lists.Count, 0);
                    // Browsers show headings bold, and the view styles only per run.
                    Style(ref _bold, 1);
                    break;
                case "ul" or "ol": _lists.Add((tag == "ol", 0)); EndBlock(); break;
                case "li":
                    var (ordered, count) = _lists.Count > 0 ? _lists[^1] : (false, 0);
                    if (_lists.Count > 0) _lists[^1] = (ordered, ++count);
                    StartBlock(ordered ? HtmlBlockKind.Ordered : HtmlBlockKind.Bullet, 1, Math.Max(1, _lists.Count), count);
                    break;
                case "br":
                    if (_text.Length > 0 && _text[^1] == ' ') _text.Length--;
                    _text.Append('\n');
                    _space = true;
                    break;
                case "b" or "strong": Style(ref _bold, 1); break;
                case "i" or "em": Style(ref _italic, 1); break;
                case "u": Style(ref _underline, 1); break;
                case "code": Style(ref _code, 1); break;
                case "a":
                    FlushRun();
                    var href = Href.Match(attributes);
                    _links.Push(href.Success ? Decode(href.Groups[1].Value + href.Groups[2].Value + href.Groups[3].Value) : null);
                    break;
            }
        }

        private void Close(string tag)
        {
            switch (tag)
            {
                case "p" or "div" or "li": EndBlock(); break;
                case ['h', >= '1' and <= '6']: EndBlock(); Style(ref _bold, -1); break;
                case "ul" or "ol":
                    if (_lists.Count > 0) _lists.RemoveAt(_lists.Count - 1);
                    EndBlock();
                    break;
                case "b" or "strong": Style(ref _bold, -1); break;
                case "i" or "em": Style(ref _italic, -1); break;
                case "u": Style(ref _underline, -1); break;
                case "code": Style(ref _code, -1); break;
                case "a": FlushRun(); if (_links.Count > 0) _links.Pop(); break;
            }
        }

        private void Write(string text)
        {
            foreach (var c in text)
            {
                // Only ASCII whitespace collapses; a decoded &nbsp; is kept.
                if (c is ' ' or '\t' or '\n' or '\r' or '\f')
                {
                    if (!_space) _text.Append(' ');
                    _space = true;
                }
                else
                {
                    _text.Append(c);
                    _space = false;
                }
            }
        }

        // Text written so far keeps the style it was written in, so the run is cut before the style changes.
        private void Style(ref int counter, int delta)
        {
            FlushRun();
            counter = Math.Max(0, counter + delta);
        }

        private void FlushRun()
        {
            if (_text.Length == 0) return;
            _inlines.Add(new HtmlInline(_text.ToString().Replace('\u00A0', ' '), _bold > 0, _italic > 0,
                _underline > 0, _code > 0, _links.Count > 0 ? _links.Peek() : null));
            _text.Clear();
        }

        private bool HasText()
        {
            FlushRun();
            return _inlines.Exists(i => !string.IsNullOrWhiteSpace(i.Text));
        }

        private void StartBlock(HtmlBlockKind kind, double scale, int indent, int number)
        {
            EndBlock();
            (_kind, _scale, _indent, _number) = (kind, scale, indent, number);
        }

        private void EndBlock()
        {
            FlushRun();
            // Edge whitespace (a trailing space, a <br> at either end) would show as an empty line or gap.
            while (_inlines.Count > 0 && (_inlines[0] = _inlines[0] with { Text = _inlines[0].Text.TrimStart() }).Text.Length == 0)
                _inlines.RemoveAt(0);
            while (_inlines.Count > 0 && (_inlines[^1] = _inlines[^1] with { Text = _inlines[^1].Text.TrimEnd() }).Text.Length == 0)
                _inlines.RemoveAt(_inlines.Count - 1);
            if (_inlines.Count > 0) blocks.Add(new HtmlBlock(_kind, _inlines.ToList(), _scale, _indent, _number));
            _inlines.Clear();
            // Text after a block ends continues as a paragraph at the depth of the list it sits in.
            (_kind, _scale, _indent, _number, _space) = (HtmlBlockKind.Paragraph, 1, _lists.Count, 0, true);
        }
    }
}
