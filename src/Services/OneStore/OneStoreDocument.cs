/*
 * Builds pages from an ONESTORE file. Read walks the root file node list, and for each object
 * space manifest reference, ReadObjectSpace walks that space's revision manifest lists. Along the
 * way it collects global ID tables, root object references and object declarations into one object
 * dictionary per space. A space becomes a StorePage only when a role-1 root points at a page
 * manifest object, and FindTitle then names it. Each StoreObject keeps a copy of the ID table in
 * force when it was declared, so Children can resolve that object's compact child references
 * later. Failures in a space or an object become warnings instead of aborting the load.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;

namespace Notizi.Services.OneStore;

/// <summary>
/// Holds one declared object: its jcid, its parsed properties, and a snapshot of the ID table used
/// to resolve the compact references in those properties.
/// </summary>
public sealed class StoreObject
{
    public uint Jcid { get; init; }
    public PropertySet Properties { get; init; } = new();
    public IReadOnlyDictionary<uint, Guid> IdTable { get; init; } = new Dictionary<uint, Guid>();
}

/// <summary>
/// Objects holds every object declared in the space, including those not reachable from Root.
/// </summary>
public sealed class StorePage
{
    public Guid Id { get; init; }
    public ObjectId Root { get; init; }
    public string Title { get; set; } = "OneNote-Seite";
    public IReadOnlyDictionary<ObjectId, StoreObject> Objects { get; init; } = new Dictionary<ObjectId, StoreObject>();
}

public sealed class OneStoreDocument
{
    // FileNodeIDs
    private const int ObjectSpaceManifestListReference = 0x008;
    private const int RevisionManifestListReference    = 0x010;
    private const int GlobalIdTableStart2              = 0x022;
    private const int GlobalIdTableEntry               = 0x024;
    private const int RootObjectReference3             = 0x05A;
    private const int ObjectGroupListReference         = 0x0B0;

    // ObjectDeclaration2(Large)RefCount, ReadOnlyObjectDeclaration2(Large)RefCount
    private static readonly int[] Declarations =
    {
        0x0A4,
        0x0A5,
        0x0C4,
        0x0C5,
    };

    // Eigenschaften, die Kindverweise enthalten
    private static readonly int[] ChildProperties =
    {
        Prid.ContentChildNodes,
        Prid.ElementChildNodes,
        Prid.StructureElementChildNodes,
        Prid.ListNodes,
    };

    private readonly OneStoreFile _file;
    public List<StorePage> Pages { get; } = new();
    public List<string> Warnings { get; } = new();

    public OneStoreDocument(OneStoreFile file) { _file = file; }

    public static OneStoreDocument Load(string path)
    {
        var file = OneStoreFile.Open(path);
        var document = new OneStoreDocument(file);
        document.Read();
        return document;
    }

    /// <summary>
    /// Only nodes with ID 0x008 are followed, and their payload starts with the space's GUID. A
    /// failing space is logged with its GUID and the loop goes on. A space without a page root is
    /// dropped without a warning.
    /// </summary>
    public void Read()
    {
        foreach (var node in _file.ReadList(_file.RootList))
        {
            if (node.Id != ObjectSpaceManifestListReference) continue;
            var spaceId = _file.Guid(node.PayloadOffset);
            try
            {
                var page = ReadObjectSpace(spaceId, node.Reference);
                if (page != null) Pages.Add(page);
            }
            catch (Exception ex)
            {
                Warnings.Add($"Objektbereich {spaceId}: {ex.Message}");
            }
        }
    }

    private StorePage? ReadObjectSpace(Guid spaceId, ChunkRef manifest)
    {
        // These collections span all revisions of the space, so a later declaration of the same
        // ObjectId replaces the earlier one.
        var objects = new Dictionary<ObjectId, StoreObject>();
        var roots = new List<(uint Role, ObjectId Id)>();
        var idTable = new Dictionary<uint, Guid>();

        // Manifestliste → Revisionen
        foreach (var node in _file.ReadList(manifest))
        {
            if (node.Id != RevisionManifestListReference) continue;
            foreach (var sub in _file.ReadList(node.Reference))
            {
                switch (sub.Id)
                {
                    case GlobalIdTableStart2:
                        // A new table replaces the dictionary, which drops the previous table's
                        // indexes. Object snapshots already taken keep the old entries.
                        idTable = new Dictionary<uint, Guid>();
                        break;
                    case GlobalIdTableEntry:
                        // The entry payload is a 4-byte index followed by the 16-byte GUID.
                        idTable[_file.U32(sub.PayloadOffset)] = _file.Guid(sub.PayloadOffset + 4);
                        break;
                    case RootObjectReference3:
                        // The payload is a 20-byte extended ID (a GUID, then a 4-byte number),
                        // followed by a 4-byte role.
                        roots.Add((_file.U32(sub.PayloadOffset + 20), new ObjectId(
                            _file.Guid(sub.PayloadOffset), _file.U32(sub.PayloadOffset + 16))));
                        break;
                    case ObjectGroupListReference:
                        // Entries added inside the object group go into this same dictionary and
                        // stay visible to later nodes of the revision.
                        ReadObjectGroup(sub.Reference, objects, idTable);
                        break;
                }
            }
        }

        // Haupt-Wurzel: Rolle 1, Objektart 0x60037
        var root = roots
            .Where(r => r.Role == 1 && objects.TryGetValue(r.Id, out var o)
                        && o.Jcid == Jcid.PageManifest)
            .Select(r => (ObjectId?)r.Id)
            .LastOrDefault();

        // LastOrDefault takes the last qualifying root in list order. A null result means no
        // role-1 root refers to a loaded page manifest, and the space yields no page.
        if (root == null) return null;

        var page = new StorePage { Id = spaceId, Root = root.Value, Objects = objects };
        page.Title = FindTitle(page) ?? "OneNote-Seite";
        return page;
    }

    private void ReadObjectGroup(ChunkRef group,
        Dictionary<ObjectId, StoreObject> objects, Dictionary<uint, Guid> idTable)
    {
        foreach (var node in _file.ReadList(group))
        {
            if (node.Id == GlobalIdTableEntry)
                idTable[_file.U32(node.PayloadOffset)] = _file.Guid(node.PayloadOffset + 4);
            else if (Array.IndexOf(Declarations, node.Id) >= 0 && node.BaseType == 1)
            {
                // The check above limits this branch to base type 1, whose chunk reference points
                // at the property set. The payload starts with the compact object ID and then the
                // jcid.
                var compact = _file.U32(node.PayloadOffset);
                var jcid = _file.U32(node.PayloadOffset + 4);
                var id = Resolve(compact, idTable);
                if (id == null) continue;

                try
                {
                    // The ID table is copied because idTable keeps changing as later entries and
                    // tables are read.
                    objects[id.Value] = new StoreObject
                    {
                        Jcid = jcid,
                        Properties = PropertySet.Read(_file, (long)node.Reference.Offset),
                        IdTable = new Dictionary<uint, Guid>(idTable),
                    };
                }
                catch (Exception ex)
                {
                    // A property set that fails to parse drops only this object.
                    Warnings.Add($"Objekt 0x{compact:X}: {ex.Message}");
                }
            }
        }
    }

    /// <summary>Löst eine komprimierte ID auf: obere 24 Bit Index in die Id-Tabelle, untere 8 Bit Objektnummer.</summary>
    public static ObjectId? Resolve(uint compact, IReadOnlyDictionary<uint, Guid> table)
    {
        // Example: compact 0x00000305 gives index 3 and object number 5. If the table has no index
        // 3, the result is null.
        var index = compact >> 8;
        var number = compact & 0xFF;
        if (!table.TryGetValue(index, out var guid)) return null;
        return new ObjectId(guid, number);
    }

    /// <summary>Titel: der erste nichtleere Text der Eigenschaft 0x1CF3, sonst der erste Text unter einem Objekt der Art 0x6002C.</summary>
    private string? FindTitle(StorePage page)
    {
        // Objects are checked in dictionary enumeration order. Blobs shorter than 2 bytes are
        // skipped, and the rest are decoded as UTF-16LE with trailing zeros and whitespace
        // removed.
        foreach (var (_, value) in page.Objects)
        {
            var bytes = value.Properties.Blob(Prid.CachedTitleString);
            if (bytes == null || bytes.Length < 2) continue;
            var text = Encoding.Unicode.GetString(bytes).TrimEnd('\0').Trim();
            if (text.Length > 0) return text;
        }

        // Sonst: der erste Text unter einem Objekt der Art 0x6002C
        foreach (var (_, value) in page.Objects)
        {
            // This fallback runs only if no object has a usable cached title.
            if (value.Jcid != Jcid.Title) continue;
            foreach (var child in Children(page, value))
                if (!string.IsNullOrWhiteSpace(child.Properties.Text))
                    return child.Properties.Text!.Trim();
        }
        return null;
    }

    /// <summary>
    /// Kinder eines Objekts. Die komprimierten Kindverweise werden mit der
    /// Id-Tabelle des Elternobjekts aufgelöst.
    /// </summary>
    public static IEnumerable<StoreObject> Children(StorePage page, StoreObject parent)
    {
        // Properties are tried in the fixed order of ChildProperties, and references in their
        // stored order. References that cannot be resolved, or that point to objects not in the
        // page, are skipped. The result is produced lazily.
        foreach (var prop in ChildProperties)
            foreach (var reference in parent.Properties.References(prop))
            {
                var id = Resolve(reference, parent.IdTable);
                if (id != null && page.Objects.TryGetValue(id.Value, out var child))
                    yield return child;
            }
    }
}
