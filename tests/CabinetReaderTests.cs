using System.IO.Compression;
using System.Text;
using Notizi.Services.OneStore;
using Xunit;

public class CabinetReaderTests
{
    [Fact]
    public void Read_GivesTheFilesOfAStoredAndOfAnMsZipFolderWhoseSecondBlockUsesTheFirst()
    {
        var a = Enumerable.Range(0, 3000).Select(i => (byte)(i * 7)).ToArray();
        // Nine repeating line texts give deflate back-references inside the first block.
        var first = Encoding.ASCII.GetBytes(string.Concat(Enumerable.Range(0, 40).Select(i => $"Zeile {i % 9}: Der Fuchs springt. ")));
        // After five new bytes the second block repeats the first, so its matches reach back into
        // the first block's window.
        byte[] second = [.. "Neu: "u8, .. first];
        var plain = first.Concat(second).ToArray();

        // Method 0 stores, method 1 is MSZIP. With 1120 bytes in the first MSZIP block, c.txt
        // starts at 700 and spans the block boundary.
        var cab = Cab(
            (0, [("a.bin", a)], [(a[..1000], 1000), (a[1000..], 2000)]),
            (1, [("b.txt", plain[..700]), ("c.txt", plain[700..])], MsZip(first, second)));
        var entries = CabinetReader.Read(cab);

        Assert.Equal(["a.bin", "b.txt", "c.txt"], entries.Select(e => e.Name));
        Assert.Equal(a, entries[0].Data);
        Assert.Equal(plain[..700], entries[1].Data);
        Assert.Equal(plain[700..], entries[2].Data);
    }

    [Fact]
    public void Read_RefusesWhatIsNoCabinetAndAnLzxFolder()
    {
        // 64 zero bytes lack the MSCF signature.
        var noCab = Assert.Throws<InvalidDataException>(() => CabinetReader.Read(new byte[64]));
        Assert.Equal("Das ist kein Cabinet-Archiv (.onepkg).", noCab.Message);

        // The low nibble 3 selects LZX; the high byte carries its window size.
        var lzx = Cab((0x1503, [("a.one", new byte[4])], [(new byte[8], 4)]));
        var ex = Assert.Throws<InvalidDataException>(() => CabinetReader.Read(lzx));
        Assert.StartsWith("Dieses Paket ist LZX-komprimiert.", ex.Message);
    }

    // Two MSZIP blocks of one deflate stream: a sync flush ends the first block on a byte
    // boundary (an empty final block closes it), the second refers back into the first.
    static (byte[], int)[] MsZip(byte[] first, byte[] second)
    {
        var ms = new MemoryStream();
        int cut;
        using (var z = new DeflateStream(ms, CompressionLevel.SmallestSize, leaveOpen: true))
        {
            z.Write(first);
            z.Flush();
            cut = (int)ms.Length;
            z.Write(second);
        }
        var packed = ms.ToArray();
        // Each block starts with the CK signature; the uncompressed sizes are the original chunk
        // lengths.
        return [([.. "CK"u8, .. packed[..cut], 0x03, 0x00], first.Length), ([.. "CK"u8, .. packed[cut..]], second.Length)];
    }

    // MS-CAB: header, CFFOLDERs, CFFILEs, then the CFDATA blocks (checksum 0: none).
    static byte[] Cab(params (int Method, (string Name, byte[] Data)[] Files, (byte[] Payload, int Size)[] Blocks)[] folders)
    {
        var files = new BinaryWriter(new MemoryStream());
        var data = new BinaryWriter(new MemoryStream());
        var fileCount = 0;
        for (var i = 0; i < folders.Length; i++)
        {
            var offset = 0;
            foreach (var (name, bytes) in folders[i].Files)
            {
                // CFFILE: size, offset within the folder's uncompressed data, folder index, six
                // zero bytes for date, time and attributes, then a zero-terminated name. Offsets
                // restart at 0 per folder.
                files.Write(bytes.Length); files.Write(offset); files.Write((ushort)i);
                files.Write(new byte[6]); files.Write(Encoding.ASCII.GetBytes(name + "\0"));
                offset += bytes.Length;
                fileCount++;
            }
        }
        // A 36-byte header and 8 bytes per CFFOLDER; with two folders the CFFILEs start at 52.
        var dataStart = 36 + 8 * folders.Length + (int)files.BaseStream.Length;
        var cffolders = new BinaryWriter(new MemoryStream());
        foreach (var folder in folders)
        {
            // Each folder points at its first CFDATA, after the blocks of earlier folders.
            cffolders.Write(dataStart + (int)data.BaseStream.Length);
            cffolders.Write((ushort)folder.Blocks.Length); cffolders.Write((ushort)folder.Method);
            foreach (var (payload, size) in folder.Blocks)
            {
                // CFDATA: checksum, compressed size, uncompressed size, payload.
                data.Write(0); data.Write((ushort)payload.Length); data.Write((ushort)size); data.Write(payload);
            }
        }

        var cab = new BinaryWriter(new MemoryStream());
        cab.Write("MSCF"u8); cab.Write(0); cab.Write(dataStart + (int)data.BaseStream.Length); cab.Write(0);
        cab.Write(36 + 8 * folders.Length); cab.Write(0); cab.Write((byte)3); cab.Write((byte)1);
        cab.Write((ushort)folders.Length); cab.Write((ushort)fileCount); cab.Write(new byte[6]);
        // This order must match the offsets written above.
        foreach (var w in new[] { cffolders, files, data }) cab.Write(((MemoryStream)w.BaseStream).ToArray());
        return ((MemoryStream)cab.BaseStream).ToArray();
    }
}
