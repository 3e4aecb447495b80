/*
 * Updates a game save database so that listed vendors stock extra item grades, before the game is
 * launched with an enabled Economy mod. Request runs first: it clears both environment flags and
 * sets the request flag only when exactly one enabled mod with the expected id and version is
 * found and its catalog.lua hash equals the first line of an embedded manifest. Prepare then reads
 * and clears that flag, locates the Steam user's game.db and calls Refresh with the remaining
 * manifest lines. Refresh unpacks the save, merges grades through SQLite, repacks it and swaps it
 * into place.
 */
using System;
using System.Diagnostics;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;
using Microsoft.Win32;

namespace BelvoTix
{
internal static class EconomyRolls
{
    /// <summary>
    /// Environment flags passed to the launched process; ReadyKey is set only after Prepare has
    /// finished without throwing.
    /// </summary>
    internal const string ReadyKey = "DRADATO_ECONOMY_GRADED_STOCK";
    internal const string RequestKey = "DRADATO_ECONOMY_CHECK_STOCK";
    /// <summary>
    /// Upper bound, 256 MiB, for both the packed save file and its declared unpacked length.
    /// </summary>
    const int MaxBytes = 256 << 20;
    const string SteamBuild="27097626", EconomyVersion="1.4.10";
    /// <summary>
    /// Pasted directly into an SQL IN list in Merge, so it must stay a comma-separated list of
    /// quoted literals.
    /// </summary>
    const string Vendors="'Exchange_Replacement_Vendor','TradingPost_Vendor1','TradingPost_Vendor2','TradingPost_Vendor3','TradingPost_Vendor4'";
    const string Sqlite="winsqlite3.dll";
    /// <summary>
    /// Bindings to the SQLite C API in the Windows system library; SQL text and file names are
    /// passed as NUL-terminated UTF-8 from Utf8.
    /// </summary>
    [DllImport(Sqlite,EntryPoint="sqlite3_open_v2",CallingConvention=CallingConvention.Cdecl)] static extern int sqlite3_open_v2(byte[] filename,out IntPtr db,int flags,IntPtr vfs);
    [DllImport(Sqlite,EntryPoint="sqlite3_close",CallingConvention=CallingConvention.Cdecl)] static extern int sqlite3_close(IntPtr db);
    [DllImport(Sqlite,EntryPoint="sqlite3_exec",CallingConvention=CallingConvention.Cdecl)] static extern int sqlite3_exec(IntPtr db,byte[] sql,SqlCallback callback,IntPtr state,IntPtr message);
    [DllImport(Sqlite,EntryPoint="sqlite3_changes",CallingConvention=CallingConvention.Cdecl)] static extern int sqlite3_changes(IntPtr db);

    internal static void Request(ProcessStartInfo start,IList<ModInfo> mods)
    {
        start.EnvironmentVariables.Remove(ReadyKey);
        start.EnvironmentVariables.Remove(RequestKey);
        // SingleOrDefault throws if more than one entry matches, so duplicate mod entries stop the
        // launch rather than being resolved.
        var economy=mods.SingleOrDefault(item=>item!=null&&item.Enabled&&string.Equals(item.Id,"DRADATO_Economy_Direct",StringComparison.OrdinalIgnoreCase)&&item.Version==EconomyVersion);
        if(economy==null)return;
        string catalog=Path.Combine(economy.Folder,"Scripts","catalog.lua");
        // A missing catalog or one over 4 MiB leaves the request flag unset.
        if(!File.Exists(catalog)||new FileInfo(catalog).Length>4194304)return;
        using(SHA256 sha=SHA256.Create())
        using(FileStream stream=File.OpenRead(catalog))
            if(BitConverter.ToString(sha.ComputeHash(stream)).Replace("-","").ToLowerInvariant()==ReadManifest()[0])
                start.EnvironmentVariables[RequestKey]="1";
    }

    internal static void Prepare(GameInstall game,ProcessStartInfo start)
    {
        // Capture the flag before the removals below, so each launch must go through Request
        // again.
        bool request=start.EnvironmentVariables[RequestKey]=="1";
        start.EnvironmentVariables.Remove(RequestKey);
        start.EnvironmentVariables.Remove(ReadyKey);
        if(!request||game.Store!="steam"||game.SteamBuild!=SteamBuild)return;
        object value=Registry.GetValue(@"HKEY_CURRENT_USER\Software\Valve\Steam\ActiveProcess","ActiveUser",0);
        if(!(value is int)||(int)value==0)return;
        // Turns the 32-bit Steam account id into the 64-bit form used as the save folder name by
        // adding the fixed base.
        string steamId=(76561197960265728UL+(uint)(int)value).ToString(CultureInfo.InvariantCulture);
        string root=GetUserRoot(start.Arguments);
        if(root==null)return;
        string save=Path.Combine(root,"Saved","Cloud","PlayerClientStorage","FLS_retail",steamId,"game.db");
        // Refuses while the game is running, since the save is about to be replaced.
        if(Core.GameRunning())throw new IOException("Close Dune before updating Economy stock.");
        // With no save file yet, nothing is merged, but ReadyKey is still set.
        if(File.Exists(save))Refresh(save,ReadManifest().Skip(1));
        start.EnvironmentVariables[ReadyKey]="1";
    }

