/*
 * Builds a patched vendor-table package from saved, digest-checked input files and writes it as a
 * new I/O store container in a fresh cache subfolder. Select turns the enabled mod list into a
 * Selection, which holds a category bit mask and a sales flag. Prepare checks the mount descriptor
 * and then runs Compile, which splices the vendor body. Packages wraps that body in its saved
 * package header, and IoStore.Write emits the container. Paths under the content, framework and
 * cache folders go through PathInside, and every failed check raises IOException via Require. A
 * Candidate records each generated file's digest so Discard deletes only files that are still
 * unchanged.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Security.Cryptography;
using System.Text;
using System.Web.Script.Serialization;

namespace BelvoTix
{
    internal static class EconomyContent
    {
        /// <summary>
        /// Lowercase hex SHA-256 compared with the game executable in ExecutableNotice; a mismatch
        /// only sets a notice and never stops preparation.
        /// </summary>
        internal const string ExecutableHash = "915c5e9f5a2c361ee769d8066ecd65a9e3b7bf9329ca62685a23676025977767";
        /// <summary>
        /// Must equal layout.catalog in Compile, and is also written into the generated config
        /// text.
        /// </summary>
        internal const string CatalogHash = "dcaf8d432d7bba4d1329a4335498a1080a094a7d143999eb61757e4d4767b3b6";
        /// <summary>
        /// Digest of i.json, checked against the raw bytes before they are deserialised.
        /// </summary>
        const string TemplateHash = "105f1c0417ae9eb005288c59322b1a4a514dfc71463c480e31cdfb32e7d2d0ca";
        /// <summary>
        /// Digest of ec.pak, checked in Prepare before that file is copied next to the container.
        /// </summary>
        const string PakHash = "e08204fac8f431ddcea7186d1254a732d6db0726acf5cc747ef1631f60d7e511";
        /// <summary>
        /// Index i is bit 1 &lt;&lt; i in Selection.Mask and Entry.flag; twelve names give the
        /// valid range 0 to 0x0fff, and l.json must list them in this order.
        /// </summary>
        internal static readonly string[] Categories = {
            "ammo","armor","augments","components","consumables","equipment",
            "fuel","ingots","resources","schematics","vehicle_parts","weapons"
        };
        /// <summary>
        /// Paired with Categories by position only: the mod at index i sets bit 1 &lt;&lt; i in
        /// Select.
        /// </summary>
        static readonly string[] ModIds = {
            "DRADATO_Economy_Ammo","DRADATO_Economy_Armor","DRADATO_Economy_Augments","DRADATO_Economy_Components",
            "DRADATO_Economy_Consumables","DRADATO_Economy_Tools","DRADATO_Economy_Fuel","DRADATO_Economy_Ingots",
            "DRADATO_Economy_Resources","DRADATO_Economy_Schematics","DRADATO_Economy_Vehicles","DRADATO_Economy_Weapons"
        };

        /// <summary>
        /// Deserialised from l.json; gives the asset paths, the header offsets to rewrite and the
        /// ordered list of byte ranges to replace in v.uexp.
        /// </summary>
        public sealed class Layout
        {
            public int schema { get; set; }
            public string build { get; set; }
            public string catalog { get; set; }
            public double baseline { get; set; }
            public int headerSizeOffset { get; set; }
            public int headerEndOffset { get; set; }
            public int entrySize { get; set; }
            public string vendor { get; set; }
            public string window { get; set; }
            public string[] categories { get; set; }
            public Patch[] patches { get; set; }
        }

        /// <summary>
        /// Replaces source bytes [start, start + length) of v.uexp; a "sales" patch may use the
        /// range fullStart/fullLength of s.uexp instead, and a "stock" patch is rebuilt from
        /// entries.
        /// </summary>
        public sealed class Patch
        {
            public int start { get; set; }
            public int length { get; set; }
            public string kind { get; set; }
            public int fullStart { get; set; }
            public int fullLength { get; set; }
            public Entry[] entries { get; set; }
        }

        /// <summary>
        /// One 131-byte offer: flag is 0 (always kept) or a single category bit; offset points into
        /// b.uexp when enabled, original into v.uexp when disabled, and a negative original drops
        /// the offer.
        /// </summary>
        public sealed class Entry
        {
            public int flag { get; set; }
            public int offset { get; set; }
            public int original { get; set; }
        }

        /// <summary>
        /// Deserialised from i.json; files maps each of the nine logical input names to its
        /// expected SHA-256.
        /// </summary>
        public sealed class IoProfile
        {
            public int schema { get; set; }
            public int uiContract { get; set; }
            public string build { get; set; }
            public string container { get; set; }
            public int vendorHeaderSize { get; set; }
            public int vendorCookedHeaderSize { get; set; }
            public int vendorSizeOffset { get; set; }
            public PackageProfile vendor { get; set; }
            public PackageProfile window { get; set; }
            public Dictionary<string, string> files { get; set; }
        }

        /// <summary>
        /// Package and import identities are decimal strings later parsed by Identity; shaders must
        /// be empty.
        /// </summary>
        public sealed class PackageProfile
        {
            public string id { get; set; }
            public int exports { get; set; }
            public int bundles { get; set; }
            public string[] imports { get; set; }
            public string[] shaders { get; set; }
        }

        internal sealed class Selection
        {
            public int Mask;
            public bool Sales;
            public ModInfo Framework;
            /// <summary>
            /// True when any category bit is set or sales alone was chosen; Prepare refuses an
            /// inactive selection.
            /// </summary>
            internal bool Active { get { return Mask != 0 || Sales; } }
        }

        /// <summary>
        /// A generated container folder plus its config text; owned maps each generated path to the
        /// digest taken when it was tracked.
        /// </summary>
        internal sealed class Candidate
        {
            public string Root;
            public byte[] Config;
            internal string CompatibilityNotice;
            readonly Dictionary<string, string> owned = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);

            /// <summary>
            /// Throws if the file lies outside Root or is already tracked, because Dictionary.Add
            /// rejects duplicate keys.
            /// </summary>
            internal void Track(string file)
            {
                PathInside(file, Root);
                owned.Add(file, HashFile(file));
            }

            /// <summary>
            /// Used on the failure path: files that were never written are skipped, and already
            /// tracked ones are not hashed again.
            /// </summary>
            internal void TrackPartial(string file)
            {
                if (File.Exists(file) && !owned.ContainsKey(file)) Track(file);
            }

            /// <summary>
            /// Checks every tracked file before deleting any, so one changed file leaves the whole
            /// folder untouched.
            /// </summary>
            internal void Discard()
            {
                // Generated files are removable only while their bytes still belong
                // to this attempt. A changed file may be a concurrent retry.
                foreach (KeyValuePair<string, string> item in owned)
                {
                    PathInside(item.Key, Root);
                    Require(!File.Exists(item.Key) || HashFile(item.Key) == item.Value, "a prepared file changed before cleanup.");
                }
                // Root and its "in" subfolder are always cleanup candidates, even when no tracked
                // file lives under "in".
                var directories = new HashSet<string>(StringComparer.OrdinalIgnoreCase) { Root, Path.Combine(Root, "in") };
                foreach (KeyValuePair<string, string> item in owned)
                {
                    if (File.Exists(item.Key)) File.Delete(item.Key);
                    // Collects every ancestor folder between the file and Root; Root is added
                    // separately above.
                    for (string parent = Path.GetDirectoryName(item.Key); parent != null && !parent.Equals(Root, StringComparison.OrdinalIgnoreCase); parent = Path.GetDirectoryName(parent))
                    {
                        PathInside(parent, Root);
                        directories.Add(parent);
                    }
                }
                List<string> sorted = new List<string>(directories);
                // Longest path first, so child folders are removed before their parents can be
                // tested for emptiness.
                sorted.Sort(delegate(string a, string b) { return b.Length.CompareTo(a.Length); });
                foreach (string directory in sorted)
                {
                    PathInside(directory, Root);
                    // Only empty folders are removed, so any untracked file keeps its folder and
                    // every ancestor.
                    if (Directory.Exists(directory) && Directory.GetFileSystemEntries(directory).Length == 0) Directory.Delete(directory);
                }
            }
        }

        /// <summary>
        /// Result of Compile: Header and Body are the rebuilt vendor uasset and uexp, and the other
        /// arrays are the loaded input bytes as they were read.
        /// </summary>
        internal sealed class Assets
        {
            public byte[] Header;
            public byte[] Body;
            public byte[] WindowHeader;
            public byte[] WindowBody;
            public byte[] ZenHeader;
            public byte[] WindowPackage;
            public string VendorPath;
            public string WindowPath;
            public IoProfile Profile;
        }

        /// <summary>
        /// Produces 64 lowercase hex characters without dashes, the same form as the digest
        /// constants and the i.json entries.
        /// </summary>
        static string Hash(byte[] bytes)
        {
            using (SHA256 sha = SHA256.Create()) return BitConverter.ToString(sha.ComputeHash(bytes)).Replace("-", "").ToLowerInvariant();
        }

        static string HashFile(string path)
        {
            using (FileStream stream = File.OpenRead(path))
            using (SHA256 sha = SHA256.Create()) return BitConverter.ToString(sha.ComputeHash(stream)).Replace("-", "").ToLowerInvariant();
        }

        /// <summary>
        /// Returns null on a match; a missing file or path rethrows and fails Prepare, while other
        /// read or hashing errors only downgrade to a warning text.
        /// </summary>
        static string ExecutableNotice(string executable)
        {
            try
            {
                return HashFile(executable) == ExecutableHash ? null :
                    "Economy has not been checked with this game version; some features may not work.";
            }
            catch (FileNotFoundException) { throw; }
            catch (DirectoryNotFoundException) { throw; }
            catch (PathTooLongException) { throw; }
            catch (IOException) { return "Economy compatibility could not be checked; some features may not work."; }
            catch (UnauthorizedAccessException) { return "Economy compatibility could not be checked; some features may not work."; }
            catch (System.Security.SecurityException) { return "Economy compatibility could not be checked; some features may not work."; }
            catch (CryptographicException) { return "Economy compatibility could not be checked; some features may not work."; }
        }

        /// <summary>
        /// Every validation failure in this class surfaces as an IOException with one shared
        /// prefix.
        /// </summary>
        static void Require(bool valid, string reason)
        {
            if (!valid) throw new IOException("Economy content: " + reason);
        }

        /// <summary>
        /// Subtracting from bytes.Length avoids overflowing at + count: with Length 100, at 60 and
        /// count 40 passes (60 &lt;= 60), while count 41 fails.
        /// </summary>
        static void Range(byte[] bytes, int at, int count)
        {
            // Reject negative or oversized lengths before any additive test.
            Require(at >= 0 && count >= 0 && at <= bytes.Length - count, "a saved asset fragment is outside its bounds.");
        }

        /// <summary>
        /// Trimming the root's trailing separators makes the prefix test exact: root C:\cache
        /// accepts C:\cache\a but rejects C:\cache2\a.
        /// </summary>
        static void PathInside(string path, string root)
        {
            root = Path.GetFullPath(root).TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar);
            path = Path.GetFullPath(path);
            Require(path.Equals(root, StringComparison.OrdinalIgnoreCase) ||
                    path.StartsWith(root + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase),
                    "a path leaves its allowed folder.");
            // Linked files or folders anywhere along the path are rejected
            // before bytes are opened or written.
            for (string node = path; !string.IsNullOrEmpty(node); node = Path.GetDirectoryName(node))
            {
                // Every existing ancestor is checked, up to the volume root and including folders
                // above the allowed root.
                if (File.Exists(node) || Directory.Exists(node))
                    Require((File.GetAttributes(node) & FileAttributes.ReparsePoint) == 0,
                            "linked folders or files are unsupported.");
            }
        }

        /// <summary>
        /// Disabled mods are ignored; a second enabled Framework is an error, and module order does
        /// not change the result because bits are only ever added.
        /// </summary>
        internal static Selection Select(IList<ModInfo> mods)
        {
            Selection result = new Selection();
            foreach (ModInfo info in mods)
            {
                if (!info.Enabled) continue;
                if (string.Equals(info.Id, "DRADATO_Framework", StringComparison.OrdinalIgnoreCase))
                {
                    Require(result.Framework == null, "more than one Framework is enabled.");
                    result.Framework = info;
                }
                if (string.Equals(info.Id, "DRADATO_Economy", StringComparison.OrdinalIgnoreCase) &&
                    info.EconomyMode != "native-sales") { result.Mask = 0x0fff; result.Sales = true; }
                if (string.Equals(info.Id, "DRADATO_Economy_Sales", StringComparison.OrdinalIgnoreCase)) result.Sales = true;
                for (int i = 0; i < ModIds.Length; i++)
                    if (string.Equals(info.Id, ModIds[i], StringComparison.OrdinalIgnoreCase)) result.Mask |= 1 << i;
            }
            // Any active selection requires the Framework, since its folder supplies the content
            // inputs.
            Require(!result.Active || result.Framework != null, "the selected Economy modules require DRADATO Framework.");
            return result;
        }

        /// <summary>
        /// Reads and verifies i.json, then the nine inputs, then l.json, and only afterwards
        /// splices the vendor body.
        /// </summary>
        internal static Assets Compile(string content, int mask, bool sales)
        {
            Require(mask >= 0 && mask <= 0x0fff, "the selected item categories are invalid.");
            string layoutPath = Path.Combine(content, "i.json");
            PathInside(layoutPath, content);
            // The size is checked before reading, so an oversized profile is never loaded into
            // memory.
            Require(File.Exists(layoutPath) && new FileInfo(layoutPath).Length <= 16384, "the saved asset profile is missing or too large.");
            byte[] layoutBytes = File.ReadAllBytes(layoutPath);
            Require(Hash(layoutBytes) == TemplateHash, "the installed saved asset profile is changed.");
            JavaScriptSerializer layoutSerializer = new JavaScriptSerializer();
            layoutSerializer.MaxJsonLength = 16384; layoutSerializer.RecursionLimit = 16;
            IoProfile profile = layoutSerializer.Deserialize<IoProfile>(Encoding.UTF8.GetString(layoutBytes));
            // Exactly nine file entries are required, matching the nine names read below.
            Require(profile.schema == 1 && profile.uiContract == 2 && profile.build == "25611704" &&
                    profile.files != null && profile.files.Count == 9, "the saved package profile is invalid.");

            // Exactly these nine names are read. Paths, sizes and digests are
            // checked before any byte is interpreted.
            var loaded = new Dictionary<string, byte[]>(StringComparer.Ordinal);
            long total = 0;
            // Each name is joined to content and digest-checked; a name missing from the profile
            // fails before the file is touched.
            foreach (string logical in new[] { "v.uasset", "v.uexp", "s.uexp", "b.uexp",
                "w.uasset", "w.uexp", "l.json", "v.z", "w.z" })
            {
                string expected; Require(profile.files.TryGetValue(logical, out expected), "a saved asset identity is missing.");
                string file = Path.Combine(content, logical); PathInside(file, content);
                Require(File.Exists(file), "a saved asset component is missing.");
                long size = new FileInfo(file).Length;
                // Short-circuit evaluation means total grows only after the per-file bound passes;
                // the combined cap is 40 MiB.
                Require(size > 0 && size <= 32L * 1024 * 1024 && (total += size) <= 40L * 1024 * 1024,
                        "the saved asset input exceeds its bound.");
                byte[] bytes = File.ReadAllBytes(file);
                Require(Hash(bytes) == expected, "a saved asset component is changed.");
                loaded.Add(logical, bytes);
            }
            JavaScriptSerializer serializer = new JavaScriptSerializer();
            serializer.MaxJsonLength = 2 * 1024 * 1024; serializer.RecursionLimit = 32;
            // l.json is already covered by a digest from i.json, so only trusted bytes reach this
            // larger serializer.
            Layout layout = serializer.Deserialize<Layout>(Encoding.UTF8.GetString(loaded["l.json"]));
            Require(layout.schema == 1 && layout.build == "25611704" && layout.catalog == CatalogHash &&
                    layout.baseline == 0.5 && layout.entrySize == 131 && layout.categories.Length == Categories.Length,
                    "the template profile changed.");
            for (int i = 0; i < Categories.Length; i++) Require(layout.categories[i] == Categories[i], "the category order changed.");
            Require(layout.vendor == "DuneSandbox/Content/Dune/Systems/Trading/DT_VendorTable" &&
                    layout.window == "DuneSandbox/Content/Dune/GUI/Widgets/Menus/Gameplay/Trading/W_VendingMachineWindow",
                    "an asset path changed.");
            // A null patch list fails here, before the splice loop.
            Require(layout.patches != null && layout.patches.Length <= 256, "the patch count is invalid.");
            byte[] source = loaded["v.uexp"]; byte[] salesSource = loaded["s.uexp"]; byte[] enabledSource = loaded["b.uexp"];
            // leaveOpen keeps output usable after the writer is disposed, though ToArray is taken
            // before that.
            using (MemoryStream output = new MemoryStream())
            using (BinaryWriter writer = new BinaryWriter(output, Encoding.UTF8, true))
            {
                // cursor is the first source byte not yet copied; patches must be ascending and
                // non-overlapping.
                int cursor = 0; int stockPatches = 0;
                foreach (Patch patch in layout.patches)
                {
                    Require(patch.start >= cursor, "asset patches overlap.");
                    Range(source, patch.start, patch.length);
                    // Copies the untouched gap before this patch, then skips the replaced range in
                    // the source.
                    writer.Write(source, cursor, patch.start - cursor); cursor = patch.start + patch.length;
                    if (patch.kind == "sales")
                    {
                        // The sales enum changes the serialised width; inline marker
                        // rewrites must therefore never be spliced into this asset.
                        Range(salesSource, patch.fullStart, patch.fullLength);
                        // Without sales the original source range is copied back, so that stretch
                        // of the body stays byte-identical.
                        writer.Write(sales ? salesSource : source, sales ? patch.fullStart : patch.start,
                                     sales ? patch.fullLength : patch.length); continue;
                    }
                    // The increment is only evaluated for a "stock" patch, so a second stock patch
                    // or any unknown kind fails.
                    Require(patch.kind == "stock" && ++stockPatches == 1 && patch.entries != null && patch.entries.Length <= 8192,
                            "the stock fragment is invalid.");
                    // The first 41 bytes are reused as the stock header; the check requires at
                    // least 49 bytes at patch.start.
                    Range(source, patch.start, 49);
                    using (MemoryStream entries = new MemoryStream())
                    {
                        int count = 0;
                        foreach (Entry entry in patch.entries)
                        {
                            // A power-of-two test: 0x020 & 0x01F is 0 and passes, while 0x030 &
                            // 0x02F is 0x020 and fails.
                            Require(entry.flag >= 0 && entry.flag <= 0x0fff && (entry.flag == 0 || (entry.flag & (entry.flag - 1)) == 0),
                                    "an offer category is invalid.");
                            // Flag 0 is always enabled; otherwise the entry follows its category
                            // bit in mask.
                            bool enabled = entry.flag == 0 || (mask & entry.flag) != 0;
                            if (!enabled && entry.original < 0) continue;
                            byte[] data = enabled ? enabledSource : source;
                            int at = enabled ? entry.offset : entry.original;
                            // Each entry is bounds-checked in its own source array, and count
                            // records only the entries actually written.
                            Range(data, at, 131); entries.Write(data, at, 131); count++;
                        }
                        byte[] stockHeader = new byte[41]; Buffer.BlockCopy(source, patch.start, stockHeader, 0, 41);
                        // Writes entries.Length + 8 as an Int64 at header bytes 16 to 23; three
                        // entries give 393 + 8 = 401, the 8 covering the two Int32 values written
                        // next.
                        Buffer.BlockCopy(BitConverter.GetBytes(entries.Length + 8L), 0, stockHeader, 16, 8);
                        // Emits header, Int32 zero, Int32 entry count, then the entry bytes.
                        writer.Write(stockHeader); writer.Write(0); writer.Write(count); writer.Write(entries.ToArray());
                    }
                }
                Require(stockPatches == 1, "the stock selection fragment is missing.");
                // Copies the tail after the last patch, which is the whole source when the list is
                // empty.
                writer.Write(source, cursor, source.Length - cursor); writer.Flush();
                byte[] body = output.ToArray();
                byte[] header = (byte[])loaded["v.uasset"].Clone();
                // Both 8-byte fields must fit inside the cloned header before they are
                // overwritten.
                Range(header, layout.headerSizeOffset, 8); Range(header, layout.headerEndOffset, 8);
                // The header is cloned so the loaded v.uasset bytes stay unchanged; with header
                // 1000 and body 5000 the fields become 4996 and 5996.
                Buffer.BlockCopy(BitConverter.GetBytes(body.Length - 4L), 0, header, layout.headerSizeOffset, 8);
                Buffer.BlockCopy(BitConverter.GetBytes((long)header.Length + body.Length - 4), 0, header, layout.headerEndOffset, 8);
                return new Assets { Header = header, Body = body, WindowHeader = loaded["w.uasset"],
                    WindowBody = loaded["w.uexp"], ZenHeader = loaded["v.z"], WindowPackage = loaded["w.z"], Profile = profile,
                    VendorPath = layout.vendor, WindowPath = layout.window };
            }
        }

        /// <summary>
        /// NumberStyles.None allows digits only, with no sign, whitespace or separators, so "-1" or
        /// " 5" fail.
        /// </summary>
        static ulong Identity(string value)
        {
            ulong identity;
            Require(ulong.TryParse(value, NumberStyles.None, CultureInfo.InvariantCulture, out identity),
                    "a saved package identity is invalid.");
            return identity;
        }

        /// <summary>
        /// Imports are parsed in profile order; the package path gets a ".uasset" suffix.
        /// </summary>
        static IoStore.Package Package(PackageProfile profile, string path, byte[] data)
        {
            // Native cooked data for both current assets contains no runtime shader
            // references; treat a different oracle as incompatible rather than
            // fabricating a replacement bytecode identity.
            Require(profile != null && profile.imports != null && profile.shaders != null && profile.shaders.Length == 0,
                    "the saved package metadata is invalid.");
            ulong[] imports = new ulong[profile.imports.Length];
            for (int i = 0; i < imports.Length; i++) imports[i] = Identity(profile.imports[i]);
            return new IoStore.Package { Id = Identity(profile.id), Path = path + ".uasset",
                Data = data, Exports = profile.exports, Bundles = profile.bundles, Imports = imports };
        }

        internal static IList<IoStore.Package> Packages(Assets assets, int mask)
        {
            IoProfile profile = assets.Profile;
            // Both saved header lengths must match the profile before any offset inside them is
            // used.
            Require(profile.vendorHeaderSize == assets.ZenHeader.Length && profile.vendorCookedHeaderSize == assets.Header.Length,
                    "the saved package header size differs from its cooked profile.");
            Range(assets.ZenHeader, profile.vendorSizeOffset, 8);
            // The saved size field must be zero, and Body must have at least 4 bytes so the
            // subtraction below cannot go negative.
            Require(BitConverter.ToUInt64(assets.ZenHeader, profile.vendorSizeOffset) == 0 && assets.Body.Length >= 4,
                    "the saved export size field differs from its profile.");
            // Zen header plus body minus its last 4 bytes; a 300-byte header and 5000-byte body
            // give 5296 bytes with 4996 in the size field.
            byte[] vendorData = new byte[assets.ZenHeader.Length + assets.Body.Length - 4];
            Buffer.BlockCopy(assets.ZenHeader, 0, vendorData, 0, assets.ZenHeader.Length);
            Buffer.BlockCopy(BitConverter.GetBytes((ulong)(assets.Body.Length - 4)), 0, vendorData, profile.vendorSizeOffset, 8);
            Buffer.BlockCopy(assets.Body, 0, vendorData, assets.ZenHeader.Length, assets.Body.Length - 4);

            List<IoStore.Package> packages = new List<IoStore.Package>();
            // The window package is only included when item categories are
            // selected; the vendor package is always added last.
            if (mask != 0) packages.Add(Package(profile.window, assets.WindowPath, assets.WindowPackage));
            packages.Add(Package(profile.vendor, assets.VendorPath, vendorData));
            return packages;
        }

        /// <summary>
        /// The order is compatibility notice, descriptor digest, Compile, and only then any write
        /// under cache.
        /// </summary>
        internal static Candidate Prepare(string framework, string cache, string executable, Selection selection)
        {
            Require(selection.Active, "no Economy feature was selected.");
            string notice = ExecutableNotice(executable);
            string content = Path.Combine(framework, "Content");
            string pak = Path.Combine(content, "ec.pak"); PathInside(pak, framework);
            Require(File.Exists(pak) && HashFile(pak) == PakHash,
                    "the saved content mount descriptor is missing or changed.");
            Assets assets = Compile(content, selection.Mask, selection.Sales);
            // Checks the cache path itself for linked ancestors before creating it.
            PathInside(cache, cache); Directory.CreateDirectory(cache);
            // A new 32-hex-digit folder per attempt keeps concurrent or repeated attempts apart.
            string root = Path.Combine(cache, Guid.NewGuid().ToString("N")); PathInside(root, cache); Directory.CreateDirectory(root);
            Candidate candidate = new Candidate { Root = root, CompatibilityNotice = notice };
            try
            {
                string container = Path.Combine(root, "DRADATO_Economy_P.utoc");
                // The ucas companion is not created here by name; the loop below requires it to
                // exist next to the utoc.
                IoStore.Write(container, Identity(assets.Profile.container), Packages(assets, selection.Mask));
                // The pak is copied with an overwrite under the container's base name.
                File.Copy(pak, Path.ChangeExtension(container, ".pak"), true);
                // Lines are key=value separated by "\n"; the digest lines and uiContract follow in
                // a fixed order.
                StringBuilder config = new StringBuilder("schema=1\nmask=" + selection.Mask.ToString(CultureInfo.InvariantCulture) +
                    "\nsales=" + (selection.Sales ? "1" : "0") + "\nbaseline=0.5\ncatalog=" + CatalogHash + "\n");
                foreach (string extension in new[] { "pak", "utoc", "ucas" })
                {
                    string file = Path.ChangeExtension(container, "." + extension);
                    PathInside(file, root);
                    // Each companion must be non-empty and at most 64 MiB before it is hashed.
                    Require(File.Exists(file) && new FileInfo(file).Length > 0 && new FileInfo(file).Length <= 64L * 1024 * 1024,
                            "a generated content companion is missing or exceeds its bound.");
                    // Tracking records the same digest that goes into the config, so Discard can
                    // later detect any change.
                    config.Append(extension).Append('=').Append(HashFile(file)).Append('\n'); candidate.Track(file);
                }
                config.Append("uiContract=").Append(assets.Profile.uiContract.ToString(CultureInfo.InvariantCulture)).Append('\n');
                // ASCII is sufficient because every value is decimal digits or lowercase hex.
                candidate.Config = Encoding.ASCII.GetBytes(config.ToString());
                return candidate;
            }
            catch
            {
                // Picks up companions written before the failure; files already tracked are
                // skipped, then everything is removed and the original exception is rethrown.
                foreach (string extension in new[] { "pak", "utoc", "ucas" }) candidate.TrackPartial(Path.Combine(root, "DRADATO_Economy_P." + extension));
                candidate.Discard();
                throw;
            }
        }
    }
}
