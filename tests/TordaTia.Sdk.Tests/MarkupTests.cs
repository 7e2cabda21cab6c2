/*
 * Tests Markup.Parse. The element tree it returns keeps character offsets into the source for
 * elements, attribute values and text, while the values and text come back with entities decoded.
 * On bad input it throws MarkupSyntaxException carrying the offset of the problem.
 */
using TordaTia.Sdk;
using Xunit;

namespace TordaTia.Sdk.Tests;

public class MarkupTests
{
    [Fact]
    public void Parse_keeps_the_offsets_of_elements_attributes_and_text()
    {
        const string text = """<?xml version="1.0"?><Window x:Class="A &amp; B"><!-- c --><Button Content='Go'/><Text>a &lt; b</Text></Window>""";

        var root = Markup.Parse(text);

        Assert.Equal("Window", root.Name);
        // The XML declaration before the root is skipped, and the root's span runs to the end of
        // the text.
        Assert.Equal(text.IndexOf("<Window"), root.Start);
        Assert.Equal(text.Length, root.End);
        var attribute = root.Attribute("x:Class")!;
        Assert.Equal("A & B", attribute.Value);
        // ValueStart and ValueEnd cover the raw, still escaped value, while Value is decoded.
        Assert.Equal("A &amp; B", text[attribute.ValueStart..attribute.ValueEnd]);
        Assert.Equal(["Button", "Text"], root.Children.Select(c => c.Name));

        var button = root.Children[0];
        Assert.True(button.SelfClosing);
        Assert.Equal("<Button Content='Go'/>", text[button.Start..button.End]);
        Assert.Equal("Go", button["Content"]);

        var label = root.Children[1];
        Assert.Same(root, label.Parent);
        Assert.Equal("a < b", label.Text);
        // StartTagEnd to ContentEnd covers the raw text between the Text tags.
        Assert.Equal("a &lt; b", text[label.StartTagEnd..label.ContentEnd]);
    }

    [Theory]
    [InlineData("<a><b></a>", 6)]
    [InlineData("<a>", 0)]
    [InlineData("<a x=1/>", 3)]
    [InlineData("<a/><b/>", 4)]
    [InlineData("just text", 0)]
    public void Parse_reports_where_the_markup_is_wrong(string text, int offset) =>
        Assert.Equal(offset, Assert.Throws<MarkupSyntaxException>(() => Markup.Parse(text)).Offset);
}
