/*
 * Builds a JSON report about game installations and writes it to a new .json file. It also
 * provides a command-line entry point that selects installations and saves the report. Run parses
 * the arguments, Save calls Create for the text, and SaveContent checks the target, passes each
 * installation root to AuthorValidation.CheckReport and writes the file. Canonical rejects linked
 * folders and runs both before and after the parent folder is created.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Web.Script.Serialization;

namespace BelvoTix
{
    internal static class InstallReport
    {
        internal static string Create(IEnumerable<GameInstall> installations)
        {
            var json = new JavaScriptSerializer { MaxJsonLength = 4000000 };
            // Each installation's Report(true) text is parsed back into an object, so it nests in
            // the installations array as structured JSON rather than as an escaped string.
            // MaxJsonLength caps both that parsing and the final serialization.
            return json.Serialize(new {
                copyright = "Copyright (c) 2026 Example Software. All rights reserved.",
                schemaVersion = 1,
                toolVersion = "2.1.7",
                createdUtc = DateTime.UtcNow.ToString("o"),
                purpose = "Installation inspection; does not certify launch or mod compatibility.",
                privacy = "No saves, account identifiers, authentication data or absolute installation paths. No automatic upload.",
                installations = installations.Select(x => json.DeserializeObject(x.Report(true))).ToArray()
            });
        }

        /// <summary>
        /// Walks from the full path up through each ancestor until Path.GetDirectoryName gives null
        /// or empty past the root. Ancestors that do not exist yet are skipped, but any existing
        /// one with the reparse-point attribute (a symbolic link or junction) stops the save with
        /// an IOException.
        /// </summary>
        private static string Canonical(string path)
        {
            string result = Core.FullPath(path);
            for (string ancestor = result; !string.IsNullOrEmpty(ancestor);
                ancestor = Path.GetDirectoryName(ancestor)) {
                try {
                    if ((File.GetAttributes(ancestor) & FileAttributes.ReparsePoint) != 0)
                        throw new IOException("Choose a report location outside linked folders.");
                }
                catch (FileNotFoundException) {}
                catch (DirectoryNotFoundException) {}
            }
            return result;
        }

        internal static string Save(string report,
            IList<GameInstall> installations)
        {
            return SaveContent(report, installations, Create(installations));
        }

        internal static string SaveContent(string report,
            IList<GameInstall> installations, string contents)
        {
            string path = Canonical(report);
            if (!string.Equals(Path.GetExtension(path), ".json",
                StringComparison.OrdinalIgnoreCase) ||
                Path.GetFileName(path).IndexOfAny(
                    Path.GetInvalidFileNameChars()) >= 0)
                throw new ArgumentException("Choose a regular .json report filename.");
            // Refusing an existing file or folder keeps an earlier report from being replaced, and
            // CreateNew below still fails if one appears in between.
            if (Directory.Exists(path) || File.Exists(path))
                throw new IOException("A file already exists at that report location. Choose a new filename.");
            foreach (GameInstall installation in installations)
                AuthorValidation.CheckReport(path, installation.Root);
            string directory = Path.GetDirectoryName(path);
            if (!Directory.Exists(directory)) Directory.CreateDirectory(directory);
            // Repeats the link check now that any missing folders exist, since the first pass
            // skipped ancestors that were not there yet. Its return value is not needed.
            Canonical(path);
            // The file is written as UTF-8 without a byte-order mark, and the canonical path is
            // returned.
            using (var stream = new FileStream(path, FileMode.CreateNew,
                FileAccess.Write, FileShare.None))
            using (var writer = new StreamWriter(stream, new UTF8Encoding(false))) {
                writer.Write(contents);
                return path;
            }
        }

        internal static int Run(string[] args)
        {
            try {
                if (args.Length != 4 || args[0] != "--inspect-game" ||
                    args[2] != "--report")
                    return 2;
                List<GameInstall> installations;
                if (args[1].Equals("auto", StringComparison.OrdinalIgnoreCase)) {
                    installations = GameInstall.Discover();
                }
                else {
                    GameInstall selected = GameInstall.Resolve(args[1]);
                    if (selected == null) return 3;
                    installations = new List<GameInstall> { selected };
                }
                Save(args[3], installations);
                // With auto and nothing found, the report is still written with an empty
                // installations array before 3 is returned.
                return installations.Count == 0 ? 3 : 0;
            }
            catch {
                return 2;
            }
        }
    }
}
