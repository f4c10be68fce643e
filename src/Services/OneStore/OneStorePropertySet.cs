using System.IO;
using System.Text;

namespace Notizi.Services.OneStore;

/// <summary>One PropertySet of the object space, see [MS-ONESTORE] 2.6.7. A set is a
/// counted list of OIDs (in document order) followed by a body of typed values.</summary>
public sealed class PropertySet
{
    const int MaxNesting = 64;

    readonly Dictionary<int, object?> _values = new();
    int _nesting;

    public PropertySet() { }

    public IReadOnlyDictionary<int, object?> Values => _values;

    public bool Has(int prid) => _values.ContainsKey(prid);

    public byte[]? Blob(int prid) => _values.GetValueOrDefault(prid) as byte[];

    /// <summary>
    /// False when the prid is absent or holds anything other than a bool.
    /// </summary>
    public bool Flag(int prid) => _values.GetValueOrDefault(prid) is bool value && value;

    /// <summary>
    /// Absent prids and values that are not uint give 0.
    /// </summary>
    public uint Number(int prid) => _values.GetValueOrDefault(prid) is uint u ? u : 0;

    public IReadOnlyList<uint> References(int prid) =>
        (IReadOnlyList<uint>?)(_values.GetValueOrDefault(prid) as List<uint>) ?? Array.Empty<uint>();

    /// <summary>The text of the set: Unicode (prid 7202, a UTF-16 string with a
    /// terminating zero) or, for a few set kinds, plain one-byte text.</summary>
    public string? Text
    {
        get
        {
            // UTF-16, little-endian; trailing zeros are dropped.
            if (Blob(Prid.RichEditTextUnicode) is { Length: >= 2 } utf16) return Clean(Encoding.Unicode.GetString(utf16));
            // Latin-1 maps every byte to a character, so this decoding never fails. Unicode text
            // takes precedence when both are present.
            if (Blob(Prid.TextExtendedAscii) is { Length: >= 1 } ascii) return Clean(Encoding.Latin1.GetString(ascii));
            return null;
        }
    }

    // In the body text a vertical tab marks a line break; trailing zeros are filler.
    static string Clean(string text) => text.TrimEnd('\0').Replace('\v', '\n');

    /// <summary>
    /// Reads one set starting at offset: a header word, the OID list, an optional skipped stream of
    /// object space ids, then the body. Example: a header of 0x80000003 gives 3 OIDs, no id stream,
    /// and a body starting at offset + 16.
    /// </summary>
    public static PropertySet Read(OneStoreFile file, long offset)
    {
        var count = file.U32(offset);
        var referenceCount = count & 0xFFFFFF;
        var osidStreamNotPresent = (count >> 31 & 1) != 0;
        var oids = new List<uint>();
        for (var i = 0; i < referenceCount; i++) oids.Add(file.U32(offset + 4 + i * 4));
        // The cast to long keeps a large 24-bit reference count from wrapping while it is
        // multiplied by 4.
        var position = offset + 4 + (long)referenceCount * 4;
        if (!osidStreamNotPresent)
        {
            // Object space ids and (rarely) context ids – both are skipped.
            var osidHeader = file.U32(position);
            position += 4 + (osidHeader & 0xFFFFFF) * 4;
            // Bit 30 of the header adds a second counted list of 4-byte ids, which is skipped the
            // same way.
            if ((osidHeader >> 30 & 1) != 0) position += 4 + (int)(file.U32(position) & 0xFFFFFF) * 4;
        }
        var set = new PropertySet();
        // One cursor serves the whole set, including nested sets, so OID references are taken in
        // document order.
        var cursor = 0;
        set.ReadBody(file, ref position, oids, ref cursor);
        return set;
    }

    // A body: the property count, one 4-byte id per property (id, type, boolean value),
    // then the type specific value data. Embedded sub-PropertySets are parsed
    // recursively and discarded; they draw from the same OID list.
    void ReadBody(OneStoreFile file, ref long position, List<uint> oids, ref int cursor)
    {
        // A nested set gets its parent's level plus one, so nesting deeper than MaxNesting throws
        // instead of recursing further.
        if (_nesting > MaxNesting)
            throw new InvalidDataException("Property sets are nested too deeply.");
        var propertyCount = file.U16(position);
        position += 2;
        var infos = new (int prid, int type, bool booleanValue)[propertyCount];
        for (var i = 0; i < propertyCount; i++)
        {
            var propertyId = file.U32(position);
            position += 4;
            // Low 26 bits are the prid, bits 26–30 the type and bit 31 the boolean. Example:
            // 0x88000005 gives prid 5, type 2, value true.
            infos[i] = ((int)propertyId & 0x3FFFFFF, (int)(propertyId >> 26) & 0x1F, (propertyId >> 31) != 0);
        }
        // All ids come before any value data, so the values are read in a second pass in the same
        // order.
        foreach (var (prid, type, booleanValue) in infos)
        {
            switch (type)
            {
                // The prid is stored with a null value, so Has is true while Blob, Flag and Number
                // give their defaults.
                case 1: _values[prid] = null; break;
                case 2: _values[prid] = booleanValue; break;
                case 3: _values[prid] = (uint)file.Span(position, 1)[0]; position += 1; break;
                case 4: _values[prid] = (uint)file.U16(position); position += 2; break;
                case 5: _values[prid] = file.U32(position); position += 4; break;
                case 6: _values[prid] = file.U64(position); position += 8; break;
                case 7:
                {
                    var length = file.U32(position);
                    position += 4;
                    _values[prid] = file.Span(position, (int)length).ToArray();
                    position += length;
                    break;
                }
                // Reference types use no body bytes. They take entries from the shared OID list,
                // and cursor order must follow the property order.
                case 8: _values[prid] = Take(oids, ref cursor, 1); break;
                case 9:
                {
                    var arrayCount = file.U32(position);
                    position += 4;
                    // Take stops at the end of the OID list, so a count larger than the remaining
                    // entries yields a shorter list.
                    _values[prid] = Take(oids, ref cursor, (int)Math.Min(arrayCount, int.MaxValue));
                    break;
                }
                case 10: break; // no data in the body
                // Four body bytes are skipped and no OIDs are taken for this type.
                case 11: position += 4; break;
                case 12: break; // no data in the body
                case 13: position += 4; break;
                case 16:
                {
                    var arrayCount = file.U32(position);
                    // Eight bytes come before the first sub-set: the count just read plus four
                    // more.
                    position += 8;
                    // The sub-sets are discarded but must still be read to advance position and
                    // cursor past them.
                    for (uint i = 0; i < arrayCount; i++) new PropertySet { _nesting = _nesting + 1 }.ReadBody(file, ref position, oids, ref cursor);
                    break;
                }
                case 17:
                    new PropertySet { _nesting = _nesting + 1 }.ReadBody(file, ref position, oids, ref cursor);
                    break;
                default:
                    // The data size of an unknown type is unknown, so nothing after it can be
                    // located. Values already stored stay in the set.
                    return; // an inconsistent set – stop parsing it
            }
        }
    }

    static List<uint> Take(List<uint> oids, ref int cursor, int count)
    {
        // The capacity is clamped to the OIDs still unread, so a huge or negative count never
        // over-allocates.
        var result = new List<uint>(Math.Max(0, Math.Min(count, oids.Count - cursor)));
        for (var i = 0; i < count && cursor < oids.Count; i++) result.Add(oids[cursor++]);
        return result;
    }
}
