/*
 * Builds a minimal OneNote section byte by byte and checks that OneStoreDocument reads its single
 * page with the title and text. It also checks that OneStoreFile refuses a short file, a wrong
 * format and a wrong declared length, each with its German message. Section reserves a 1024-byte
 * header, appends 8-aligned blocks and logs each file node list. At the end it patches the header
 * to point at the transaction log and the root list. Bytes turns each value into little-endian
 * bytes through BinaryWriter.
 */
using System.Text;
using Notizi.Services.OneStore;
using Xunit;

public class OneStoreTests
{
    [Fact]
    public void Document_ReadsThePageWithItsTitleAndText()
    {
        var document = new OneStoreDocument(new OneStoreFile(Section("Einkauf", "Milch\vBrot")));
        document.Read();

        var page = Assert.Single(document.Pages);
        Assert.Equal("Einkauf", page.Title);
        var text = Assert.Single(OneStoreDocument.Children(page, page.Objects[page.Root]));
        // The vertical tab stored in the text comes back as a line break.
        Assert.Equal("Milch\nBrot", text.Properties.Text);
        Assert.Empty(document.Warnings);
    }

    [Fact]
    public void File_RefusesAShortFileAWrongFormatAndAWrongLength()
    {
        var wrongFormat = Section("T", "x");
        // The format GUID is written at offset 48, so flipping this byte makes the format check
        // fail.
        wrongFormat[48] ^= 0xFF;
        // Eight extra bytes at the end make the actual length differ from the length recorded in
        // the header.
        byte[] tooLong = [.. Section("T", "x"), .. new byte[8]];

        // 1000 zero bytes are refused as too short for a header.
        Assert.Equal("Die Datei ist zu kurz für einen ONESTORE-Kopf.", Refused(new byte[1000]));
        Assert.Equal("Das ist keine OneNote-Datei im ONESTORE-Format.", Refused(wrongFormat));
        Assert.Equal($"Die Datei ist unvollständig: erwartet {tooLong.Length - 8} Bytes, vorhanden {tooLong.Length}.", Refused(tooLong));

        static string Refused(byte[] data) => Assert.Throws<InvalidDataException>(() => new OneStoreFile(data)).Message;
    }

