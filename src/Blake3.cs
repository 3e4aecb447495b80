/*
 * Hashes a byte array to 32 bytes using a BLAKE3-style tree. Node splits input into 1024-byte
 * chunks and runs each chunk through 64-byte blocks. It combines child chaining values into parent
 * nodes and returns the last block uncompressed, so that Hash can compress it once with the root
 * flag set. Compress runs seven rounds of Mix over a 16-word state and permutes the message words
 * between rounds.
 */
using System;

namespace BelvoTix {
    internal static class Blake3 {
        private static readonly uint[] Iv = { 0x6a09e667,0xbb67ae85,0x3c6ef372,0xa54ff53a,0x510e527f,0x9b05688c,0x1f83d9ab,0x5be0cd19 };
        private static readonly int[] Permutation = { 2,6,3,10,7,0,4,13,1,11,12,5,9,14,15,8 };
        /// <summary>
        /// Rotates right. Callers only pass counts of 7, 8, 12 and 16, so neither shift is ever 32.
        /// </summary>
        private static uint Rotate(uint value, int count) { return (value >> count) | (value << (32 - count)); }
        private static void Mix(uint[] state, int a, int b, int c, int d, uint x, uint y) {
            state[a] += state[b] + x; state[d] = Rotate(state[d] ^ state[a], 16); state[c] += state[d]; state[b] = Rotate(state[b] ^ state[c], 12);
            state[a] += state[b] + y; state[d] = Rotate(state[d] ^ state[a], 8); state[c] += state[d]; state[b] = Rotate(state[b] ^ state[c], 7);
        }
        private sealed class Output { public uint[] Cv; public uint[] Block; public ulong Counter; public uint Length; public uint Flags; }
        /// <summary>
        /// Builds the state from the chaining value, four IV words, the 64-bit counter, the block
        /// length and the flags, and adds flag 8 for root. The first eight output words are
        /// state[i] XOR state[i+8].
        /// </summary>
        private static uint[] Compress(Output input, bool root) {
            var state = new uint[16]; Array.Copy(input.Cv, state, 8); Array.Copy(Iv, 0, state, 8, 4);
            ulong counter = root ? 0 : input.Counter;
            state[12] = unchecked((uint)counter); state[13] = unchecked((uint)(counter >> 32));
            state[14] = input.Length; state[15] = input.Flags | (root ? 8u : 0);
            // The block is cloned so that permuting it between rounds leaves the Output unchanged,
            // and two buffers are swapped to avoid allocating on each round.
            var block = (uint[])input.Block.Clone(); var scratch = new uint[16];
            for (int round = 0; round < 7; round++) {
                Mix(state,0,4,8,12,block[0],block[1]); Mix(state,1,5,9,13,block[2],block[3]); Mix(state,2,6,10,14,block[4],block[5]); Mix(state,3,7,11,15,block[6],block[7]);
                Mix(state,0,5,10,15,block[8],block[9]); Mix(state,1,6,11,12,block[10],block[11]); Mix(state,2,7,8,13,block[12],block[13]); Mix(state,3,4,9,14,block[14],block[15]);
                for (int i = 0; i < 16; i++) scratch[i] = block[Permutation[i]];
                uint[] temporary = block; block = scratch; scratch = temporary;
            }
            var result = new uint[8]; for (int i = 0; i < 8; i++) result[i] = state[i] ^ state[i + 8];
            return result;
        }
        /// <summary>
        /// Returns an Output that is not yet compressed. Above 1024 bytes, the left subtree takes
        /// the largest power-of-two number of chunks that is smaller than the total. For example,
        /// 3000 bytes is 3 chunks, so the left side takes 2048 bytes and the right side takes 952
        /// bytes starting at counter+2. The parent block then holds both child values with flag 4.
        /// </summary>
        private static Output Node(byte[] data, int start, int length, ulong counter) {
            if (length > 1024) {
                int chunks = (length + 1023) / 1024, left = 1; while (left * 2 < chunks) left *= 2;
                var lc = Compress(Node(data, start, left * 1024, counter), false); var rc = Compress(Node(data, start + left * 1024, length - left * 1024, counter + (ulong)left), false);
                var block = new uint[16]; Array.Copy(lc, block, 8); Array.Copy(rc, 0, block, 8, 8);
                return new Output { Cv = Iv, Block = block, Counter = 0, Length = 64, Flags = 4 };
            }
            uint[] cv = Iv; int offset = 0; Output last;
            while (true) {
                int count = Math.Min(64, length - offset); var block = new uint[16];
                for (int i = 0; i < count; i++) block[i / 4] |= (uint)data[start + offset + i] << (8 * (i % 4));
                // Flag 1 marks a chunk's first block and flag 2 its last. Empty input gives a
                // single zero block with length 0 and both flags set.
                bool done = offset + count == length; last = new Output { Cv = cv, Block = block, Counter = counter, Length = (uint)count, Flags = (offset == 0 ? 1u : 0u) | (done ? 2u : 0u) };
                if (done) break;
                cv = Compress(last, false); offset += count;
            }
            return last;
        }
        internal static byte[] Hash(byte[] data) {
            if (data == null) throw new ArgumentNullException("data");
            var words = Compress(Node(data, 0, data.Length, 0), true); var result = new byte[32];
            // Each output word is written in little-endian byte order.
            for (int i = 0; i < words.Length; i++) for (int b = 0; b < 4; b++) result[i * 4 + b] = (byte)(words[i] >> (8 * b));
            return result;
        }
    }
}
