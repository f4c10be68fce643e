/*
 * Keeps notes, their file attachments and their source records in one SQLite file, and serves
 * listing, full-text search, trash and archive moves, and housekeeping over it. The constructor
 * resolves the path and runs InitializeSchema, which creates or upgrades tables, indexes, the FTS5
 * index and its triggers before any other call can run. Each data call opens its own short-lived
 * connection through Open and disposes it before returning, so calls share no connection state.
 * Note rows are always selected with NoteColumns and decoded by ReadNote, which must agree column
 * by column, and timestamps are written by Fmt and read back by ParseUtc as UTC text.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using Microsoft.Data.Sqlite;
using Notizi.Models;

namespace Notizi.Services
{
    /// <summary>
    /// All SQLite access for the note database. One repository maps to one database file.
    /// </summary>
    public sealed class NoteRepository
    {
        // Schema version; raising it triggers a one-off rebuild of the full-text index.
        private const int SchemaVersion = 5;

        /// <summary>
        /// Built once in the constructor with foreign keys and pooling on; every Open call creates
        /// a fresh connection from it.
        /// </summary>
        private readonly string _connectionString;

        // The notes' own columns AS n.<name>. Keep in the exact order ReadNote expects.
        // att_count/src_count come from correlated subqueries, so notes WITH attachments or
        // sources still read cleanly.
        private const string NoteColumns = @"
    n.id, n.title, n.rtf, n.plain, n.color, n.pos_x, n.pos_y, n.width, n.height,
    n.always_on_top, n.is_open, n.created_utc, n.modified_utc, n.deleted_utc, n.archived_utc,
    n.title_custom, n.xaml,
    (SELECT COUNT(*) FROM attachments a WHERE a.note_id = n.id) AS att_count,
    (SELECT COUNT(*) FROM note_sources s WHERE s.note_id = n.id) AS src_count";

        /// <summary>
        /// Absolute path; GetStatistics also reads the file size from it.
        /// </summary>
        public string DatabasePath { get; }

        /// <summary>
        /// Creates the containing folder first, because SQLite's ReadWriteCreate mode creates the
        /// file but not missing directories. Schema setup runs here, so a constructed repository is
        /// ready to use and schema errors surface as exceptions from the constructor.
        /// </summary>
        public NoteRepository(string databasePath)
        {
            // GetFullPath resolves a relative path against the current directory once, so later
            // changes of the working directory do not move the database.
            DatabasePath = Path.GetFullPath(databasePath);
            string? dir = Path.GetDirectoryName(DatabasePath);

            // GetDirectoryName returns null for a root path; CreateDirectory would reject that,
            // and it does nothing for a folder that already exists.
            if (!string.IsNullOrEmpty(dir))
            {
                Directory.CreateDirectory(dir);
            }

            var builder = new SqliteConnectionStringBuilder
            {
                DataSource = DatabasePath,
                Mode = SqliteOpenMode.ReadWriteCreate,
                ForeignKeys = true,
                Pooling = true
            };
            _connectionString = builder.ToString();
            InitializeSchema();
        }

        private SqliteConnection Open()
        {
            var c = new SqliteConnection(_connectionString);
            c.Open();

            using (SqliteCommand cmd = c.CreateCommand())
            {
                cmd.CommandText = "PRAGMA journal_mode=WAL; PRAGMA synchronous=NORMAL; PRAGMA foreign_keys=ON; PRAGMA busy_timeout=4000;";
                cmd.ExecuteNonQuery();
            }

            return c;
        }

        /// <summary>
        /// Runs inside one transaction, so an exception partway leaves the file unchanged;
        /// disposing an uncommitted transaction rolls it back. Every step is repeatable, either
        /// through IF NOT EXISTS or a ColumnExists guard, which is why it can run on every
        /// construction. The order matters: base tables, their indexes, the FTS table, its
        /// triggers, the added columns and their index, then the version check.
        /// </summary>
        private void InitializeSchema()
        {
            using SqliteConnection c = Open();
            using SqliteTransaction tx = c.BeginTransaction();

            // Created without archived_utc, title_custom and xaml; the guarded ALTER steps below
            // add them, so a fresh file and a file that lacks them end with the same columns.
            // pos_x and pos_y may be NULL, which ReadNote turns into NaN.
            Exec(c, tx, @"
CREATE TABLE IF NOT EXISTS notes (
    id             INTEGER PRIMARY KEY AUTOINCREMENT,
    title          TEXT    NOT NULL DEFAULT '',
    rtf            TEXT    NOT NULL DEFAULT '',
    plain          TEXT    NOT NULL DEFAULT '',
    color          TEXT    NOT NULL DEFAULT '#FFF9A8',
    pos_x          REAL    NULL,
    pos_y          REAL    NULL,
    width          REAL    NOT NULL DEFAULT 320,
    height         REAL    NOT NULL DEFAULT 320,
    always_on_top  INTEGER NOT NULL DEFAULT 0,
    is_open        INTEGER NOT NULL DEFAULT 1,
    created_utc    TEXT    NOT NULL,
    modified_utc   TEXT    NOT NULL,
    deleted_utc    TEXT    NULL
);");

            // ON DELETE CASCADE removes a note's attachment rows, blobs included, when the note
            // row is deleted by HardDelete, PurgeTrashOlderThan or EmptyTrash.
            Exec(c, tx, @"
CREATE TABLE IF NOT EXISTS attachments (
    id          INTEGER PRIMARY KEY AUTOINCREMENT,
    note_id     INTEGER NOT NULL REFERENCES notes(id) ON DELETE CASCADE,
    file_name   TEXT    NOT NULL,
    mime_type   TEXT    NULL,
    size_bytes  INTEGER NOT NULL,
    sha256      TEXT    NULL,
    data        BLOB    NOT NULL,
    created_utc TEXT    NOT NULL
);");

            // All three descriptive columns may be NULL; AddSource refuses a row where url, title
            // and app are all blank.
            Exec(c, tx, @"
CREATE TABLE IF NOT EXISTS note_sources (
    id          INTEGER PRIMARY KEY AUTOINCREMENT,
    note_id     INTEGER NOT NULL REFERENCES notes(id) ON DELETE CASCADE,
    url         TEXT    NULL,
    title       TEXT    NULL,
    app         TEXT    NULL,
    created_utc TEXT    NOT NULL
);");
            // note_id indexes serve the per-note lookups, the att_count and src_count subqueries
            // in NoteColumns, and cascade deletes.
            Exec(c, tx, "CREATE INDEX IF NOT EXISTS ix_sources_note ON note_sources(note_id);");
            Exec(c, tx, "CREATE INDEX IF NOT EXISTS ix_attachments_note ON attachments(note_id);");
            // Serves the deleted_utc filters in ViewClause and the trash purge queries.
            Exec(c, tx, "CREATE INDEX IF NOT EXISTS ix_notes_deleted ON notes(deleted_utc);");

            // Full-text search over plain text and title.
            Exec(c, tx, @"
CREATE VIRTUAL TABLE IF NOT EXISTS notes_fts USING fts5(
    title, plain, content='notes', content_rowid='id', tokenize='unicode61 remove_diacritics 2'
);");
            // notes_fts is an external-content table (content='notes'), so it holds only the index
            // and never updates itself; these three triggers keep it in step with notes. After an
            // insert, the new row's title and plain text are indexed under the note id.
            Exec(c, tx, @"
CREATE TRIGGER IF NOT EXISTS notes_ai AFTER INSERT ON notes BEGIN
    INSERT INTO notes_fts(rowid, title, plain) VALUES (new.id, new.title, new.plain);
END;");
            // An external-content FTS5 table is told about a removal by inserting the special
            // 'delete' command with the old values, which must match what was indexed.
            Exec(c, tx, @"
CREATE TRIGGER IF NOT EXISTS notes_ad AFTER DELETE ON notes BEGIN
    INSERT INTO notes_fts(notes_fts, rowid, title, plain) VALUES ('delete', old.id, old.title, old.plain);
END;");
            // An update is indexed as a delete of the old values plus an insert of the new ones.
            // It fires on any UPDATE of notes, so SetOpen, SoftDelete, Restore and SetArchived
            // also re-index the row even though they leave title and plain alone.
            Exec(c, tx, @"
CREATE TRIGGER IF NOT EXISTS notes_au AFTER UPDATE ON notes BEGIN
    INSERT INTO notes_fts(notes_fts, rowid, title, plain) VALUES ('delete', old.id, old.title, old.plain);
    INSERT INTO notes_fts(rowid, title, plain) VALUES (new.id, new.title, new.plain);
END;");

            // SQLite's ALTER TABLE ADD COLUMN has no IF NOT EXISTS, hence the table_info check for
            // each column. Existing rows get NULL in the new columns, which ReadNote handles at
            // ordinals 14 to 16.
            if (!ColumnExists(c, tx, "notes", "archived_utc"))
            {
                Exec(c, tx, "ALTER TABLE notes ADD COLUMN archived_utc TEXT NULL;");
            }
            if (!ColumnExists(c, tx, "notes", "title_custom"))
            {
                Exec(c, tx, "ALTER TABLE notes ADD COLUMN title_custom TEXT NULL;");
            }
            if (!ColumnExists(c, tx, "notes", "xaml"))
            {
                Exec(c, tx, "ALTER TABLE notes ADD COLUMN xaml BLOB NULL;");
            }

            // Must follow the archived_utc ALTER, or creating the index fails on a file that
            // lacked the column.
            Exec(c, tx, "CREATE INDEX IF NOT EXISTS ix_notes_archived ON notes(archived_utc);");

            // user_version is an integer kept in the database header and starts at 0 in a new
            // file.
            using (SqliteCommand verCmd = c.CreateCommand())
            {
                verCmd.Transaction = tx;
                verCmd.CommandText = "PRAGMA user_version;";
                int current = Convert.ToInt32(verCmd.ExecuteScalar() ?? 0);

                // A file stamped 4 gets one full FTS rebuild from the notes table and is stamped
                // 5; later openings read 5 and skip it. A new file also runs the rebuild once,
                // over zero rows. A file stamped higher than SchemaVersion is left as it is.
                if (current < SchemaVersion)
                {
                    // Re-index every existing note once after a schema upgrade.
                    Exec(c, tx, "INSERT INTO notes_fts(notes_fts) VALUES('rebuild');");
                    Exec(c, tx, $"PRAGMA user_version={SchemaVersion};");
                }
            }

            // Schema changes, rebuild and version stamp become visible together or not at all.
            tx.Commit();
        }

        private static bool ColumnExists(SqliteConnection conn, SqliteTransaction tx, string table, string column)
        {
            using SqliteCommand cmd = conn.CreateCommand();
            cmd.Transaction = tx;
            cmd.CommandText = "PRAGMA table_info(" + table + ");";
            using SqliteDataReader r = cmd.ExecuteReader();
            while (r.Read())
            {
                if (string.Equals(r.GetString(1), column, StringComparison.OrdinalIgnoreCase))
                {
                    return true;
                }
            }
            return false;
        }

        /// <summary>
        /// tx is null for statements that must run outside a transaction, as in Compact, where
        /// VACUUM cannot run inside one.
        /// </summary>
        private static void Exec(SqliteConnection conn, SqliteTransaction? tx, string sql)
        {
            using SqliteCommand cmd = conn.CreateCommand();
            cmd.Transaction = tx;
            cmd.CommandText = sql;
            cmd.ExecuteNonQuery();
        }

        /// <summary>
        /// Reads by ordinal, so any change to NoteColumns must be mirrored here position by
        /// position. NULL positions become NaN, which BindNote turns back into NULL; NULL
        /// timestamps, custom title and xaml become null; att_count and src_count sit at ordinals
        /// 17 and 18.
        /// </summary>
        private static Note ReadNote(SqliteDataReader r)
        {
            return new Note
            {
                Id = r.GetInt64(0),
                Title = r.GetString(1),
                Rtf = r.GetString(2),
                Plain = r.GetString(3),
                Color = r.GetString(4),
                PosX = r.IsDBNull(5) ? double.NaN : r.GetDouble(5),
                PosY = r.IsDBNull(6) ? double.NaN : r.GetDouble(6),
                Width = r.GetDouble(7),
                Height = r.GetDouble(8),
                AlwaysOnTop = r.GetInt64(9) != 0,
                IsOpen = r.GetInt64(10) != 0,
                CreatedUtc = ParseUtc(r.GetString(11)),
                ModifiedUtc = ParseUtc(r.GetString(12)),
                DeletedUtc = r.IsDBNull(13) ? null : ParseUtc(r.GetString(13)),
                ArchivedUtc = r.IsDBNull(14) ? null : ParseUtc(r.GetString(14)),
                CustomTitle = r.IsDBNull(15) ? null : r.GetString(15),
                Xaml = r.IsDBNull(16) ? null : (byte[])r["xaml"],
                AttachmentCount = r.GetInt32(17),
                SourceCount = r.GetInt32(18)
            };
        }

        /// <summary>
        /// Stored text carries no zone, so AssumeUniversal reads it as UTC and AdjustToUniversal
        /// keeps the result's Kind as Utc. Text that does not parse yields the current time instead
        /// of throwing, so a damaged timestamp reads back as now.
        /// </summary>
        private static DateTime ParseUtc(string s)
        {
            return DateTime.TryParse(s, CultureInfo.InvariantCulture,
                DateTimeStyles.AdjustToUniversal | DateTimeStyles.AssumeUniversal, out DateTime dt)
                ? dt
                : DateTime.UtcNow;
        }

        /// <summary>
        /// ToUniversalTime treats a value of Kind Unspecified as local time. The fixed-width format
        /// sorts as text in time order, which ORDER BY modified_utc and the deleted_utc &lt; cutoff
        /// test depend on; the sub-second part is dropped.
        /// </summary>
        private static string Fmt(DateTime dt)
        {
            return dt.ToUniversalTime().ToString("yyyy-MM-dd HH:mm:ss", CultureInfo.InvariantCulture);
        }

        /// <summary>
        /// The three views never overlap: a trashed note appears only in Trash even when it is also
        /// archived, and any value other than Archived or Trash falls to the active filter.
        /// </summary>
        private static string ViewClause(NoteView view)
        {
            return view switch
            {
                NoteView.Archived => "n.deleted_utc IS NULL AND n.archived_utc IS NOT NULL",
                NoteView.Trash => "n.deleted_utc IS NOT NULL",
                _ => "n.deleted_utc IS NULL AND n.archived_utc IS NULL"
            };
        }

        /// <summary>
        /// Newest modification first, using the text order of Fmt timestamps.
        /// </summary>
        public List<Note> GetNotes(NoteView view = NoteView.Active)
        {
            using SqliteConnection c = Open();
            using SqliteCommand cmd = c.CreateCommand();
            cmd.CommandText = $@"SELECT {NoteColumns} FROM notes n
                                 WHERE {ViewClause(view)}
                                 ORDER BY n.modified_utc DESC;";
            var list = new List<Note>();
            using SqliteDataReader r = cmd.ExecuteReader();
            while (r.Read())
            {
                list.Add(ReadNote(r));
            }
            return list;
        }

        /// <summary>
        /// Active notes flagged open, oldest modification first, the reverse of GetNotes.
        /// </summary>
        public List<Note> GetOpenNotes()
        {
            using SqliteConnection c = Open();
            using SqliteCommand cmd = c.CreateCommand();
            cmd.CommandText = $@"SELECT {NoteColumns} FROM notes n
                                 WHERE n.deleted_utc IS NULL AND n.archived_utc IS NULL AND n.is_open = 1
                                 ORDER BY n.modified_utc ASC;";
            var list = new List<Note>();
            using SqliteDataReader r = cmd.ExecuteReader();
            while (r.Read())
            {
                list.Add(ReadNote(r));
            }
            return list;
        }

        /// <summary>
        /// Applies no view filter, so trashed and archived notes are returned too; null when no row
        /// has that id.
        /// </summary>
        public Note? GetNote(long id)
        {
            using SqliteConnection c = Open();
            using SqliteCommand cmd = c.CreateCommand();
            cmd.CommandText = $@"SELECT {NoteColumns} FROM notes n WHERE n.id = $id;";
            cmd.Parameters.AddWithValue("$id", id);
            using SqliteDataReader r = cmd.ExecuteReader();
            return r.Read() ? ReadNote(r) : null;
        }

        /// <summary>Free-text search within one database.</summary>
        public List<Note> Search(string query, NoteView view = NoteView.Active)
        {
            // A null, empty or whitespace-only query returns the whole view, as GetNotes does.
            query = (query ?? string.Empty).Trim();
            if (query.Length == 0)
            {
                return GetNotes(view);
            }

            string match = BuildMatchExpression(query);
            // % and _ are escaped with a backslash to match ESCAPE '\', so they match literally;
            // for example the query 50% becomes %50\%%, matching any attachment name that contains
            // 50%.
            string like = "%" + query.Replace("%", "\\%").Replace("_", "\\_") + "%";

            using SqliteConnection c = Open();
            using SqliteCommand cmd = c.CreateCommand();
            // A note matches when the FTS index matches its title or plain text, or when any of
            // its attachment names contains the query text.
            cmd.CommandText = $@"
SELECT {NoteColumns} FROM notes n
WHERE {ViewClause(view)}
  AND (
        n.id IN (SELECT f.rowid FROM notes_fts f WHERE notes_fts MATCH $match)
     OR n.id IN (SELECT a.note_id FROM attachments a WHERE a.file_name LIKE $like ESCAPE '\')
  )
ORDER BY n.modified_utc DESC;";
            cmd.Parameters.AddWithValue("$match", match);
            cmd.Parameters.AddWithValue("$like", like);

            var list = new List<Note>();
            try
            {
                using SqliteDataReader r = cmd.ExecuteReader();
                while (r.Read())
                {
                    list.Add(ReadNote(r));
                }
            }
            catch (SqliteException)
            {
                // An SqliteException from the search, such as a MATCH expression FTS5 rejects,
                // switches to SearchFallback, which scans title and plain text with LIKE and does
                // not look at attachment names.
                return SearchFallback(query, view);
            }

            return list;
        }

        /// <summary>
        /// Works without the FTS index, using SQLite LIKE, which ignores case only for ASCII
        /// letters by default.
        /// </summary>
        private List<Note> SearchFallback(string query, NoteView view)
        {
            string like = "%" + query + "%";
            using SqliteConnection c = Open();
            using SqliteCommand cmd = c.CreateCommand();
            cmd.CommandText = $@"SELECT {NoteColumns} FROM notes n
                                 WHERE {ViewClause(view)}
                                   AND (n.plain LIKE $like OR n.title LIKE $like)
                                 ORDER BY n.modified_utc DESC;";
            cmd.Parameters.AddWithValue("$like", like);

            var list = new List<Note>();
            using SqliteDataReader r = cmd.ExecuteReader();
            while (r.Read())
            {
                list.Add(ReadNote(r));
            }
            return list;
        }

        /// <summary>
        /// For input hello wor-ld the tokens are hello and world, since characters other than
        /// letters and digits are dropped inside a token, giving "hello"* AND "world"*. When no
        /// token keeps a letter or digit, as with !!, the whole input minus double quotes is
        /// wrapped in quotes as one phrase.
        /// </summary>
        private static string BuildMatchExpression(string input)
        {
            // Each token is reduced to letters and digits, quoted and made a prefix match so
            // results appear while typing. Operators like OR/NEAR cannot leak in as unquoted
            // words, so every token is a safe literal.
            var tokens = input.Split(new[] { ' ', '\t', '\r', '\n' }, StringSplitOptions.RemoveEmptyEntries)
                              .Select(t => new string(t.Where(ch => char.IsLetterOrDigit(ch)).ToArray()))
                              .Where(t => t.Length > 0)
                              .Select(t => "\"" + t + "\"*");
            // Joined with AND, so every typed word prefix must appear in the title or the plain
            // text.
            string expr = string.Join(" AND ", tokens);
            return expr.Length == 0 ? "\"" + input.Replace("\"", "") + "\"" : expr;
        }

        /// <summary>
        /// Uses the caller's CreatedUtc and ModifiedUtc as given, unlike UpdateNote. The command
        /// holds two statements; ExecuteScalar returns the value of the trailing SELECT, the new
        /// rowid, which is written back into note.Id and returned. archived_utc and deleted_utc
        /// start NULL, so the note is active, and the insert trigger indexes it.
        /// </summary>
        public long CreateNote(Note note)
        {
            using SqliteConnection c = Open();
            using SqliteCommand cmd = c.CreateCommand();
            cmd.CommandText = @"
INSERT INTO notes (title, title_custom, rtf, xaml, plain, color, pos_x, pos_y, width, height,
                   always_on_top, is_open, created_utc, modified_utc)
VALUES ($title, $custom, $rtf, $xaml, $plain, $color, $x, $y, $w, $h, $top, $open, $created, $modified);
SELECT last_insert_rowid();";
            BindNote(cmd, note);
            cmd.Parameters.AddWithValue("$created", Fmt(note.CreatedUtc));
            cmd.Parameters.AddWithValue("$modified", Fmt(note.ModifiedUtc));
            note.Id = Convert.ToInt64(cmd.ExecuteScalar());
            return note.Id;
        }

        public void UpdateNote(Note note)
        {
            // Stamped on the passed object before the write, so the caller's instance carries the
            // new time; the stored copy keeps whole seconds.
            note.ModifiedUtc = DateTime.UtcNow;
            using SqliteConnection c = Open();
            using SqliteCommand cmd = c.CreateCommand();
            // Leaves created_utc, deleted_utc and archived_utc untouched; an id with no row
            // updates nothing and raises no error.
            cmd.CommandText = @"
UPDATE notes SET title=$title, title_custom=$custom, rtf=$rtf, xaml=$xaml, plain=$plain, color=$color,
                 pos_x=$x, pos_y=$y, width=$w, height=$h,
                 always_on_top=$top, is_open=$open, modified_utc=$modified
WHERE id=$id;";
            BindNote(cmd, note);
            cmd.Parameters.AddWithValue("$modified", Fmt(note.ModifiedUtc));
            cmd.Parameters.AddWithValue("$id", note.Id);
            cmd.ExecuteNonQuery();
        }

        /// <summary>
        /// Shared by CreateNote and UpdateNote, so its parameter names must appear in both
        /// statements. Null strings become the same defaults as the schema, '' and '#FFF9A8', NaN
        /// positions become NULL as ReadNote expects, and booleans are stored as 0 or 1.
        /// </summary>
        private static void BindNote(SqliteCommand cmd, Note n)
        {
            cmd.Parameters.AddWithValue("$title", n.Title ?? string.Empty);
            cmd.Parameters.AddWithValue("$custom", (object?)n.CustomTitle ?? DBNull.Value);
            cmd.Parameters.AddWithValue("$xaml", (object?)n.Xaml ?? DBNull.Value);
            cmd.Parameters.AddWithValue("$rtf", n.Rtf ?? string.Empty);
            cmd.Parameters.AddWithValue("$plain", n.Plain ?? string.Empty);
            cmd.Parameters.AddWithValue("$color", n.Color ?? "#FFF9A8");
            cmd.Parameters.AddWithValue("$x", double.IsNaN(n.PosX) ? DBNull.Value : n.PosX);
            cmd.Parameters.AddWithValue("$y", double.IsNaN(n.PosY) ? DBNull.Value : n.PosY);
            cmd.Parameters.AddWithValue("$w", n.Width);
            cmd.Parameters.AddWithValue("$h", n.Height);
            cmd.Parameters.AddWithValue("$top", n.AlwaysOnTop ? 1 : 0);
            cmd.Parameters.AddWithValue("$open", n.IsOpen ? 1 : 0);
        }

        /// <summary>
        /// Changes only is_open, so modified_utc and the list order stay the same.
        /// </summary>
        public void SetOpen(long id, bool open)
        {
            using SqliteConnection c = Open();
            using SqliteCommand cmd = c.CreateCommand();
            cmd.CommandText = "UPDATE notes SET is_open=$o WHERE id=$id;";
            cmd.Parameters.AddWithValue("$o", open ? 1 : 0);
            cmd.Parameters.AddWithValue("$id", id);
            cmd.ExecuteNonQuery();
        }

        /// <summary>
        /// Moves the note to the Trash view and closes it. archived_utc is kept, so after Restore
        /// an archived note is back in the Archived view.
        /// </summary>
        public void SoftDelete(long id)
        {
            using SqliteConnection c = Open();
            using SqliteCommand cmd = c.CreateCommand();
            cmd.CommandText = "UPDATE notes SET deleted_utc=$d, is_open=0 WHERE id=$id;";
            cmd.Parameters.AddWithValue("$d", Fmt(DateTime.UtcNow));
            cmd.Parameters.AddWithValue("$id", id);
            cmd.ExecuteNonQuery();
        }

        /// <summary>
        /// Clears only deleted_utc; is_open stays 0 from SoftDelete, so the note is absent from
        /// GetOpenNotes until SetOpen reopens it.
        /// </summary>
        public void Restore(long id)
        {
            using SqliteConnection c = Open();
            using SqliteCommand cmd = c.CreateCommand();
            cmd.CommandText = "UPDATE notes SET deleted_utc=NULL WHERE id=$id;";
            cmd.Parameters.AddWithValue("$id", id);
            cmd.ExecuteNonQuery();
        }

        /// <summary>
        /// Cascades remove the note's attachments and sources, and the delete trigger removes its
        /// FTS entry.
        /// </summary>
        public void HardDelete(long id)
        {
            using SqliteConnection c = Open();
            using SqliteCommand cmd = c.CreateCommand();
            cmd.CommandText = "DELETE FROM notes WHERE id=$id;";
            cmd.Parameters.AddWithValue("$id", id);
            cmd.ExecuteNonQuery();
        }

        /// <summary>
        /// Archiving closes the note; un-archiving neither reopens it nor touches deleted_utc.
        /// </summary>
        public void SetArchived(long id, bool archived)
        {
            using SqliteConnection c = Open();
            using SqliteCommand cmd = c.CreateCommand();
            cmd.CommandText = archived
                ? "UPDATE notes SET archived_utc=$d, is_open=0 WHERE id=$id;"
                : "UPDATE notes SET archived_utc=NULL WHERE id=$id;";

            // $d is bound only for the archive statement, since the other one has no such
            // parameter.
            if (archived)
            {
                cmd.Parameters.AddWithValue("$d", Fmt(DateTime.UtcNow));
            }

            cmd.Parameters.AddWithValue("$id", id);
            cmd.ExecuteNonQuery();
        }

        /// <summary>Permanently removes notes that have been in the trash for more than the given number of days.</summary>
        public int PurgeTrashOlderThan(int days)
        {
            // Zero or negative days purges nothing and returns 0.
            if (days <= 0)
            {
                return 0;
            }

            using SqliteConnection c = Open();
            using SqliteCommand cmd = c.CreateCommand();
            cmd.CommandText = "DELETE FROM notes WHERE deleted_utc IS NOT NULL AND deleted_utc < $cutoff;";
            // With days = 30 the cutoff is the current UTC time minus 30 days in Fmt form; since
            // deleted_utc is written by Fmt too, the text comparison orders by time. Returns the
            // count reported by ExecuteNonQuery.
            cmd.Parameters.AddWithValue("$cutoff", Fmt(DateTime.UtcNow.AddDays(-days)));
            return cmd.ExecuteNonQuery();
        }

        public void EmptyTrash()
        {
            using SqliteConnection c = Open();
            using SqliteCommand cmd = c.CreateCommand();
            // Deletes every trashed note regardless of age, with their attachments and sources
            // through the cascades.
            cmd.CommandText = "DELETE FROM notes WHERE deleted_utc IS NOT NULL;";
            cmd.ExecuteNonQuery();
        }

        // ------------------------------------------------------------------ attachments

        /// <summary>Metadata only — the blob is loaded lazily by GetAttachmentData.</summary>
        public List<Attachment> GetAttachments(long noteId)
        {
            using SqliteConnection c = Open();
            using SqliteCommand cmd = c.CreateCommand();
            // Leaves out the data blob, so listing stays light; rows come in id order, which is
            // insertion order.
            cmd.CommandText = @"SELECT id, note_id, file_name, mime_type, size_bytes, sha256, created_utc
                                FROM attachments WHERE note_id=$id ORDER BY id;";
            cmd.Parameters.AddWithValue("$id", noteId);

            var list = new List<Attachment>();
            using SqliteDataReader r = cmd.ExecuteReader();
            while (r.Read())
            {
                list.Add(new Attachment
                {
                    Id = r.GetInt64(0),
                    NoteId = r.GetInt64(1),
                    FileName = r.GetString(2),
                    MimeType = r.IsDBNull(3) ? null : r.GetString(3),
                    SizeBytes = r.GetInt64(4),
                    Sha256 = r.IsDBNull(5) ? null : r.GetString(5),
                    CreatedUtc = ParseUtc(r.GetString(6))
                });
            }
            return list;
        }

        public Attachment AddAttachment(long noteId, string filePath)
        {
            // Reads the whole file into memory; only the bare file name is stored, not the folder.
            byte[] data = File.ReadAllBytes(filePath);
            return AddAttachment(noteId, Path.GetFileName(filePath), data);
        }

        public Attachment AddAttachment(long noteId, string fileName, byte[] data)
        {
            // Lowercase hex of the SHA-256 over the bytes, 64 characters. The MIME type comes from
            // the name as given, and the stored name is made unique within the note before the
            // insert.
            string hash = Convert.ToHexString(System.Security.Cryptography.SHA256.HashData(data)).ToLowerInvariant();
            var att = new Attachment
            {
                NoteId = noteId,
                FileName = UniqueFileName(noteId, fileName),
                MimeType = GuessMime(fileName),
                SizeBytes = data.Length,
                Sha256 = hash,
                CreatedUtc = DateTime.UtcNow
            };

            using SqliteConnection c = Open();
            using SqliteCommand cmd = c.CreateCommand();
            cmd.CommandText = @"
INSERT INTO attachments (note_id, file_name, mime_type, size_bytes, sha256, data, created_utc)
VALUES ($n, $f, $m, $s, $h, $d, $c);
SELECT last_insert_rowid();";
            cmd.Parameters.AddWithValue("$n", noteId);
            cmd.Parameters.AddWithValue("$f", att.FileName);
            cmd.Parameters.AddWithValue("$m", (object?)att.MimeType ?? DBNull.Value);
            cmd.Parameters.AddWithValue("$s", att.SizeBytes);
            cmd.Parameters.AddWithValue("$h", att.Sha256);
            cmd.Parameters.AddWithValue("$d", data);
            cmd.Parameters.AddWithValue("$c", Fmt(att.CreatedUtc));
            att.Id = Convert.ToInt64(cmd.ExecuteScalar());
            return att;
        }

        /// <summary>
        /// Compares names without regard to case. If scan.pdf exists the result is scan (2).pdf; if
        /// that is taken too, scan (3).pdf, and so on up to (999); after that a GUID in N format
        /// replaces the number.
        /// </summary>
        private string UniqueFileName(long noteId, string fileName)
        {
            var existing = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            using (SqliteConnection c = Open())
            using (SqliteCommand cmd = c.CreateCommand())
            {
                cmd.CommandText = "SELECT file_name FROM attachments WHERE note_id=$n;";
                cmd.Parameters.AddWithValue("$n", noteId);
                using SqliteDataReader r = cmd.ExecuteReader();
                while (r.Read())
                {
                    existing.Add(r.GetString(0));
                }
            }

            if (!existing.Contains(fileName))
            {
                return fileName;
            }

            string baseName = Path.GetFileNameWithoutExtension(fileName);
            string ext = Path.GetExtension(fileName);
            for (int i = 2; i < 1000; i++)
            {
                string candidate = $"{baseName} ({i}){ext}";
                if (!existing.Contains(candidate))
                {
                    return candidate;
                }
            }
            return $"{baseName} ({Guid.NewGuid():N}){ext}";
        }

        public byte[] GetAttachmentData(long attachmentId)
        {
            using SqliteConnection c = Open();
            using SqliteCommand cmd = c.CreateCommand();
            cmd.CommandText = "SELECT data FROM attachments WHERE id=$id;";
            cmd.Parameters.AddWithValue("$id", attachmentId);
            // An unknown id makes ExecuteScalar return null, which yields an empty array rather
            // than an exception.
            return cmd.ExecuteScalar() as byte[] ?? Array.Empty<byte>();
        }

        public void DeleteAttachment(long attachmentId)
        {
            using SqliteConnection c = Open();
            using SqliteCommand cmd = c.CreateCommand();
            cmd.CommandText = "DELETE FROM attachments WHERE id=$id;";
            cmd.Parameters.AddWithValue("$id", attachmentId);
            // An id with no row deletes nothing and raises no error.
            cmd.ExecuteNonQuery();
        }

        // ------------------------------------------------------------------ sources

        public List<NoteSource> GetSources(long noteId)
        {
            using SqliteConnection c = Open();
            using SqliteCommand cmd = c.CreateCommand();
            // Rows come in id order, which is insertion order.
            cmd.CommandText = @"SELECT id, note_id, url, title, app, created_utc
                                FROM note_sources WHERE note_id=$id ORDER BY id;";
            cmd.Parameters.AddWithValue("$id", noteId);

            var list = new List<NoteSource>();
            using SqliteDataReader r = cmd.ExecuteReader();
            while (r.Read())
            {
                list.Add(new NoteSource
                {
                    Id = r.GetInt64(0),
                    NoteId = r.GetInt64(1),
                    Url = r.IsDBNull(2) ? null : r.GetString(2),
                    Title = r.IsDBNull(3) ? null : r.GetString(3),
                    Application = r.IsDBNull(4) ? null : r.GetString(4),
                    CreatedUtc = ParseUtc(r.GetString(5))
                });
            }
            return list;
        }

        /// <summary>
        /// Returns false without writing when url, title and app are all blank or when an equal
        /// source already exists, and true after inserting a new row.
        /// </summary>
        public bool AddSource(long noteId, string? url, string? title, string? app)
        {
            if (string.IsNullOrWhiteSpace(url) && string.IsNullOrWhiteSpace(title) && string.IsNullOrWhiteSpace(app))
            {
                return false;
            }

            using SqliteConnection c = Open();

            using (SqliteCommand dup = c.CreateCommand())
            {
                // With a url, any existing source of this note with the same url counts as a
                // duplicate whatever its title or app. Without one, title and app must both match
                // among url-less rows, with NULL compared as ''.
                if (!string.IsNullOrWhiteSpace(url))
                {
                    dup.CommandText = "SELECT COUNT(*) FROM note_sources WHERE note_id=$n AND url=$u;";
                    dup.Parameters.AddWithValue("$u", url);
                }
                else
                {
                    dup.CommandText = @"SELECT COUNT(*) FROM note_sources
                                          WHERE note_id=$n AND url IS NULL
                                            AND IFNULL(app,'')=$a AND IFNULL(title,'')=$t;";
                    dup.Parameters.AddWithValue("$a", app ?? string.Empty);
                    dup.Parameters.AddWithValue("$t", title ?? string.Empty);
                }
                dup.Parameters.AddWithValue("$n", noteId);
                // Runs on the same connection as the insert that follows.
                if (Convert.ToInt32(dup.ExecuteScalar()) > 0)
                {
                    return false; // already present
                }
            }

            using SqliteCommand cmd = c.CreateCommand();
            cmd.CommandText = @"INSERT INTO note_sources (note_id, url, title, app, created_utc)
                                VALUES ($n, $u, $t, $a, $c);";
            cmd.Parameters.AddWithValue("$n", noteId);
            cmd.Parameters.AddWithValue("$u", (object?)url ?? DBNull.Value);
            cmd.Parameters.AddWithValue("$t", (object?)title ?? DBNull.Value);
            cmd.Parameters.AddWithValue("$a", (object?)app ?? DBNull.Value);
            cmd.Parameters.AddWithValue("$c", Fmt(DateTime.UtcNow));
            cmd.ExecuteNonQuery();
            return true;
        }

        public void DeleteSource(long sourceId)
        {
            using SqliteConnection c = Open();
            using SqliteCommand cmd = c.CreateCommand();
            cmd.CommandText = "DELETE FROM note_sources WHERE id=$id;";
            cmd.Parameters.AddWithValue("$id", sourceId);
            cmd.ExecuteNonQuery();
        }

        private static string GuessMime(string fileName)
        {
            // The extension is lowercased, so .PNG and .png match alike; an unknown or missing
            // extension gives application/octet-stream.
            return Path.GetExtension(fileName).ToLowerInvariant() switch
            {
                ".png" => "image/png",
                ".jpg" or ".jpeg" => "image/jpeg",
                ".gif" => "image/gif",
                ".bmp" => "image/bmp",
                ".webp" => "image/webp",
                ".svg" => "image/svg+xml",
                ".pdf" => "application/pdf",
                ".txt" or ".log" or ".md" => "text/plain",
                ".csv" => "text/csv",
                ".json" => "application/json",
                ".xml" => "application/xml",
                ".zip" => "application/zip",
                ".7z" => "application/x-7z-compressed",
                ".docx" => "application/vnd.openxmlformats-officedocument.wordprocessingml.document",
                ".xlsx" => "application/vnd.openxmlformats-officedocument.spreadsheetml.sheet",
                ".pptx" => "application/vnd.openxmlformats-officedocument.presentationml.presentation",
                ".msg" => "application/vnd.ms-outlook",
                _ => "application/octet-stream"
            };
        }

        // ------------------------------------------------------------------ housekeeping

        public (int active, int archived, int trashed, int attachments, long attachmentBytes, long fileLength) GetStatistics()
        {
            using SqliteConnection c = Open();
            using SqliteCommand cmd = c.CreateCommand();
            // The three note counts use the same filters as ViewClause, so together they cover
            // every note once. The byte total sums the stored size_bytes values, with IFNULL
            // giving 0 when there are no attachments.
            cmd.CommandText = @"
SELECT (SELECT COUNT(*) FROM notes WHERE deleted_utc IS NULL AND archived_utc IS NULL),
       (SELECT COUNT(*) FROM notes WHERE deleted_utc IS NULL AND archived_utc IS NOT NULL),
       (SELECT COUNT(*) FROM notes WHERE deleted_utc IS NOT NULL),
       (SELECT COUNT(*) FROM attachments),
       (SELECT IFNULL(SUM(size_bytes),0) FROM attachments);";
            using SqliteDataReader r = cmd.ExecuteReader();
            // An aggregate-only SELECT always yields exactly one row, so the result of Read is not
            // checked.
            r.Read();
            // Measures only the main database file; in WAL mode recent writes can still sit in the
            // separate -wal file.
            long len = File.Exists(DatabasePath) ? new FileInfo(DatabasePath).Length : 0;
            return (r.GetInt32(0), r.GetInt32(1), r.GetInt32(2), r.GetInt32(3), r.GetInt64(4), len);
        }

        /// <summary>
        /// 'optimize' merges the FTS index segments and VACUUM rewrites the file to release free
        /// pages; both run with no transaction because VACUUM cannot run inside one.
        /// </summary>
        public void Compact()
        {
            using SqliteConnection c = Open();
            Exec(c, null, "INSERT INTO notes_fts(notes_fts) VALUES('optimize');");
            Exec(c, null, "VACUUM;");
        }

        public void BackupTo(string targetPath)
        {
            using SqliteConnection c = Open();
            // The target path is used as given, and its folder is not created here.
            var builder = new SqliteConnectionStringBuilder { DataSource = targetPath, Mode = SqliteOpenMode.ReadWriteCreate };
            using var target = new SqliteConnection(builder.ToString());
            target.Open();
            // Copies the live database page by page into the target through SQLite's online
            // backup, replacing whatever database the target held.
            c.BackupDatabase(target);
        }
    }
}
