/*
 * Checks that TitleText.Clean drops checkbox and calendar marks and folds whitespace, including
 * no-break spaces, while keeping other emoji. It also checks that Shorten cuts text with an
 * ellipsis, and that a Note's DisplayTitle and Snippet use the same cleaning.
 */
using Notizi.Models;
using Notizi.Services;
using Xunit;

public class TitleTextTests
{
    [Fact]
    public void Clean_DropsFormatMarksAndFoldsSpaces_ShortenCutsWithAnEllipsis()
    {
        Assert.Equal("Einkauf morgen früh", TitleText.Clean("☐ Einkauf\u00A0 📅  morgen \t früh ☑"));
        Assert.Equal("Urlaub 😀", TitleText.Clean("Urlaub 😀"));
        Assert.Equal("", TitleText.Clean(" \u00A0"));
        // The ellipsis counts toward the limit: "Einkauf" plus "…" is exactly 8 characters.
        Assert.Equal("Einkauf…", TitleText.Shorten("Einkauf morgen", 8));
        // The mark is dropped before the length is measured, so "Einkauf" fits in 7 and gets no
        // ellipsis.
        Assert.Equal("Einkauf", TitleText.Shorten("▤ Einkauf", 7));
    }

    [Fact]
    public void Note_DisplayTitleOfAnEmptyTitle_SnippetFoldsLinesAndCutsAt160()
    {
        Assert.Equal("(leere Notiz)", new Note { Title = "" }.DisplayTitle);
        // A title that is empty, or holds only marks, shows the placeholder.
        Assert.Equal("(leere Notiz)", new Note { Title = "☐ 📎" }.DisplayTitle);
        // Line breaks and blank lines fold into a single space, and the trailing newline is
        // dropped.
        Assert.Equal("Zeile 1 Zeile 2", new Note { Plain = "Zeile 1\r\n\r\nZeile 2\n" }.Snippet);
        var snippet = new Note { Plain = new string('x', 150) + "\n" + new string('y', 50) }.Snippet;
        // 150 x, one space and 9 y make exactly 160 characters, and the ellipsis is added after
        // them.
        Assert.Equal(new string('x', 150) + " " + new string('y', 9) + "…", snippet);
    }
}
