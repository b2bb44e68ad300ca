// Stand-in for QuestPDF: the members PdfReportExporter calls, handed on to MigraDocCore.
using MigraDocCore.DocumentObjectModel;
using MigraDocCore.DocumentObjectModel.Tables;
using MigraDocCore.Rendering;
using QuestPDF.Helpers;
using QuestPDF.Infrastructure;

namespace QuestPDF.Fluent;

public sealed class Document
{
    private readonly MigraDocCore.DocumentObjectModel.Document _doc = new();

    private Document() { }

    public static Document Create(Action<DocumentContainer> handler)
    {
        var document = new Document();
        document._doc.Styles[StyleNames.Normal]!.Font.Name = FontResolver.FamilyName;
        handler(new DocumentContainer(document._doc));
        return document;
    }

    public void GeneratePdf(string filePath)
    {
        FontResolver.Install();
        // Unicode, so names outside Latin-1 survive.
        var renderer = new PdfDocumentRenderer(true) { Document = _doc };
        renderer.RenderDocument();
        renderer.Save(filePath);
    }
}

public sealed class DocumentContainer
{
    private readonly MigraDocCore.DocumentObjectModel.Document _doc;

    internal DocumentContainer(MigraDocCore.DocumentObjectModel.Document doc) => _doc = doc;

    /// <summary>Each page definition becomes a MigraDoc section, which flows over as many pages as it needs.</summary>
    public void Page(Action<PageDescriptor> handler)
    {
        var page = new PageDescriptor(_doc, _doc.AddSection());
        handler(page);
        page.Finish();
    }
}

public sealed class PageDescriptor
{
    private readonly MigraDocCore.DocumentObjectModel.Document _doc;
    private readonly Section _section;
    private float _margin;
    private PageSize _size = PageSizes.A4;
    // Relative table columns need the content width, known only once margin and size are set.
    internal readonly List<Action<double>> WidthFixups = [];

    internal PageDescriptor(MigraDocCore.DocumentObjectModel.Document doc, Section section) => (_doc, _section) = (doc, section);

    public void Margin(float value) => _margin = value;

    public void Size(PageSize size) => _size = size;

    /// <summary>MigraDoc styles are document-wide, so this sets the default for every page.</summary>
    public void DefaultTextStyle(Func<TextStyle, TextStyle> handler)
    {
        if (handler(new TextStyle()).Size is { } size) _doc.Styles[StyleNames.Normal]!.Font.Size = size;
    }

    public IContainer Header() => new Container(this, _section.Headers.Primary.Elements);

    public IContainer Content() => new Container(this, _section.Elements);

    public IContainer Footer() => new Container(this, _section.Footers.Primary.Elements);

    internal void Finish()
    {
        var setup = _section.PageSetup;
        setup.PageWidth = Unit.FromPoint(_size.Width);
        setup.PageHeight = Unit.FromPoint(_size.Height);
        setup.LeftMargin = setup.RightMargin = setup.TopMargin = setup.BottomMargin = Unit.FromPoint(_margin);
        setup.HeaderDistance = setup.FooterDistance = Unit.FromPoint(_margin);
        foreach (var fixup in WidthFixups) fixup(_size.Width - 2 * _margin);
        // MigraDoc lets header and footer overlap the body, whereas QuestPDF stacks the body between
        // them, so the body margins grow by their measured heights.
        var header = Measure(_section.Headers.Primary.Elements);
        var footer = Measure(_section.Footers.Primary.Elements);
        setup.TopMargin = Unit.FromPoint(_margin + header);
        setup.BottomMargin = Unit.FromPoint(_margin + footer);
    }

    /// <summary>Formats the elements alone as the body of a throwaway copy and returns their height in points.</summary>
    private double Measure(DocumentElements elements)
    {
        if (elements.Count == 0) return 0;
        FontResolver.Install();
        var probe = _doc.Clone();
        probe.Sections.Clear();
        var body = probe.AddSection();
        body.PageSetup = _section.PageSetup.Clone();
        body.Elements = (DocumentElements)elements.Clone();
        var renderer = new DocumentRenderer(probe);
        renderer.PrepareDocument();
        return renderer.GetRenderInfoFromPage(1)
            .Max(i => i.LayoutInfo.ContentArea.Y.Point + i.LayoutInfo.ContentArea.Height.Point) - _margin;
    }
}