    /// <summary>
    /// Returns the default LocalAppData\DuneSandbox when no -UserDir switch appears, otherwise the
    /// value of a single -UserDir=path switch; returns null for a repeated switch, a bare or empty
    /// one, or a relative path.
    /// </summary>
    private static string GetUserRoot(string arguments)
    {
        string[] switches=Core.SplitArguments(arguments).Where(value=>value.Equals("-UserDir",StringComparison.OrdinalIgnoreCase)||
            value.StartsWith("-UserDir=",StringComparison.OrdinalIgnoreCase)).ToArray();
        if(switches.Length==0)return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),"DuneSandbox");
        if(switches.Length!=1||switches[0].Length<="-UserDir".Length+1)return null;
        string value=switches[0].Substring("-UserDir".Length+1);
        if(!Path.IsPathRooted(value))return null;
        return Path.GetFullPath(value);
    }
    /// <summary>
    /// First line is the expected catalog hash; later lines are "template:grade" offers; blank
    /// lines are dropped.
    /// </summary>
    private static string[] ReadManifest()
    {
        using(Stream input=Assembly.GetExecutingAssembly().GetManifestResourceStream("BelvoTix.EconomyRolls"))
        using(StreamReader reader=new StreamReader(input))
            return reader.ReadToEnd().Split(new[]{'\r','\n'},StringSplitOptions.RemoveEmptyEntries);
    }

