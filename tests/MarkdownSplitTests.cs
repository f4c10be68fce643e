/*
 * Checks that ImportCommands.SplitMarkdown cuts Markdown into titled parts at headings up to the
 * mode's level without losing text. It also checks that DocxConverter.CountSections counts a Word
 * file's text before its first heading as a section of its own.
 */
using System.IO.Compression;
using Notizi.Services;
using Xunit;

public sealed class MarkdownSplitTests
{
    /// <summary>
    /// The sample is built to catch specific cases: the text before any heading goes into a part
    /// titled with the file name, "# kein Titel" inside a code fence must not split, the closing
    /// "##" of "Teil B" must be dropped from its title, and "C#" keeps its hash.
    /// </summary>
    private const string Sample =
        "Einleitung\r\n# Teil A\r\nText A\r\n## Teil A.1\r\n- Punkt\r\n### Notizen zu C#\r\n```\r\n# kein Titel\r\n```\r\n# Teil B ##\r\nText B";

    [Theory]
    [InlineData(SplitMode.SingleNote, "Datei")]
    [InlineData(SplitMode.ByHeading1, "Datei|Teil A|Teil B")]
    [InlineData(SplitMode.ByHeading2, "Datei|Teil A|Teil A.1|Teil B")]
    [InlineData(SplitMode.ByHeading3, "Datei|Teil A|Teil A.1|Notizen zu C#|Teil B")]
    public void SplitMarkdown_SplitsAtHeadingsUpToTheModesLevel(SplitMode mode, string titles)
    {
        var parts = ImportCommands.SplitMarkdown(Sample, "Datei", mode);

        Assert.Equal(titles, string.Join("|", parts.Select(p => p.Title)));
        // Joining the bodies with "\n" must give back the sample with its CRLFs normalized, so no
        // line is dropped or duplicated between parts.
        Assert.Equal(Sample.Replace("\r\n", "\n"), string.Join("\n", parts.Select(p => p.Body)));
        Assert.All(parts.Skip(1), p => Assert.StartsWith("#", p.Body));
    }

    [Fact]
    public void CountSections_CountsTheWordTextBeforeTheFirstHeadingAsAPart()
    {
        var path = Path.Combine(Path.GetTempPath(), $"notizi-{Guid.NewGuid():N}.docx");
        // The archive holds only word/document.xml: one plain paragraph followed by one Heading1
        // paragraph, which should count as 2 sections.
        using (var zip = ZipFile.Open(path, ZipArchiveMode.Create))
        using (var writer = new StreamWriter(zip.CreateEntry("word/document.xml").Open()))
            writer.Write("<w:document xmlns:w=\"http://schemas.openxmlformats.org/wordprocessingml/2006/main\"><w:body>"
                + "<w:p><w:r><w:t>Einleitung</w:t></w:r></w:p>"
                + "<w:p><w:pPr><w:pStyle w:val=\"Heading1\"/></w:pPr><w:r><w:t>Teil A</w:t></w:r></w:p>"
                + "<w:p><w:r><w:t>Text A</w:t></w:r></w:p></w:body></w:document>");
        try { Assert.Equal(2, DocxConverter.CountSections(path)); }
        finally { File.Delete(path); }
    }
}
