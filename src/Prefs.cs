/*
 * Loads, checks and saves a JSON profile that holds the user's ordered mod choices, a few paths
 * and the main window's placement. Read deserializes the profile and drops an out-of-range window,
 * Apply turns the saved choices into an ordering of the discovered mods, and Merge rebuilds the
 * choices from the current ordering before Save writes them. Validate guards every entry point
 * that walks the list, and Match is the one rule that links a saved Choice to a ModInfo.
 * CaptureWindow, FitWindow and RestoreWindow record window bounds and rescale them across DPI and
 * screen changes.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Text;
using System.Web.Script.Serialization;
using System.Windows.Forms;
namespace BelvoTix
{
    internal sealed class Profile
    {
        public bool skipIntroScreens;
        public string lastImportDirectory;
        public string gamePath;
        /// <summary>
        /// Null when the file has no window or when ValidWindow rejected it in Read.
        /// </summary>
        public WindowPlacement window;
        /// <summary>
        /// Starts empty, so a profile for a missing file has no choices; an explicit JSON null
        /// still fails Validate.
        /// </summary>
        public List<Choice> mods = new List<Choice>();
    }
    /// <summary>
    /// The window's last normal bounds, the working area and DPI they were taken on, and whether
    /// it was maximized; saved inside the profile.
    /// </summary>
    internal sealed class WindowPlacement
    {
        /// <summary>
        /// workLeft and workTop record the working-area origin, so FitWindow can place the window
        /// relative to it.
        /// </summary>
        public int left, top, width, height, workLeft, workTop, dpi;
        public string screen;
        public bool maximized;
    }
    internal static class Prefs
    {
        /// <summary>
        /// MaxBytes is 4 MiB and limits the file size, the serializer and the output byte count
        /// alike. Names makes folder, id and screen comparisons ordinal and case-insensitive.
        /// </summary>
        const int MaxChoices = 10000, MaxBytes = 4 << 20; static readonly StringComparer Names = StringComparer.OrdinalIgnoreCase;
        internal static Profile Read(string path)
        {
            if (!File.Exists(path)) return new Profile();
            if (new FileInfo(path).Length > MaxBytes) throw new FormatException("Saved choices are too large.");
            var serializer = new JavaScriptSerializer { MaxJsonLength = MaxBytes };
            var profile = serializer.Deserialize<Profile>(File.ReadAllText(path));
            Validate(profile);
            // A bad window is dropped rather than treated as an error, so the rest of the profile
            // still loads.
            if (!ValidWindow(profile.window)) profile.window = null;
            return profile;
        }
        /// <summary>
        /// Rejects a null profile, a null list, more than MaxChoices entries, a null entry, or a
        /// folder that ModCatalog.SafeId refuses. Match, Apply and Merge rely on these checks.
        /// </summary>
        static void Validate(Profile value)
        {
            if (value == null || value.mods == null || value.mods.Count > MaxChoices ||
                value.mods.Any(delegate(Choice c) { return c == null || !ModCatalog.SafeId(c.folder); }))
                throw new FormatException("Invalid saved mod list.");
        }
        // Match folder then package id, but only to a unique package match.
        static ModInfo Match(Profile profile, Choice choice, List<ModInfo> discovered)
        {
            var byFolder = discovered.FirstOrDefault(delegate(ModInfo m) { return Names.Equals(m.FolderName, choice.folder); });
            // When a mod is found by folder but its id differs, the result is null and no id
            // search runs. For saved {folder "A", id "x"}, folder "a" with id "X" matches, but id
            // "y" gives null.
            if (byFolder != null) return string.IsNullOrEmpty(choice.id) || Names.Equals(choice.id, byFolder.Id) ? byFolder : null;
            if (string.IsNullOrEmpty(choice.id)) return null;
            // Choices must be unique; if a corrupt file made two equal, never
            // guess and do not adopt a possibly different later copy either.
            if (profile.mods.Count(delegate(Choice c) { return Names.Equals(c.id, choice.id); }) != 1) return null;
            // Take(2) is enough to prove ambiguity, so the scan stops there.
            var matches = discovered.Where(delegate(ModInfo m) { return Names.Equals(m.Id, choice.id); }).Take(2).ToArray();
            return matches.Length == 1 ? matches[0] : null;
        }
        internal static bool HasChoice(Profile profile, ModInfo mod, List<ModInfo> discovered)
        {
            // Passes when any saved choice resolves to this same instance.
            return profile != null && profile.mods.Any(delegate(Choice c) { return Match(profile, c, discovered) == mod; });
        }
        /// <summary>
        /// Saved order comes first, and each matched mod takes the saved enabled flag. For saved [B
        /// off, Z] and discovered [A, B], the result is [B disabled, A]; Z is left out here but
        /// stays in the profile.
        /// </summary>
        internal static List<ModInfo> Apply(Profile profile, List<ModInfo> discovered)
        {
            Validate(profile);
            var ordered = new List<ModInfo>();
            foreach (var c in profile.mods)
            {
                var match = Match(profile, c, discovered);
                // A mod matched by two choices keeps the first one's position and flag.
                if (match != null && !ordered.Contains(match)) { match.Enabled = c.enabled; ordered.Add(match); }
            }
            ordered.AddRange(discovered.Where(delegate(ModInfo m) { return !ordered.Contains(m); })); // new mods last
            return ordered;
        }
        /// <summary>
        /// Unmatched saved choices keep their slots, so mods that are missing now are remembered.
        /// Each matched slot takes the next mod of current in order. For saved [Z, B, A] and
        /// current [A, B, C], this gives [Z, A, B, C].
        /// </summary>
        internal static void Merge(Profile profile, List<ModInfo> current)
        {
            Validate(profile);
            var merged = new List<Choice>();
            var unmatched = new Queue<ModInfo>(current);
            var used = new HashSet<ModInfo>();
            foreach (var saved in profile.mods)
            {
                var match = Match(profile, saved, current);
                if (match == null) { merged.Add(new Choice { folder = saved.folder, id = saved.id, enabled = saved.enabled }); continue; }
                // A repeated match leaves no slot, so each current mod is written once.
                if (!used.Add(match) || unmatched.Count == 0) continue;
                var next = unmatched.Dequeue();
                merged.Add(new Choice { folder = next.FolderName, id = next.Id, enabled = next.Enabled });
            }
            while (unmatched.Count != 0) { var next = unmatched.Dequeue(); merged.Add(new Choice { folder = next.FolderName, id = next.Id, enabled = next.Enabled }); }
            // The check runs before the assignment, so on failure profile.mods is unchanged.
            if (merged.Count > MaxChoices) throw new IOException("Too many saved mod choices. Your existing choices were kept.");
            profile.mods = merged;
        }
        internal static void Save(string path, Profile profile)
        {
            Validate(profile);
            var json = new JavaScriptSerializer { MaxJsonLength = MaxBytes }.Serialize(profile);
            if (Encoding.UTF8.GetByteCount(json) > MaxBytes) throw new IOException("Saved choices are too large.");
            // Makes the path absolute, so GetDirectoryName gives a real directory even for a bare
            // file name.
            path = System.IO.Path.GetFullPath(path);
            Directory.CreateDirectory(System.IO.Path.GetDirectoryName(path));
            // The temporary file sits beside the target, so Replace and Move stay on one volume.
            // The random suffix keeps concurrent saves apart.
            var temp = path + ".new-" + Guid.NewGuid().ToString("N");
            try
            {
                File.WriteAllText(temp, json, new UTF8Encoding(false));
                // Replace keeps the previous file as .bak. The finally block removes the temporary
                // file only when the swap did not consume it.
                if (File.Exists(path)) File.Replace(temp, path, path + ".bak");
                else File.Move(temp, path);
            }
            finally { if (File.Exists(temp)) File.Delete(temp); }
        }
        static bool ValidWindow(WindowPlacement w)
        {
            // The 200 by 150 minimum matches CaptureWindow's cutoff, and the DPI range matches
            // FitWindow's own check.
            return w != null && w.width >= 200 && w.width <= 32768 &&
                w.height >= 150 && w.height <= 32768 &&
                w.left >= -1000000 && w.left <= 1000000 &&
                w.top >= -1000000 && w.top <= 1000000 &&
                w.workLeft >= -1000000 && w.workLeft <= 1000000 &&
                w.workTop >= -1000000 && w.workTop <= 1000000 &&
                w.dpi >= 48 && w.dpi <= 768;
        }
        internal static WindowPlacement CaptureWindow(Form form, WindowPlacement previous)
        {
            // RestoreBounds gives the normal-size bounds while the window is maximized or
            // minimized.
            var bounds = form.WindowState == FormWindowState.Normal ? form.Bounds : form.RestoreBounds;
            if (bounds.Width < 200 || bounds.Height < 150) return previous;
            var screen = Screen.FromRectangle(bounds);
            int dpi; using (var g = form.CreateGraphics()) dpi = (int)Math.Round(g.DpiX);
            return new WindowPlacement { left = bounds.Left, top = bounds.Top, width = bounds.Width,
                height = bounds.Height, workLeft = screen.WorkingArea.Left, workTop = screen.WorkingArea.Top,
                screen = screen.DeviceName, dpi = dpi,
                maximized = form.WindowState == FormWindowState.Maximized ||
                            (form.WindowState == FormWindowState.Minimized && previous != null && previous.maximized) };
        }
        internal static Rectangle FitWindow(WindowPlacement w, Rectangle work, int dpi, Size minimum, bool sameScreen)
        {
            if (!ValidWindow(w) || work.Width <= 0 || work.Height <= 0 || dpi < 48 || dpi > 768)
                throw new ArgumentException("Invalid window placement.");
            double scale = dpi / (double)w.dpi;
            // At 96 DPI saved and 144 now, the scale is 1.5, so a width of 1000 becomes 1500. The
            // result is at least the minimum (capped to the work area) and at most the work area.
            int width = Math.Min(work.Width, Math.Max(Math.Min(minimum.Width, work.Width), (int)Math.Round(w.width * scale)));
            int height = Math.Min(work.Height, Math.Max(Math.Min(minimum.Height, work.Height), (int)Math.Round(w.height * scale)));
            // On a different screen the window is centered, since the saved offset belongs to
            // another work area.
            int left = sameScreen ? work.Left + (int)Math.Round((w.left - w.workLeft) * scale) : work.Left + (work.Width - width) / 2;
            int top = sameScreen ? work.Top + (int)Math.Round((w.top - w.workTop) * scale) : work.Top + (work.Height - height) / 2;
            // Keeps the rectangle inside the work area. With work width 1920, a scaled left of 150
            // and a width of 1900, left becomes 20.
            return new Rectangle(Math.Max(work.Left, Math.Min(left, work.Right - width)),
                Math.Max(work.Top, Math.Min(top, work.Bottom - height)), width, height);
        }
        internal static bool RestoreWindow(Form form, WindowPlacement placement)
        {
            if (!ValidWindow(placement)) return false;
            var screen = Screen.AllScreens.FirstOrDefault(delegate(Screen item) { return Names.Equals(item.DeviceName, placement.screen); });
            bool sameScreen = screen != null;
            // When the saved screen is gone, the screen is picked from the saved rectangle, and
            // FitWindow centers the window there.
            if (screen == null) screen = Screen.FromRectangle(new Rectangle(placement.left, placement.top, placement.width, placement.height));
            int dpi; using (var g = form.CreateGraphics()) dpi = (int)Math.Round(g.DpiX);
            form.StartPosition = FormStartPosition.Manual;
            // Setting Normal first makes Bounds the restore size, and maximizing after that keeps
            // it for un-maximizing.
            form.WindowState = FormWindowState.Normal;
            form.Bounds = FitWindow(placement, screen.WorkingArea, dpi, form.MinimumSize, sameScreen);
            if (placement.maximized) form.WindowState = FormWindowState.Maximized;
            return true;
        }
    }
}
