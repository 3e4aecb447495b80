/*
 * Checks the launcher's BLAKE3 implementation against known digests, then writes a two-package
 * IoStore container and decodes its table and data file by hand. The second test reads header
 * fields at fixed offsets, then walks from the chunk records to the offset and length records,
 * then to the block records that locate each compressed block in the data file, and finally to the
 * hash records. It rebuilds each package's bytes and its hash from these records.
 */
using System;
using System.IO;
using System.Linq;
using System.Text;
using Xunit;

namespace BelvoTix.Tests
{
    /// <summary>
    /// The asset container that Economy content writes, and the hash it records.
    /// </summary>
    public class AssetContainerTests
    {
        /// <summary>
        /// The lengths sit on BLAKE3's 1024-byte chunk boundary: empty input, one byte, exactly one
        /// chunk, one byte into a second chunk, and five full chunks plus one byte, so both the
        /// single-chunk and the tree-merging paths are exercised.
        /// </summary>
        [Fact]
        public void Blake3MatchesThePublishedTestVectors()
        {
            // The official vectors' input: byte i is i % 251. Digests computed independently.
            foreach (var vector in new[] {
                Tuple.Create(0, "af1349b9f5f9a1a6a0404dea36dcc9499bcb25c9adc112b7cc9a93cae41f3262"),
                Tuple.Create(1, "2d3adedff11b61f14c886e35afa036736dcd87a74d27b5c1510225d0f592e213"),
                Tuple.Create(1024, "42214739f095a406f3fc83deb889744ac00df831c10daa55189b5d121c855af7"),
                Tuple.Create(1025, "d00278ae47eb27b34faecf67b4fe263f82d5412916c1ffd97c8cb7fb814b8444"),
                Tuple.Create(5121, "628bd2cb2004694adaab7bbd778a25df25c47b9d4155a55f8fbd79f2fe154cff") })
            {
                byte[] input = Enumerable.Range(0, vector.Item1).Select(i => (byte)(i % 251)).ToArray();
                Assert.Equal(vector.Item2, BitConverter.ToString(Blake3.Hash(input)).Replace("-", "").ToLowerInvariant());
            }
        }

        /// <summary>
        /// Reads an unsigned integer of the given byte width at position at. For bytes 01 02,
        /// big-endian gives 0x0102 = 258 and little-endian gives 0x0201 = 513. The table stores
        /// offsets and lengths as 5-byte big-endian values and block records as little-endian
        /// fields.
        /// </summary>
        private static long Packed(byte[] data, int at, int bytes, bool bigEndian)
        {
            long value = 0;
            for (int i = 0; i < bytes; i++) value |= (long)data[at + i] << (8 * (bigEndian ? bytes - i - 1 : i));
            return value;
        }

        [Fact]
        public void TheContainerHoldsEachPackageWhereItsBlockRecordsSayWithItsHash()
        {
            using (Fixture f = new Fixture())
            {
                // Package A is 70000 bytes, which needs two 64 KiB blocks, one of 65536 bytes and
                // one of 4464. Package B is 3 bytes and imports A by its Id 7.
                IoStore.Package[] packages = {
                    new IoStore.Package { Id = 7, Path = "Game/Economy/A", Data = Enumerable.Range(0, 70000).Select(i => (byte)i).ToArray(), Exports = 1, Bundles = 1, Imports = new ulong[0] },
                    new IoStore.Package { Id = 3, Path = "Game/Economy/B", Data = new byte[] { 1, 2, 3 }, Exports = 1, Bundles = 1, Imports = new ulong[] { 7 } } };
                string toc = Path.Combine(f.Folder, "Economy.utoc");
                IoStore.Write(toc, 99, packages);
                byte[] table = File.ReadAllBytes(toc), data = File.ReadAllBytes(Path.ChangeExtension(toc, ".ucas"));
                Assert.Equal("-==--==--==--==-", Encoding.ASCII.GetString(table, 0, 16));
                // The header field at 20 gives the header size, 144; chunk records start right
                // after it.
                Assert.Equal(144, BitConverter.ToInt32(table, 20));
                int chunks = BitConverter.ToInt32(table, 24), blocks = BitConverter.ToInt32(table, 28), index = BitConverter.ToInt32(table, 48);
                // Three chunks for two packages. The third has Id 99, the container id given to
                // Write, and its type byte at offset 11 is 6, while package chunks carry 1.
                Assert.Equal(3, chunks);
                Assert.Equal(99UL, BitConverter.ToUInt64(table, 56));
                // Each chunk takes a 12-byte id record and a 10-byte offset and length record,
                // hence 22 per chunk. Block records are 12 bytes each, followed by an index of the
                // size read from offset 48; the 33-byte hash records follow, and the table ends
                // after them.
                int records = 144 + chunks * 22, hashes = records + blocks * 12 + index;
                Assert.Equal(hashes + chunks * 33, table.Length);
                Assert.Equal(99UL, BitConverter.ToUInt64(table, 144 + 2 * 12));
                Assert.Equal(6, table[144 + 2 * 12 + 11]);
                for (int i = 0; i < packages.Length; i++)
                {
                    Assert.Equal(packages[i].Id, BitConverter.ToUInt64(table, 144 + i * 12));
                    Assert.Equal(1, table[144 + i * 12 + 11]);
                    // The 5-byte offset and 5-byte length follow all the 12-byte id records, at
                    // 144 + chunks * 12, in the same chunk order.
                    long offset = Packed(table, 144 + chunks * 12 + i * 10, 5, true), length = Packed(table, 144 + chunks * 12 + i * 10 + 5, 5, true);
                    Assert.Equal(packages[i].Data.Length, length);
                    byte[] stored = new byte[0];
                    // The first block is the offset divided by 65536. Whole blocks are appended
                    // until the length is reached, so the equality below holds only if each
                    // package starts on a 64 KiB boundary and its last block holds nothing else: B
                    // must begin at block 2, not inside A's second block.
                    for (long block = offset / 65536; stored.Length < length; block++)
                    {
                        int record = records + (int)block * 12;
                        stored = stored.Concat(data.Skip((int)Packed(table, record, 5, false)).Take((int)Packed(table, record + 5, 3, false))).ToArray();
                    }
                    Assert.Equal(packages[i].Data, stored);
                    // Only the first 20 of each record's 33 bytes are compared, against the start
                    // of the package's BLAKE3 digest.
                    Assert.Equal(Blake3.Hash(packages[i].Data).Take(20), table.Skip(hashes + i * 33).Take(20));
                }
            }
        }
    }
}
