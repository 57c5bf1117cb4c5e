/*
 * Pins the exact output of the string helpers that build query text. It covers quoting words as
 * prefixes, filtering and escaping query syntax characters, and dropping reserved words unless the
 * text is a single word.
 */
using QuaraNo.Cms.Lucene.Extensions;
using Xunit;

namespace QuaraNo.Cms.Lucene.Tests;

public class StringExtensionsTests
{
    [Fact]
    public void StringPartsToBooleanQuery_QuotesEachWordAsPrefix()
    {
        Assert.Equal("\"ab*\" \"\\\"c*\"", "  ab   \"c ".StringPartsToBooleanQuery());
    }

    [Fact]
    public void FilterSpecialCharacters_KeepsWordsAndEscapesQuotes()
    {
        // Brackets and the asterisk are removed, the colon and the quote are escaped, and
        // everything after the line break is dropped.
        Assert.Equal("ab\\: c\\\"d", "a(b):  c\"d*\nignored".FilterSpecialCharacters());
    }

    [Fact]
    public void EscapeAndStripSpecialCharacters()
    {
        Assert.Equal(@"a\&&b\\c\:", @"a&&b\c:".EscapeSpecialCharacters());
        Assert.Equal("abc", @"a&&b\c:".StripSpecialCharacters());
    }

    [Fact]
    public void StripReservedWords_KeepsSingleWord()
    {
        Assert.Equal("Lord Rings", "Lord of the Rings".StripReservedWords());
        Assert.Equal("the", "the".StripReservedWords());
    }
}