/// <summary>
/// Decorations (padding, background, alignment) gather in a copy of the container and are applied
/// when content is finally placed, as QuestPDF wraps content in them from the outside in.
/// </summary>
internal sealed record Container(PageDescriptor Page, DocumentElements Target, Cell? Cell = null) : IContainer
{
    public double Left { get; init; }
    public double Right { get; init; }
    public double Top { get; init; }
    public double Bottom { get; init; }
    public ParagraphAlignment? Align { get; init; }
    public string? Background { get; init; }

    /// <summary>MigraDoc's Color.Parse does not take "#RRGGBB", the form the colour constants use.</summary>
    public static Color ColorOf(string hex) => new(0xFF000000 | Convert.ToUInt32(hex.TrimStart('#'), 16));

    /// <summary>
    /// Vertical padding becomes a fixed-height empty paragraph, so it also spaces tables, which have
    /// no space-before of their own.
    /// </summary>
    public void Gap(double height)
    {
        if (height <= 0) return;
        var p = Target.AddParagraph();
        p.Format.LineSpacingRule = LineSpacingRule.Exactly;
        p.Format.LineSpacing = Unit.FromPoint(height);
        p.Format.SpaceBefore = p.Format.SpaceAfter = Unit.Zero;
    }

    public void Around(Action place)
    {
        Gap(Top);
        place();
        Gap(Bottom);
    }

    public Paragraph NewParagraph()
    {
        var p = Target.AddParagraph();
        p.Format.LeftIndent = Unit.FromPoint(Left);
        p.Format.RightIndent = Unit.FromPoint(Right);
        if (Align is { } align) p.Format.Alignment = align;
        if (Background != null) p.Format.Shading.Color = ColorOf(Background);
        return p;
    }
}

public static class ContainerExtensions
{
    private static Container C(IContainer container) => (Container)container;

    public static IContainer Padding(this IContainer container, float value)
    {
        var c = C(container);
        return c with { Left = c.Left + value, Right = c.Right + value, Top = c.Top + value, Bottom = c.Bottom + value };
    }

    public static IContainer PaddingVertical(this IContainer container, float value)
        => C(container) with { Top = C(container).Top + value, Bottom = C(container).Bottom + value };

    public static IContainer PaddingTop(this IContainer container, float value)
        => C(container) with { Top = C(container).Top + value };

    public static IContainer AlignRight(this IContainer container)
        => C(container) with { Align = ParagraphAlignment.Right };

    /// <summary>
    /// Straight on a table cell it shades the whole cell, padding included, as QuestPDF would;
    /// elsewhere it shades the paragraphs placed inside.
    /// </summary>
    public static IContainer Background(this IContainer container, string color)
    {
        var c = C(container);
        if (c.Cell != null && c.Top == 0 && c.Left == 0)
        {
            c.Cell.Shading.Color = Container.ColorOf(color);
            return c;
        }
        return c with { Background = color };
    }

    public static void Element(this IContainer container, Action<IContainer> handler) => handler(container);

    public static void Column(this IContainer container, Action<ColumnDescriptor> handler)
    {
        var c = C(container);
        c.Around(() => handler(new ColumnDescriptor(c with { Top = 0, Bottom = 0 })));
    }

    public static TextSpanDescriptor Text(this IContainer container, string? text)
    {
        FormattedText? span = null;
        C(container).Around(() => span = C(container).NewParagraph().AddFormattedText(text ?? ""));
        return new TextSpanDescriptor(span!);
    }

    public static void Text(this IContainer container, Action<TextDescriptor> handler)
        => C(container).Around(() => handler(new TextDescriptor(C(container).NewParagraph())));

