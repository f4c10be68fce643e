/*
 * Splits a cabinet archive held in memory into named byte arrays. Read checks the signature, reads
 * the folder table that follows the 36-byte header and the file table at the offset the header
 * gives, and has Unpack turn each folder's data blocks into one contiguous array. It then copies
 * each file's slice out of its folder by offset and size. Unpack handles stored and MSZIP blocks,
 * and for MSZIP it carries up to 32 KB of earlier output into each later block of the same folder.
 * Unsupported layouts and methods raise InvalidDataException.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Text;

namespace Notizi.Services.OneStore;

/// <summary>
/// Entpackt ein .onepkg. Eine .onepkg ist ein gewöhnliches Cabinet-Archiv
/// (MS-CAB), unkomprimiert oder MSZIP-komprimiert, in dem die .one-Abschnitte liegen.
/// </summary>
public static class CabinetReader
{
    /// <summary>
    /// The signature is the four ASCII bytes MSCF. The buffer must be longer than four bytes, so an
    /// exactly four-byte buffer is rejected.
    /// </summary>
    public static bool LooksLikeCabinet(byte[] data) =>
        data.Length > 4 && data[0] == 'M' && data[1] == 'S' && data[2] == 'C' && data[3] == 'F';

    public static List<CabinetEntry> Read(byte[] data)
    {
        if (!LooksLikeCabinet(data))
            throw new InvalidDataException("Das ist kein Cabinet-Archiv (.onepkg).");

        // Header fields are read at fixed offsets: the file count at 28, the folder count at 26,
        // and the absolute offset of the first file entry at 16.
        var fileCount = BitConverter.ToUInt16(data, 28);
        var folderCount = BitConverter.ToUInt16(data, 26);
        var firstFile = BitConverter.ToUInt32(data, 16);

        // Reservierte Bereiche (RESERVE_PRESENT) werden nicht unterstützt.
        if ((data[30] & 0x04) != 0)
            throw new InvalidDataException("Dieses Paket nutzt reservierte Cabinet-Bereiche und wird nicht unterstützt.");

        // ─── CFFOLDER ─────────────────────────────────────────────────────────
        var folders = new List<(uint Start, int Blocks, int Method)>();
        // Folder entries start right after the 36-byte fixed header and take 8 bytes each: the
        // data start offset, the block count and the compression type. Because the reserve flag is
        // rejected above, no reserve area can sit in between.
        var pos = 36;
        for (var i = 0; i < folderCount; i++)
        {
            folders.Add((BitConverter.ToUInt32(data, pos),
                         BitConverter.ToUInt16(data, pos + 4),
                         BitConverter.ToUInt16(data, pos + 6)));
            pos += 8;
        }

        // ─── CFFILE ───────────────────────────────────────────────────────────
        var files = new List<(string Name, uint Size, uint OffsetInFolder, int Folder)>();
        // Each file entry has 16 fixed bytes: the size, the offset within the unpacked folder and
        // the folder index, then fields that are not read. A zero-terminated ASCII name follows.
        pos = (int)firstFile;
        for (var i = 0; i < fileCount; i++)
        {
            var size = BitConverter.ToUInt32(data, pos);
            var offset = BitConverter.ToUInt32(data, pos + 4);
            var folderIndex = BitConverter.ToUInt16(data, pos + 8);
            pos += 16;

            // The name scan also stops at the buffer end, so an unterminated name takes the rest
            // of the data. The pos++ below steps past the terminator.
            var nameStart = pos;
            while (pos < data.Length && data[pos] != 0) pos++;
            var name = Encoding.ASCII.GetString(data, nameStart, pos - nameStart);
            pos++;
            files.Add((name, size, offset, folderIndex));
        }

        // ─── CFDATA entpacken ─────────────────────────────────────────────────
        var unpacked = new Dictionary<int, byte[]>();
        // Every folder is unpacked up front, even one no file refers to. An exception in any
        // folder aborts the whole read.
        for (var f = 0; f < folders.Count; f++)
            unpacked[f] = Unpack(data, folders[f]);

        var result = new List<CabinetEntry>();
        foreach (var file in files)
        {
            // A file whose folder index is at or above the folder count has no unpacked block and
            // is skipped without notice.
            if (!unpacked.TryGetValue(file.Folder, out var block)) continue;
            // Einträge, die über den entpackten Ordner hinausreichen, werden übergangen.
            if (file.OffsetInFolder + file.Size > block.Length) continue;

            // Example: a file with offset 100 and size 50 in a 1,000-byte folder receives bytes
            // 100 to 149.
            var content = new byte[file.Size];
            Array.Copy(block, file.OffsetInFolder, content, 0, file.Size);
            result.Add(new CabinetEntry(file.Name, content));
        }
        return result;
    }

    /// <summary>
    /// Only the low four bits of the type field select the method; the upper bits are masked off.
    /// </summary>
    private static byte[] Unpack(byte[] data, (uint Start, int Blocks, int Method) folder)
    {
        var method = folder.Method & 0x0F;

        // 0 = unkomprimiert, 1 = MSZIP, 3 = LZX
        if (method == 3)
            throw new InvalidDataException(
                "Dieses Paket ist LZX-komprimiert. Bitte in OneNote die Abschnitte einzeln als .one exportieren.");
        if (method != 0 && method != 1)
            throw new InvalidDataException($"Unbekanntes Cabinet-Verfahren {method}.");

        using var result = new MemoryStream();
        var pos = (int)folder.Start;
        for (var b = 0; b < folder.Blocks; b++)
        {
            // Each data block header is 8 bytes. A checksum at +0 is not verified, the compressed
            // size is at +4, the uncompressed size is at +6, and the block data follows.
            var size = BitConverter.ToUInt16(data, pos + 4);
            var outputSize = BitConverter.ToUInt16(data, pos + 6);
            pos += 8;

            // Stored blocks are copied as they are, and the stated output size is not used.
            if (method == 0) // Stored
            {
                result.Write(data, pos, size);
                pos += size;
                continue;
            }

            // Signatur 'CK', darauf Deflate ohne Kopf und Prüfsumme
            if (data[pos] != 'C' || data[pos + 1] != 'K')
                throw new InvalidDataException("Beschädigter MSZIP-Block.");

            // Der Verlauf (bis 32 KB) gilt über die Blöcke eines Ordners hinweg: er wird als
            // unkomprimierter Deflate-Block (BFINAL 0, BTYPE 00, LEN, NLEN) vorangestellt.
            var history = (int)Math.Min(result.Length, 32768);
            // Example: with 40,000 bytes already unpacked, history is 32,768 (0x8000). The prefix
            // is then 0, 0x00, 0x80, 0xFF, 0x7F, followed by the last 32,768 output bytes, so
            // back-references in the new block can reach into them.
            using var deflate = new MemoryStream();
            if (history > 0)
            {
                deflate.Write([0, (byte)history, (byte)(history >> 8), (byte)~history, (byte)(~history >> 8)]);
                // GetBuffer returns the stream's internal buffer. Only its first Length bytes are
                // valid, which is why the copy starts at Length minus history.
                deflate.Write(result.GetBuffer(), (int)result.Length - history, history);
            }
            // The two signature bytes are skipped, so size - 2 bytes of raw deflate data follow
            // the prefix.
            deflate.Write(data, pos + 2, size - 2);
            deflate.Position = 0;
            using var inflate = new DeflateStream(deflate, CompressionMode.Decompress);

            // The decompressor first returns the replayed history, so the buffer holds the history
            // plus the block's stated output size. The loop is needed because Read may return
            // fewer bytes than asked, and it stops at end of stream.
            var restored = new byte[history + outputSize];
            var read = 0;
            while (read < restored.Length)
            {
                var n = inflate.Read(restored, read, restored.Length - read);
                if (n <= 0) break;
                read += n;
            }
            // Only the bytes after the replayed history are appended to the folder's output.
            result.Write(restored, history, read - history);
            pos += size;
        }

        return result.ToArray();
    }
}
