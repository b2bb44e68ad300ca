/*
 * Checks HtmlDocument.Parse, which turns work item HTML into a flat list of blocks, each holding
 * styled inline runs.
 */
using AzureDevOpsCockpit.Text;

namespace AzureDevOpsCockpit.Tests;

public class HtmlDocumentTests
{
    [Fact]
    public void A_description_renders_as_its_paragraphs_and_lists()
    {
        var blocks = HtmlDocument.Parse(
            "<div>Fix <b>login</b> &amp; see <a href=\"https://x.test\">docs</a></div>" +
            "<ol><li>Open</li><li>Check<ul><li>Logs</li></ul></li></ol>");

        // The div and the three list items give four blocks; the nested item becomes a block of
        // its own rather than part of "Check".
        Assert.Equal(4, blocks.Count);
        Assert.Equal(HtmlBlockKind.Paragraph, blocks[0].Kind);
        Assert.Equal("Fix login & see docs", string.Concat(blocks[0].Inlines.Select(i => i.Text)));
        Assert.Contains(blocks[0].Inlines, i => i.Text == "login" && i.Bold);
        Assert.Contains(blocks[0].Inlines, i => i.Text == "docs" && i.Href == "https://x.test");
        // Ordered items count from 1 at indent 1, and the nested bullet below them sits at indent
        // 2.
        Assert.Equal((HtmlBlockKind.Ordered, 1, 1), (blocks[1].Kind, blocks[1].Number, blocks[1].Indent));
        Assert.Equal((HtmlBlockKind.Ordered, 2, 1), (blocks[2].Kind, blocks[2].Number, blocks[2].Indent));
        Assert.Equal((HtmlBlockKind.Bullet, 2, "Logs"), (blocks[3].Kind, blocks[3].Indent, blocks[3].Inlines.Single().Text));
    }

    [Theory]
    [InlineData(null)]
    [InlineData("")]
    [InlineData("  <div><br></div> ")]
    public void Empty_html_gives_no_blocks(string? html) => Assert.Empty(HtmlDocument.Parse(html));

    [Fact]
    public void Headings_scale_up_and_entities_decode()
    {
        var blocks = HtmlDocument.Parse("<h2>Goal</h2><p>a&lt;b&nbsp;&#x41;</p>");
        Assert.True(blocks[0].Scale > 1);
        // A paragraph has scale 1, and a heading only has to be larger.
        Assert.Equal(1, blocks[1].Scale);
        // Named and numeric entities are decoded into text, and the run texts join into a single
        // line.
        Assert.Equal("a<b A", string.Concat(blocks[1].Inlines.Select(i => i.Text)));
    }
}
