/*
 * Installs mods into the Mods folder from a ZIP, from an extracted folder, or from a verified
 * download, and deletes installed mods. Each import gets its own staging folder under
 * State\staging. Unpack checks every ZIP entry, extracts into staging\zip, then moves the mod
 * folders into staging\out. Install moves each mod folder into Mods, first carrying over the old
 * copy's settings file and moving that old copy to State\backups. Every import removes its staging
 * folder in finally, whether it succeeds or not. CheckSession refuses to run while a session's
 * restore record exists and clears leftover staging.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Text;
using System.Web.Script.Serialization;
using Microsoft.VisualBasic.FileIO;

namespace BelvoTix
{
    /// <summary>
    /// Installs, replaces and deletes folders in Mods. Everything is unpacked or copied into a
    /// staging folder under State first and moves into Mods only once complete.
    /// </summary>
    internal static class ModFiles
    {
        /// <summary>
        /// The ZIP holds one mod's files at its top and does not name their folder.
        /// </summary>
        internal sealed class MissingModNameException : Exception
        {
            /// <summary>
            /// Unpack throws this only when the ZIP's top is itself a mod and no name was passed;
            /// the ImportZip overload that takes a name supplies one.
            /// </summary>
            internal MissingModNameException() : base("This ZIP does not identify its installation folder.") { }
        }

        /// <summary>
        /// Limits checked before anything is extracted: the entry count, and the total uncompressed
        /// size. 2L &lt;&lt; 30 is 2,147,483,648 bytes.
        /// </summary>
        private const int MaxEntries = 20000;
        private const long MaxBytes = 2L << 30;

        /// <summary>
        /// Without a name, a ZIP whose top is the mod itself throws MissingModNameException.
        /// </summary>
        internal static List<string> ImportZip(string root, string zip) { return ImportZip(root, zip, null); }

        internal static List<string> ImportZip(string root, string zip, string name)
        {
            // The name is checked before staging is created, so a bad name leaves nothing behind.
            if (name != null && !ModCatalog.SafeId(name)) throw new IOException("That folder name cannot be used. Avoid \\ / : and leading # or ;.");
            string staging = Staging(root);
            // ToList runs every install inside the try, before finally removes staging. If one
            // install throws, the mods installed before it stay in Mods.
            try { return Unpack(zip, staging, name).Select(folder => Install(root, folder, Path.GetFileName(folder))).ToList(); }
            finally { Remove(staging); }
        }

        internal static List<string> ImportFolder(string root, string folder)
        {
            // The trailing separator is trimmed so that GetFileName returns the folder's name and
            // not an empty string.
            string source = Path.GetFullPath(folder).TrimEnd(Path.DirectorySeparatorChar);
            string name = Path.GetFileName(source);
            // Only a folder that is itself a mod is accepted, not a parent that holds several
            // mods.
            if (!ModCatalog.SafeId(name) || !IsMod(source)) throw new IOException("Choose one extracted mod folder: the folder containing Scripts, dlls, Paks or mod.json.");
            string staging = Staging(root);
            try
            {
                // The source is copied into staging, leaving it untouched, and Install then moves
                // the copy into Mods.
                string copy = Path.Combine(staging, "out", name);
                CopyTree(source, copy);
                return new List<string> { Install(root, copy, name) };
            }
            finally { Remove(staging); }
        }

        /// <summary>
        /// Installs a verified Nexus ZIP over the installed mod, only when the ZIP's mod is the
        /// same mod at the expected version, and keeps its receipt.
        /// </summary>
        internal static void ImportNexusZip(string root, string zip, ModInfo expected, string version, ModNexusReceipt receipt)
        {
            string staging = Staging(root);
            try
            {
                // The expected folder name is used when the ZIP's top is the mod itself.
                List<string> folders = Unpack(zip, staging, expected.FolderName);
                // Scanning the parent of the single unpacked folder sees exactly what is in
                // staging\out. When there is more than one folder, the list is empty and the check
                // below fails.
                List<ModInfo> found = folders.Count == 1 ? ModCatalog.Scan(Path.GetDirectoryName(folders[0])) : new List<ModInfo>();
                // The Id is compared ignoring case and the version exactly. On a mismatch nothing
                // reaches Mods.
                if (found.Count != 1 || !string.Equals(found[0].Id, expected.Id, StringComparison.OrdinalIgnoreCase) || found[0].Version != version)
                    throw new NexusException("The downloaded ZIP does not hold " + expected.Name + " " + version + ". Your installed mod was kept.");
                // The mod is installed under the expected folder name, even if the ZIP named its
                // folder differently.
                Install(root, folders[0], expected.FolderName);
                string receipts = Path.Combine(root, "State", "nexus", "receipts");
                Directory.CreateDirectory(receipts);
                // The receipt is written only after the install succeeds, and it overwrites any
                // earlier receipt for that folder.
                File.WriteAllText(Path.Combine(receipts, expected.FolderName + ".json"), new JavaScriptSerializer().Serialize(receipt), new UTF8Encoding(false));
            }
            finally { Remove(staging); }
        }

        internal static void Delete(string root, string folder)
        {
            string mods = Path.GetFullPath(Path.Combine(root, "Mods")).TrimEnd(Path.DirectorySeparatorChar);
            string target = Path.GetFullPath(folder).TrimEnd(Path.DirectorySeparatorChar);
            // GetFullPath resolves ".." first. Only a folder whose parent is Mods itself passes;
            // Mods itself, nested folders and outside paths are refused.
            if (!string.Equals(Path.GetDirectoryName(target), mods, StringComparison.OrdinalIgnoreCase) || !Directory.Exists(target))
                throw new IOException("Only a mod folder directly inside Mods can be deleted.");
            // The folder goes to the Recycle Bin, and a dialog appears only on error.
            FileSystem.DeleteDirectory(target, UIOption.OnlyErrorDialogs, RecycleOption.SendToRecycleBin);
        }

        /// <summary>
        /// No mod folder changes while the game folder still holds a session's deployment.
        /// </summary>
        internal static void CheckSession(string root)
        {
            if (File.Exists(RuntimeSession.RecordPath(root)))
                throw new IOException("The last game session has not been restored yet. Choose your game installation and reopen the launcher to restore it first.");
            // Clears staging left by an interrupted import. This would also remove the staging of
            // an import still in progress.
            Remove(Path.Combine(root, "State", "staging"));
        }

        private static string Staging(string root)
        {
            // A new GUID folder for each call keeps repeated imports apart.
            string staging = Path.Combine(root, "State", "staging", Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(staging);
            return staging;
        }

        private static void Remove(string folder) { if (Directory.Exists(folder)) Directory.Delete(folder, true); }

        /// <summary>
        /// A mod folder has mod.json, Scripts\main.lua, dlls\, Paks\ or .pak files at its top.
        /// </summary>
        private static bool IsMod(string folder)
        {
            // Only the folder's top level counts; .pak files deeper down do not make it a mod.
            return File.Exists(Path.Combine(folder, "mod.json")) || File.Exists(Path.Combine(folder, "Scripts", "main.lua")) ||
                   Directory.Exists(Path.Combine(folder, "dlls")) || Directory.Exists(Path.Combine(folder, "Paks")) ||
                   Directory.GetFiles(folder, "*.pak").Length != 0;
        }

        /// <summary>
        /// Checks every entry before anything is written, unpacks into staging and gives the mod
        /// folders, each under the name it installs as.
        /// </summary>
        private static List<string> Unpack(string zip, string staging, string name)
        {
            // "zip" receives the raw extraction; "out" receives the mod folders ready to install.
            string files = Path.Combine(staging, "zip"), output = Path.Combine(staging, "out");
            try
            {
                using (ZipArchive archive = ZipFile.OpenRead(zip))
                {
                    if (archive.Entries.Count > MaxEntries) throw new IOException("This ZIP holds more than " + MaxEntries + " entries. Nothing was installed.");
                    long total = 0;
                    foreach (ZipArchiveEntry entry in archive.Entries)
                    {
                        // Backslashes are normalised so the checks below catch either separator.
                        string relative = entry.FullName.Replace('\\', '/');
                        // Rejects entries that are absolute, contain a colon, or have a ".."
                        // segment, so every entry stays under the zip folder.
                        if (relative.StartsWith("/", StringComparison.Ordinal) || relative.IndexOf(':') >= 0 || relative.Split('/').Contains(".."))
                            throw new IOException("This ZIP has an entry that leaves its folder (" + entry.FullName + "). Nothing was installed.");
                        // For ZIPs made on Unix, the upper 16 bits of the external attributes hold
                        // the file mode; type bits 0xA000 mark a symbolic link.
                        if (((entry.ExternalAttributes >> 16) & 0xF000) == 0xA000)
                            throw new IOException("This ZIP contains a link (" + entry.FullName + "). Nothing was installed.");
                        // Uses each entry's declared uncompressed length and refuses the whole
                        // archive once the running total passes the limit.
                        if ((total += entry.Length) > MaxBytes) throw new IOException("This ZIP unpacks to more than 2 GB. Nothing was installed.");
                    }
                    foreach (ZipArchiveEntry entry in archive.Entries)
                    {
                        string target = Path.Combine(files, entry.FullName.Replace('\\', '/').Replace('/', Path.DirectorySeparatorChar));
                        // An entry whose name ends with a separator is a directory; it is created
                        // and nothing is extracted for it.
                        if (entry.FullName.EndsWith("/", StringComparison.Ordinal) || entry.FullName.EndsWith("\\", StringComparison.Ordinal)) { Directory.CreateDirectory(target); continue; }
                        Directory.CreateDirectory(Path.GetDirectoryName(target));
                        // Without an overwrite flag, ExtractToFile throws when two entries map to
                        // the same file, which ends the import.
                        entry.ExtractToFile(target);
                    }
                }
            }
            catch (InvalidDataException) { throw new IOException("That file is not a readable ZIP archive. Nothing was installed."); }
            // Created here so the listings below also work for a ZIP with no entries.
            Directory.CreateDirectory(files);
            string top = files;
            // If the top is a mod, found stays empty and the top is handled below; otherwise found
            // holds the top's immediate subfolders that are mods.
            List<string> found = IsMod(top) ? new List<string>() : Directory.GetDirectories(top).Where(IsMod).ToList();
            // One wrapping folder around the mod folders is looked through.
            if (!IsMod(top) && found.Count == 0 && Directory.GetDirectories(top).Length == 1 && Directory.GetFiles(top).Length == 0)
            {
                // Example: a ZIP holding only Pack\ModA\Scripts\main.lua makes top Pack and found
                // [ModA]. Only one wrapping level is looked through.
                top = Directory.GetDirectories(top)[0];
                found = IsMod(top) ? new List<string>() : Directory.GetDirectories(top).Where(IsMod).ToList();
            }
            Directory.CreateDirectory(output);
            if (found.Count == 0)
            {
                // The top is not a mod and holds no mod folders, so nothing is installable.
                if (!IsMod(top)) throw new IOException("This ZIP holds no mod folder with Scripts, dlls, Paks or mod.json. Nothing was installed.");
                if (name == null) throw new MissingModNameException();
                // The top folder moves into out under the given name.
                Directory.Move(top, Path.Combine(output, name));
                return new List<string> { Path.Combine(output, name) };
            }
            List<string> result = new List<string>();
            foreach (string folder in found)
            {
                string folderName = Path.GetFileName(folder);
                // Names are checked one by one; folders already moved stay in out and are removed
                // with staging.
                if (!ModCatalog.SafeId(folderName)) throw new IOException("The ZIP's folder '" + folderName + "' cannot be used as a mod folder name. Nothing was installed.");
                Directory.Move(folder, Path.Combine(output, folderName));
                result.Add(Path.Combine(output, folderName));
            }
            return result;
        }

        /// <summary>
        /// A replaced mod keeps its settings file, and its old copy moves to State\backups.
        /// </summary>
        private static string Install(string root, string source, string name)
        {
            string mods = Path.Combine(root, "Mods"), target = Path.Combine(mods, name);
            Directory.CreateDirectory(mods);
            if (Directory.Exists(target))
            {
                string settings = null;
                // The settings file the old copy declares; if it cannot be read, mod.ini is used
                // instead.
                try { settings = ModSettingsDocument.DeclaredFile(target); }
                catch (Exception error) { if (!(error is IOException || error is FormatException || error is ArgumentException)) throw; }
                settings = settings ?? "mod.ini";
                if (File.Exists(Path.Combine(target, settings)))
                {
                    // The settings file may lie in a subfolder, which is created in the new copy.
                    // The copy overwrites the file shipped with the new version, so the user's
                    // settings are kept.
                    Directory.CreateDirectory(Path.GetDirectoryName(Path.Combine(source, settings)));
                    File.Copy(Path.Combine(target, settings), Path.Combine(source, settings), true);
                }
                // Each replacement gets its own timestamped folder, so earlier backups are kept.
                string backup = Path.Combine(root, "State", "backups", DateTime.Now.ToString("yyyyMMdd-HHmmss-fff"), name);
                Directory.CreateDirectory(Path.GetDirectoryName(backup));
                // The old copy leaves Mods before the new one moves in, because Directory.Move
                // needs a free target.
                Directory.Move(target, backup);
            }
            Directory.Move(source, target);
            return name;
        }

        private static void CopyTree(string source, string target)
        {
            Directory.CreateDirectory(target);
            // Copies without overwrite; the target is a new folder inside staging.
            foreach (string file in Directory.GetFiles(source)) File.Copy(file, Path.Combine(target, Path.GetFileName(file)));
            foreach (string folder in Directory.GetDirectories(source)) CopyTree(folder, Path.Combine(target, Path.GetFileName(folder)));
        }
    }
}
