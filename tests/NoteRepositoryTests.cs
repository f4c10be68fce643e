/*
 * Tests NoteRepository against a real SQLite file in a fresh temp folder. Because xUnit builds a
 * new instance for each test, every test gets its own database. The areas covered are
 * round-tripping a note, archive and trash views with their statistics, purging trash by age,
 * attachments, sources, backup and search. Add stamps every note with a fixed 2020 ModifiedUtc so
 * an update can be seen moving it. Dispose clears the SQLite connection pools before deleting the
 * folder, because a pooled connection can keep the database file open.
 */
using System.Security.Cryptography;
using System.Text;
using Microsoft.Data.Sqlite;
using Notizi.Models;
using Notizi.Services;
using Xunit;

public sealed class NoteRepositoryTests : IDisposable
{
    readonly string _dir = Directory.CreateTempSubdirectory("notizi-repo-").FullName;
    readonly NoteRepository _repo;

    public NoteRepositoryTests() => _repo = new NoteRepository(Path.Combine(_dir, "notes.db"));

    public void Dispose()
    {
        SqliteConnection.ClearAllPools();
        Directory.Delete(_dir, true);
    }

    long Add(string title, string plain = "", bool open = true) =>
        _repo.CreateNote(new Note { Title = title, Plain = plain, IsOpen = open, ModifiedUtc = new DateTime(2020, 1, 1, 0, 0, 0, DateTimeKind.Utc) });

    /// <summary>
    /// Titles are sorted so the assertions do not depend on the order the repository returns notes
    /// in.
    /// </summary>
    static string[] Titles(IEnumerable<Note> notes) => notes.Select(n => n.Title).Order().ToArray();

    [Fact]
    public void CreatedNote_ReadsBack_AndUpdateMovesModified()
    {
        // PosY is left unset here, and its read-back value is NaN.
        var id = _repo.CreateNote(new Note { Title = "Einkauf", CustomTitle = "Markt", Plain = "Milch", Color = "#AABBCC", Xaml = [1, 2, 3], PosX = 10, Width = 200 });
        Add("Zu", open: false);

        var note = _repo.GetNote(id)!;
        Assert.Equal(("Einkauf", "Markt", "Milch", "#AABBCC", 10.0, 200.0), (note.Title, note.CustomTitle, note.Plain, note.Color, note.PosX, note.Width));
        Assert.Equal([1, 2, 3], note.Xaml!);
        Assert.True(double.IsNaN(note.PosY));
        // GetOpenNotes returns only notes with IsOpen set, so "Zu" is left out.
        Assert.Equal(["Einkauf"], Titles(_repo.GetOpenNotes()));

        var old = _repo.GetNote(Add("Alt"))!;
        // UpdateNote replaces the 2020 stamp with the current time. Looking up an id that was
        // never created gives null.
        _repo.UpdateNote(old);
        Assert.True(_repo.GetNote(old.Id)!.ModifiedUtc > DateTime.UtcNow.AddMinutes(-1));
        Assert.Null(_repo.GetNote(9999));
    }

    [Fact]
    public void ArchiveTrashRestore_MoveNotesBetweenViews_AndStatisticsCountThem()
    {
        Add("Aktiv");
        var archived = Add("Archiv");
        var trashed = Add("Papierkorb");
        _repo.SetArchived(archived, true);
        _repo.SoftDelete(trashed);
        _repo.AddAttachment(archived, "a.bin", new byte[10]);

        Assert.Equal(["Aktiv"], Titles(_repo.GetNotes()));
        Assert.Equal(["Archiv"], Titles(_repo.GetNotes(NoteView.Archived)));
        Assert.Equal(["Papierkorb"], Titles(_repo.GetNotes(NoteView.Trash)));
        // Archiving also closes the note.
        Assert.False(_repo.GetNote(archived)!.IsOpen);
        var stats = _repo.GetStatistics();
        // The statistics count one note in each view and the single 10-byte attachment. They also
        // report the database file's length.
        Assert.Equal((1, 1, 1, 1, 10L), (stats.active, stats.archived, stats.trashed, stats.attachments, stats.attachmentBytes));
        Assert.True(stats.fileLength > 0);

        // Restoring from trash and un-archiving both return the note to the active view.
        _repo.Restore(trashed);
        _repo.SetArchived(archived, false);
        Assert.Equal(["Aktiv", "Archiv", "Papierkorb"], Titles(_repo.GetNotes()));
        Assert.Empty(_repo.GetNotes(NoteView.Trash));
    }

    [Fact]
    public void PurgeTrash_RemovesOnlyNotesDeletedBeforeTheCutoff_EmptyTrashTheRest()
    {
        Add("Bleibt");
        var old = Add("Alt");
        var recent = Add("Neu");
        _repo.SoftDelete(old);
        _repo.SoftDelete(recent);
        using (var c = new SqliteConnection("Data Source=" + _repo.DatabasePath))
        {
            c.Open();
            var cmd = c.CreateCommand();
            // SoftDelete stamps the current time, so the old note's deleted_utc is rewritten
            // directly to 31 days ago, in the yyyy-MM-dd HH:mm:ss form.
            cmd.CommandText = $"UPDATE notes SET deleted_utc='{DateTime.UtcNow.AddDays(-31):yyyy-MM-dd HH:mm:ss}' WHERE id={old};";
            cmd.ExecuteNonQuery();
        }

        // A cutoff of 0 removes nothing. A cutoff of 30 removes only the note marked 31 days ago,
        // and removes it outright, so GetNote returns null for it.
        Assert.Equal(0, _repo.PurgeTrashOlderThan(0));
        Assert.Equal(1, _repo.PurgeTrashOlderThan(30));
        Assert.Null(_repo.GetNote(old));
        Assert.Equal(["Neu"], Titles(_repo.GetNotes(NoteView.Trash)));

        // EmptyTrash removes what is still in trash and leaves active notes alone.
        _repo.EmptyTrash();
        Assert.Empty(_repo.GetNotes(NoteView.Trash));
        Assert.Equal(["Bleibt"], Titles(_repo.GetNotes()));
    }

