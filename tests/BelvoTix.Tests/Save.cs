using System;
using System.IO;
using System.IO.Compression;
using System.Runtime.InteropServices;
using System.Text;

namespace BelvoTix.Tests
{
    /// <summary>
    /// Makes a game save as the game keeps it: an SQLite file in the zlib wrapping EconomyRolls
    /// reads, with five vendors and an empty stock table.
    /// </summary>
    internal static class Save
    {
        [DllImport("libsqlite3.so.0")] private static extern int sqlite3_open(byte[] name, out IntPtr db);
        [DllImport("libsqlite3.so.0")] private static extern int sqlite3_exec(IntPtr db, byte[] sql, Callback callback, IntPtr state, IntPtr error);
        [DllImport("libsqlite3.so.0")] private static extern int sqlite3_close(IntPtr db);
        [UnmanagedFunctionPointer(CallingConvention.Cdecl)] private delegate int Callback(IntPtr state, int count, IntPtr values, IntPtr names);
        private static byte[] Text(string value) { return Encoding.UTF8.GetBytes(value + "\0"); }

        internal static void Create(string path)
        {
            string plain = path + ".sqlite";
            Directory.CreateDirectory(Path.GetDirectoryName(path));
            Exec(plain, "CREATE TABLE vendor_quality_roll_cycle(vendor_id TEXT);" +
                "INSERT INTO vendor_quality_roll_cycle VALUES('Exchange_Replacement_Vendor'),('TradingPost_Vendor1'),('TradingPost_Vendor2'),('TradingPost_Vendor3'),('TradingPost_Vendor4');" +
                "CREATE TABLE vendor_quality_roll_state(vendor_id TEXT, template_id TEXT, quality_level INTEGER);", null);
            byte[] raw = File.ReadAllBytes(plain);
            File.Delete(plain);
            using (MemoryStream output = new MemoryStream())
            using (BinaryWriter writer = new BinaryWriter(output))
            {
                writer.Write(1); writer.Write(raw.Length); writer.Write((byte)0x78); writer.Write((byte)0x9c);
                using (DeflateStream deflate = new DeflateStream(output, CompressionMode.Compress, true)) deflate.Write(raw, 0, raw.Length);
                uint a = 1, b = 0;
                foreach (byte value in raw) { a = (a + value) % 65521; b = (b + a) % 65521; }
                uint sum = (b << 16) | a;
                for (int shift = 24; shift >= 0; shift -= 8) writer.Write((byte)(sum >> shift));
                writer.Flush();
                File.WriteAllBytes(path, output.ToArray());
            }
        }

        internal static int Count(string path, string sql)
        {
            byte[] packed = File.ReadAllBytes(path);
            byte[] raw = new byte[BitConverter.ToInt32(packed, 4)];
            using (DeflateStream inflate = new DeflateStream(new MemoryStream(packed, 10, packed.Length - 14), CompressionMode.Decompress))
                for (int filled = 0, read; filled < raw.Length && (read = inflate.Read(raw, filled, raw.Length - filled)) > 0; filled += read) { }
            string plain = path + ".read";
            File.WriteAllBytes(plain, raw);
            int result = -1;
            Exec(plain, sql, (state, count, values, names) => { result = int.Parse(Marshal.PtrToStringAnsi(Marshal.ReadIntPtr(values))); return 0; });
            File.Delete(plain);
            return result;
        }

        private static void Exec(string file, string sql, Callback callback)
        {
            IntPtr db;
            if (sqlite3_open(Text(file), out db) != 0) throw new IOException("sqlite open");
            try { if (sqlite3_exec(db, Text(sql), callback, IntPtr.Zero, IntPtr.Zero) != 0) throw new IOException("sqlite exec"); }
            finally { sqlite3_close(db); }
        }
    }
}
