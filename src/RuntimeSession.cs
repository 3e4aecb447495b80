/*
 * Deploys the enabled mods into the game folder for one play session and undoes the deployment
 * afterwards. Prepare refuses to start while an older record exists. Every later write goes
 * through EnsureFolder or Claim, which add an entry and save the record before the folder or file
 * is touched, so the record always covers what is on disk. Restore walks the entries newest first:
 * it deletes created folders and files, copies saved originals back, then deletes the backups and,
 * last of all, the record. Cleanup runs Restore for a live session, and Recover runs it for a
 * record read back from disk after a crash.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Web.Script.Serialization;

namespace BelvoTix
{
    /// <summary>
    /// One game session's deployment. Before the game folder is touched, a restore record in
    /// State\session.json lists every file and folder the session creates and a saved copy of
    /// every game file it overwrites; Cleanup, or Recover after a crash, undoes them from it.
    /// </summary>
    internal sealed class RuntimeSession
    {
        internal sealed class Record
        {
            public int schemaVersion = 1;
            /// <summary>
            /// log is the mod loader's log path, which Restore copies to the launcher folder.
            /// </summary>
            public string gameRoot, log;
            public List<Entry> entries = new List<Entry>();
        }
        internal sealed class Entry
        {
            /// <summary>
            /// path is a created or overwritten file, or a created folder. backup is the saved
            /// original, null for a file the session created. A directory entry is removed whole.
            /// </summary>
            public string path, backup;
            public bool directory;
        }

        private readonly string launcherRoot;
        private readonly Record record = new Record();
        /// <summary>
        /// Set only when economy content is active; Cleanup discards it.
        /// </summary>
        private EconomyContent.Candidate economy;
        /// <summary>
        /// Starts the shipping executable in the bin folder, with requests added by
        /// EconomyRolls.Request.
        /// </summary>
        internal ProcessStartInfo StartInfo { get; private set; }
        internal string CompatibilityNotice { get; private set; }
        internal string LogPath { get { return record.log; } }

        /// <summary>
        /// Private, so sessions are made only by Prepare.
        /// </summary>
        private RuntimeSession(string launcherRoot) { this.launcherRoot = launcherRoot; }

        internal static string RecordPath(string launcherRoot) { return Path.Combine(launcherRoot, "State", "session.json"); }
        private static string BackupFolder(string launcherRoot) { return Path.Combine(launcherRoot, "State", "session-backup"); }

        internal static RuntimeSession Prepare(string launcherRoot, GameInstall installation, IList<ModInfo> selection, Action<string> progress)
        {
            // Only one session at a time: a new record would overwrite one that has not been
            // restored yet.
            if (File.Exists(RecordPath(launcherRoot))) throw new IOException("A previous game session has not been restored yet. Reopen the launcher to restore it first.");
            // enabled drops null and disabled mods, while EconomyContent.Select and
            // EconomyRolls.Request receive the full selection.
            List<ModInfo> enabled = selection.Where(m => m != null && m.Enabled).ToList();
            RuntimeSession session = new RuntimeSession(launcherRoot);
            session.record.gameRoot = installation.Root;
            // Recorded up front so Restore can keep the loader's log even after a crash.
            session.record.log = Path.Combine(installation.BinPath, "ue4ss", "UE4SS.log");
            try
            {
                EconomyContent.Selection economy = EconomyContent.Select(selection);
                if (economy.Active)
                {
                    progress("Preparing Economy content...");
                    session.economy = EconomyContent.Prepare(economy.Framework.Folder, Path.Combine(launcherRoot, "State", "economy"), installation.ShippingPath, economy);
                    session.CompatibilityNotice = session.economy.CompatibilityNotice;
                }
                // Saved before any game file changes, so a crash from here on leaves a record for
                // Recover.
                session.Save();
                string mods = Path.Combine(installation.BinPath, "ue4ss", "Mods");
                List<ModInfo> loader = enabled.Where(m => m.HasUe4ss).ToList();
                if (loader.Count != 0)
                {
                    progress("Installing the mod loader...");
                    // The loader runtime is copied over the bin folder, and Claim backs up any
                    // game file it overwrites.
                    session.CopyTree(Path.Combine(launcherRoot, "Runtime"), installation.BinPath);
                    foreach (ModInfo mod in loader)
                    {
                        progress("Deploying " + mod.Name + "...");
                        session.CopyTree(mod.Folder, Path.Combine(mods, mod.FolderName));
                    }
                    // One line per loader mod, in selection order. Example: ModA and ModB give
                    // "ModA : 1\r\nModB : 1\r\n".
                    session.WriteFile(Path.Combine(mods, "mods.txt"), string.Concat(loader.Select(m => m.FolderName + " : 1\r\n")));
                }
                string paks = Path.Combine(installation.Root, "DuneSandbox", "Content", "Paks", "~mods");
                int place = 0;
                foreach (ModInfo mod in enabled.Where(m => m.HasPaks))
                {
                    progress("Deploying " + mod.Name + " paks...");
                    // Prefixes 001, 002 and so on follow selection order, giving each mod its own
                    // subfolder and a fixed order among them.
                    string target = Path.Combine(paks, (++place).ToString("000", CultureInfo.InvariantCulture) + "_" + mod.FolderName);
                    // Pak files from the mod's top and from its Paks folder go into the same
                    // target folder.
                    foreach (string folder in new[] { mod.Folder, Path.Combine(mod.Folder, "Paks") })
                        if (Directory.Exists(folder))
                            foreach (string file in Directory.GetFiles(folder).Where(IsPakFile))
                                session.CopyFile(file, Path.Combine(target, Path.GetFileName(file)));
                }
                if (session.economy != null)
                {
                    // The Economy pak takes the next number after every enabled mod's paks.
                    string target = Path.Combine(paks, (++place).ToString("000", CultureInfo.InvariantCulture) + "_DRADATO_Economy_P");
                    foreach (string extension in new[] { ".pak", ".utoc", ".ucas" })
                        session.CopyFile(Path.Combine(session.economy.Root, "DRADATO_Economy_P" + extension), Path.Combine(target, "DRADATO_Economy_P" + extension));
                    // Claim's EnsureFolder creates and records this folder when it is absent.
                    session.WriteFile(Path.Combine(mods, economy.Framework.FolderName, "economy.cfg"), session.economy.Config);
                }
                session.StartInfo = new ProcessStartInfo(installation.ShippingPath) { WorkingDirectory = installation.BinPath, UseShellExecute = false };
                EconomyRolls.Request(session.StartInfo, selection);
                progress("Your selected mods are ready.");
                return session;
            }
            catch
            {
                // A failed undo leaves the record, so the next start recovers what is left.
                try { session.Cleanup(); } catch (Exception) { }
                // Rethrows the original error after the undo attempt.
                throw;
            }
        }

        private static bool IsPakFile(string file)
        {
            // Extensions are compared in lower case, so .PAK also counts.
            return new[] { ".pak", ".utoc", ".ucas", ".sig" }.Contains(Path.GetExtension(file).ToLowerInvariant());
        }

        private void Save()
        {
            string path = RecordPath(launcherRoot);
            Directory.CreateDirectory(Path.GetDirectoryName(path));
            // The record is written to a temporary file and swapped in, so a crash mid-write keeps
            // the previous record.
            string temp = path + ".new";
            // 16 << 20 is 16,777,216 characters, the same limit Recover reads with.
            File.WriteAllText(temp, new JavaScriptSerializer { MaxJsonLength = 16 << 20 }.Serialize(record));
            if (File.Exists(path)) File.Replace(temp, path, null);
            else File.Move(temp, path);
        }

        /// <summary>
        /// Files under a folder this session created need no entry of their own.
        /// </summary>
        private bool InsideCreated(string path)
        {
            // Appending the separator keeps C:\A\Mods from matching C:\A\ModsOld.
            return record.entries.Any(e => e.directory && path.StartsWith(e.path + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase));
        }

        private void EnsureFolder(string folder)
        {
            if (Directory.Exists(folder)) return;
            // Missing parents are created first, outermost first. Existing folders are never
            // recorded, so Restore never deletes them.
            EnsureFolder(Path.GetDirectoryName(folder));
            // Only the outermost created folder needs an entry; deleting it removes everything
            // below.
            if (!InsideCreated(folder)) { record.entries.Add(new Entry { path = folder, directory = true }); Save(); }
            Directory.CreateDirectory(folder);
        }

        /// <summary>
        /// Records the target before writing it; a game file that would be overwritten is copied
        /// under State first.
        /// </summary>
        private void Claim(string target)
        {
            EnsureFolder(Path.GetDirectoryName(target));
            // A target already recorded, or under a created folder, gets no second entry, so the
            // first saved original survives repeated writes.
            if (InsideCreated(target) || record.entries.Any(e => string.Equals(e.path, target, StringComparison.OrdinalIgnoreCase))) return;
            Entry entry = new Entry { path = target };
            if (File.Exists(target))
            {
                Directory.CreateDirectory(BackupFolder(launcherRoot));
                // Backups are named by entry index, which is unique within a session.
                entry.backup = Path.Combine(BackupFolder(launcherRoot), record.entries.Count.ToString(CultureInfo.InvariantCulture));
                // The copy is made before the entry is saved, so every saved entry that has a
                // backup also has its copy.
                File.Copy(target, entry.backup, true);
            }
            record.entries.Add(entry);
            Save();
        }

        private void CopyFile(string source, string target)
        {
            Claim(target);
            File.Copy(source, target, true);
        }

        private void WriteFile(string target, object contents)
        {
            Claim(target);
            // A byte[] is written as binary and anything else as a string; other types throw
            // InvalidCastException.
            if (contents is byte[]) File.WriteAllBytes(target, (byte[])contents);
            else File.WriteAllText(target, (string)contents);
        }

        private void CopyTree(string source, string target)
        {
            // A missing source throws, and Prepare's catch then undoes what was already written.
            if (!Directory.Exists(source)) throw new IOException("The mod loader runtime or a mod folder is missing: " + source);
            EnsureFolder(target);
            foreach (string file in Directory.GetFiles(source)) CopyFile(file, Path.Combine(target, Path.GetFileName(file)));
            foreach (string folder in Directory.GetDirectories(source)) CopyTree(folder, Path.Combine(target, Path.GetFileName(folder)));
        }

        /// <summary>
        /// After the game has closed: keeps the loader log for "View mod-loader log", then removes
        /// what the session created and puts the saved game files back.
        /// </summary>
        internal void Cleanup()
        {
            // Restore deletes the record, and only then is the economy content discarded.
            Restore(launcherRoot, record);
            if (economy != null) { economy.Discard(); economy = null; }
        }

        internal static void Recover(string launcherRoot, GameInstall installation, Action<string> progress)
        {
            string path = RecordPath(launcherRoot);
            if (!File.Exists(path)) return;
            progress("Restoring the game folder after the previous session...");
            Record record;
            // Read and parse errors are wrapped with a code and a stage. The record stays on disk
            // for the next attempt.
            try { record = new JavaScriptSerializer { MaxJsonLength = 16 << 20 }.Deserialize<Record>(File.ReadAllText(path)); }
            catch (Exception error) { throw new RecoveryException("record-unreadable", "read", "The previous session's restore record could not be read.", error); }
            if (record == null || record.entries == null || record.entries.Any(e => e == null || string.IsNullOrEmpty(e.path)))
                throw new RecoveryException("record-invalid", "read", "The previous session's restore record is incomplete.");
            try { Restore(launcherRoot, record); }
            catch (Exception error) { throw new RecoveryException("restore-failed", "restore", "The game folder could not be restored: " + error.Message, error); }
            progress("The game folder was restored.");
        }

        private static void Restore(string launcherRoot, Record record)
        {
            // The log is copied before anything is deleted, because removing a created loader
            // folder would remove it too.
            if (!string.IsNullOrEmpty(record.log) && File.Exists(record.log)) File.Copy(record.log, Path.Combine(launcherRoot, "UE4SS.log"), true);
            // Newest first, so later writes are undone before earlier ones, and a backup is copied
            // back only after the session's version of the file is gone.
            for (int index = record.entries.Count - 1; index >= 0; index--)
            {
                Entry entry = record.entries[index];
                // Items already missing are skipped, so a partial restore can run again.
                if (entry.directory) { if (Directory.Exists(entry.path)) Directory.Delete(entry.path, true); continue; }
                if (File.Exists(entry.path)) File.Delete(entry.path);
                // A file the session created has no backup and is only deleted.
                if (entry.backup != null) File.Copy(entry.backup, entry.path, true);
            }
            if (Directory.Exists(BackupFolder(launcherRoot))) Directory.Delete(BackupFolder(launcherRoot), true);
            // The record is deleted last; any earlier exception leaves it so recovery runs again
            // at the next start.
            File.Delete(RecordPath(launcherRoot));
        }

        /// <summary>
        /// EconomyRolls only rewrites a local save named game.db that no link leads to.
        /// </summary>
        internal static void CheckLocalSavePath(string path)
        {
            // Rejects relative paths, network paths written with either slash, and any file not
            // named game.db.
            if (string.IsNullOrEmpty(path) || !Path.IsPathRooted(path) || path.StartsWith(@"\\", StringComparison.Ordinal) || path.StartsWith("//", StringComparison.Ordinal) ||
                !string.Equals(Path.GetFileName(path), "game.db", StringComparison.OrdinalIgnoreCase))
                throw new IOException("Economy stock can only update a local Dune save.");
            // Walks from the file up to its root; any existing item with a reparse point, such as
            // a symbolic link or junction, is refused.
            for (string item = Path.GetFullPath(path); !string.IsNullOrEmpty(item); item = Path.GetDirectoryName(item))
                if ((File.Exists(item) || Directory.Exists(item)) && (File.GetAttributes(item) & FileAttributes.ReparsePoint) != 0)
                    throw new IOException("Economy stock does not update a save reached through a linked folder.");
        }
    }
}
