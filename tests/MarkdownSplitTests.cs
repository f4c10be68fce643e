using Notizi.Services;
using Xunit;

public sealed class MarkdownSplitTests
{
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
        Assert.Equal(Sample.Replace("\r\n", "\n"), string.Join("\n", parts.Select(p => p.Body)));
        Assert.All(parts.Skip(1), p => Assert.StartsWith("#", p.Body));
    }
}
