/*
 * Packs packages into a pair of files: a .ucas data file holding each package's bytes followed by
 * a generated header chunk, and a table file at tocPath. The table lists chunk ids, offsets,
 * lengths, 64 KiB block records, a directory index of package paths, and chunk hashes. Write
 * validates the input, builds the index and header in memory, streams every chunk into the .ucas
 * while recording block positions, and then writes the table. Chunks follow the caller's package
 * order with the header last, and directory entries point at chunks by that same index.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;

namespace BelvoTix
{
    internal static class IoStore
    {
        /// <summary>
        /// Id keys both the chunk id and the header's sorted id list, while Exports, Bundles and
        /// Imports are copied into the header summary.
        /// </summary>
        internal sealed class Package {
            public ulong Id;
            public string Path;
            public byte[] Data;
            public int Exports;
            public int Bundles;
            public ulong[] Imports;
        }

        /// <summary>
        /// Offset counts whole 64 KiB blocks, not .ucas bytes, and only the first 20 bytes of Hash
        /// are written.
        /// </summary>
        private sealed class Chunk {
            public byte[] Id, Hash;
            public long Offset, Length;
        }
        /// <summary>
        /// Tree node using first-child and next-sibling links plus the head of its file list;
        /// 0xffffffff means no link or, for the root, no name.
        /// </summary>
        private sealed class Directory {
            public uint Name = 0xffffffffu;
            public uint Child = 0xffffffffu, Next = 0xffffffffu;
            public uint File = 0xffffffffu;
        }
        private sealed class Entry {
            public uint Name, Chunk;
            public uint Next = 0xffffffffu;
        }

        private const int BlockSize = 65536;

        private static void Require(bool ok, string reason)
        {
            if (!ok) throw new IOException("Asset container: " + reason);
        }

        /// <summary>
        /// The length prefix counts the UTF-8 bytes plus the trailing zero, so "ab" writes 3, then
        /// 'a', 'b', 0.
        /// </summary>
        private static void FString(BinaryWriter writer, string value)
        {
            byte[] bytes = System.Text.Encoding.UTF8.GetBytes(value);
            writer.Write(bytes.Length + 1);
            writer.Write(bytes);
            writer.Write((byte)0);
        }

        /// <summary>
        /// Bytes 0–7 hold the value in BitConverter order, bytes 8–10 stay zero, and byte 11 holds
        /// the type: Write passes 1 for packages and 6 for the header chunk.
        /// </summary>
        private static byte[] Id(ulong value, byte type)
        {
            var result = new byte[12];
            Buffer.BlockCopy(BitConverter.GetBytes(value), 0, result, 0, 8);
            result[11] = type;
            return result;
        }

        /// <summary>
        /// Writes the low bytes of value after checking that it fits. For example, 0x010203 in 3
        /// bytes is 01 02 03 big-endian and 03 02 01 little-endian, and a 5-byte field holds up to
        /// 2^40 − 1.
        /// </summary>
        private static void Packed(BinaryWriter writer, long value, int bytes,
            bool bigEndian)
        {
            Require(value >= 0 && (ulong)value < (1UL << (bytes * 8)),
                "a packed integer exceeds its field.");
            for (int i = 0; i < bytes; i++)
                writer.Write((byte)(value >> (8 * (bigEndian ? bytes - i - 1 : i))));
        }

        /// <summary>
        /// A folder becomes a node the first time it is seen and is appended to the end of its
        /// parent's child chain. Each file is appended to its folder's file chain, and each
        /// distinct name gets one string id in first-use order. For example, paths "x/a" and "x/b"
        /// give root (0) and x (1), entries a (0) and b (1) with x.File = 0 and a.Next = 1, and
        /// strings x, a, b.
        /// </summary>
        private static byte[] DirectoryIndex(IList<Package> packages)
        {
            var directories = new List<Directory> { new Directory() };
            var entries = new List<Entry>();
            var strings = new List<string>();
            var stringIds = new Dictionary<string, uint>(
                StringComparer.Ordinal);
            var folders = new Dictionary<string, uint>(StringComparer.Ordinal) {
                { "", 0 }
            };
            Func<string, uint> stringId = text => {
                uint existing;
                if (stringIds.TryGetValue(text, out existing)) return existing;
                existing = (uint)strings.Count;
                strings.Add(text);
                stringIds.Add(text, existing);
                return existing;
            };

            for (int index = 0; index < packages.Count; index++) {
                string[] parts = packages[index].Path.Split('/');
                uint parent = 0;
                string key = "";
                // Only the segments before the last become folders; the last segment is the file
                // name.
                for (int d = 0; d < parts.Length - 1; d++) {
                    key += "/" + parts[d];
                    uint existing;
                    if (!folders.TryGetValue(key, out existing)) {
                        existing = (uint)directories.Count;
                        directories.Add(new Directory { Name = stringId(parts[d]) });
                        uint child = directories[(int)parent].Child;
                        if (child == 0xffffffffu) directories[(int)parent].Child = existing;
                        else {
                            while (directories[(int)child].Next != 0xffffffffu)
                                child = directories[(int)child].Next;
                            directories[(int)child].Next = existing;
                        }
                        folders.Add(key, existing);
                    }
                    parent = existing;
                }
                uint entryId = (uint)entries.Count;
                entries.Add(new Entry { Name = stringId(parts[parts.Length - 1]),
                    Chunk = (uint)index });
                uint last = directories[(int)parent].File;
                if (last == 0xffffffffu) directories[(int)parent].File = entryId;
                else {
                    while (entries[(int)last].Next != 0xffffffffu) last = entries[(int)last].Next;
                    entries[(int)last].Next = entryId;
                }
            }
            using (var raw = new MemoryStream())
            using (var writer = new BinaryWriter(raw, System.Text.Encoding.UTF8, true)) {
                // Output order: the fixed mount string, the directory count with four uints each,
                // the entry count with three uints each in Name, Next, Chunk order, and then the
                // strings.
                FString(writer, "../../../");
                writer.Write(directories.Count);
                foreach (Directory d in directories) {
                    writer.Write(d.Name); writer.Write(d.Child);
                    writer.Write(d.Next); writer.Write(d.File);
                }
                writer.Write(entries.Count);
                foreach (Entry e in entries) {
                    writer.Write(e.Name); writer.Write(e.Next); writer.Write(e.Chunk);
                }
                writer.Write(strings.Count);
                foreach (string s in strings) FString(writer, s);
                writer.Flush();
                return raw.ToArray();
            }
        }

        private static byte[] StoreHeader(ulong container, IList<Package> packages)
        {
            var sorted = new List<Package>(packages);
            sorted.Sort((a, b) => a.Id.CompareTo(b.Id));
            byte[] summary;
            using (var raw = new MemoryStream())
            using (var writer = new BinaryWriter(raw, System.Text.Encoding.UTF8, true)) {
                // Reserves a 24-byte record per package, in Id order (exports, bundles, import
                // count, import offset, two zeros). Each package's imports are appended after the
                // records, and the writer then seeks back to fill that package's record.
                writer.Write(new byte[sorted.Count * 24]);
                for (int i = 0; i < sorted.Count; i++) {
                    Package p = sorted[i];
                    long imports = raw.Position = raw.Length;
                    foreach (ulong value in p.Imports) writer.Write(value);
                    raw.Position = i * 24;
                    writer.Write(p.Exports); writer.Write(p.Bundles);
                    writer.Write(p.Imports.Length);
                    // The offset is relative to the import-count field at i*24 + 8. With two
                    // packages, the first's imports start at 48 and store 40; if it has three
                    // imports, the second's start at 72 and also store 40. The offset is 0 when
                    // there are no imports.
                    writer.Write(p.Imports.Length == 0 ? 0 :
                        checked((int)(imports - i * 24 - 8)));
                    writer.Write(0); writer.Write(0);
                }
                writer.Flush();
                summary = raw.ToArray();
            }
            using (var output = new MemoryStream())
            using (var writer = new BinaryWriter(output, System.Text.Encoding.UTF8, true)) {
                // Header layout: magic, version 2, container id, package count, sorted ids,
                // summary length and bytes, 20 zero bytes, then zero padding to a multiple of 16.
                writer.Write(0x496F436Eu); writer.Write(2U);
                writer.Write(container); writer.Write(sorted.Count);
                foreach (Package p in sorted) writer.Write(p.Id);
                writer.Write(summary.Length); writer.Write(summary);
                writer.Write(new byte[20]);
                while ((output.Length & 15) != 0) writer.Write((byte)0);
                writer.Flush();
                return output.ToArray();
            }
        }

        internal static void Write(string tocPath, ulong container,
            IList<Package> packages)
        {
            // Bounds: 1–128 packages, each 1 byte to 32 MiB, at most 64 MiB in total, and unique
            // ids. Paths must be unique ignoring case, at most 512 printable ASCII characters,
            // with no backslash or colon and no empty, "." or ".." segment. Exports must be
            // 1–65536, bundles at most twice the exports, and imports at most 8192.
            Require(packages != null && packages.Count > 0 && packages.Count <= 128,
                "the package count is invalid.");
            var ids = new HashSet<ulong>();
            var paths = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            long aggregate = 0;
            foreach (Package package in packages) {
                Require(package != null && package.Data != null &&
                    package.Data.Length > 0 && package.Data.Length <= (32 << 20),
                    "package data is missing or exceeds its bound.");
                aggregate += package.Data.Length;
                Require(aggregate <= (64L << 20) && ids.Add(package.Id),
                    "the payload size or package identity is invalid.");
                Require(!string.IsNullOrEmpty(package.Path) &&
                    package.Path.Length <= 512 && paths.Add(package.Path),
                    "a package path is missing or duplicated.");
                foreach (char ch in package.Path) Require(ch >= 32 && ch < 127 &&
                    ch != '\\' && ch != ':', "a package path is invalid.");
                foreach (string part in package.Path.Split('/')) Require(
                    part.Length > 0 && part != "." && part != "..",
                    "a package path is invalid.");
                Require(package.Exports > 0 && package.Exports <= 65536 &&
                    package.Bundles > 0 && package.Bundles <= package.Exports * 2,
                    "the package export metadata is invalid.");
                Require(package.Imports != null && package.Imports.Length <= 8192,
                    "the package import metadata is invalid.");
            }
            byte[] index = DirectoryIndex(packages), header = StoreHeader(container, packages);
            var chunks = new List<Chunk>();
            var blocks = new List<byte[]>();
            using (var output = new FileStream(Path.ChangeExtension(tocPath, ".ucas"),
                FileMode.CreateNew, FileAccess.Write, FileShare.None)) {
                // One extra pass writes the header as the last chunk, under the container id with
                // type 6.
                for (int i = 0; i <= packages.Count; i++) {
                    byte[] data = i == packages.Count ? header : packages[i].Data;
                    // A 100,000-byte first package splits into blocks of 65,536 and 34,464 bytes.
                    // The next chunk's Offset is then 131,072, even though its bytes start at
                    // 100,000 in the .ucas.
                    var chunk = new Chunk { Id = Id(i == packages.Count ? container
                        : packages[i].Id, (byte)(i == packages.Count ? 6 : 1)),
                        Offset = blocks.Count * (long)BlockSize,
                        Length = data.Length, Hash = Blake3.Hash(data) };
                    for (int at = 0; at < data.Length; at += BlockSize) {
                        int length = Math.Min(BlockSize, data.Length - at);
                        using (var meta = new MemoryStream())
                        using (var writer = new BinaryWriter(meta, System.Text.Encoding.UTF8, true)) {
                            // Each 12-byte block record holds the block's .ucas position in 5
                            // little-endian bytes, its length twice in 3 bytes each, and a zero
                            // byte.
                            Packed(writer, output.Position, 5, false);
                            Packed(writer, length, 3, false); Packed(writer, length, 3, false);
                            writer.Write((byte)0);
                            writer.Flush();
                            blocks.Add(meta.ToArray());
                        }
                        output.Write(data, at, length);
                    }
                    chunks.Add(chunk);
                }
            }
            // The .ucas comes first because the block records need its positions.
            using (var output = new FileStream(tocPath, FileMode.CreateNew,
                FileAccess.Write, FileShare.None))
            using (var writer = new BinaryWriter(output, System.Text.Encoding.UTF8, false)) {
                writer.Write(Encoding.ASCII.GetBytes("-==--==--==--==-"));
                writer.Write((byte)5);
                writer.Write(new byte[3]);
                writer.Write(144); writer.Write(chunks.Count); writer.Write(blocks.Count);
                writer.Write(12); writer.Write(0); writer.Write(32);
                writer.Write(BlockSize); writer.Write(index.Length);
                writer.Write(1); writer.Write(container); writer.Write(new byte[16]);
                writer.Write((byte)8); writer.Write(new byte[3]); writer.Write(0);
                writer.Write(ulong.MaxValue); writer.Write(0); writer.Write(0);
                writer.Write(new byte[40]);
                // Confirms that the fixed fields above add up to the 144 written as the first
                // integer.
                Require(output.Position == 144, "the table header size is invalid.");
                // The table sections follow in this order: 12-byte chunk ids, a 5-byte big-endian
                // offset and length per chunk, the block records, the directory index, and then 33
                // bytes per chunk (20 hash bytes and 13 zeros).
                foreach (Chunk chunk in chunks) writer.Write(chunk.Id);
                foreach (Chunk chunk in chunks) {
                    Packed(writer, chunk.Offset, 5, true);
                    Packed(writer, chunk.Length, 5, true);
                }
                foreach (byte[] block in blocks) writer.Write(block);
                writer.Write(index);
                foreach (Chunk chunk in chunks) {
                    writer.Write(chunk.Hash, 0, 20);
                    writer.Write(new byte[12]); writer.Write((byte)0);
                }
            }
        }
    }
}
