/*
 * Parses the ONESTORE container held entirely in memory. The constructor validates the header and
 * takes the root list and transaction log references from it. It then reads the transaction log,
 * so ReadList knows how many nodes of each list are committed. ReadList follows a list across its
 * fragments and decodes each node header; for base types 1 and 2 it uses ReadReference to decode
 * the chunk reference that follows the header. The small readers at the end let other classes read
 * raw values by absolute offset.
 */
using System;
using System.Collections.Generic;
using System.IO;

namespace Notizi.Services.OneStore;

/// <summary>Adresse eines Blocks in einer OneNote-Datei.</summary>
public readonly record struct ChunkRef(ulong Offset, uint Length)
{
    /// <summary>
    /// A zero offset, an all-ones offset or a zero length each count as no reference.
    /// </summary>
    public bool IsNil => Offset == 0 || Offset == ulong.MaxValue || Length == 0;
    public override string ToString() => $"0x{Offset:X}+{Length}";
}

/// <summary>Ein FileNode aus einer FileNode-Liste (MS-ONESTORE).</summary>
public sealed class FileNode
{
    public int Id { get; init; }
    public int BaseType { get; init; }
    public long DataOffset { get; init; }   // hinter dem 4-Byte-Kopf
    public int DataLength { get; init; }    // Länge ohne Kopf
    public ChunkRef Reference { get; init; } // bei Base 1 und 2
    /// <summary>
    /// Points past the 4-byte header and past any chunk reference, so node-specific fields are read
    /// from here.
    /// </summary>
    public long PayloadOffset { get; init; }

    public string Name => FileNodeNames.Of(Id);
    public override string ToString() => $"{Name} (0x{Id:X3})";
}

public static class FileNodeNames
{
    private static readonly Dictionary<int, string> Names = new()
    {
        [0x004] = "ObjectSpaceManifestRoot",
        [0x008] = "ObjectSpaceManifestListReference",
        [0x00C] = "ObjectSpaceManifestListStart",
        [0x010] = "RevisionManifestListReference",
        [0x014] = "RevisionManifestListStart",
        [0x01B] = "RevisionManifestStart4",
        [0x01C] = "RevisionManifestEnd",
        [0x01E] = "RevisionManifestStart6",
        [0x01F] = "RevisionManifestStart7",
        [0x021] = "GlobalIdTableStartFNDX",
        [0x022] = "GlobalIdTableStart2",
        [0x024] = "GlobalIdTableEntryFNDX",
        [0x025] = "GlobalIdTableEntry2FNDX",
        [0x026] = "GlobalIdTableEntry3FNDX",
        [0x028] = "GlobalIdTableEnd",
        [0x02D] = "ObjectDeclarationWithRefCountFNDX",
        [0x02E] = "ObjectDeclarationWithRefCount2FNDX",
        [0x041] = "ObjectRevisionWithRefCountFNDX",
        [0x042] = "ObjectRevisionWithRefCount2FNDX",
        [0x059] = "RootObjectReference2FNDX",
        [0x05A] = "RootObjectReference3",
        [0x05C] = "RevisionRoleDeclaration",
        [0x05D] = "RevisionRoleAndContextDeclaration",
        [0x072] = "ObjectDeclarationFileData3RefCount",
        [0x073] = "ObjectDeclarationFileData3LargeRefCount",
        [0x084] = "ObjectInfoDependencyOverrides",
        [0x08C] = "DataSignatureGroupDefinition",
        [0x090] = "FileDataStoreListReference",
        [0x094] = "FileDataStoreObjectReference",
        [0x0A4] = "ObjectDeclaration2RefCount",
        [0x0A5] = "ObjectDeclaration2LargeRefCount",
        [0x0B0] = "ObjectGroupListReference",
        [0x0B4] = "ObjectGroupStart",
        [0x0B8] = "ObjectGroupEnd",
        [0x0C2] = "HashedChunkDescriptor2",
        [0x0C4] = "ReadOnlyObjectDeclaration2RefCount",
        [0x0C5] = "ReadOnlyObjectDeclaration2LargeRefCount",
        [0x0FF] = "ChunkTerminator",
    };

    /// <summary>
    /// Any ID missing from the table is named Unbekannt.
    /// </summary>
    public static string Of(int id) => Names.TryGetValue(id, out var name) ? name : "Unbekannt";
    public static bool IsKnown(int id) => Names.ContainsKey(id);
}

public sealed class OneStoreFile
{
    public static readonly Guid SectionFileType = new("7B5C52E4-D88C-4DA7-AEB1-5378D02996D3");
    public static readonly Guid TocFileType     = new("43FF2FA1-EFD9-4C76-9EE2-10EA5722765F");
    public static readonly Guid FileFormat      = new("109ADD3F-911B-49F5-A5D0-1791EDC8AED8");

