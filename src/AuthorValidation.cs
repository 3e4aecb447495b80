/*
 * Validates a folder of mods from the command line and writes the outcome as a JSON report. Run
 * reads paired options, checks that the report path lies outside both the mods folder and any
 * chosen game root, then scans, enables, sorts and evaluates the mods against a Steam build or an
 * installation. The report variable stays null until its path has passed CheckReport, so a failure
 * report is only written to a checked location. WriteReport repeats CheckReport before each
 * filesystem step and publishes the JSON through a temporary file. Exit codes are 0 when no errors
 * are found, 1 when errors are found and 2 when an exception is thrown.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Text;
using System.Web.Script.Serialization;

namespace BelvoTix {
    internal static class AuthorValidation {
        /// <summary>
        /// Expands each short component of an existing path to its long form; it returns the length
        /// written, or 0 on failure.
        /// </summary>
        [DllImport("kernel32.dll", CharSet = CharSet.Unicode, SetLastError = true)]
        private static extern uint GetLongPathName(string path, StringBuilder result, uint length);
        /// <summary>
        /// Walks from the given path up through each ancestor and throws if any of them is a
        /// reparse point, such as a symbolic link or junction. Components that do not exist yet are
        /// skipped.
        /// </summary>
        private static void CheckLinks(string path) {
            while (!string.IsNullOrEmpty(path)) {
                try {
                    // A missing file or folder cannot be a link, so those two exceptions are
                    // ignored and the walk moves on to the parent.
                    if ((File.GetAttributes(path) & FileAttributes.ReparsePoint) != 0) throw new ArgumentException("Validation and report paths cannot pass through a linked file or folder.");
                } catch (FileNotFoundException) {
                } catch (DirectoryNotFoundException) {
                }
                // GetDirectoryName returns null at the volume root, which ends the loop.
                path = Path.GetDirectoryName(path);
            }
        }
        /// <summary>
        /// Resolves the deepest existing ancestor to its long form and then re-appends the missing
        /// tail. For example, if only C:\Out exists, then for C:\Out\new\r.json the stack receives
        /// r.json and then new, C:\Out is resolved, and new and r.json are popped back in their
        /// original order.
        /// </summary>
        private static string CanonicalPath(string path) {
            string existing = path;
            var missing = new Stack<string>();
            while (!File.Exists(existing) && !Directory.Exists(existing)) {
                missing.Push(Path.GetFileName(existing));
                existing = Path.GetDirectoryName(existing);
                // Reaching an empty parent means not even the root exists, so there is nothing to
                // resolve against.
                if (string.IsNullOrEmpty(existing)) throw new ArgumentException("The path has no accessible parent directory.");
            }
            var buffer = new StringBuilder(32768);
            uint length = GetLongPathName(existing, buffer, (uint)buffer.Capacity);
            // A result of 0 means the call failed. A result at or above the capacity means the
            // buffer was too small and the text in it is incomplete.
            if (length == 0 || length >= buffer.Capacity) throw new IOException("The path could not be resolved safely.");
            string value = buffer.ToString();
            while (missing.Count > 0) value = Path.Combine(value, missing.Pop());
            // Trailing separators are removed so that C:\Mods\ and C:\Mods compare as equal in
            // CheckReport.
            return value.TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar);
        }
        /// <summary>
        /// Throws unless the report path is a .json file name with no invalid characters, contains
        /// no links, is not a directory and lies outside modsRoot. Links are checked before
        /// canonicalizing so that the containment test compares real locations.
        /// </summary>
        internal static void CheckReport(string path, string modsRoot) {
            // Any character from GetInvalidFileNameChars, including ':', is rejected, which also
            // rules out names that point into a stream of a file.
            if (Path.GetFileName(path).IndexOfAny(Path.GetInvalidFileNameChars()) >= 0) throw new ArgumentException("Choose a regular .json report filename without alternate data streams.");
            CheckLinks(modsRoot); CheckLinks(path);
            string mods = CanonicalPath(modsRoot), report = CanonicalPath(path);
            // The separator is appended before StartsWith so that a sibling folder such as
            // C:\Mods2 does not count as inside C:\Mods. The comparison ignores case.
            if (report.Equals(mods, StringComparison.OrdinalIgnoreCase) || report.StartsWith(mods + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase)) throw new ArgumentException("Save the validation report outside the inspected Mods directory.");
            if (!Path.GetExtension(path).Equals(".json", StringComparison.OrdinalIgnoreCase)) throw new ArgumentException("Use a .json file for the validation report.");
            if (Directory.Exists(path)) throw new ArgumentException("The report path names a directory. Choose a .json file outside Mods.");
        }
        internal static string RuntimeVersion(string root) {
            // Returns an empty string when the runtime DLL is absent under root, and otherwise
            // returns a fixed version string.
            if (!File.Exists(Path.Combine(root, @"Runtime\ue4ss\UE4SS.dll"))) return "";
            return "3.0.1-1140-gf58e8f84";
        }
        internal static int Run(string[] args) {
            var options = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            string report = null;
            string modsRoot = null;
            try {
                for (int i = 0; i < args.Length; i += 2) {
                    // Arguments are read as name and value pairs. A name with no value, an unknown
                    // name or a repeated name stops the run. Because the dictionary ignores case,
                    // --REPORT counts as a repeat of --report.
                    if (i + 1 >= args.Length || !(new[] { "--validate", "--game", "--game-build", "--report" }).Contains(args[i], StringComparer.OrdinalIgnoreCase) || options.ContainsKey(args[i])) throw new ArgumentException("Use --validate <Mods folder> [--game <game folder> | --game-build <Steam build ID>] --report <report.json>.");
                    options.Add(args[i], args[i + 1]);
                }
                if (!options.ContainsKey("--report")) throw new ArgumentException("--report is required for command-line validation.");
                // The report path is resolved first, but it is not assigned to report until
                // CheckReport accepts it.
                var reportPath = Path.GetFullPath(options["--report"]);
                if (!options.ContainsKey("--validate")) throw new ArgumentException("--validate must name the directory containing the mod folders.");
                if (options.ContainsKey("--game") && options.ContainsKey("--game-build")) throw new ArgumentException("Choose --game or --game-build, not both.");
                modsRoot = Path.GetFullPath(options["--validate"]);
                if (!Directory.Exists(modsRoot)) throw new ArgumentException("The Mods directory does not exist.");
                CheckReport(reportPath, modsRoot);
                report = reportPath;
                GameInstall game = null;
                string buildPin = null;
                if (options.ContainsKey("--game-build")) {
                    buildPin = options["--game-build"];
                    long build;
                    // The regex excludes signs and whitespace, which TryParse alone would accept,
                    // and the range test excludes zero. For example, "+5" and "0" are rejected,
                    // while "42" is accepted.
                    if (!System.Text.RegularExpressions.Regex.IsMatch(buildPin, @"\A[0-9]+\z") || !long.TryParse(buildPin, out build) || build <= 0) throw new ArgumentException("--game-build needs a positive decimal Steam build ID.");
                } else if (options.ContainsKey("--game")) {
                    game = GameInstall.Resolve(options["--game"]);
                    if (game == null) throw new ArgumentException("--game must name a recognized Dune: Awakening PC installation.");
                    // Only Steam installations supply a build pin, so for any other store the pin
                    // stays null.
                    buildPin = game.Store == "steam" ? game.SteamBuild : null;
                } else {
                    string stored = Core.LoadPath(Core.SettingsFile);
                    // A stored settings path takes precedence over discovery. Without one, the
                    // first discovered installation is used, or null if none are found.
                    game = stored == null ? GameInstall.Discover().FirstOrDefault() : GameInstall.Resolve(stored);
                    buildPin = game != null && game.Store == "steam" ? game.SteamBuild : null;
                }
                if (game != null) {
                    // Clearing report during this second check prevents a failure report from
                    // being written inside the game root when the check throws.
                    report = null;
                    CheckReport(reportPath, game.Root);
                    report = reportPath;
                }
                string runtimeVersion = RuntimeVersion(AppDomain.CurrentDomain.BaseDirectory);
                var mods = ModCatalog.Scan(modsRoot);
                // Every scanned mod is enabled so that all of them take part in sorting and
                // evaluation.
                foreach (var mod in mods) mod.Enabled = true;
                var errors = new List<string>();
                if (mods.Count == 0) errors.Add("No mod folders were found. Point --validate to the directory containing individual mod folders.");
                // If sorting fails, its message becomes a report error and the unsorted list is
                // kept for the load order.
                try { mods = ModCatalog.Sort(mods); } catch (InvalidOperationException error) { errors.Add(error.Message); }
                // A supplied build is evaluated without an installation. Otherwise the game, which
                // may be null, is passed on.
                var evaluation = options.ContainsKey("--game-build") ? ModCatalog.Evaluate(mods, runtimeVersion, buildPin, "2.1.7") : ModCatalog.Evaluate(mods, game, runtimeVersion, "2.1.7");
                errors.AddRange(evaluation.Errors);
                // Removes duplicate messages that the scan, sort and evaluation steps may produce
                // for the same problem.
                errors = errors.Distinct().ToList();
                // installation is deserialized from the game's JSON report so that it is embedded
                // as a nested object rather than as an escaped string.
                var result = new {
                    schemaVersion = 1,
                    valid = errors.Count == 0,
                    launcherVersion = "2.1.7",
                    gameBuild = buildPin,
                    validationScope = options.ContainsKey("--game-build") ? "Package metadata against a supplied Steam build; no game installation was inspected." : "Package metadata and installation inspection; runtime compatibility is not established.",
                    runtimeVersion,
                    modsPath = modsRoot,
                    installation = game == null ? null : new JavaScriptSerializer().DeserializeObject(game.Report(false)),
                    loadOrder = mods.Select(m => new { id = m.Id, folder = m.FolderName, version = m.Version, type = m.Type }).ToArray(),
                    errors = errors.ToArray(),
                    authorNotices = mods.SelectMany(m => m.Notices.Select(n => new { modId = m.Id, message = n })).ToArray(),
                    warnings = evaluation.BuildWarnings.Select(w => new { code = w.Code, modId = w.ModId, modName = w.ModName, store = w.Store, versionKind = w.VersionKind, installedBuild = w.InstalledBuild, supportedBuilds = w.SupportedBuilds, message = w.Message }).ToArray()
                };
                WriteReport(report, modsRoot, result);
                return errors.Count == 0 ? 0 : 1;
            } catch (Exception error) {
                // A failure before the report path is checked leaves report null, so no file is
                // written. Errors while writing the fallback report are swallowed so that the exit
                // code 2 still comes back.
                if (report != null) {
                    try { WriteReport(report, modsRoot, new { schemaVersion = 1, valid = false, errors = new[] { error.Message }, warnings = new object[0] }); } catch { }
                }
                return 2;
            }
        }
        /// <summary>
        /// Serializes result and publishes it at path through a temporary file in the same folder.
        /// CheckReport runs before each filesystem step so that a link or path change appearing
        /// between steps stops the write.
        /// </summary>
        private static void WriteReport(string path, string modsRoot, object result) {
            CheckReport(path, modsRoot);
            // Output longer than 4,000,000 characters makes Serialize throw, and the catch in Run
            // then handles it.
            var serializer = new JavaScriptSerializer { MaxJsonLength = 4000000 };
            string text = serializer.Serialize(result);
            string parent = Path.GetDirectoryName(path);
            if (!Directory.Exists(parent)) Directory.CreateDirectory(parent);
            CheckReport(path, modsRoot);
            // The random name together with FileMode.CreateNew fails instead of overwriting an
            // existing file. Keeping the file in the target folder lets Replace and Move stay on
            // one volume.
            string temp = Path.Combine(parent, ".validation-" + Guid.NewGuid().ToString("N") + ".tmp");
            try {
                using (var stream = new FileStream(temp, FileMode.CreateNew, FileAccess.Write, FileShare.None))
                using (var writer = new StreamWriter(stream, new UTF8Encoding(false))) writer.Write(text);
                CheckReport(path, modsRoot);
                // An existing report is replaced without a backup. Otherwise the temporary file is
                // renamed into place.
                if (File.Exists(path)) File.Replace(temp, path, null);
                else File.Move(temp, path);
            }
            finally {
                // After success the temporary file no longer exists. This only removes a file left
                // behind by a failed write or rename.
                if (File.Exists(temp)) { CheckReport(path, modsRoot); File.Delete(temp); }
            }
        }
    }
}
