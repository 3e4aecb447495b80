/*
 * Waits for a completed download of one expected ZIP in a browser's download folder and copies it
 * elsewhere. The constructor stamps the matching ZIPs already present. A FileSystemWatcher then
 * queues new or changed matches under a lock and wakes CopyNext through a one-slot semaphore.
 * CopyNext merges a folder rescan with that queue. It copies a file only after its length and
 * write time have held for a second and differ from any recorded stamp. Offer queues a hand-picked
 * ZIP that skips the name check. The folder comes from a saved preference file or the shell's
 * known folder.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;

namespace BelvoTix
{
    // Nexus' SSO completion is a public browser→app continuation. We therefore
    // accept only a newly-created ZIP and leave the browser/its Downloads folder
    // otherwise untouched.
    internal sealed class NexusDownloads : IDisposable
    {
        /// <summary>
        /// Bare file name the download must match, already checked to end in .zip.
        /// </summary>
        private readonly string expected;
        private readonly FileSystemWatcher watcher;
        /// <summary>
        /// Released by watcher events and Offer; it holds at most one release, so many events
        /// collapse into a single wake-up of CopyNext.
        /// </summary>
        private readonly SemaphoreSlim changed = new SemaphoreSlim(0, 1);
        /// <summary>
        /// Guards queued and disposed, which watcher callbacks touch from other threads.
        /// </summary>
        private readonly object gate = new object();
        /// <summary>
        /// Paths waiting for CopyNext, valued true when offered by hand; Queue caps it at 128
        /// entries.
        /// </summary>
        private readonly Dictionary<string, bool> queued = new Dictionary<string, bool>(StringComparer.OrdinalIgnoreCase);
        /// <summary>
        /// Last stamp recorded for each path, either at construction or after a copy; a candidate
        /// with the same stamp is ignored.
        /// </summary>
        private readonly Dictionary<string, string> seen = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        /// <summary>
        /// A candidate's stamp and the time it was first seen with that stamp, used to require a
        /// second without change before copying.
        /// </summary>
        private readonly Dictionary<string, Tuple<string, DateTime>> stable = new Dictionary<string, Tuple<string, DateTime>>(StringComparer.OrdinalIgnoreCase);
        private bool disposed;
        internal readonly string DirectoryPath;
        [DllImport("shell32.dll")] private static extern int SHGetKnownFolderPath(ref Guid folder, uint flags, IntPtr token, out IntPtr path);
        /// <summary>
        /// Asks the shell for the known folder with the GUID below; a non-zero result becomes a
        /// NexusException, and the returned buffer is freed after the string is read.
        /// </summary>
        internal static string DefaultFolder()
        {
            Guid downloads = new Guid("374DE290-123F-4565-9164-39C4925E467B");
            IntPtr raw;
            if (SHGetKnownFolderPath(ref downloads, 0, IntPtr.Zero, out raw) != 0)
                throw new NexusException("Choose your browser's download folder in Nexus mods before updating.");
            try { return Marshal.PtrToStringUni(raw); }
            finally { Marshal.FreeCoTaskMem(raw); }
        }
        /// <summary>
        /// Location of the saved folder preference under root, e.g.
        /// root\State\nexus\browser-folder.txt.
        /// </summary>
        private static string Preference(string root)
        {
            return Path.Combine(root, "State", "nexus", "browser-folder.txt");
        }
        /// <summary>
        /// Returns the shell default when no preference exists; a preference file over 8192 bytes
        /// is rejected before reading, and its trimmed content must pass CheckedFolder.
        /// </summary>
        internal static string Folder(string root)
        {
            string store = Preference(root);
            NexusAccountStore.Plain(store);
            if (!File.Exists(store)) return DefaultFolder();
            if (new FileInfo(store).Length > 8192) throw new NexusException("Choose your browser's download folder again.");
            return CheckedFolder(File.ReadAllText(store).Trim());
        }
        /// <summary>
        /// Accepts only a rooted path to an existing directory and returns its full form; blank or
        /// relative input throws.
        /// </summary>
        private static string CheckedFolder(string folder)
        {
            if (string.IsNullOrWhiteSpace(folder) || !Path.IsPathRooted(folder))
                throw new NexusException("Choose a complete browser download folder path.");
            string path = Path.GetFullPath(folder); NexusAccountStore.Plain(path);
            if (!Directory.Exists(path)) throw new NexusException("The browser download folder is unavailable. Choose Download folder in Nexus mods.");
            // The trailing separator is dropped so saved and watched paths take one form, e.g.
            // "D:\Dl\" becomes "D:\Dl"; a drive root such as "D:\" keeps it.
            return path == Path.GetPathRoot(path) ? path : path.TrimEnd(Path.DirectorySeparatorChar);
        }
        /// <summary>
        /// Validates before writing, so the preference only ever holds the normalized form of an
        /// existing folder.
        /// </summary>
        internal static void SaveFolder(string root, string folder)
        {
            string path = CheckedFolder(folder);
            string store = Preference(root); NexusAccountStore.Plain(store);
            Directory.CreateDirectory(Path.GetDirectoryName(store));
            File.WriteAllText(store, path);
        }
        /// <summary>
        /// Compares case-insensitively after removing a browser-style duplicate suffix just before
        /// .zip, e.g. "Mod (2).zip" matches "mod.zip"; null or empty input never matches.
        /// </summary>
        internal static bool Matches(string fileName, string expectedName)
        {
            if (string.IsNullOrEmpty(fileName) || string.IsNullOrEmpty(expectedName)) return false;
            string normalized = Regex.Replace(fileName, @" \([0-9]+\)(?=\.zip$)", "",
                RegexOptions.IgnoreCase);
            return String.Equals(
                normalized, expectedName, StringComparison.OrdinalIgnoreCase);
        }
        /// <summary>
        /// Fingerprint of length and UTC write ticks, e.g. a 2048-byte file gives "2048:" followed
        /// by the ticks; null when the file is gone or unreadable, which CopyNext treats as no
        /// candidate.
        /// </summary>
        private static string Stamp(string path)
        {
            try
            {
                FileInfo file = new FileInfo(path);
                return file.Exists ? file.Length.ToString(CultureInfo.InvariantCulture) + ":" +
                    file.LastWriteTimeUtc.Ticks.ToString(CultureInfo.InvariantCulture) : null;
            }
            catch (IOException) { return null; }
            catch (UnauthorizedAccessException) { return null; }
        }
        /// <summary>
        /// The folder is checked first; the expected name must be a bare file name with no
        /// directory part and no invalid characters, and it must end in .zip.
        /// </summary>
        internal NexusDownloads(string folder, string expectedFileName)
        {
            DirectoryPath = CheckedFolder(folder);
            if (string.IsNullOrEmpty(expectedFileName) || expectedFileName != Path.GetFileName(expectedFileName) ||
                expectedFileName.IndexOfAny(Path.GetInvalidFileNameChars()) >= 0 || !expectedFileName.EndsWith(".zip", StringComparison.OrdinalIgnoreCase))
                throw new NexusException("Nexus did not provide a supported ZIP filename for this update.");
            expected = expectedFileName;
            // Matching ZIPs already present are stamped here, so only files that appear or change
            // after this point get copied.
            foreach (string path in Files()) seen[path] = Stamp(path);
            // Only top-level *.zip names, sizes and write times are watched; all three events go
            // through Queue's name check, and a watcher error just wakes CopyNext so it rescans.
            watcher = new FileSystemWatcher(DirectoryPath, "*.zip") { IncludeSubdirectories = false,
                NotifyFilter = NotifyFilters.FileName | NotifyFilters.Size | NotifyFilters.LastWrite };
            watcher.Created += delegate(object s, FileSystemEventArgs e) { Queue(e.FullPath, false); };
            watcher.Changed += delegate(object s, FileSystemEventArgs e) { Queue(e.FullPath, false); };
            watcher.Renamed += delegate(object s, RenamedEventArgs e) { Queue(e.FullPath, false); };
            watcher.Error += delegate { Wake(); };
            watcher.EnableRaisingEvents = true;
        }
        /// <summary>
        /// Narrows by a prefix wildcard first, then applies Matches so that names like
        /// "mod-extra.zip" are dropped; at most 4096 paths are returned.
        /// </summary>
        private IEnumerable<string> Files()
        {
            return Directory.EnumerateFiles(DirectoryPath, Path.GetFileNameWithoutExtension(expected) + "*.zip", SearchOption.TopDirectoryOnly)
                .Where(p => Matches(Path.GetFileName(p), expected)).Take(4096);
        }
        /// <summary>
        /// Releases the semaphore only when it is empty; the catches cover a release racing another
        /// release or Dispose.
        /// </summary>
        private void Wake()
        {
            try { if (changed.CurrentCount == 0) changed.Release(); }
            catch (ObjectDisposedException) { }
            catch (SemaphoreFullException) { }
        }
        /// <summary>
        /// Watcher paths must match the expected name, but hand-offered ones need not. Nothing is
        /// queued after Dispose or beyond 128 entries, and a repeated path overwrites its entry.
        /// </summary>
        private void Queue(string path, bool manual)
        {
            if (!manual && !Matches(Path.GetFileName(path), expected)) return;
            lock (gate)
            {
                if (disposed || queued.Count >= 128) return;
                queued[path] = manual;
            }
            Wake();
        }
        /// <summary>
        /// Normalizes the path and requires a .zip extension, then queues it as manual; CopyNext
        /// then clears its recorded stamps, so even a file present from the start can be copied.
        /// </summary>
        internal void Offer(string path)
        {
            string checkedPath = Path.GetFullPath(path); NexusAccountStore.Plain(checkedPath);
            if (!String.Equals(Path.GetExtension(checkedPath), ".zip", StringComparison.OrdinalIgnoreCase))
                throw new NexusException("Choose the completed ZIP downloaded from Nexus.");
            Queue(checkedPath, true);
        }
        /// <summary>
        /// Zero bytes and anything above NexusClient.MaxDownload are unsupported.
        /// </summary>
        internal static bool SupportedLength(long length) { return length > 0 && length <= NexusClient.MaxDownload; }
        /// <summary>
        /// Loops until one candidate is copied to destination, rescanning and draining the queue on
        /// each pass, then waiting up to 1.5 s or until woken. A candidate is copied only when its
        /// stamp differs from seen and equalled the stable entry at least 1000 ms earlier; the
        /// first sighting only starts that clock. Throws on cancellation or unsupported size.
        /// </summary>
        internal async Task CopyNext(string destination, IProgress<string> progress, CancellationToken cancel)
        {
            // Kept across passes, so a candidate waiting for stability keeps its manual flag; scan
            // results add entries only while there are fewer than 128.
            Dictionary<string, bool> candidates = new Dictionary<string, bool>(StringComparer.OrdinalIgnoreCase);
            while (true)
            {
                cancel.ThrowIfCancellationRequested();
                foreach (string path in Files()) if (candidates.Count < 128) candidates[path] = false;
                lock (gate)
                {
                    foreach (KeyValuePair<string, bool> item in queued)
                    {
                        // A manual offer forgets earlier stamps, so a known file is not skipped
                        // and its stability wait starts over.
                        if (item.Value) { seen.Remove(item.Key); stable.Remove(item.Key); }
                        candidates[item.Key] = item.Value;
                    }
                    queued.Clear();
                }
                foreach (KeyValuePair<string, bool> candidate in candidates.ToArray())
                {
                    string path = candidate.Key;
                    string stamp = Stamp(path);
                    // Vanished or unreadable files are dropped; a later scan or event can bring
                    // them back.
                    if (stamp == null) { candidates.Remove(path); continue; }
                    string previous;
                    if (seen.TryGetValue(path, out previous) && previous == stamp) { candidates.Remove(path); continue; }
                    Tuple<string, DateTime> pending;
                    // A new or changed stamp is recorded with the current time and checked again
                    // on the next pass; a file still growing gets a new stamp each pass and is not
                    // copied.
                    if (!stable.TryGetValue(path, out pending) || pending.Item1 != stamp)
                    {
                        stable[path] = Tuple.Create(stamp, DateTime.UtcNow);
                        continue;
                    }
                    // The stamp is the same but has held for under a second, so the wait
                    // continues.
                    if ((DateTime.UtcNow - pending.Item2).TotalMilliseconds < 1000) continue;
                    NexusAccountStore.Plain(path); NexusAccountStore.Plain(destination);
                    FileStream source;
                    // Opening fails while another process holds the file open for writing, and the
                    // candidate is retried on a later pass.
                    try { source = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.Read, 65536, true); }
                    catch (IOException) { continue; }
                    bool created = false, complete = false;
                    // The finally deletes destination only when this call created it and the copy
                    // did not finish, e.g. on cancellation or a read error mid-copy.
                    try
                    {
                        using (source)
                        {
                            // A browser's empty placeholder under the final name is passed over
                            // until the download fills it; a ZIP picked by hand is not waited for.
                            if (source.Length == 0 && !candidate.Value) continue;
                            if (!SupportedLength(source.Length)) throw new NexusException("The downloaded Nexus ZIP is empty or exceeds the supported size.");
                            if (progress != null) progress.Report("Checking the completed Nexus ZIP...");
                            // CreateNew makes the copy fail rather than overwrite an existing
                            // destination; created marks that a partial file may need removing.
                            using (FileStream output = new FileStream(destination, FileMode.CreateNew, FileAccess.Write, FileShare.None, 65536, true))
                            {
                                created = true;
                                await source.CopyToAsync(output, 65536, cancel).ConfigureAwait(false);
                            }
                        }
                        // Recording the copied stamp keeps the same file from being copied again
                        // if the caller rejects it and calls CopyNext once more.
                        seen[path] = stamp; stable.Remove(path); candidates.Remove(path); complete = true;
                        return;
                    }
                    finally { if (created && !complete && File.Exists(destination)) File.Delete(destination); }
                }
                // Returns after 1500 ms even without a signal, so the folder rescan also acts as
                // polling when events are missed.
                await changed.WaitAsync(1500, cancel).ConfigureAwait(false);
            }
        }
        /// <summary>
        /// Marks disposed under the lock so late watcher events queue nothing, then releases the
        /// watcher and the semaphore.
        /// </summary>
        public void Dispose()
        {
            lock (gate) { disposed = true; queued.Clear(); }
            watcher.Dispose(); changed.Dispose();
        }
    }
}