    public static LineDescriptor LineHorizontal(this IContainer container, float size)
    {
        Border? border = null;
        C(container).Around(() =>
        {
            var p = C(container).NewParagraph();
            // A near-empty line whose bottom border is the rule.
            p.Format.LineSpacingRule = LineSpacingRule.Exactly;
            p.Format.LineSpacing = Unit.FromPoint(size);
            border = p.Format.Borders.Bottom;
            border.Width = Unit.FromPoint(size);
        });
        return new LineDescriptor(border!);
    }

    public static void Table(this IContainer container, Action<TableDescriptor> handler)
    {
        var c = C(container);
        c.Around(() =>
        {
            var table = c.Target.AddTable();
            // QuestPDF cells carry no padding of their own; Padding() on a cell adds it.
            table.LeftPadding = table.RightPadding = table.TopPadding = table.BottomPadding = Unit.Zero;
            table.Rows.LeftIndent = Unit.FromPoint(c.Left);
            var descriptor = new TableDescriptor(c.Page, table);
            handler(descriptor);
            c.Page.WidthFixups.Add(width => descriptor.SetWidths(width - c.Left - c.Right));
        });
    }
}

public sealed class ColumnDescriptor
{
    private readonly Container _inner;
    private float _spacing;
    private int _items;

    internal ColumnDescriptor(Container inner) => _inner = inner;

    /// <summary>Applies to items added after it, so callers set it first, as the exporter does.</summary>
    public void Spacing(float value) => _spacing = value;

    public IContainer Item()
    {
        if (_items++ > 0) _inner.Gap(_spacing);
        return _inner;
    }
}

public sealed class TableDescriptor
{
    private readonly PageDescriptor _page;
    private readonly Table _table;
    private readonly List<float> _shares = [];
    private Row? _row;
    private int _next;

    internal TableDescriptor(PageDescriptor page, Table table) => (_page, _table) = (page, table);

    public void ColumnsDefinition(Action<TableColumnsDefinitionDescriptor> handler)
        => handler(new TableColumnsDefinitionDescriptor(this));

    internal void AddColumn(float share)
    {
        _table.AddColumn();
        _shares.Add(share);
    }

    /// <summary>Cells fill left to right, starting a new row when the current one is full.</summary>
    public IContainer Cell()
    {
        if (_row == null || _next == _shares.Count) (_row, _next) = (_table.AddRow(), 0);
        var cell = _row.Cells[_next++];
        return new Container(_page, cell.Elements, cell);
    }

    internal void SetWidths(double width)
    {
        var total = _shares.Sum();
        for (var i = 0; i < _shares.Count; i++) _table.Columns[i].Width = Unit.FromPoint(width * _shares[i] / total);
    }
}

public sealed class TableColumnsDefinitionDescriptor
{
    private readonly TableDescriptor _table;

    internal TableColumnsDefinitionDescriptor(TableDescriptor table) => _table = table;

    public void RelativeColumn(float size) => _table.AddColumn(size);
}

public sealed class TextDescriptor
{
    private readonly Paragraph _paragraph;

    internal TextDescriptor(Paragraph paragraph) => _paragraph = paragraph;

    public TextSpanDescriptor Span(string? text) => new(_paragraph.AddFormattedText(text ?? ""));

    public void CurrentPageNumber() => _paragraph.AddPageField();

    public void TotalPages() => _paragraph.AddNumPagesField();
}

public sealed class TextSpanDescriptor
{
    private readonly FormattedText _span;

    internal TextSpanDescriptor(FormattedText span) => _span = span;

    public TextSpanDescriptor FontSize(float value) { _span.Font.Size = value; return this; }

    /// <summary>The resolver has no semibold face, so bold stands in.</summary>
    public TextSpanDescriptor SemiBold() { _span.Font.Bold = true; return this; }

    public TextSpanDescriptor Italic() { _span.Font.Italic = true; return this; }

    public TextSpanDescriptor FontColor(string color) { _span.Font.Color = Container.ColorOf(color); return this; }
}

public sealed class LineDescriptor
{
    private readonly Border _border;

    internal LineDescriptor(Border border) => _border = border;

    public void LineColor(string color) => _border.Color = Container.ColorOf(color);
}