    // A minimal [MS-ONESTORE] section: header, transaction log, root list → object space
    // manifest list → revision manifest list → object group with its global id table, a page
    // manifest (root, role 1) whose ContentChildNodes name a rich text, and the cached title.
    static byte[] Section(string title, string text)
    {
        // The first 1024 bytes stay zero until the header is patched at the end.
        var file = new List<byte>(new byte[1024]);
        // Each list adds its id and node count here, and these pairs become the transaction log.
        var log = new List<(uint List, uint Count)>();
        var space = Guid.NewGuid();
        var ids = Guid.NewGuid();

        (long, int) Put(byte[] data)
        {
            while (file.Count % 8 != 0) file.Add(0);
            // Put pads the file to an 8-byte boundary first, then returns the offset and length of
            // the block it appended.
            file.AddRange(data);
            return (file.Count - data.Length, data.Length);
        }
        (long, int) List(uint id, params byte[][] nodes)
        {
            log.Add((id, (uint)nodes.Length));
            var body = nodes.SelectMany(n => n).ToArray();
            // The list's 16-byte start (an 8-byte value plus two 4-byte values) and its 20-byte
            // end are padded together with the body to a multiple of 8. For example, a 13-byte
            // body gives 49 bytes, so 7 bytes of padding bring it to 56.
            var pad = (8 - (16 + body.Length + 20) % 8) % 8;
            return Put(Bytes(0xA4567AB1F5F7F4C4UL, id, 0u, body, new byte[pad], ulong.MaxValue, 0u, 0x8BC215C38233BA4BUL));
        }
        // FileNode: id, size, base type (1 and 2 carry an 8-byte offset and a 4-byte length).
        static byte[] Node(int id, (long Offset, int Length)? reference = null, params object[] data)
        {
            // When there is a reference, its 8-byte offset and 4-byte length come before the
            // node's own data.
            var body = reference is { } r ? Bytes([r.Offset, r.Length, .. data]) : Bytes(data);
            var baseType = reference is null ? 0 : id == 0x0A4 ? 1 : 2;
            // The node's first 4-byte word packs the id into its low bits, the size (body plus
            // these 4 bytes) from bit 10, and the base type from bit 27, with bit 31 set. For
            // example, Node(0x022) has an empty body, so its size is 4, giving 0x022 | 4 << 10 =
            // 0x1022 with bit 31 set.
            return Bytes((uint)(id | (body.Length + 4) << 10 | baseType << 27) | 1u << 31, body);
        }
        static byte[] Blob(int prid, string value)
        {
            // Encoding.Unicode stores the text as UTF-16 little-endian, and the byte count goes
            // before it.
            var bytes = Encoding.Unicode.GetBytes(value);
            return Bytes(1u << 31, (ushort)1, prid | 7 << 26, bytes.Length, bytes);
        }

        // The page manifest, the rich text and the title are stored out of line first, so the
        // object group's nodes can carry their offsets and lengths.
        var manifest = Put(Bytes(1u << 31 | 1, 2u, (ushort)1, 7199 | 9 << 26, 1));
        var richText = Put(Blob(7202, text));
        var metadata = Put(Blob(0x1CF3, title));
        // The ids GUID in this group is used again by the 0x05A node in the revision list.
        var group = List(0x11, Node(0x0B4, null, Guid.NewGuid(), 1),
            Node(0x022), Node(0x024, null, 0, ids), Node(0x028),
            Node(0x0A4, manifest, 1u, 0x60037, (byte)1, (byte)1),
            Node(0x0A4, richText, 2u, 0x6000E, (byte)0, (byte)1),
            Node(0x0A4, metadata, 3u, 0x20030, (byte)0, (byte)1),
            Node(0x0B8));
        // The lists are built from the innermost outward, because each parent node must hold the
        // offset and length of a child that already exists.
        var revisions = List(0x12, Node(0x0B0, group, Guid.NewGuid(), 1), Node(0x05A, null, ids, 1, 1));
        var spaceManifest = List(0x13, Node(0x010, revisions, space, 1));
        var root = List(0x10, Node(0x008, spaceManifest, space, 1));
        // The log lists the pairs in the order the lists were built, followed by closing values.
        var transactions = Put(Bytes([.. log.SelectMany(e => new object[] { e.List, e.Count }), 1, 0, ulong.MaxValue, 0]));

        while (file.Count % 8 != 0) file.Add(0);
        var result = file.ToArray();
        // Only the header is patched: one GUID at offset 0, the format GUID and a value at 48, and
        // at 160 the log and root-list references and the total file length. The wrong-length test
        // compares the file against that length.
        Bytes(Guid.Parse("7B5C52E4-D88C-4DA7-AEB1-5378D02996D3")).CopyTo(result, 0);
        Bytes(Guid.Parse("109ADD3F-911B-49F5-A5D0-1791EDC8AED8"), 42).CopyTo(result, 48);
        Bytes(transactions.Item1, transactions.Item2, root.Item1, root.Item2, 0L, 0, (long)result.Length).CopyTo(result, 160);
        return result;
    }

    /// <summary>
    /// Values of the types listed below are written little-endian. A value of any other type adds
    /// nothing.
    /// </summary>
    static byte[] Bytes(params object[] parts)
    {
        var w = new BinaryWriter(new MemoryStream());
        foreach (var part in parts)
            switch (part)
            {
                case int i: w.Write(i); break;
                case uint u: w.Write(u); break;
                case long l: w.Write(l); break;
                case ulong u: w.Write(u); break;
                case ushort s: w.Write(s); break;
                case byte b: w.Write(b); break;
                case Guid g: w.Write(g.ToByteArray()); break;
                case byte[] a: w.Write(a); break;
            }
        return ((MemoryStream)w.BaseStream).ToArray();
    }
}