    private const ulong FragmentMagic  = 0xA4567AB1F5F7F4C4UL;
    private const ulong FragmentFooter = 0x8BC215C38233BA4BUL;

    private readonly byte[] _data;

    public Guid FileType { get; private set; }
    public Guid FileId { get; private set; }
    public Guid FileVersion { get; private set; }
    public uint LastWriterVersion { get; private set; }
    public ChunkRef RootList { get; private set; }
    public ChunkRef TransactionLog { get; private set; }
    public bool IsSection => FileType == SectionFileType;
    public bool IsTableOfContents => FileType == TocFileType;

    /// <summary>Listen-ID → Anzahl gültiger Knoten (aus dem Transaktionsprotokoll).</summary>
    public IReadOnlyDictionary<uint, uint> ValidNodeCounts { get; private set; } = new Dictionary<uint, uint>();

    public OneStoreFile(byte[] data)
    {
        _data = data ?? throw new ArgumentNullException(nameof(data));
        ReadHeader();
        ReadTransactionLog();
    }

    /// <summary>
    /// The whole file is read into memory before parsing.
    /// </summary>
    public static OneStoreFile Open(string path) => new(File.ReadAllBytes(path));

    // ─── Kopf ─────────────────────────────────────────────────────────────────

    private void ReadHeader()
    {
        // The header takes 1024 bytes, so this check keeps all of the fixed-offset reads below in
        // range.
        if (_data.Length < 1024)
            throw new InvalidDataException("Die Datei ist zu kurz für einen ONESTORE-Kopf.");

        FileType = Guid(0);
        FileId = Guid(16);
        // The GUID at 48 identifies the format itself, while the file type at 0 tells a section
        // from a table of contents.
        if (Guid(48) != FileFormat)
            throw new InvalidDataException("Das ist keine OneNote-Datei im ONESTORE-Format.");

        if (FileType != SectionFileType && FileType != TocFileType)
            throw new InvalidDataException("Unbekannter Dateityp. Erwartet wird ein Abschnitt (.one) " +
                "oder ein Inhaltsverzeichnis (.onetoc2).");

        LastWriterVersion = U32(64);
        if (LastWriterVersion < 42)
            throw new InvalidDataException($"Zu altes Dateiformat (Version {LastWriterVersion}). " +
                "In OneNote einmal öffnen und neu speichern.");

        // Both references are 12 bytes: an 8-byte offset followed by a 4-byte length.
        TransactionLog = Ref64x32(160);
        RootList = Ref64x32(172);
        FileVersion = Guid(212);

        // The expected file size is at 196, and 0 there skips the check.
        var expected = U64(196);
        if (expected != 0 && expected != (ulong)_data.Length)
            throw new InvalidDataException($"Die Datei ist unvollständig: erwartet {expected} Bytes, " +
                $"vorhanden {_data.Length}.");
    }

    /// <summary>
    /// Liest das Transaktionsprotokoll: je Listen-ID die zuletzt eingetragene
    /// Anzahl gültiger Knoten. Einträge mit der ID 1 werden übergangen.
    /// </summary>
    private void ReadTransactionLog()
    {
        var counts = new Dictionary<uint, uint>();
        var chunk = TransactionLog;
        var seen = new HashSet<ulong>();

        while (!chunk.IsNil && seen.Add(chunk.Offset))
        {
            var position = (long)chunk.Offset;
            // Each log fragment ends with a 12-byte reference to the next fragment. The 8-byte
            // entries before it hold a list ID and a count, and since later entries overwrite
            // earlier ones, the last count per list wins.
            var boundary = position + chunk.Length - 12;

            while (position + 8 <= boundary)
            {
                var listId = U32(position);
                var count = U32(position + 4);
                position += 8;
                if (listId == 1) continue;
                counts[listId] = count;
            }

            // The loop ends on a nil reference or on an offset already seen.
            chunk = Ref64x32(boundary);
        }

        ValidNodeCounts = counts;
    }

    // ─── Listen ───────────────────────────────────────────────────────────────

