/*
 * Stores the chosen game folder in a small settings file, lists Steam install folders, reports
 * whether Steam or the game is running, and starts the game. LoadPath and SavePath both pass the
 * folder through FullPath, so what is written is what is read back. StartInstallation takes either
 * a start prepared by a session or the installation's launch file, records the route and intro
 * note, and keeps the Process in a static field that DirectGameExitCode and LaunchedProcessRunning
 * read later. GameRunning includes the installation's own executable names only after
 * TrackInstallation has been called.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Text;
using Microsoft.Win32;

namespace BelvoTix
{
    /// <summary>
    /// The chosen game folder, Steam, and starting and watching the game. The launched process is
    /// kept so its exit code can be read once it has closed.
    /// </summary>
    internal static class Core
    {
        /// <summary>
        /// Kept apart from the profile so the command line finds the chosen folder too.
        /// </summary>
        internal static readonly string SettingsFile = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "State", "game-path.txt");
        /// <summary>
        /// The engine's switches that skip the splash screen and the startup movies.
        /// </summary>
        private const string IntroSwitches = "-nosplash -nostartupmovies";
        /// <summary>
        /// Process names without ".exe", the form Process.GetProcessesByName expects.
        /// </summary>
        private static readonly string[] GameNames = { "DuneSandbox", "DuneSandbox-Win64-Shipping", "DuneSandbox-WinGDK-Shipping" };
        /// <summary>
        /// Set by TrackInstallation; GameRunning reads it once into a local so both of its paths
        /// come from the same installation.
        /// </summary>
        private static GameInstall tracked;
        /// <summary>
        /// Replaced on each start. It is null after a registered activation, because that start
        /// keeps no process.
        /// </summary>
        private static Process launched;
        /// <summary>
        /// Holds "direct-shipping", "direct-bootstrap" or "registered-activation" after a start,
        /// and null when the last start threw.
        /// </summary>
        internal static string LastLaunchRoute { get; private set; }
        internal static string LastLaunchOptionsNote { get; private set; }

        /// <summary>
        /// The exception types that path parsing and file access throw for a bad or unreachable
        /// path; callers rethrow anything else.
        /// </summary>
        private static bool PathError(Exception error)
        {
            return error is IOException || error is UnauthorizedAccessException || error is ArgumentException ||
                   error is NotSupportedException || error is System.Security.SecurityException;
        }

        internal static string LoadPath(string file)
        {
            try
            {
                // A missing file, or one over 32768 bytes, counts as no saved folder and is not
                // read.
                if (!File.Exists(file) || new FileInfo(file).Length > 32768) return null;
                string text = File.ReadAllText(file).Trim();
                // A blank file also gives null. When FullPath throws ArgumentException on control
                // characters, the catch turns that into null.
                return text.Length == 0 ? null : FullPath(text);
            }
            catch (Exception error) { if (PathError(error)) return null; throw; }
        }

        /// <summary>
        /// Written whole through a temporary file, as Prefs.Save writes the profile.
        /// </summary>
        internal static void SavePath(string file, string path)
        {
            // The path is normalised before writing so that LoadPath returns the same form. An
            // invalid path throws here, before any file is touched.
            string full = FullPath(path);
            Directory.CreateDirectory(Path.GetDirectoryName(file));
            // Each call gets its own temporary name, so two saves never write the same temporary
            // file.
            string temp = file + ".new-" + Guid.NewGuid().ToString("N");
            try
            {
                File.WriteAllText(temp, full, new UTF8Encoding(false));
                // When the file exists, File.Replace swaps the new content in; otherwise a move
                // puts it in place. The finally deletes the temporary file only if neither step
                // consumed it.
                if (File.Exists(file)) File.Replace(temp, file, null);
                else File.Move(temp, file);
            }
            finally { if (File.Exists(temp)) File.Delete(temp); }
        }

        internal static string FullPath(string path)
        {
            // Control characters include tabs and newlines, so a multi-line value is rejected
            // instead of resolved.
            if (string.IsNullOrWhiteSpace(path) || path.Any(char.IsControl)) throw new ArgumentException("Enter a complete folder path.");
            // Surrounding quotes are dropped before resolving, and a relative path resolves
            // against the current directory. Example: "C:\Games\X\" in quotes becomes C:\Games\X.
            string full = Path.GetFullPath(path.Trim().Trim('"'));
            // A drive root keeps its separator, because trimming C:\ would leave the
            // drive-relative C:. Other paths lose trailing separators, so C:\Games\X\ and
            // C:\Games\X compare equal.
            return full.Length == Path.GetPathRoot(full).Length ? full : full.TrimEnd('\\', '/');
        }

        internal static string SelectedRoot(string text)
        {
            // Text that is not a launchable installation gives null; LaunchProblem explains why.
            GameInstall installation = GameInstall.Resolve(text);
            return installation != null && installation.CanLaunch ? installation.Root : null;
        }

        internal static List<string> SteamRoots()
        {
            List<string> roots = new List<string>();
            // Sources are checked in order: the per-user value, the two machine-wide values, then
            // Steam under Program Files (x86). The list keeps this order.
            foreach (string[] key in new[] {
                new[] { @"HKEY_CURRENT_USER\Software\Valve\Steam", "SteamPath" },
                new[] { @"HKEY_LOCAL_MACHINE\SOFTWARE\WOW6432Node\Valve\Steam", "InstallPath" },
                new[] { @"HKEY_LOCAL_MACHINE\SOFTWARE\Valve\Steam", "InstallPath" },
                new[] { null, Environment.GetFolderPath(Environment.SpecialFolder.ProgramFilesX86) } })
            {
                try
                {
                    // The last pair has no registry key; its second item is the Program Files
                    // folder, which is empty when Windows reports none. A registry value that is
                    // missing or not a string becomes null and is skipped.
                    string path = key[0] == null ? (key[1].Length == 0 ? null : Path.Combine(key[1], "Steam")) : Registry.GetValue(key[0], key[1], null) as string;
                    if (string.IsNullOrWhiteSpace(path)) continue;
                    path = FullPath(path);
                    // After FullPath, the same folder reached through two keys compares equal
                    // ignoring case and is listed once. Folders that do not exist are dropped.
                    if (Directory.Exists(path) && !roots.Contains(path, StringComparer.OrdinalIgnoreCase)) roots.Add(path);
                }
                catch (Exception error) { if (!PathError(error)) throw; }
            }
            // Empty when no source gives an existing folder.
            return roots;
        }

        private static bool Running(string name)
        {
            // Each returned Process holds a handle, so each is disposed at once; only the count is
            // used.
            Process[] found = Process.GetProcessesByName(name);
            foreach (Process process in found) process.Dispose();
            return found.Length != 0;
        }

        internal static bool SteamRunning() { return Running("steam"); }

        internal static void TrackInstallation(GameInstall installation) { tracked = installation; }

        internal static bool GameRunning()
        {
            // The fixed names are joined by the tracked installation's launch and shipping file
            // names, so an installation whose executables have other names is still found.
            List<string> names = new List<string>(GameNames);
            GameInstall installation = tracked;
            if (installation != null)
                foreach (string path in new[] { installation.LaunchPath, installation.ShippingPath })
                    if (!string.IsNullOrEmpty(path)) names.Add(Path.GetFileNameWithoutExtension(path));
            // Duplicates are removed ignoring case, and Any stops at the first name that is
            // running.
            return names.Distinct(StringComparer.OrdinalIgnoreCase).Any(Running);
        }

        internal static bool MainGameRunning(GameInstall installation)
        {
            // Unlike GameRunning, this ignores a running launch file and looks only at the
            // shipping executable.
            return installation != null && !string.IsNullOrEmpty(installation.ShippingPath) &&
                   Running(Path.GetFileNameWithoutExtension(installation.ShippingPath));
        }

        internal static string LaunchProblem(GameInstall installation)
        {
            if (installation == null) return "Choose your Dune: Awakening installation in Settings.";
            if (installation.CanLaunch) return null;
            // At most the first two issues are shown, joined with spaces.
            return "This installation cannot be launched." + (installation.Issues.Count == 0 ? " Check its game files in Settings." : " " + string.Join(" ", installation.Issues.Take(2)));
        }

        /// <summary>
        /// A prepared session's start is the shipping executable; without one the installation's
        /// launch file starts, or Windows activates a registered Store installation that has none.
        /// </summary>
        internal static void StartInstallation(GameInstall installation, ProcessStartInfo start, bool skipIntro)
        {
            // Both values are cleared first, so a start that throws leaves them null instead of
            // showing the previous start's values.
            LastLaunchRoute = null; LastLaunchOptionsNote = null;
            if (launched != null) { launched.Dispose(); launched = null; }
            string route = "direct-shipping";
            if (start == null)
            {
                // Activation is used only when the launch file is absent from disk; if the file
                // exists, it is started directly even for a registered Store edition.
                if (installation.Store == "microsoft" && installation.Registered && !string.IsNullOrEmpty(installation.Aumid) && !File.Exists(installation.LaunchPath))
                {
                    // Any Process returned is disposed at once. The game is not watched, so
                    // DirectGameExitCode stays null.
                    using (Process.Start(new ProcessStartInfo("shell:AppsFolder\\" + installation.Aumid) { UseShellExecute = true })) { }
                    LastLaunchRoute = "registered-activation";
                    // Activation passes no arguments, so a note replaces the intro switches.
                    if (skipIntro) LastLaunchOptionsNote = "The intro could not be skipped because Windows starts this edition.";
                    return;
                }
                start = new ProcessStartInfo(installation.LaunchPath) { WorkingDirectory = Path.GetDirectoryName(installation.LaunchPath), UseShellExecute = false };
                // The route stays direct-shipping when the launch file is the shipping executable
                // itself.
                if (!string.Equals(installation.LaunchPath, installation.ShippingPath, StringComparison.OrdinalIgnoreCase)) route = "direct-bootstrap";
            }
            if (skipIntro)
            {
                // The switches follow any existing arguments, and Trim drops the leading space
                // when there were none. Example: empty arguments become "-nosplash
                // -nostartupmovies".
                start.Arguments = (start.Arguments + " " + IntroSwitches).Trim();
                LastLaunchOptionsNote = "Intro and splash screens are skipped.";
            }
            // EconomyRolls.Prepare sees the final start info, including the switches, before the
            // process starts.
            EconomyRolls.Prepare(installation, start);
            // If Process.Start throws, LastLaunchRoute stays null and LaunchError builds the
            // message.
            launched = Process.Start(start);
            LastLaunchRoute = route;
        }

        internal static int? DirectGameExitCode
        {
            // Null while the game runs, when nothing was started, or after an activation.
            get { Process process = launched; return process != null && process.HasExited ? process.ExitCode : (int?)null; }
        }

        internal static bool LaunchedProcessRunning()
        {
            Process process = launched;
            return process != null && !process.HasExited;
        }

        internal static string LaunchError(Exception error)
        {
            // IOException messages are shown as they are, a Win32Exception gets its native code,
            // and everything else gets a general message.
            if (error is IOException) return error.Message;
            Win32Exception native = error as Win32Exception;
            if (native != null) return "Windows could not start the game (error " + native.NativeErrorCode + ").";
            return "The game could not be started. Save a compatibility report for troubleshooting.";
        }

        /// <summary>
        /// Windows' rules: white space separates arguments outside quotes; 2n backslashes before a
        /// quote give n backslashes and the quote toggles quoting; 2n+1 give n and a literal quote;
        /// other backslashes are literal.
        /// </summary>
        internal static string[] SplitArguments(string text)
        {
            List<string> result = new List<string>();
            StringBuilder current = new StringBuilder();
            // quoted tracks whether whitespace is inside quotes. any marks that the current
            // argument has begun, so "" gives an empty argument.
            bool quoted = false, any = false;
            text = text ?? "";
            for (int i = 0; i < text.Length; i++)
            {
                char c = text[i];
                if (c == '\\')
                {
                    // Counts the whole run of backslashes and leaves i on the first character
                    // after it.
                    int count = 0;
                    while (i < text.Length && text[i] == '\\') { count++; i++; }
                    if (i < text.Length && text[i] == '"')
                    {
                        // Example: two backslashes before a quote give one backslash and toggle
                        // quoting; three give one backslash and a literal quote.
                        current.Append('\\', count / 2);
                        if (count % 2 == 1) current.Append('"'); else quoted = !quoted;
                    }
                    else { current.Append('\\', count); i--; }
                    any = true;
                }
                else if (c == '"') { quoted = !quoted; any = true; }
                else if (char.IsWhiteSpace(c) && !quoted)
                {
                    // Unquoted whitespace ends an argument. Further whitespace adds nothing,
                    // because any is then false.
                    if (any) result.Add(current.ToString());
                    current.Clear(); any = false;
                }
                else { current.Append(c); any = true; }
            }
            // The last argument has no whitespace after it, so it is added here.
            if (any) result.Add(current.ToString());
            return result.ToArray();
        }
    }
}