    [Fact]
    public void Attachments_GetUniqueNames_KeepTheirData_AndGoWithTheirNote()
    {
        var id = Add("Mit Anhang");
        var data = Encoding.UTF8.GetBytes("Hallo");
        _repo.AddAttachment(id, "a.txt", data);
        // "A.txt" clashes with "a.txt" without regard to case, so it is stored as "A (2).txt".
        var second = _repo.AddAttachment(id, "A.txt", [9]);

        var list = _repo.GetAttachments(id);
        Assert.Equal(["a.txt", "A (2).txt"], list.Select(a => a.FileName));
        // The MIME type follows the extension, the size is the 5 bytes of "Hallo", and the hash is
        // stored as lowercase hexadecimal SHA-256.
        Assert.Equal(("text/plain", 5L, Convert.ToHexString(SHA256.HashData(data)).ToLowerInvariant()), (list[0].MimeType, list[0].SizeBytes, list[0].Sha256));
        Assert.Equal(data, _repo.GetAttachmentData(list[0].Id));
        Assert.Equal(2, _repo.GetNote(id)!.AttachmentCount);

        // HardDelete removes the note's attachments and their data as well, so looking up the data
        // by id gives an empty array.
        _repo.HardDelete(id);
        Assert.Empty(_repo.GetAttachments(id));
        Assert.Empty(_repo.GetAttachmentData(second.Id));
    }

    [Fact]
    public void AddSource_RefusesEmptyAndDuplicateSources()
    {
        var id = Add("Quellen");

        // A source with a blank address, no title and a blank program is refused.
        Assert.False(_repo.AddSource(id, " ", null, " "));
        Assert.True(_repo.AddSource(id, "https://example.org/a", "Seite", "Browser"));
        // The same address counts as a duplicate even with another title and program.
        Assert.False(_repo.AddSource(id, "https://example.org/a", "Anderer Titel", "Edge"));
        Assert.True(_repo.AddSource(id, null, "Brief.docx", "Word"));
        // Without an address, the title and program together decide what counts as a duplicate:
        // the same pair is refused, while the same file from another program is kept.
        Assert.False(_repo.AddSource(id, null, "Brief.docx", "Word"));
        Assert.True(_repo.AddSource(id, null, "Brief.docx", "WordPad"));
        // Text from a program that gives neither address nor file: the program alone.
        Assert.True(_repo.AddSource(id, null, null, "Editor"));
        Assert.False(_repo.AddSource(id, null, null, "Editor"));

        var sources = _repo.GetSources(id);
        Assert.Equal(4, sources.Count);
        // Sources come back in the order they were added.
        Assert.Equal(("https://example.org/a", "Seite", "Browser"), (sources[0].Url, sources[0].Title, sources[0].Application));
        Assert.Equal(4, _repo.GetNote(id)!.SourceCount);
    }

    [Fact]
    public void BackupTo_GivesADatabaseWithTheSameNotes()
    {
        Add("Eins", "erste");
        Add("Zwei", "zweite");
        var target = Path.Combine(_dir, "kopie.db");

        _repo.BackupTo(target);

        // The backup is a separate database file that a new NoteRepository can open and read.
        Assert.Equal(["Eins", "Zwei"], Titles(new NoteRepository(target).GetNotes()));
    }

    [Fact]
    public void Search_UsesTheIndex_IgnoresAccents_MatchesPrefixesAndAttachmentNames_WithinTheView()
    {
        // The search data is built so that accent folding, prefix terms, attachment names and the
        // view filter can each be checked on their own.
        Add("Einkauf", "Milch, Brot und Café au lait");
        var trip = Add("Reise", "Zug um acht");
        _repo.AddAttachment(trip, "fahrplan.pdf", [1]);
        var archived = Add("Alt", "Cafe im Archiv");
        _repo.SetArchived(archived, true);

        // "cafe" finds "Café" by ignoring accents. The archived note's "Cafe" is not found,
        // because the default view is active notes.
        Assert.Equal(["Einkauf"], Titles(_repo.Search("cafe")));
        // Each term matches as a prefix, and every term must match in the same note; "Milch Zug"
        // spans two notes, so it finds nothing.
        Assert.Equal(["Einkauf"], Titles(_repo.Search("mil bro")));
        Assert.Equal(["Reise"], Titles(_repo.Search("fahrplan")));
        Assert.Equal(["Alt"], Titles(_repo.Search("café", NoteView.Archived)));
        Assert.Empty(_repo.Search("Milch Zug"));
        // A blank query returns every active note and leaves out the archived one.
        Assert.Equal(["Einkauf", "Reise"], Titles(_repo.Search("  ")));
    }
}
