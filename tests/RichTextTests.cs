/*
 * Checks that rich-text substring and length count only visible characters and close tags left
 * open at the cut.
 */
using RichTextSubstringHelper;
using Xunit;

public class RichTextTests
{
    [Fact]
    public void SubStringClosesOpenTagsAndLengthSkipsTags()
    {
        const string text = "a<b>bc<color=#f00>de</color></b>f";
        Assert.Equal("a<b>b</b>", text.RichTextSubString(2));
        // Four visible characters end inside color, so color and then b are closed, innermost
        // first.
        Assert.Equal("a<b>bc<color=#f00>d</color></b>", text.RichTextSubString(4));
        Assert.Equal(6, text.RichTextLength());
        Assert.Equal("", text.RichTextSubString(0));
    }
}
