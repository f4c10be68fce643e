/*
 * Checks how NoteSource derives its Label and OpenTarget from an address, a program name or a file
 * path given as the title.
 */
using Notizi.Models;
using Xunit;

public class NoteSourceTests
{
    [Fact]
    public void Label_AndOpenTarget_FollowAddressProgramAndFile()
    {
        // A real temporary file is needed so the existing-file case has a target that can be
        // opened.
        var file = Path.GetTempFileName();
        try
        {
            var page = new NoteSource { Url = "https://www.example.org/seite?x=1", Title = "Beispielseite", Application = "Firefox" };
            var program = new NoteSource { Application = "Editor" };
            var existing = new NoteSource { Title = file };
            var missing = new NoteSource { Title = Path.Combine(Path.GetTempPath(), "weg", "brief.docx") };

            Assert.Equal(("example.org", "https://www.example.org/seite?x=1"), (page.Label, page.OpenTarget));
            Assert.Equal(("Editor", null), (program.Label, program.OpenTarget));
            Assert.Equal((Path.GetFileName(file), file), (existing.Label, existing.OpenTarget));
            Assert.Equal(("brief.docx", null), (missing.Label, missing.OpenTarget));
        }
        finally { File.Delete(file); }
    }
}