    /// <summary>
    /// Liest die FileNodes einer Liste über alle Fragmente, bis die gültige
    /// Anzahl aus dem Transaktionsprotokoll erreicht ist.
    /// </summary>
    public List<FileNode> ReadList(ChunkRef start)
    {
        var result = new List<FileNode>();
        var chunk = start;
        var seen = new HashSet<ulong>();
        uint validCount = 0;
        // Stays null when the log has no count for the list. Nodes are then read until an end mark
        // or the fragment boundary.
        uint? expected = null;

        while (!chunk.IsNil && seen.Add(chunk.Offset))
        {
            var position = (long)chunk.Offset;
            // A fragment starts with 8 magic bytes and a 4-byte list ID, and its nodes begin at
            // +16. Its last 20 bytes are the 12-byte next-fragment reference and the 8-byte
            // footer.
            if (U64(position) != FragmentMagic)
                throw new InvalidDataException($"Kein FileNodeList-Fragment bei 0x{position:X}.");

            var listId = U32(position + 8);
            // The count is taken from the first fragment's list ID. validCount runs across all
            // fragments, so once it is reached, later fragments are still followed and
            // footer-checked but add no nodes.
            if (expected == null && ValidNodeCounts.TryGetValue(listId, out var fromTable))
                expected = fromTable;

            var nodeStart = position + 16;
            var boundary = position + chunk.Length - 20;

            while (nodeStart < boundary)
            {
                if (expected.HasValue && validCount >= expected.Value) break;

                // Bits 0–9 hold the ID, bits 10–22 the size including the header, bits 23–26 the
                // reference formats, and bits 27–30 the base type. Example: 0x080070A4 gives ID
                // 0x0A4, size 28 and base type 1.
                var header = U32(nodeStart);
                var id = (int)(header & 0x3FF);
                var size = (int)((header >> 10) & 0x1FFF);
                var baseType = (int)((header >> 27) & 0xF);

                // Any of these stops ends reading this fragment only. The footer is still checked
                // and the next fragment is followed.
                if (id is 0 or 0xFF) break;          // Endmarke
                if (size < 4) break;
                if (baseType > 2) break;
                if (nodeStart + size > boundary) break;

                var payload = nodeStart + 4;
                var reference = default(ChunkRef);
                if (baseType is 1 or 2)
                    reference = ReadReference(header, ref payload);

                result.Add(new FileNode
                {
                    Id = id,
                    BaseType = baseType,
                    DataOffset = nodeStart + 4,
                    DataLength = size - 4,
                    Reference = reference,
                    PayloadOffset = payload,
                });

                validCount++;
                nodeStart += size;
            }

            // Fußzeile
            if (U64(position + chunk.Length - 8) != FragmentFooter)
                throw new InvalidDataException($"Fragment bei 0x{position:X} ist beschädigt.");

            // Verweis auf das nächste Fragment
            chunk = Ref64x32(position + chunk.Length - 20);
        }

        return result;
    }

    /// <summary>
    /// The offset format decodes as 0 = 8 bytes, 1 = 4 bytes, 2 = 2 bytes times 8, 3 = 4 bytes
    /// times 8. The length format decodes as 0 = 4 bytes, 1 = 8 bytes, 2 = 1 byte times 8, 3 = 2
    /// bytes times 8. Example: offset format 2 with a stored 0x0100 gives offset 0x800, and
    /// position advances by 2.
    /// </summary>
    private ChunkRef ReadReference(uint header, ref long position)
    {
        var stpFormat = (int)((header >> 23) & 3);
        var cbFormat = (int)((header >> 25) & 3);

        ulong offset;
        switch (stpFormat)
        {
            case 0: offset = U64(position); position += 8; break;
            case 1: offset = U32(position); position += 4; break;
            case 2: offset = U16(position) * 8ul; position += 2; break;
            default: offset = U32(position) * 8ul; position += 4; break;
        }

        uint length;
        switch (cbFormat)
        {
            case 0: length = U32(position); position += 4; break;
            // The 8-byte length is cast to uint, so only its low 32 bits are kept.
            case 1: length = (uint)U64(position); position += 8; break;
            case 2: length = _data[position] * 8u; position += 1; break;
            default: length = U16(position) * 8u; position += 2; break;
        }

        return new ChunkRef(offset, length);
    }

    // ─── Lesehilfen ───────────────────────────────────────────────────────────

    public ReadOnlySpan<byte> Span(long offset, int length) => new(_data, checked((int)offset), length);
    /// <summary>
    /// Builds the Guid from 16 bytes through Span, whose checked cast throws OverflowException for
    /// offsets beyond int range.
    /// </summary>
    public Guid Guid(long offset) => new(Span(offset, 16));
    public ushort U16(long offset) => BitConverter.ToUInt16(_data, (int)offset);
    public uint U32(long offset) => BitConverter.ToUInt32(_data, (int)offset);
    public ulong U64(long offset) => BitConverter.ToUInt64(_data, (int)offset);
    /// <summary>
    /// Reads the 12-byte reference layout used by the header, the log and the fragments: an 8-byte
    /// offset followed by a 4-byte length.
    /// </summary>
    public ChunkRef Ref64x32(long offset) => new(U64(offset), U32(offset + 8));
    public long Length => _data.Length;
}