/// <summary>
/// Returns how many rows were added; zero means the original save was left untouched. Both
/// temporary files are deleted in finally whatever the outcome.
/// </summary>
internal static int Refresh(string path,IEnumerable<string> offers)
{
    RuntimeSession.CheckLocalSavePath(path);
    string temp=path+"."+Guid.NewGuid().ToString("N")+".tmp";
    string packed=temp+".z";
    try
    {
        using(FileStream input=new FileStream(path,FileMode.Open,FileAccess.Read,FileShare.Read|FileShare.Delete))
        {
            // 18 bytes is the smallest size that holds the 10-byte header, the 4-byte trailer and
            // some deflate data.
            if(input.Length<18||input.Length>MaxBytes)throw new IOException("Unexpected Dune save size.");
            using(MemoryStream memory=new MemoryStream())
            {
                input.CopyTo(memory);
                byte[] raw=Expand(memory.ToArray());
                using(FileStream output=new FileStream(temp,FileMode.CreateNew,FileAccess.Write,FileShare.None))
                    output.Write(raw,0,raw.Length);
                int rows=Merge(temp,offers);
                // Nothing was inserted, so the save is not rewritten.
                if(rows==0)return 0;
                // The game is checked again because it could have started while the merge ran.
                if(Core.GameRunning())throw new IOException("Dune opened while its Economy stock was being prepared.");
                byte[] complete=Compress(File.ReadAllBytes(temp));
                using(FileStream output=new FileStream(packed,FileMode.CreateNew,FileAccess.Write,FileShare.None))
                {
                    output.Write(complete,0,complete.Length);
                    // Flushes to disk so File.Replace swaps in a complete file.
                    output.Flush(true);
                }
                string backup=path+".dradato-1410.bak";
                // A backup is only made when none exists, so the first backup is kept across later
                // runs.
                if(File.Exists(backup))backup=null;
                File.Replace(packed,path,backup);
                return rows;
            }
        }
    }
    finally{File.Delete(temp);File.Delete(packed);}
}

    /// <summary>
    /// Each offer must match identifier:0-5; only letters, digits and underscores reach the SQL
    /// text, which is what makes the string concatenation below workable. Example: "Sword_2:3"
    /// becomes ('Sword_2',3).
    /// </summary>
    private static int Merge(string temp,IEnumerable<string> offers)
    {
        string[] rows=offers.Select(line=>{
            Match found=Regex.Match(line,@"\A([A-Za-z0-9_]{1,128}):([0-5])\z");
            if(!found.Success)throw new InvalidDataException("Invalid released Economy grade.");
            return "('"+found.Groups[1].Value+"',"+found.Groups[2].Value+")";
        }).Distinct(StringComparer.OrdinalIgnoreCase).ToArray();
        if(rows.Length==0||rows.Length>2048)throw new InvalidDataException("Invalid Economy grade list.");
        IntPtr db;
        // Flag 2 opens read-write without creating, so a missing temp file fails here.
        int opened=sqlite3_open_v2(Utf8(temp),out db,2,IntPtr.Zero);
        try{
            if(opened!=0)throw new IOException("Could not open the copied Dune save.");
            CheckDatabase(db);
            string tables=Scalar(db,"SELECT COUNT(*) FROM sqlite_master WHERE type='table' AND name IN ('vendor_quality_roll_cycle','vendor_quality_roll_state')");
            // A save without either table is treated as having nothing to update.
            if(tables=="0")return 0;
            if(tables!="2")throw new IOException("The Dune save has an incomplete Economy stock format.");
            Run(db,"BEGIN IMMEDIATE");
            // Adds every offer to every listed vendor present in the cycle table, skipping any
            // vendor, template and grade already held (template compared case-insensitively).
            Run(db,"WITH offers(template_id,quality_level) AS (VALUES "+String.Join(",",rows)+") INSERT INTO vendor_quality_roll_state(vendor_id,template_id,quality_level) SELECT cycle.vendor_id,offers.template_id,offers.quality_level FROM vendor_quality_roll_cycle cycle CROSS JOIN offers WHERE cycle.vendor_id IN ("+Vendors+") AND NOT EXISTS(SELECT 1 FROM vendor_quality_roll_state held WHERE held.vendor_id=cycle.vendor_id AND held.template_id=offers.template_id COLLATE NOCASE AND held.quality_level=offers.quality_level)");
            // sqlite3_changes is read before COMMIT and counts the rows from the INSERT.
            int added=sqlite3_changes(db);Run(db,"COMMIT");
            CheckDatabase(db);
            return added;
        }
        finally{if(db!=IntPtr.Zero)sqlite3_close(db);}
    }

    private static byte[] Utf8(string value){return Encoding.UTF8.GetBytes(value+"\0");}
    private static void Run(IntPtr db,string sql,SqlCallback callback=null)
    {
        if(sqlite3_exec(db,Utf8(sql),callback,IntPtr.Zero,IntPtr.Zero)!=0)throw new IOException("The copied Dune save uses an unrecognized Economy stock format.");
    }
    /// <summary>
    /// Returns the first column of the last row returned, or null when no row comes back.
    /// </summary>
    private static string Scalar(IntPtr db,string sql)
    {
        string result=null;
        Run(db,sql,(state,count,values,names)=>{
            if(count==1)result=Marshal.PtrToStringAnsi(Marshal.ReadIntPtr(values));
            return 0;});
        return result;
    }
    private static void CheckDatabase(IntPtr db)
    {
        if(Scalar(db,"PRAGMA quick_check(1)")!="ok")throw new IOException("The copied Dune save failed its database check.");
    }
    [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
    private delegate int SqlCallback(IntPtr state,int count,IntPtr values,IntPtr names);

    /// <summary>
    /// Sums are reduced every 4096 bytes; worst case the second sum stays near 2.4e9, inside uint
    /// range.
    /// </summary>
    private static uint Adler32(byte[] bytes)
    {
        const uint Mod=65521;
        uint left=1,right=0;
        for(int offset=0;offset<bytes.Length;offset+=4096)
        {
            for(int i=offset,end=Math.Min(offset+4096,bytes.Length);i<end;i++){left+=bytes[i];right+=left;}
            left%=Mod;right%=Mod;
        }
        return (right<<16)|left;
    }

    /// <summary>
    /// Expected layout: little-endian uint 1, little-endian unpacked length, a two-byte zlib
    /// header, raw deflate data, then a big-endian Adler-32 of the unpacked bytes.
    /// </summary>
    private static byte[] Expand(byte[] packed)
    {
        int length=BitConverter.ToInt32(packed,4);
        int flags=(packed[8]<<8)|packed[9];
        // Requires the zlib deflate method byte, no preset dictionary and a header divisible by
        // 31; for example 0x789C is 30876 = 31 × 996.
        if(BitConverter.ToUInt32(packed,0)!=1||length<100||length>MaxBytes||packed[8]!=0x78||(packed[9]&0x20)!=0||flags%31!=0)
            throw new IOException("The Dune save compression format has changed.");
        byte[] output=new byte[length];
        using(MemoryStream input=new MemoryStream(packed,10,packed.Length-14,false))
        using(DeflateStream stream=new DeflateStream(input,CompressionMode.Decompress))
        {
            int filled=0;
            while(filled<output.Length)
            {
                int count=stream.Read(output,filled,output.Length-filled);
                if(count==0)break;
                filled+=count;
            }
            uint expected=0;
            for(int i=packed.Length-4;i<packed.Length;i++)expected=(expected<<8)|packed[i];
            // Rejects short or surplus output, a checksum mismatch, or data that does not start
            // with the SQLite file header.
            if(filled!=length||stream.ReadByte()!=-1||Adler32(output)!=expected||Encoding.ASCII.GetString(output,0,16)!="SQLite format 3\0")
                throw new IOException("The Dune save failed its compression check.");
            return output;
        }
    }

    /// <summary>
    /// Writes the same layout that Expand reads; the deflate stream is disposed before the trailer
    /// so all compressed bytes are in place first.
    /// </summary>
    private static byte[] Compress(byte[] raw)
    {
        using(MemoryStream output=new MemoryStream())
        {
            using(BinaryWriter writer=new BinaryWriter(output,Encoding.UTF8,true))
            {
                writer.Write(1);writer.Write(raw.Length);writer.Write((byte)0x78);writer.Write((byte)0x9c);
                using(DeflateStream stream=new DeflateStream(output,CompressionLevel.Optimal,true))
                    stream.Write(raw,0,raw.Length);
                uint sum=Adler32(raw);
                for(int shift=24;shift>=0;shift-=8)writer.Write((byte)(sum>>shift));
                return output.ToArray();
            }
        }
    }
}
}
