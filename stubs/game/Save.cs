// Part of the game stand-in, not the launcher's code: the game's save, game.db, an SQLite file
// in a zlib wrapping (little-endian 1 and length, zlib header, deflate data, big-endian Adler-32)
// with the vendor stock tables Economy Direct grades.
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Runtime.InteropServices;
using System.Text;

static class GameSave
{
    [DllImport("libsqlite3.so.0")] static extern int sqlite3_open(byte[] name, out IntPtr db);
    [DllImport("libsqlite3.so.0")] static extern int sqlite3_exec(IntPtr db, byte[] sql, Callback callback, IntPtr state, IntPtr error);
    [DllImport("libsqlite3.so.0")] static extern int sqlite3_close(IntPtr db);
    [UnmanagedFunctionPointer(CallingConvention.Cdecl)] delegate int Callback(IntPtr state, int count, IntPtr values, IntPtr names);

    internal static void Create(string path)
    {
        string plain = path + ".sqlite";
        Directory.CreateDirectory(Path.GetDirectoryName(path));
        Exec(plain, "CREATE TABLE vendor_quality_roll_cycle(vendor_id TEXT PRIMARY KEY);" +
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
            for (int shift = 24; shift >= 0; shift -= 8) writer.Write((byte)(((b << 16) | a) >> shift));
            writer.Flush();
            File.WriteAllBytes(path, output.ToArray());
        }
    }

    /// <summary>
    /// The graded stock rows, as "vendor template grade".
    /// </summary>
    internal static List<string> Stock(string path)
    {
        byte[] packed = File.ReadAllBytes(path);
        byte[] raw = new byte[BitConverter.ToInt32(packed, 4)];
        // Skips the 10-byte header and leaves out the 4-byte trailer, so the Adler-32 checksum is
        // never compared here, unlike zlib's own inflate, which rejects data whose checksum does
        // not match.
        using (DeflateStream inflate = new DeflateStream(new MemoryStream(packed, 10, packed.Length - 14), CompressionMode.Decompress))
            for (int filled = 0, read; filled < raw.Length && (read = inflate.Read(raw, filled, raw.Length - filled)) > 0; filled += read) { }
        string plain = path + ".read";
        File.WriteAllBytes(plain, raw);
        List<string> rows = new List<string>();
        try
        {
            Exec(plain, "SELECT vendor_id, template_id, quality_level FROM vendor_quality_roll_state", (state, count, values, names) => {
                string[] cells = new string[count];
                for (int i = 0; i < count; i++) cells[i] = Marshal.PtrToStringAnsi(Marshal.ReadIntPtr(values, i * IntPtr.Size));
                rows.Add(string.Join(" ", cells));
                return 0;
            });
        }
        finally { File.Delete(plain); }
        return rows;
    }

    static byte[] Text(string value) { return Encoding.UTF8.GetBytes(value + "\0"); }

    static void Exec(string file, string sql, Callback callback)
    {
        IntPtr db;
        if (sqlite3_open(Text(file), out db) != 0) throw new IOException("Could not open the save database.");
        try { if (sqlite3_exec(db, Text(sql), callback, IntPtr.Zero, IntPtr.Zero) != 0) throw new IOException("The save database refused a statement."); }
        finally { sqlite3_close(db); }
    }
}
