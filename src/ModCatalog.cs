/*
 * Reads each subfolder of a mods directory into a ModInfo. It then checks an ordered selection of
 * those mods for launch and can reorder it or reduce it. Scan passes every subfolder to
 * ReadFolder, which checks the folder tree, parses mod.json through Metadata and detects the mod
 * type from the files present. ReadFolder turns expected read and format failures into text in
 * mod.Error instead of letting them escape. Metadata first rewrites loosely formatted manifest
 * values in place and records a notice for each change, then applies strict parsing. EvaluateCore,
 * Sort and ReducedSelection share the same ID map, dependency edges and version comparison. Build
 * and edition mismatches become advisory warnings, and every other problem becomes a launch error.
 */
using System;
using System.Windows.Forms;

namespace BelvoTix
{
    internal static class ModCatalog
    {
        /// <summary>
        /// ReadFolder and EvaluateCore both report this when a mod using UE4SS fails
        /// SafeUe4ssFolder. A folder named "shared" in any letter case gets SharedFolderError
        /// instead.
        /// </summary>
        private const string Ue4ssFolderError =
            "UE4SS cannot reliably load this folder name. Its mod folders need printable ASCII names " +
            "without spaces, dots, semicolons, or colons. Use the mod author's compatible installation folder name; " +
            "the display name can use any language.";
        private const string SharedFolderError =
            "UE4SS reserves the folder name 'Shared' and skips mods stored there. Use the mod author's supported installation folder name.";
        /// <summary>
        /// Appended to every build warning message. It starts with a space so it joins a preceding
        /// sentence that already ends in a period.
        /// </summary>
        private const string AdvisoryScope = " Launching is allowed; in-game compatibility has not been confirmed. A mod or its Framework may leave unsupported features inactive.";
        /// <summary>
        /// Mod IDs are matched ordinally and without regard to case everywhere: in active-ID
        /// lookups, duplicate detection, reference lists and built-in checks. So "MyMod" and
        /// "mymod" name the same mod.
        /// </summary>
        private static readonly StringComparer IdComparer = StringComparer.OrdinalIgnoreCase;
        /// <summary>
        /// DescriptiveFields deletes these keys from the manifest before KnownFields runs. A
        /// schemaVersion 2 manifest may therefore carry them without being rejected as unknown, and
        /// each one present only produces a notice.
        /// </summary>
        private static readonly string[] InformationalFields = new string[]
            { "homepage", "url", "license", "licenseUrl", "readme", "icon", "screenshots", "changelog",
              "tags", "category", "categories", "credits", "donate", "donationUrl", "supportUrl", "source", "sourceUrl",
              "repository", "contact" };

        /// <summary>
        /// Resolves the path to an absolute form and strips trailing separators so that GetFileName
        /// returns the folder's own name, e.g. "mods\Foo\" ends as "...\mods\Foo" with name "Foo".
        /// </summary>
        private static string FullPath(string value)
        {
            string full = System.IO.Path.GetFullPath(value);
            string root = System.IO.Path.GetPathRoot(full);
            // A bare drive root is returned untrimmed, because removing its separator would change
            // which folder it names.
            return full.Length == root.Length ? full : full.TrimEnd(System.IO.Path.DirectorySeparatorChar, System.IO.Path.AltDirectorySeparatorChar);
        }

        /// <summary>
        /// The base rule for every mod ID, folder name and referenced ID. It rejects blank values,
        /// values with leading or trailing whitespace, "." and "..", values starting with '#' or
        /// ';', and any control character, colon, slash or backslash. Inner spaces and non-ASCII
        /// letters pass, so "My Mod" is accepted but " My Mod" is not.
        /// </summary>
        internal static bool SafeId(string value)
        {
            if (string.IsNullOrWhiteSpace(value) || value != value.Trim() || value == "." || value == "..") return false;
            if (value[0] == '#' || value[0] == ';') return false;
            foreach (char c in value) if (char.IsControl(c) || c == ':' || c == '/' || c == '\\') return false;
            return true;
        }

        /// <summary>
        /// A stricter rule for folders holding UE4SS files. It adds a ban on "shared" in any case
        /// and on every character outside the printable ASCII range 33 to 126, plus ';' and '.'.
        /// The space (32) fails here although SafeId allows it. "MyMod" passes; "My Mod", "My.Mod"
        /// and names with accented letters fail.
        /// </summary>
        internal static bool SafeUe4ssFolder(string value)
        {
            if (!SafeId(value) || IdComparer.Equals(value, "shared")) return false;
            foreach (char c in value) {
                if (c <= 32 || c >= 127 || c == ';' || c == '.') return false;
            }
            return true;
        }

        /// <summary>
        /// Display text for messages: the name, or the ID when the name is blank.
        /// </summary>
        private static string Label(ModInfo mod) { return string.IsNullOrWhiteSpace(mod.Name) ? mod.Id : mod.Name; }
        /// <summary>
        /// Appends instead of replacing, separated by a space, so several problems accumulate in
        /// one string. Any non-empty Error makes CompatibilityWarning return null and makes
        /// EvaluateCore report the text and skip warnings.
        /// </summary>
        private static void Error(ModInfo mod, string text)
        {
            mod.Error = string.IsNullOrEmpty(mod.Error) ? text : mod.Error + " " + text;
        }
        /// <summary>
        /// Each distinct notice is kept once, so normalizing several items of one list yields a
        /// single notice for that key.
        /// </summary>
        private static void Notice(ModInfo mod, string text)
        {
            if (!mod.Notices.Contains(text)) mod.Notices.Add(text);
        }
        /// <summary>
        /// Keeps the error list free of repeats, for example when the same broken reference is
        /// reached through more than one rule.
        /// </summary>
        private static void AddError(System.Collections.Generic.List<string> errors, string text)
        {
            if (!errors.Contains(text)) errors.Add(text);
        }

        /// <summary>
        /// Exact lowercase comparison. Metadata lowercases the declared type, and ReadFolder's
        /// "unknown" type fails here, so EvaluateCore reports it as unsupported.
        /// </summary>
        private static bool SupportedType(string type)
        {
            return type == "lua" || type == "native" || type == "pak" || type == "hybrid";
        }

        /// <summary>
        /// These two IDs may not be used by mods. In requires and conflicts they stand for the
        /// runtime version and the launcher version that EvaluateCore receives.
        /// </summary>
        private static bool Builtin(string id)
        {
            return IdComparer.Equals(id, "ue4ss") || IdComparer.Equals(id, "dradato-launcher");
        }

        private static string ReservedId(string id)
        {
            // Any ID other than "ue4ss" is described as reserved for the launcher, so callers pass
            // only IDs that Builtin accepted.
            return "The ID '" + id + "' is reserved for " + (IdComparer.Equals(id, "ue4ss") ? "the shared runtime." : "BelvoTix.");
        }

        /// <summary>
        /// Walks the folder tree depth-first with an explicit stack instead of recursion. It stops
        /// at the first reparse point, whether on the root or on any entry, and it stops after
        /// 100000 entries counted across the whole tree. It returns null when the tree is
        /// acceptable. File-system exceptions are not caught here; they reach ReadFolder's outer
        /// catch.
        /// </summary>
        private static string CheckTree(string directory)
        {
            var pending = new System.Collections.Generic.Stack<string>();
            pending.Push(directory);
            const int maxEntries = 100000;
            int entries = 0;
            while (pending.Count > 0) {
                string current = pending.Pop();
                var attributes = System.IO.File.GetAttributes(current);
                // The root is popped first, so a linked mod folder is rejected before anything
                // inside it is listed.
                if ((attributes & System.IO.FileAttributes.ReparsePoint) != 0) return "Links and junctions are not supported in mod packages.";
                // Only directories are pushed, so this skips work only when the starting path is
                // itself a file.
                if ((attributes & System.IO.FileAttributes.Directory) == 0) continue;
                foreach (string child in System.IO.Directory.GetFileSystemEntries(current)) {
                    // Prefix increment: the 100001st entry seen across all directories triggers
                    // the limit.
                    if (++entries > maxEntries) return "This mod contains too many files to inspect safely. Split it into smaller mod folders.";
                    attributes = System.IO.File.GetAttributes(child);
                    if ((attributes & System.IO.FileAttributes.ReparsePoint) != 0) return "Links and junctions are not supported in mod packages.";
                    if ((attributes & System.IO.FileAttributes.Directory) != 0) pending.Push(child);
                }
            }
            return null;
        }

        /// <summary>
        /// The fallback is used only when the key is absent. A present value that is not a string,
        /// including JSON null, a number or a list, throws FormatException, which ReadFolder
        /// reports as "Could not read mod.json". Returned text is trimmed.
        /// </summary>
        private static string Text(System.Collections.Generic.Dictionary<string, object> map, string key, string fallback)
        {
            object value;
            if (!map.TryGetValue(key, out value)) return fallback;
            string text = value as string;
            if (text == null) throw new FormatException("The '" + key + "' value must be text.");
            return text.Trim();
        }

        /// <summary>
        /// Only a real JSON boolean is accepted. NormalizeBoolean has already turned text such as
        /// "true" into a bool for requires.optional and editions.runtimeChecked.
        /// </summary>
        private static bool Boolean(System.Collections.Generic.Dictionary<string, object> map, string key, bool fallback)
        {
            object value;
            if (!map.TryGetValue(key, out value)) return fallback;
            if (!(value is bool)) throw new FormatException("The '" + key + "' value must be true or false.");
            return (bool)value;
        }

        /// <summary>
        /// Whitelists the keys of one object. Array.IndexOf uses case-sensitive string equality, so
        /// "ID" is rejected where only "id" is listed. The context forms the dotted path shown in
        /// the message.
        /// </summary>
        private static void KnownFields(System.Collections.Generic.Dictionary<string, object> map, string context, params string[] names)
        {
            foreach (string key in map.Keys) {
                if (Array.IndexOf(names, key) < 0)
                    throw new FormatException("Unknown '" + context + "." + key + "' field. Check its spelling and the supported manifest schema.");
            }
        }

        /// <summary>
        /// Iterates the constant list rather than the dictionary, so removing keys does not disturb
        /// enumeration.
        /// </summary>
        private static void DescriptiveFields(System.Collections.Generic.Dictionary<string, object> data, ModInfo mod)
        {
            foreach (string field in InformationalFields) {
                if (!data.ContainsKey(field)) continue;
                Notice(mod, "The informational '" + field + "' field is not used by the launcher.");
                data.Remove(field);
            }
        }

        /// <summary>
        /// Produces a canonical whole-number string, or null when the value cannot be one. Strings
        /// are only trimmed and not validated here; BuildText and BuildNumber judge them later.
        /// JSON numbers may arrive as int, long, decimal or double. E.g. decimal 42.0 gives "42",
        /// decimal 1.5 gives null, and int 7 gives "7".
        /// </summary>
        private static string IntegralToken(object value)
        {
            string text = value as string;
            if (text != null) return text.Trim();
            if (value is int || value is long) {
                return Convert.ToString(value, System.Globalization.CultureInfo.InvariantCulture);
            }
            if (value is decimal) {
                decimal number = (decimal)value;
                // A decimal is accepted only when it has no fraction and fits in a long, so the
                // later long parse cannot overflow. Format "0" prints no decimal point or
                // exponent.
                if (number == decimal.Truncate(number) && number >= long.MinValue && number <= long.MaxValue)
                    return number.ToString("0", System.Globalization.CultureInfo.InvariantCulture);
            }
            if (value is double) {
                double number = (double)value;
                // A double must be finite, whole and no larger in magnitude than the stated bound.
                // Anything else returns null and stays unchanged in the map.
                if (!double.IsNaN(number) && !double.IsInfinity(number) && Math.Abs(number) <= 9007199254740991.0 && number == Math.Truncate(number))
                    return number.ToString("0", System.Globalization.CultureInfo.InvariantCulture);
            }
            return null;
        }

        /// <summary>
        /// Rewrites map[key] in place, and only when the value actually changes. In integral mode
        /// numbers become strings, e.g. "minBuild": 100 becomes "100" so that BuildText accepts it.
        /// Otherwise strings are trimmed and non-strings are left for Text to reject.
        /// </summary>
        private static void NormalizeToken(System.Collections.Generic.Dictionary<string, object> map, string key, ModInfo mod, string context, bool integral)
        {
            object value;
            if (!map.TryGetValue(key, out value)) return;
            string normalized = integral ? IntegralToken(value) : value is string ? ((string)value).Trim() : null;
            // Null means there is nothing usable to write. An unchanged string means it was
            // already canonical, so " 1.0 " is rewritten to "1.0" with a notice while "1.0" raises
            // no notice.
            if (normalized == null || (value is string && normalized == (string)value)) return;
            map[key] = normalized;
            Notice(mod, "Normalized the formatting of '" + context + key + "'.");
        }

        /// <summary>
        /// Applies the same rewrite to each element of a list, writing into the array object the
        /// map already holds, so later readers see the new values. A value that is not a list is
        /// left for Ids or EditionList to reject.
        /// </summary>
        private static void NormalizeList(System.Collections.Generic.Dictionary<string, object> map, string key, ModInfo mod, string context, bool integral)
        {
            object value;
            if (!map.TryGetValue(key, out value)) return;
            object[] values = value as object[];
            if (values == null) return;
            for (int index = 0; index < values.Length; index++) {
                object item = values[index];
                string normalized = integral ? IntegralToken(item) : item is string ? ((string)item).Trim() : null;
                if (normalized == null || (item is string && normalized == (string)item)) continue;
                values[index] = normalized;
                Notice(mod, "Normalized the formatting of '" + context + key + "'.");
            }
        }

        /// <summary>
        /// Only strings that bool.TryParse accepts after trimming, such as "true" or " False ",
        /// become booleans. Any other value is left as it is, so Boolean can raise the type error.
        /// </summary>
        private static void NormalizeBoolean(System.Collections.Generic.Dictionary<string, object> map, string key, ModInfo mod, string context)
        {
            object value;
            bool parsed;
            if (!map.TryGetValue(key, out value) || !(value is string) || !bool.TryParse(((string)value).Trim(), out parsed)) return;
            map[key] = parsed;
            Notice(mod, "Normalized the formatting of '" + context + key + "'.");
        }

        /// <summary>
        /// Runs on the raw dictionary before any validation in Metadata. DescriptiveFields goes
        /// first so informational keys are gone before KnownFields. schemaVersion is converted only
        /// when it is a whole number equal to 1 or 2: "2" or 2.0 becomes int 2, while 3 or "two"
        /// stays as written and fails Metadata's integer check.
        /// </summary>
        private static void NormalizeMetadata(System.Collections.Generic.Dictionary<string, object> data, ModInfo mod)
        {
            DescriptiveFields(data, mod);
            object value;
            if (data.TryGetValue("schemaVersion", out value) && !(value is int)) {
                string normalized = IntegralToken(value);
                int number;
                if (normalized != null && int.TryParse(normalized, out number) && (number == 1 || number == 2)) {
                    data["schemaVersion"] = number;
                    Notice(mod, "Normalized the formatting of 'schemaVersion'.");
                }
            }
            NormalizeToken(data, "id", mod, "", false);
            NormalizeToken(data, "name", mod, "", false);
            NormalizeToken(data, "version", mod, "", false);
            NormalizeToken(data, "author", mod, "", false); NormalizeToken(data, "description", mod, "", false);
            NormalizeToken(data, "type", mod, "", false);
            NormalizeList(data, "loadAfter", mod, "", false);
            NormalizeList(data, "loadBefore", mod, "", false); NormalizeList(data, "conflicts", mod, "", false);
            // This only adds a notice when the value is not a boolean; Metadata does not otherwise
            // reject it.
            if (data.TryGetValue("defaultEnabled", out value) && !(value is bool))
                Notice(mod, "The 'defaultEnabled' field is ignored. New mods remain unselected.");
            // Entries that are not objects are skipped here and rejected with a proper message
            // later in Metadata.
            if (data.TryGetValue("requires", out value) && value is object[]) {
                foreach (object raw in ((object[])value)) {
                    var require = raw as System.Collections.Generic.Dictionary<string, object>;
                    if (require == null) continue;
                    NormalizeToken(require, "id", mod, "requires.", false);
                    NormalizeToken(require, "version", mod, "requires.", false);
                    NormalizeToken(require, "minVersion", mod, "requires.", false);
                    NormalizeToken(require, "maxVersion", mod, "requires.", false);
                    NormalizeBoolean(require, "optional", mod, "requires.");
                }
            }
            // The game object is normalized both as a schemaVersion 1 build profile and as a
            // schemaVersion 2 edition container. Build fields are treated as integral and version
            // fields as text.
            if (!data.TryGetValue("game", out value)) return;
            var game = value as System.Collections.Generic.Dictionary<string, object>;
            if (game == null) return;
            NormalizeBuildProfile(game, mod, "game.");
            if (!game.TryGetValue("editions", out value) || !(value is object[])) return;
            foreach (object raw in ((object[])value)) {
                var edition = raw as System.Collections.Generic.Dictionary<string, object>;
                if (edition == null) continue;
                NormalizeBuildProfile(edition, mod, "game.editions.");
                NormalizeToken(edition, "store", mod, "game.editions.", false);
                NormalizeToken(edition, "packageName", mod, "game.editions.", false);
                NormalizeToken(edition, "minVersion", mod, "game.editions.", false);
                NormalizeToken(edition, "maxVersion", mod, "game.editions.", false);
                NormalizeList(edition, "supportedVersions", mod, "game.editions.", false);
                NormalizeBoolean(edition, "runtimeChecked", mod, "game.editions.");
            }
        }

        /// <summary>
        /// Build numbers may be written as JSON numbers, but BuildText and BuildNumber accept only
        /// strings, so they are converted here first.
        /// </summary>
        private static void NormalizeBuildProfile(System.Collections.Generic.Dictionary<string, object> profile, ModInfo mod, string context)
        {
            NormalizeToken(profile, "steamAppId", mod, context, true);
            NormalizeToken(profile, "minBuild", mod, context, true);
            NormalizeToken(profile, "maxBuild", mod, context, true);
            NormalizeList(profile, "supportedBuilds", mod, context, true);
        }

        /// <summary>
        /// Absent gives "", meaning no constraint. A key that is present but blank after trimming
        /// throws, so an empty string in the manifest is an error rather than "no constraint".
        /// </summary>
        private static string OptionalVersion(System.Collections.Generic.Dictionary<string, object> map, string key)
        {
            string value = Text(map, key, "");
            if (map.ContainsKey(key) && value.Length == 0)
                throw new FormatException("The '" + key + "' value must contain a version; omit it when there is no constraint.");
            return value;
        }

        /// <summary>
        /// Digits only, with no sign or whitespace. The value must fit in a long and be greater
        /// than zero. "0" fails, "007" passes as 7, "12a" fails, and a 25-digit string fails on
        /// overflow. \A and \z anchor the whole string, so a trailing newline is also rejected.
        /// </summary>
        private static bool BuildNumber(string value, out long number)
        {
            number = 0;
            return value != null && System.Text.RegularExpressions.Regex.IsMatch(value, "\\A[0-9]+\\z") && long.TryParse(value, out number) && number > 0;
        }

        /// <summary>
        /// A present value is taken with "as string", so a non-string becomes null and fails. An
        /// absent key returns the fallback, which is validated only when it is non-empty. E.g. a
        /// missing minBuild with fallback "" returns "", but a missing steamAppId is checked
        /// against its non-empty default.
        /// </summary>
        private static string BuildText(System.Collections.Generic.Dictionary<string, object> map, string key, string fallback)
        {
            object value;
            string text = map.TryGetValue(key, out value) ? value as string : fallback;
            if ((map.ContainsKey(key) || !string.IsNullOrEmpty(text)) && !BuildNumber(text, out _))
                throw new FormatException("The 'game." + key + "' value must be a positive whole-number string.");
            return text;
        }

        /// <summary>
        /// With schemaVersion 1 the game object is optional and null means no game constraints.
        /// schemaVersion 2 requires it and delegates to EditionMetadata. On the schemaVersion 1
        /// path the fields are whitelisted, steamAppId defaults to the required value, and
        /// supportedBuilds excludes a minBuild or maxBuild range. GameProblem then checks the
        /// assembled result.
        /// </summary>
        private static ModGame GameMetadata(System.Collections.Generic.Dictionary<string, object> data, int schemaVersion)
        {
            object value;
            if (!data.TryGetValue("game", out value)) {
                if (schemaVersion == 2) throw new FormatException("schemaVersion 2 requires game.editions.");
                return null;
            }
            var map = value as System.Collections.Generic.Dictionary<string, object>;
            if (map == null) throw new FormatException("The 'game' value must be an object.");
            if (schemaVersion == 2) return EditionMetadata(map);
            // This must enumerate the complete game object, not only the conditionally read supportedBuilds value.
            KnownFields(map, "game", "steamAppId", "supportedBuilds", "minBuild", "maxBuild");
            var game = new ModGame { SteamAppId = BuildText(map, "steamAppId", "1172710"), MinBuild = BuildText(map, "minBuild", ""), MaxBuild = BuildText(map, "maxBuild", "") };
            if (map.TryGetValue("supportedBuilds", out value)) {
                // The two forms are told apart by key presence. Any present minBuild or maxBuild
                // blocks a list, because BuildText has already refused blank values.
                if (map.ContainsKey("minBuild") || map.ContainsKey("maxBuild")) throw new FormatException("Use either game.supportedBuilds or a minBuild/maxBuild range, not both.");
                object[] values = value as object[];
                if (values == null || values.Length == 0) throw new FormatException("The 'game.supportedBuilds' value must be a non-empty list of build-number strings.");
                foreach (object item in values) {
                    string build = item as string;
                    long ignored;
                    if (!BuildNumber(build, out ignored)) throw new FormatException("Each 'game.supportedBuilds' entry must be a positive whole-number string.");
                    // Duplicates are dropped by exact text and first-seen order is kept. Unlike
                    // EditionList, "7" and "007" are not canonicalized and both stay.
                    if (!game.SupportedBuilds.Contains(build)) game.SupportedBuilds.Add(build);
                }
            }
            // Repeats the semantic checks shared with validation, including that the steamAppId
            // equals the one value GameProblem accepts.
            string problem = GameProblem(game);
            if (problem != null) throw new FormatException(problem);
            return game;
        }

        private static bool PackageVersion(string value, out Version version)
        {
            version = null;
            if (value == null || !System.Text.RegularExpressions.Regex.IsMatch(value, "\\A[0-9]+\\.[0-9]+\\.[0-9]+\\.[0-9]+\\z"))
                return false;
            var components = value.Split(new char[] { '.' });
            int[] numbers = new int[4];
            for (int index = 0; index < 4; index++) {
                if (!int.TryParse(components[index], out numbers[index]) || numbers[index] > ushort.MaxValue) return false;
            }
            version = new Version(numbers[0], numbers[1], numbers[2], numbers[3]);
            return true;
        }

        /// <summary>
        /// ASCII letters, digits, dots and hyphens only, at most 200 characters. An underscore or a
        /// space fails.
        /// </summary>
        private static bool PackageName(string value)
        {
            return value != null && value.Length <= 200 && System.Text.RegularExpressions.Regex.IsMatch(value, "\\A[A-Za-z0-9.-]+\\z");
        }

        /// <summary>
        /// Absent gives "". A present value must be a valid four-part string and is returned in
        /// canonical form, so stored bounds compare consistently.
        /// </summary>
        private static string PackageVersionText(System.Collections.Generic.Dictionary<string, object> map, string key)
        {
            if (!map.ContainsKey(key)) return "";
            object value = map[key];
            Version version;
            if (!(value is string) || !PackageVersion((string)value, out version))
                throw new FormatException("The '" + key + "' value must be a four-part Microsoft package version (0 through 65535 per component).");
            return version.ToString();
        }

        private static System.Collections.Generic.List<string> EditionList(System.Collections.Generic.Dictionary<string, object> map, string key, bool package)
        {
            var result = new System.Collections.Generic.List<string>();
            object value;
            if (!map.TryGetValue(key, out value)) return result;
            object[] values = value as object[];
            if (values == null || values.Length == 0 || values.Length > 512)
                throw new FormatException("The '" + key + "' value must be a non-empty list of up to 512 version strings.");
            foreach (object item in values) {
                string text = item as string;
                if (package) {
                    Version version;
                    if (!PackageVersion(text, out version)) throw new FormatException("Each 'supportedVersions' entry must be a four-part Microsoft package version.");
                    text = version.ToString();
                } else {
                    long build;
                    if (!BuildNumber(text, out build)) throw new FormatException("Each 'supportedBuilds' entry must be a positive whole-number string.");
                    text = build.ToString(System.Globalization.CultureInfo.InvariantCulture);
                }
                if (!result.Contains(text)) result.Add(text);
            }
            return result;
        }

        /// <summary>
        /// The game object may hold only editions, with one to three profiles. The store name is
        /// trimmed and lowercased, so "Steam" selects the steam branch, and it must be unique. Each
        /// store has its own field whitelist. Unlike schemaVersion 1, the steam edition has no
        /// steamAppId default, so leaving it out yields "" and fails EditionDeclarationProblem.
        /// </summary>
        private static ModGame EditionMetadata(System.Collections.Generic.Dictionary<string, object> map)
        {
            KnownFields(map, "game", "editions");
            object value;
            if (!map.TryGetValue("editions", out value)) throw new FormatException("schemaVersion 2 requires game.editions.");
            object[] editions = value as object[];
            if (editions == null || editions.Length == 0 || editions.Length > 3)
                throw new FormatException("game.editions must contain one to three edition profiles.");
            var result = new ModGame();
            var stores = new System.Collections.Generic.HashSet<string>(StringComparer.OrdinalIgnoreCase);
            foreach (object raw in editions) {
                var edition = raw as System.Collections.Generic.Dictionary<string, object>;
                if (edition == null) throw new FormatException("Each game.editions entry must be an object.");
                // A missing store becomes "". It passes the uniqueness set once and then hits the
                // unsupported-store branch.
                var parsedEdition = new ModEdition { Store = Text(edition, "store", "").ToLowerInvariant() };
                if (!stores.Add(parsedEdition.Store)) throw new FormatException("Each game.editions store must be unique.");
                if (parsedEdition.Store == "steam") {
                    KnownFields(edition, "game.editions.steam", "store", "steamAppId", "supportedBuilds", "minBuild", "maxBuild");
                    parsedEdition.SteamAppId = BuildText(edition, "steamAppId", "");
                    parsedEdition.MinBuild = BuildText(edition, "minBuild", "");
                    parsedEdition.MaxBuild = BuildText(edition, "maxBuild", "");
                    parsedEdition.SupportedBuilds = EditionList(edition, "supportedBuilds", false);
                } else if (parsedEdition.Store == "microsoft") {
                    KnownFields(edition, "game.editions.microsoft", "store", "packageName", "supportedVersions", "minVersion", "maxVersion");
                    parsedEdition.PackageName = Text(edition, "packageName", "");
                    parsedEdition.MinVersion = PackageVersionText(edition, "minVersion");
                    parsedEdition.MaxVersion = PackageVersionText(edition, "maxVersion");
                    parsedEdition.SupportedVersions = EditionList(edition, "supportedVersions", true);
                } else if (parsedEdition.Store == "manual") {
                    KnownFields(edition, "game.editions.manual", "store", "runtimeChecked");
                    // Defaults to false, which EditionDeclarationProblem rejects, so a manual
                    // edition needs an explicit true.
                    parsedEdition.RuntimeChecked = Boolean(edition, "runtimeChecked", false);
                } else throw new FormatException("Unsupported edition store: " + parsedEdition.Store + ".");
                string problem = EditionDeclarationProblem(parsedEdition);
                if (problem != null) throw new FormatException(problem);
                result.Editions.Add(parsedEdition);
            }
            return result;
        }

        /// <summary>
        /// Absent gives an empty list. A present value must be a list of strings that all pass
        /// SafeId. Duplicates are removed ignoring case, keeping the first spelling: ["A","a","B"]
        /// becomes ["A","B"].
        /// </summary>
        private static System.Collections.Generic.List<string> Ids(System.Collections.Generic.Dictionary<string, object> map, string key)
        {
            var result = new System.Collections.Generic.List<string>();
            object value;
            if (!map.TryGetValue(key, out value)) return result;
            object[] values = value as object[];
            if (values == null) throw new FormatException("The '" + key + "' value must be a list of mod IDs.");
            foreach (object item in values) {
                string id = item as string;
                if (id == null || !SafeId(id)) throw new FormatException("The '" + key + "' list contains an invalid mod ID.");
                if (!result.Exists(s => IdComparer.Equals(s, id))) result.Add(id);
            }
            return result;
        }

        /// <summary>
        /// Returns the declared type in lowercase, or null when there is no mod.json or when type
        /// is not text. A bad manifest throws FormatException, ArgumentException or
        /// InvalidOperationException, which ReadFolder reports. Fields are written onto mod as
        /// parsing proceeds, so a throw part-way leaves the fields set before it.
        /// </summary>
        private static string Metadata(ModInfo mod)
        {
            string file = System.IO.Path.Combine(mod.Folder, "mod.json");
            if (!System.IO.File.Exists(file)) return null;
            // The size is checked before reading. The serializer also caps the text length and the
            // nesting depth at 32 levels.
            if (new System.IO.FileInfo(file).Length > 1000000) throw new FormatException("mod.json is too large.");
            var serializer = new System.Web.Script.Serialization.JavaScriptSerializer { MaxJsonLength = 1000000, RecursionLimit = 32 };
            // A JSON array or scalar at the top level fails the cast and gives null.
            var data = serializer.DeserializeObject(System.IO.File.ReadAllText(file)) as System.Collections.Generic.Dictionary<string, object>;
            if (data == null) throw new FormatException("mod.json must contain one object.");
            // Normalization must come before the schema and type checks so that, for example,
            // "schemaVersion": "2" is already an int here.
            NormalizeMetadata(data, mod);
            object value;
            // When the key is absent, mod.SchemaVersion is left as it was when Metadata began.
            if (data.TryGetValue("schemaVersion", out value)) {
                // JavaScriptSerializer may return int or decimal; never accept truncated numbers as a schema.
                if (!(value is int)) throw new FormatException("The 'schemaVersion' value must be the integer 1 or 2.");
                mod.SchemaVersion = (int)value;
                if (mod.SchemaVersion != 1 && mod.SchemaVersion != 2)
                    throw new FormatException("Unsupported schemaVersion " + mod.SchemaVersion + ". This launcher supports schemaVersion 1 and 2.");
            }
            // Only schemaVersion 2 rejects unknown top-level keys; other schema versions accept
            // any extra keys.
            if (mod.SchemaVersion == 2) {
                KnownFields(data, "manifest", "$schema", "schemaVersion", "id", "name", "version",
                    "author", "description", "type", "game", "requires", "loadBefore",
                    "loadAfter", "conflicts", "defaultEnabled", "copyright", "permissions",
                    "website", "economyMode", "nexus");
            }
            // Id and Name fall back to the folder-derived values that ReadFolder set before
            // calling Metadata.
            mod.Id = Text(data, "id", mod.Id);
            mod.Name = Text(data, "name", mod.Name);
            mod.Version = Text(data, "version", string.Empty);
            mod.Author = Text(data, "author", string.Empty);
            mod.Description = Text(data, "description", string.Empty);
            // Defaults to "saved". The comparison is case-sensitive, so "Saved" is rejected.
            mod.EconomyMode = Text(data, "economyMode", "saved");
            if (mod.EconomyMode != "saved" && mod.EconomyMode != "native-sales")
                throw new FormatException("economyMode must be saved or native-sales.");
            // Name falls back to the folder name when blank. A non-blank ID can therefore differ
            // from the displayed name.
            if (string.IsNullOrWhiteSpace(mod.Name)) mod.Name = mod.FolderName;
            if (!SafeId(mod.Id)) throw new FormatException("The mod ID contains unsupported characters.");
            // Reserved IDs written in mod.json fail here, so the remaining fields are not parsed.
            if (Builtin(mod.Id)) throw new FormatException(ReservedId(mod.Id));
            mod.LoadAfter = Ids(data, "loadAfter");
            mod.LoadBefore = Ids(data, "loadBefore");
            mod.Conflicts = Ids(data, "conflicts");
            mod.Game = GameMetadata(data, mod.SchemaVersion);
            // Each requirement is whitelisted and its ID checked. Its exact version and range are
            // mutually exclusive, and RequirementProblem validates the version strings with
            // UE4SS-specific rules when the ID is "ue4ss".
            if (data.TryGetValue("requires", out value)) {
                object[] values = value as object[];
                if (values == null) throw new FormatException("The 'requires' value must be a list of dependencies.");
                foreach (object item in values) {
                    var map = item as System.Collections.Generic.Dictionary<string, object>;
                    if (map == null) throw new FormatException("Each 'requires' entry must be an object with an 'id'.");
                    KnownFields(map, "requires", "id", "version", "minVersion", "maxVersion", "optional");
                    string required = Text(map, "id", "");
                    if (!SafeId(required)) throw new FormatException("A dependency has an invalid mod ID.");
                    // Checked by key presence before parsing, so both forms are refused even if
                    // one value would later prove blank.
                    if (map.ContainsKey("version") && (map.ContainsKey("minVersion") || map.ContainsKey("maxVersion")))
                        throw new FormatException("Dependency '" + required + "': use either version or a minVersion/maxVersion range, not both.");
                    var requirement = new ModRequirement {
                        Id = required, MinVersion = OptionalVersion(map, "minVersion"),
                        MaxVersion = OptionalVersion(map, "maxVersion"), Version = OptionalVersion(map, "version"),
                        Optional = Boolean(map, "optional", false)
                    };
                    string problem = RequirementProblem(requirement);
                    if (problem != null) throw new FormatException("Dependency '" + required + "' " + problem + ".");
                    mod.Requires.Add(requirement);
                }
            }
            // A nexus.json beside mod.json takes the place of an inline nexus object. It is parsed
            // with the same serializer limits and placed into data so both sources share the
            // checks below.
            string nexusFile = System.IO.Path.Combine(mod.Folder, "nexus.json");
            bool externalNexus = System.IO.File.Exists(nexusFile);
            if (externalNexus) {
                if (data.ContainsKey("nexus")) throw new FormatException("Use either nexus.json or the manifest nexus object, not both.");
                if (new System.IO.FileInfo(nexusFile).Length > 1000000) throw new FormatException("nexus.json is too large.");
                data["nexus"] = serializer.DeserializeObject(System.IO.File.ReadAllText(nexusFile));
            }
            if (data.TryGetValue("nexus", out value)) {
                var map = value as System.Collections.Generic.Dictionary<string, object>;
                // The nexus object needs schemaVersion 2 whatever its source, so a nexus.json
                // beside a schemaVersion 1 manifest fails.
                if (mod.SchemaVersion != 2 || map == null) throw new FormatException("Nexus updates require schemaVersion 2 and a nexus object.");
                KnownFields(map, "nexus", "gameDomain", "modId", "fileId", "channel");
                object reportedModId, reviewedFileId;
                // Both IDs must be JSON integers the serializer returned as int, and greater than
                // zero. Strings, decimals and zero are rejected.
                if (!map.TryGetValue("modId", out reportedModId) || !(reportedModId is int) || (int)reportedModId <= 0
                    || !map.TryGetValue("fileId", out reviewedFileId) || !(reviewedFileId is int) || (int)reviewedFileId <= 0)
                    throw new FormatException("nexus.modId and nexus.fileId must be positive integers.");
                string gameDomain = Text(map, "gameDomain", "duneawakening");
                string channel = Text(map, "channel", "stable");
                // The channel is 1 to 32 characters: a lowercase letter or digit, then lowercase
                // letters, digits or hyphens. "stable" and "beta-2" pass; "Beta" and "-x" fail.
                // The game domain must be the one fixed value.
                if (gameDomain != "duneawakening" || !System.Text.RegularExpressions.Regex.IsMatch(channel, "^[a-z0-9][a-z0-9-]{0,31}$"))
                    throw new FormatException("Nexus updates require gameDomain duneawakening and a short channel name.");
                // The required launcher minimum depends on the source: "1.2.15" for nexus.json,
                // "1.2.17" for an inline object. Only a non-optional dradato-launcher requirement
                // counts, and only through its minVersion or exact version. A maxVersion alone
                // never satisfies it. For example, minVersion "1.2.16" passes with nexus.json but
                // fails inline.
                string minimum = externalNexus ? "1.2.15" : "1.2.17";
                if (!mod.Requires.Exists(r => IdComparer.Equals(r.Id, "dradato-launcher") && !r.Optional
                    && ((!string.IsNullOrEmpty(r.MinVersion) && CompareVersion(r.MinVersion, minimum, false) >= 0)
                        || (!string.IsNullOrEmpty(r.Version) && CompareVersion(r.Version, minimum, false) >= 0))))
                    throw new FormatException("Nexus updates require a non-optional dradato-launcher requirement of " + minimum + " or later.");
                mod.Nexus = new ModNexus { gameDomain = gameDomain, modId = (int)reportedModId, fileId = (int)reviewedFileId, channel = channel };
            }
            // A type that is not text does not fail the manifest. Returning null makes ReadFolder
            // rely on file detection alone after this notice.
            if (data.TryGetValue("type", out value) && !(value is string)) {
                Notice(mod, "The 'type' field is not text; the launcher uses this package's files to identify its type.");
                return null;
            }
            // Lowercased so that "Lua" matches the detected "lua" in ReadFolder's comparison.
            return Text(data, "type", "").ToLowerInvariant();
        }

        /// <summary>
        /// Inspects one directory, not its subfolders. File names are keyed ignoring case so
        /// "A.PAK" pairs with "a.utoc". Any .pak sets the result. Every .pak, .utoc, .ucas or .sig
        /// file needs a .pak with the same base name, and .utoc and .ucas need each other. For
        /// example, x.utoc with x.ucas and no x.pak reports a missing .pak and returns false. y.pak
        /// with y.utoc reports that y needs both and still returns true.
        /// </summary>
        private static bool PakFiles(ModInfo mod, string directory)
        {
            // A missing folder, such as an absent Paks subfolder, simply means no paks and adds no
            // error.
            if (!System.IO.Directory.Exists(directory)) return false;
            bool direct = false;
            var canonical = new System.Collections.Generic.Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            foreach (string file in System.IO.Directory.GetFiles(directory)) {
                canonical[System.IO.Path.GetFileName(file)] = file;
            }
            foreach (var entry in canonical) {
                string name = entry.Key;
                string extension = System.IO.Path.GetExtension(name).ToLowerInvariant();
                if (extension != ".pak" && extension != ".utoc" && extension != ".ucas" && extension != ".sig") continue;
                string container = System.IO.Path.GetFileNameWithoutExtension(name);
                if (extension == ".pak") direct = true;
                if (!canonical.ContainsKey(container + ".pak")) Error(mod, "The container '" + name + "' is missing its matching .pak file.");
                if ((extension == ".utoc" || extension == ".ucas") && (!canonical.ContainsKey(container + ".utoc") || !canonical.ContainsKey(container + ".ucas")))
                    Error(mod, "The container '" + container + "' needs both .utoc and .ucas files.");
            }
            return direct;
        }

        /// <summary>
        /// Builds one ModInfo and records expected failures as Error text instead of throwing. The
        /// folder name is checked first and the tree second, so no file is read from a folder with
        /// a bad name or a linked tree. The manifest is parsed next and the type is detected last.
        /// An early return leaves the type unset, which EvaluateCore later reports as unsupported.
        /// </summary>
        private static ModInfo ReadFolder(string folder)
        {
            var mod = new ModInfo { Folder = FullPath(folder), FolderName = System.IO.Path.GetFileName(FullPath(folder)) };
            // Defaults that Metadata may override from mod.json.
            mod.Id = mod.Name = mod.FolderName;
            try {
                if (!SafeId(mod.FolderName)) {
                    Error(mod, "The folder name contains characters that cannot be used in the mod load order.");
                    return mod;
                }
                string treeError = CheckTree(mod.Folder);
                if (treeError != null) { Error(mod, treeError); return mod; }
                string declaredType = null;
                // Only manifest format errors are reported under "Could not read mod.json". Other
                // exceptions go to the outer catch, which reports file-system failures and
                // rethrows anything else.
                try { declaredType = Metadata(mod); } catch (Exception exception) {
                    if (!(exception is ArgumentException || exception is InvalidOperationException || exception is FormatException)) throw;
                    Error(mod, "Could not read mod.json: " + exception.Message);
                }
                // A Lua script mod has Scripts\main.lua. A native mod has dlls\main.dll or a DLL
                // named after the folder, and HasNative records the same result.
                bool script = System.IO.File.Exists(System.IO.Path.Combine(mod.Folder, "Scripts\\main.lua"));
                bool native = mod.HasNative = System.IO.File.Exists(System.IO.Path.Combine(mod.Folder, "dlls\\main.dll"))
                    || System.IO.File.Exists(System.IO.Path.Combine(mod.Folder, "dlls", mod.FolderName + ".dll"));
                mod.HasUe4ss = script || native;
                bool directPaks = PakFiles(mod, mod.Folder);
                bool nestedPaks = PakFiles(mod, System.IO.Path.Combine(mod.Folder, "Paks"));
                mod.HasPaks = directPaks || nestedPaks;
                // Precedence is hybrid (UE4SS files plus paks), then native, then lua, then pak,
                // then unknown. main.lua with main.dll and no paks is native; main.lua plus
                // Paks\a.pak is hybrid.
                mod.Type = mod.HasUe4ss && mod.HasPaks ? "hybrid" : native ? "native" : script ? "lua" : mod.HasPaks ? "pak" : "unknown";
                // The stricter folder rule applies only when UE4SS files exist, so a pak-only mod
                // may use a folder name with spaces.
                if (mod.HasUe4ss && !SafeUe4ssFolder(mod.FolderName)) Error(mod, IdComparer.Equals(mod.FolderName, "shared") ? SharedFolderError : Ue4ssFolderError);
                // A declared type never overrides detection. An unsupported or mismatched
                // declaration only produces a notice, and a missing one produces nothing.
                if (!string.IsNullOrEmpty(declaredType) && (!SupportedType(declaredType) || declaredType != mod.Type))
                    Notice(mod, "The type in mod.json does not match this package's files; using the detected " + mod.Type + " type.");
                if (mod.Type == "unknown") Error(mod, "No supported mod files were found. Expected Scripts/main.lua, dlls/main.dll, dlls/" + mod.FolderName + ".dll, or .pak files.");
                // This catches a folder named "ue4ss" or "dradato-launcher" that has no manifest,
                // since Metadata throws only for IDs written in mod.json.
                if (Builtin(mod.Id)) Error(mod, ReservedId(mod.Id));
            } catch (Exception exception) {
                // Expected I/O, access and path exceptions from anywhere in the inspection become
                // the mod's error. Any other exception type is rethrown.
                if (!(exception is System.IO.IOException || exception is UnauthorizedAccessException || exception is ArgumentException || exception is NotSupportedException || exception is System.Security.SecurityException)) throw;
                Error(mod, "Could not inspect this mod: " + exception.Message);
            }
            return mod;
        }

        /// <summary>
        /// A blank or missing root yields an empty list. A root that is a reparse point yields one
        /// placeholder entry carrying an error. Otherwise every immediate subdirectory becomes one
        /// ModInfo, in ordinal order ignoring case, so the scan order is stable. Files directly in
        /// the root are ignored.
        /// </summary>
        internal static System.Collections.Generic.List<ModInfo> Scan(string modsRoot)
        {
            var result = new System.Collections.Generic.List<ModInfo>();
            if (string.IsNullOrWhiteSpace(modsRoot) || !System.IO.Directory.Exists(modsRoot)) return result;
            string root = FullPath(modsRoot);
            if ((System.IO.File.GetAttributes(root) & System.IO.FileAttributes.ReparsePoint) != 0) {
                result.Add(new ModInfo { Id = "Invalid mod folder", Name = "Mod folder", Folder = root, FolderName = System.IO.Path.GetFileName(root), Error = "The mod folder is a link or junction. Choose a regular folder." });
                return result;
            }
            string[] folders = System.IO.Directory.GetDirectories(root);
            Array.Sort(folders, StringComparer.OrdinalIgnoreCase);
            foreach (string folder in folders) result.Add(ReadFolder(folder));
            return result;
        }

        /// <summary>
        /// Four numeric components, with missing ones as zero, plus the pre-release suffix. The
        /// suffix is "" when there is none; build metadata after '+' is not kept.
        /// </summary>
        private sealed class NumberVersion { public long[] Numbers; public string Suffix; }
        private static NumberVersion ParseVersion(string text)
        {
            if (string.IsNullOrWhiteSpace(text)) return null;
            var match = System.Text.RegularExpressions.Regex.Match(text.Trim(), @"^(?:UE4SS[_-]?)?[vV]?([0-9]+(?:\.[0-9]+){0,3})(?:-([0-9A-Za-z-]+(?:\.[0-9A-Za-z-]+)*))?(?:\+[0-9A-Za-z-]+(?:\.[0-9A-Za-z-]+)*)?$", System.Text.RegularExpressions.RegexOptions.IgnoreCase);
            if (!match.Success) return null;
            string[] parts = match.Groups[1].Value.Split('.');
            long[] numbers = new long[4];
            for (int index = 0; index < parts.Length; index++) {
                if (!long.TryParse(parts[index], out numbers[index])) return null;
            }
            return new NumberVersion { Numbers = numbers, Suffix = match.Groups[2].Value };
        }

        /// <summary>
        /// Orders pre-release suffixes. An empty suffix (a release) ranks above any pre-release.
        /// Identifiers are compared pairwise: two numeric ones by value, a numeric one below a
        /// non-numeric one, and two non-numeric ones ordinally ignoring case. When all shared
        /// identifiers are equal, the longer list ranks higher. E.g. "alpha" &lt; "alpha.1" &lt;
        /// "beta" &lt; "", and "2" &lt; "10".
        /// </summary>
        private static int CompareSuffix(string left, string right)
        {
            if (left.Length == 0) return right.Length == 0 ? 0 : 1;
            if (right.Length == 0) return -1;
            string[] a = left.Split('.'), b = right.Split('.');
            for (int index = 0; index < Math.Min(a.Length, b.Length); index++) {
                bool aNumber = System.Text.RegularExpressions.Regex.IsMatch(a[index], "^[0-9]+$");
                bool bNumber = System.Text.RegularExpressions.Regex.IsMatch(b[index], "^[0-9]+$");
                // Stripping leading zeros and comparing length first, then text, orders numbers of
                // any length without parsing. "007" equals "7", and "0" becomes "", which equals
                // another zero.
                string normalizedA = a[index].TrimStart('0'), normalizedB = b[index].TrimStart('0');
                int result = aNumber && bNumber
                    ? (normalizedA.Length == normalizedB.Length ? string.CompareOrdinal(normalizedA, normalizedB) : normalizedA.Length.CompareTo(normalizedB.Length))
                    : aNumber == bNumber ? StringComparer.OrdinalIgnoreCase.Compare(a[index], b[index]) : aNumber ? -1 : 1;
                if (result != 0) return result;
            }
            return a.Length.CompareTo(b.Length);
        }

        /// <summary>
        /// Matches a suffix of digits optionally followed by "-g" and hex digits, and outputs the
        /// leading number. "221" and "221-gab12" both give 221; "rc1" does not match.
        /// </summary>
        private static bool ExperimentalBuild(string suffix, out long number)
        {
            number = 0;
            var match = System.Text.RegularExpressions.Regex.Match(suffix, @"^(\d+)(?:-g[0-9a-f]+)?$", System.Text.RegularExpressions.RegexOptions.IgnoreCase);
            return match.Success && long.TryParse(match.Groups[1].Value, out number);
        }

        /// <summary>
        /// The value must parse. For the runtime ("ue4ss") a suffix that starts with a digit must
        /// also match ExperimentalBuild. "3.0.1-221-gab12" is valid in both modes; "3.0.1-221x" is
        /// valid only outside runtime mode; "3.0.1-beta" is valid in both.
        /// </summary>
        private static bool ValidVersion(string value, bool runtime)
        {
            NumberVersion parsed = ParseVersion(value);
            if (parsed == null) return false;
            long ignored;
            return !runtime || parsed.Suffix.Length == 0 || !char.IsDigit(parsed.Suffix[0]) || ExperimentalBuild(parsed.Suffix, out ignored);
        }

        /// <summary>
        /// Both strings must already pass ParseVersion; every caller validates them first. After
        /// the four numbers, runtime mode ranks a recognized experimental build number above any
        /// other suffix, including a plain release, and compares two such numbers numerically. So
        /// in runtime mode "3.0.1-221" &gt; "3.0.1", while without runtime mode "3.0.1-221" &lt;
        /// "3.0.1" under pre-release rules.
        /// </summary>
        private static int CompareVersion(string left, string right, bool runtime)
        {
            NumberVersion a = ParseVersion(left), b = ParseVersion(right);
            for (int index = 0; index < 4; index++) {
                int delta = a.Numbers[index].CompareTo(b.Numbers[index]);
                if (delta != 0) return delta;
            }
            if (runtime) {
                long aBuild, bBuild;
                bool aKnown = ExperimentalBuild(a.Suffix, out aBuild), bKnown = ExperimentalBuild(b.Suffix, out bBuild);
                if (aKnown && bKnown) return aBuild.CompareTo(bBuild);
                if (aKnown || bKnown) return aKnown ? 1 : -1;
            }
            return CompareSuffix(a.Suffix, b.Suffix);
        }

        /// <summary>
        /// Returns a sentence fragment without subject or final period, or null when valid.
        /// Metadata and EvaluateCore wrap it as "Dependency 'id' ... ." or "dependency 'id' ... .".
        /// The ID "ue4ss" switches every check to runtime rules, and min must not exceed max.
        /// </summary>
        private static string RequirementProblem(ModRequirement requirement)
        {
            if (requirement == null || !SafeId(requirement.Id)) return "has an invalid mod ID";
            bool runtime = IdComparer.Equals(requirement.Id, "ue4ss");
            if (!string.IsNullOrEmpty(requirement.Version) && (!string.IsNullOrEmpty(requirement.MinVersion) || !string.IsNullOrEmpty(requirement.MaxVersion)))
                return "must use either an exact version or a minimum/maximum range, not both";
            string[] values = new[] { requirement.Version, requirement.MinVersion, requirement.MaxVersion };
            string[] names = new[] { "exact", "minimum", "maximum" };
            for (int index = 0; index < values.Length; index++)
                if (!string.IsNullOrEmpty(values[index]) && !ValidVersion(values[index], runtime))
                    return "has an invalid " + names[index] + " version '" + values[index] + "'";
            if (!string.IsNullOrEmpty(requirement.MinVersion) && !string.IsNullOrEmpty(requirement.MaxVersion) &&
                CompareVersion(requirement.MinVersion, requirement.MaxVersion, runtime) > 0)
                return "has an inverted version range: minVersion must not exceed maxVersion";
            return null;
        }

        /// <summary>
        /// A requirement with no version constraints is met even when actual is null or unreadable.
        /// Otherwise actual must be valid under the same rules. The checks run in order: exact
        /// match, then minimum, then maximum. A failed UE4SS minimum whose suffix is an
        /// experimental build gets its own message. E.g. minVersion "3.0.1-300" with actual
        /// "3.0.1-221" yields "needs UE4SS experimental build 300 or newer".
        /// </summary>
        private static bool MeetsVersion(string actual, ModRequirement requirement, out string problem)
        {
            problem = RequirementProblem(requirement);
            if (problem != null) return false;
            bool exactRequired = !string.IsNullOrEmpty(requirement.Version);
            bool minimumRequired = !string.IsNullOrEmpty(requirement.MinVersion);
            bool maximumRequired = !string.IsNullOrEmpty(requirement.MaxVersion);
            if (!exactRequired && !minimumRequired && !maximumRequired) return true;
            bool runtime = IdComparer.Equals(requirement.Id, "ue4ss");
            if (!ValidVersion(actual, runtime)) { problem = "does not provide a readable version for its version requirement"; return false; }
            long minimumBuild;
            if (exactRequired && CompareVersion(actual, requirement.Version, runtime) != 0) problem = "needs exactly version " + requirement.Version + " (found " + actual + ")";
            else if (minimumRequired && CompareVersion(actual, requirement.MinVersion, runtime) < 0 &&
                runtime && ExperimentalBuild(ParseVersion(requirement.MinVersion).Suffix, out minimumBuild))
                problem = "needs UE4SS experimental build " + minimumBuild + " or newer (minimum " + requirement.MinVersion + "; found " + actual + ")";
            else if (minimumRequired && CompareVersion(actual, requirement.MinVersion, runtime) < 0) problem = "needs version " + requirement.MinVersion + " or newer (found " + actual + ")";
            else if (maximumRequired && CompareVersion(actual, requirement.MaxVersion, runtime) > 0) problem = "needs version " + requirement.MaxVersion + " or older (found " + actual + ")";
            return problem == null;
        }

        /// <summary>
        /// Checks schemaVersion 1 game constraints and returns a complete sentence, or null. A null
        /// game means the mod declares no game constraints. GameMetadata calls this while parsing,
        /// and EvaluateCore and CompatibilityWarning call it again on the stored ModGame.
        /// </summary>
        private static string GameProblem(ModGame game)
        {
            if (game == null) return null;
            long minimum = 0, maximum = 0;
            if (!BuildNumber(game.SteamAppId, out _)) return "game.steamAppId must be a positive whole-number string.";
            // The app ID must parse to exactly the one value named in the message; any other
            // positive number is refused.
            if (!ulong.TryParse(game.SteamAppId, out ulong appId) || appId != 1172710) return "This mod targets Steam app " + game.SteamAppId + ", not Dune: Awakening (1172710).";
            bool exact = game.SupportedBuilds != null && game.SupportedBuilds.Count > 0;
            bool minimumDeclared = !string.IsNullOrEmpty(game.MinBuild), maximumDeclared = !string.IsNullOrEmpty(game.MaxBuild);
            if (exact && (minimumDeclared || maximumDeclared)) return "Use either game.supportedBuilds or a minBuild/maxBuild range, not both.";
            if (minimumDeclared && !BuildNumber(game.MinBuild, out minimum)) return "game.minBuild must be a positive whole-number string.";
            if (maximumDeclared && !BuildNumber(game.MaxBuild, out maximum)) return "game.maxBuild must be a positive whole-number string.";
            // The range must not be inverted when both ends are present. A single bound is never
            // inverted.
            if (minimumDeclared && maximumDeclared && minimum > maximum) return "The game build range is inverted: minBuild must not exceed maxBuild.";
            if (exact) {
                foreach (string build in game.SupportedBuilds) {
                    long ignored;
                    if (!BuildNumber(build, out ignored)) return "Each game.supportedBuilds entry must be a positive whole-number string.";
                }
            }
            return null;
        }

        /// <summary>
        /// Store-specific checks, run both when parsing in EditionMetadata and again in
        /// EditionProblem on the stored objects. The steam edition needs the required app ID, valid
        /// build bounds in order and valid listed builds. The microsoft edition needs a valid
        /// packageName, four-part bounds in order and valid listed versions. The manual edition
        /// needs runtimeChecked set to true. Null lists count as empty.
        /// </summary>
        private static string EditionDeclarationProblem(ModEdition edition)
        {
            if (edition == null) return "An edition profile is missing.";
            long minimum = 0, maximum = 0;
            Version packageMinimum = null, packageMaximum = null;
            if (edition.Store == "steam") {
                long appId;
                if (!BuildNumber(edition.SteamAppId, out appId) || appId != 1172710)
                    return "The Steam edition requires steamAppId 1172710.";
                if (!string.IsNullOrEmpty(edition.MinBuild) && !BuildNumber(edition.MinBuild, out minimum))
                    return "The Steam minBuild must be a positive whole-number string.";
                if (!string.IsNullOrEmpty(edition.MaxBuild) && !BuildNumber(edition.MaxBuild, out maximum))
                    return "The Steam maxBuild must be a positive whole-number string.";
                // Valid builds are always positive, so a bound left at 0 means it was not declared
                // and the range check is skipped.
                if (minimum > 0 && maximum > 0 && minimum > maximum) return "The Steam build range is inverted.";
                foreach (var build in edition.SupportedBuilds ?? new System.Collections.Generic.List<string>()) {
                    long ignored;
                    if (!BuildNumber(build, out ignored)) return "The Steam supportedBuilds list contains an invalid build.";
                }
            } else if (edition.Store == "microsoft") {
                if (!PackageName(edition.PackageName)) return "The Microsoft edition requires a valid packageName.";
                if (!string.IsNullOrEmpty(edition.MinVersion) && !PackageVersion(edition.MinVersion, out packageMinimum))
                    return "The Microsoft minVersion must have four components from 0 through 65535.";
                if (!string.IsNullOrEmpty(edition.MaxVersion) && !PackageVersion(edition.MaxVersion, out packageMaximum))
                    return "The Microsoft maxVersion must have four components from 0 through 65535.";
                if (packageMinimum != null && packageMaximum != null && packageMinimum.CompareTo(packageMaximum) > 0)
                    return "The Microsoft package version range is inverted.";
                foreach (var build in edition.SupportedVersions ?? new System.Collections.Generic.List<string>()) {
                    Version ignored;
                    if (!PackageVersion(build, out ignored)) return "The Microsoft supportedVersions list contains an invalid package version.";
                }
            } else if (edition.Store == "manual") {
                if (!edition.RuntimeChecked) return "The manual edition requires explicit runtimeChecked: true author opt-in.";
            } else return "The edition store must be steam, microsoft or manual.";
            return null;
        }

        /// <summary>
        /// Returns a blocking problem, or null, and outputs the edition matching the installation's
        /// store. When no edition matches, selected stays null without a problem, and
        /// EditionWarning reports the edition as unlisted. A microsoft match must also match the
        /// installed package name, ignoring case.
        /// </summary>
        private static string EditionProblem(ModGame game, GameInstall installation, bool suppliedSteamBuild, out ModEdition selected)
        {
            selected = null;
            if (game == null || game.Editions == null || game.Editions.Count == 0 || game.Editions.Count > 3)
                return "schemaVersion 2 requires one to three game.editions profiles.";
            var stores = new System.Collections.Generic.HashSet<string>(StringComparer.OrdinalIgnoreCase);
            foreach (var edition in game.Editions) {
                string problem = EditionDeclarationProblem(edition);
                if (problem != null) return problem;
                if (!stores.Add(edition.Store)) return "Each game.editions store must be unique.";
            }
            // && binds tighter than ||, so this reads as "no supplied build and no Root, or no
            // Store". The synthetic installation that Evaluate builds from a valid build number
            // has no Root, and suppliedSteamBuild lets it through.
            if (installation == null || (!suppliedSteamBuild && string.IsNullOrEmpty(installation.Root) || string.IsNullOrEmpty(installation.Store)))
                return "Select an inspected game installation to validate this edition-aware mod.";
            foreach (var edition in game.Editions)
                if (IdComparer.Equals(edition.Store, installation.Store)) { selected = edition; break; }
            if (selected != null && selected.Store == "microsoft" && (!PackageName(installation.PackageName) || !IdComparer.Equals(selected.PackageName, installation.PackageName)))
                return "The installed Microsoft package identity does not match this mod's declared packageName.";
            return null;
        }

        /// <summary>
        /// Always advisory, never an error. A missing edition gives an unlisted warning, coded
        /// differently for manual installs. A manual edition always warns, because the author's
        /// claim is not a runtime test. A steam edition reuses BuildWarning. A microsoft edition
        /// compares the installed package version with the declared range and tested list.
        /// </summary>
        private static ModBuildWarning EditionWarning(ModInfo mod, ModEdition edition, GameInstall installation)
        {
            if (edition == null) return new ModBuildWarning { Code = installation.Store == "manual" ? "folder_version_unconfirmed" : "edition_unlisted", ModId = mod.Id, ModName = Label(mod), Store = installation.Store, VersionKind = "unverified", SupportedBuilds = new string[0], Message = Label(mod) + ": this PC edition is not listed in the mod's compatibility information." + AdvisoryScope };
            if (edition.Store == "manual") return new ModBuildWarning { Code = "manual_runtime_unconfirmed", ModId = mod.Id, ModName = Label(mod), Store = "manual", VersionKind = "unverified", SupportedBuilds = new string[0], Message = Label(mod) + ": the author declares support for manually selected game folders. This is not a launcher runtime test." + AdvisoryScope };
            if (edition.Store == "steam") {
                // BuildWarning reads only Game and the identity fields, so a temporary ModInfo
                // carrying the edition's constraints lets steam editions share the schemaVersion 1
                // logic. Its warning code is then renamed to the edition form.
                var steam = BuildWarning(new ModInfo { Id = mod.Id, Name = mod.Name, FolderName = mod.FolderName, Game = new ModGame { SupportedBuilds = edition.SupportedBuilds, MinBuild = edition.MinBuild, MaxBuild = edition.MaxBuild } }, installation.SteamBuild);
                if (steam != null && steam.Code == "game_build_unconfirmed") steam.Code = "edition_version_unconfirmed";
                // BuildWarning returns null when the edition declares no build constraints. An
                // unknown installed build still deserves a warning, so one is made here.
                if (steam == null && string.IsNullOrEmpty(installation.SteamBuild))
                    steam = new ModBuildWarning { Code = "folder_version_unconfirmed", ModId = mod.Id, ModName = Label(mod), Store = "steam", VersionKind = "steam-build", SupportedBuilds = new string[0], Message = Label(mod) + ": the installed Steam build is unavailable." + AdvisoryScope };
                return steam;
            }
            Version version, bound;
            bool readable = PackageVersion(installation.PackageVersion, out version);
            bool outside = readable && ((!string.IsNullOrEmpty(edition.MinVersion) && PackageVersion(edition.MinVersion, out bound) && version.CompareTo(bound) < 0)
                || (!string.IsNullOrEmpty(edition.MaxVersion) && PackageVersion(edition.MaxVersion, out bound) && version.CompareTo(bound) > 0));
            if (readable && !outside && (edition.SupportedVersions.Count == 0 || edition.SupportedVersions.Exists(v => { Version parsed; return PackageVersion(v, out parsed) && parsed.Equals(version); }))) return null;
            return new ModBuildWarning { Code = outside ? "game_version_outside_declared_range" : "edition_version_unconfirmed", ModId = mod.Id, ModName = Label(mod), Store = "microsoft", VersionKind = "package-version", InstalledBuild = readable ? installation.PackageVersion : null, SupportedBuilds = edition.SupportedVersions.ToArray(), Message = Label(mod) + (outside ? ": the Microsoft package version is outside the author's declared range." : readable ? ": this Microsoft package version is not in the author's tested list." : ": the installed Microsoft package version is unavailable or unreadable.") + AdvisoryScope };
        }

        /// <summary>
        /// Returns null when there is no game object or no build constraint at all. Otherwise the
        /// installed build is compared numerically. With minBuild "100" and maxBuild "200":
        /// installed "250" is outside the range and "150" gives no warning. With supportedBuilds
        /// ["150"], "151" is unconfirmed and "0150" matches. A missing or unreadable build gives an
        /// "unavailable" warning with InstalledBuild set to null.
        /// </summary>
        private static ModBuildWarning BuildWarning(ModInfo mod, string installedBuild)
        {
            long actual;
            var game = mod.Game;
            if (game == null) return null;
            bool minimumDeclared = !string.IsNullOrEmpty(game.MinBuild);
            bool maximumDeclared = !string.IsNullOrEmpty(game.MaxBuild);
            bool exactDeclared = game.SupportedBuilds.Count > 0;
            if (!minimumDeclared && !maximumDeclared && !exactDeclared) return null;
            bool readable = BuildNumber(installedBuild, out actual);
            bool outside = readable
                && ((minimumDeclared && BuildNumber(game.MinBuild, out long minimum) && actual < minimum)
                    || (maximumDeclared && BuildNumber(game.MaxBuild, out long maximum) && actual > maximum));
            if (readable && !outside && (!exactDeclared || game.SupportedBuilds.Exists(v => { long build; return BuildNumber(v, out build) && build == actual; }))) return null;
            return new ModBuildWarning {
                Code = outside ? "game_version_outside_declared_range" : "game_build_unconfirmed",
                ModId = mod.Id,
                ModName = Label(mod),
                InstalledBuild = readable ? installedBuild : null,
                SupportedBuilds = game.SupportedBuilds.ToArray(),
                Store = "steam",
                VersionKind = "steam-build",
                Message = Label(mod) + (outside ? ": the Steam build is outside the author's declared range." : readable ? ": this Steam build is not in the author's tested list." : ": the installed Steam build is unavailable.") + AdvisoryScope
            };
        }

        /// <summary>
        /// Returns the warning for one mod against one installation. It returns null when the mod
        /// already has an error or its declarations fail, because Evaluate reports those as errors
        /// instead. EditionProblem is called without a supplied build, so the installation needs a
        /// Root. schemaVersion 1 mods use the Steam build only for steam installs; any other store
        /// passes null, which warns as unavailable when constraints exist.
        /// </summary>
        internal static ModBuildWarning CompatibilityWarning(ModInfo mod, GameInstall installation)
        {
            if (mod == null || installation == null || !string.IsNullOrEmpty(mod.Error)) return null;
            if (mod.SchemaVersion == 2) {
                ModEdition edition;
                if (EditionProblem(mod.Game, installation, false, out edition) != null) return null;
                return EditionWarning(mod, edition, installation);
            }
            return GameProblem(mod.Game) != null ? null : BuildWarning(mod, installation.Store == "steam" ? installation.SteamBuild : null);
        }

        /// <summary>
        /// Maps each enabled mod's ID to its first index. Mods with invalid or reserved IDs are
        /// reported and left out. A later mod with a duplicate ID is reported and not mapped, so
        /// every reference resolves to the first copy in list order.
        /// </summary>
        private static System.Collections.Generic.Dictionary<string, int> Active(System.Collections.Generic.IList<ModInfo> mods, System.Collections.Generic.List<string> errors)
        {
            var active = new System.Collections.Generic.Dictionary<string, int>(IdComparer);
            for (int index = 0; index < mods.Count; index++) {
                var mod = mods[index];
                if (mod == null || !mod.Enabled) continue;
                if (!SafeId(mod.Id)) { AddError(errors, Label(mod) + ": the mod ID contains unsupported characters."); continue; }
                if (Builtin(mod.Id)) { AddError(errors, Label(mod) + ": " + ReservedId(mod.Id)); continue; }
                if (active.ContainsKey(mod.Id)) AddError(errors, "Two enabled mods use the ID '" + mod.Id + "'. Disable one copy or correct its mod.json ID.");
                else active.Add(mod.Id, index);
            }
            return active;
        }

        /// <summary>
        /// Builds an adjacency list where an edge from parent to child means the parent must load
        /// first. requires and loadAfter add an edge from the dependency to the mod, and loadBefore
        /// adds one from the mod to its target. Only IDs present in active create edges. Indexes
        /// are positions in mods, disabled entries included, which keeps Sort's bookkeeping
        /// aligned.
        /// </summary>
        private static System.Collections.Generic.List<int>[] Edges(System.Collections.Generic.IList<ModInfo> mods, System.Collections.Generic.Dictionary<string, int> active)
        {
            var edges = new System.Collections.Generic.List<int>[mods.Count];
            for (int index = 0; index < mods.Count; index++) edges[index] = new System.Collections.Generic.List<int>();
            for (int index = 0; index < mods.Count; index++) {
                var mod = mods[index];
                if (mod == null || !mod.Enabled) continue;
                var dependencies = new System.Collections.Generic.List<string>();
                if (mod.Requires != null) foreach (var requirement in mod.Requires) if (requirement != null) dependencies.Add(requirement.Id);
                if (mod.LoadAfter != null) dependencies.AddRange(mod.LoadAfter);
                foreach (string dependency in dependencies) {
                    int parent;
                    if (dependency != null && active.TryGetValue(dependency, out parent) && !edges[parent].Contains(index)) edges[parent].Add(index);
                }
                if (mod.LoadBefore != null) foreach (string target in mod.LoadBefore) {
                    int child;
                    if (target != null && active.TryGetValue(target, out child) && !edges[index].Contains(child)) edges[index].Add(child);
                }
                // Every native mod also gets an edge to every enabled pure-Lua mod, matching
                // UE4SS's native-first start. PhaseErrors reports explicit rules that contradict
                // these forced edges.
                if (IsNative(mod)) for (int other = 0; other < mods.Count; other++) {
                    if (mods[other] != null && mods[other].Enabled && IsPureLua(mods[other]) && !edges[index].Contains(other)) edges[index].Add(other);
                }
            }
            return edges;
        }

        /// <summary>
        /// IsNative is true for a native DLL or a native type. IsPureLua covers UE4SS mods with no
        /// native part, so a hybrid without a native DLL counts as pure Lua.
        /// </summary>
        private static bool IsNative(ModInfo mod) { return mod.HasNative || mod.Type == "native"; }
        private static bool IsPureLua(ModInfo mod) { return !IsNative(mod) && (mod.HasUe4ss || mod.Type == "lua" || mod.Type == "hybrid"); }

        /// <summary>
        /// Reports dependency and load rules that contradict the forced native-before-Lua edges: a
        /// native mod after a pure-Lua one, or a pure-Lua mod before a native one. Left alone,
        /// these would only show up as cycles, so they get a clearer message first. Sort throws on
        /// them before searching for cycles.
        /// </summary>
        private static System.Collections.Generic.List<string> PhaseErrors(System.Collections.Generic.IList<ModInfo> mods, System.Collections.Generic.Dictionary<string, int> active)
        {
            var errors = new System.Collections.Generic.List<string>();
            foreach (var mod in mods) {
                if (mod == null || !mod.Enabled) continue;
                var dependencies = new System.Collections.Generic.List<string>();
                if (mod.Requires != null) foreach (var requirement in mod.Requires) if (requirement != null) dependencies.Add(requirement.Id);
                if (mod.LoadAfter != null) dependencies.AddRange(mod.LoadAfter);
                foreach (string dependency in dependencies) {
                    int target;
                    if (IsNative(mod) && dependency != null && active.TryGetValue(dependency, out target) && IsPureLua(mods[target]))
                        AddError(errors, Label(mod) + " cannot load after " + Label(mods[target]) + ": UE4SS initializes native mods before Lua-only mods. Update this dependency or loadAfter rule.");
                }
                if (IsPureLua(mod) && mod.LoadBefore != null) foreach (string target in mod.LoadBefore) {
                    int other;
                    if (target != null && active.TryGetValue(target, out other) && IsNative(mods[other]))
                        AddError(errors, Label(mod) + " cannot load before " + Label(mods[other]) + ": UE4SS initializes native mods before Lua-only mods. Update this loadBefore rule.");
                }
            }
            return errors;
        }

        /// <summary>
        /// Depth-first colouring: 0 means unvisited, 1 means on the current path, 2 means finished.
        /// The colours persist across starting indexes, so each mod is fully explored once, and
        /// only the first cycle found is reported.
        /// </summary>
        private static string FindCycle(System.Collections.Generic.IList<ModInfo> mods, System.Collections.Generic.List<int>[] edges)
        {
            int[] color = new int[mods.Count];
            var trail = new System.Collections.Generic.List<int>();
            for (int index = 0; index < mods.Count; index++) {
                string cycle = Visit(index, mods, edges, color, trail);
                if (cycle != null) return cycle;
            }
            return null;
        }

        /// <summary>
        /// Reaching a mod coloured 1 means a back edge. The trail from that mod's first position to
        /// the end, plus the mod again, names the cycle, e.g. A -&gt; B -&gt; C -&gt; A. The trail
        /// entry is removed and the mod marked finished only after all its children are explored.
        /// </summary>
        private static string Visit(int index, System.Collections.Generic.IList<ModInfo> mods, System.Collections.Generic.List<int>[] edges, int[] color, System.Collections.Generic.List<int> trail)
        {
            if (color[index] == 2) return null;
            if (color[index] == 1) {
                var names = new System.Collections.Generic.List<string>();
                for (int position = trail.IndexOf(index); position < trail.Count; position++) names.Add(Label(mods[trail[position]]));
                names.Add(Label(mods[index]));
                return "Load-order cycle: " + string.Join(" -> ", names.ToArray()) + ". Update the dependency, loadAfter, or loadBefore rules.";
            }
            color[index] = 1;
            trail.Add(index);
            foreach (int child in edges[index]) {
                string cycle = Visit(child, mods, edges, color, trail);
                if (cycle != null) return cycle;
            }
            trail.RemoveAt(trail.Count - 1);
            color[index] = 2;
            return null;
        }

        /// <summary>
        /// Shorthand with no game build and a fixed launcher version of "2.1.7". Any
        /// dradato-launcher requirement is therefore checked against that value.
        /// </summary>
        internal static System.Collections.Generic.List<string> Validate(System.Collections.Generic.IList<ModInfo> ordered, string runtimeVersion)
        {
            return Validate(ordered, runtimeVersion, null, "2.1.7");
        }

        internal static System.Collections.Generic.List<string> Validate(System.Collections.Generic.IList<ModInfo> ordered, string runtimeVersion, string gameBuild, string launcherVersion)
        {
            return Evaluate(ordered, runtimeVersion, gameBuild, launcherVersion).Errors;
        }

        /// <summary>
        /// A game build that passes BuildNumber becomes a synthetic Steam installation, flagged so
        /// it needs no Root. Otherwise the installation is null, and every schemaVersion 2 mod
        /// fails EditionProblem with the request to select an inspected installation.
        /// </summary>
        internal static ModValidationResult Evaluate(System.Collections.Generic.IList<ModInfo> ordered, string runtimeVersion, string gameBuild, string launcherVersion)
        {
            long normalized;
            bool suppliedSteamBuild = BuildNumber(gameBuild, out normalized);
            var legacyInstallation = suppliedSteamBuild ? new GameInstall { Store = "steam", SteamBuild = gameBuild } : null;
            return EvaluateCore(ordered, runtimeVersion, gameBuild, launcherVersion, legacyInstallation, suppliedSteamBuild);
        }

        /// <summary>
        /// Schema 1 build checks get the Steam build only from a steam installation. Every other
        /// store passes null, so declared build constraints warn as unavailable.
        /// </summary>
        internal static ModValidationResult Evaluate(System.Collections.Generic.IList<ModInfo> ordered, GameInstall installation, string runtimeVersion, string launcherVersion)
        {
            return EvaluateCore(ordered, runtimeVersion, installation != null && installation.Store == "steam" ? installation.SteamBuild : null, launcherVersion, installation, false);
        }

        /// <summary>
        /// Checks enabled mods in the given order, so each "must load after/before" message
        /// compares positions in the caller's list. Warnings are collected only for mods with no
        /// game problem and no stored error. Cycle detection runs last over the full edge set,
        /// including the forced native-before-Lua edges.
        /// </summary>
        private static ModValidationResult EvaluateCore(System.Collections.Generic.IList<ModInfo> ordered, string runtimeVersion, string gameBuild, string launcherVersion, GameInstall installation, bool suppliedSteamBuild = false)
        {
            if (ordered == null) throw new ArgumentNullException("ordered");
            var result = new ModValidationResult();
            var errors = result.Errors;
            var active = Active(ordered, errors);
            foreach (string error in PhaseErrors(ordered, active)) AddError(errors, error);
            for (int index = 0; index < ordered.Count; index++) {
                var mod = ordered[index];
                if (mod == null || !mod.Enabled) continue;
                string label = Label(mod);
                if (mod.SchemaVersion != 1 && mod.SchemaVersion != 2)
                    AddError(errors, label + ": unsupported schemaVersion " + mod.SchemaVersion + ". This launcher supports schemaVersion 1 and 2.");
                if (!string.IsNullOrWhiteSpace(mod.Error)) AddError(errors, label + ": " + mod.Error);
                ModEdition edition = null;
                // Any schema other than 2 uses the schemaVersion 1 game check. For schema 2,
                // edition receives the matched profile used by EditionWarning.
                string gameProblem = mod.SchemaVersion == 2 ? EditionProblem(mod.Game, installation, suppliedSteamBuild, out edition) : GameProblem(mod.Game);
                if (gameProblem != null) AddError(errors, label + ": " + gameProblem);
                else if (string.IsNullOrWhiteSpace(mod.Error)) {
                    var compatibility = mod.SchemaVersion == 2 ? EditionWarning(mod, edition, installation) : BuildWarning(mod, gameBuild);
                    if (compatibility != null) result.BuildWarnings.Add(compatibility);
                }
                if (!SupportedType(mod.Type)) AddError(errors, label + ": this mod type is not supported.");
                if (!SafeId(mod.FolderName)) AddError(errors, label + ": the folder name cannot be used in the mod load order.");
                else if ((mod.HasUe4ss || mod.Type == "lua" || mod.Type == "native" || mod.Type == "hybrid") && !SafeUe4ssFolder(mod.FolderName)) AddError(errors, label + ": " + (IdComparer.Equals(mod.FolderName, "shared") ? SharedFolderError : Ue4ssFolderError));
                // Reports a native mod placed after any enabled pure-Lua mod, once per native mod
                // because of the break. The order [LuaA, NativeB] reports NativeB.
                if (IsNative(mod)) for (int other = 0; other < index; other++) {
                    if (ordered[other] != null && ordered[other].Enabled && IsPureLua(ordered[other])) {
                        AddError(errors, label + " is a native mod and loads before Lua-only mods. Use Sort to reflect the loader's order.");
                        break;
                    }
                }
                // Any mod that uses UE4SS needs a non-blank runtime version.
                if ((mod.HasUe4ss || mod.Type == "lua" || mod.Type == "native" || mod.Type == "hybrid") && string.IsNullOrWhiteSpace(runtimeVersion)) AddError(errors, label + " needs the UE4SS runtime. Add the supported runtime before launching.");
                if (mod.Requires != null) foreach (var requirement in mod.Requires) {
                    if (requirement == null || !SafeId(requirement.Id)) { AddError(errors, label + ": a dependency has an invalid mod ID."); continue; }
                    string requirementProblem = RequirementProblem(requirement);
                    if (requirementProblem != null) { AddError(errors, label + ": dependency '" + requirement.Id + "' " + requirementProblem + "."); continue; }
                    string actual = null;
                    // Built-in requirements take their version from the runtime or launcher
                    // arguments. When that version is missing, the requirement is an error only if
                    // it is mandatory.
                    if (Builtin(requirement.Id)) {
                        actual = IdComparer.Equals(requirement.Id, "ue4ss") ? runtimeVersion : launcherVersion;
                        if (string.IsNullOrWhiteSpace(actual)) { if (!requirement.Optional) AddError(errors, label + " requires " + (IdComparer.Equals(requirement.Id, "ue4ss") ? "UE4SS" : "BelvoTix") + ", which is not available."); continue; }
                    }
                    else {
                        int targetIndex;
                        if (!active.TryGetValue(requirement.Id, out targetIndex)) {
                            // An explicit optional dependency may be absent, but a disabled mandatory one remains an error.
                            if (!requirement.Optional) {
                                // Searches every mod, disabled ones included, to tell "disabled"
                                // apart from "not installed".
                                bool known = false; foreach (var candidate in ordered) if (candidate != null && IdComparer.Equals(candidate.Id, requirement.Id)) known = true;
                                AddError(errors, label + " requires '" + requirement.Id + "', which is " + (known ? "disabled" : "not installed") + ".");
                            }
                            continue;
                        }
                        // The target's declared version, possibly empty. MeetsVersion fails that
                        // only when the requirement has version constraints.
                        actual = ordered[targetIndex].Version;
                        // A dependency at or after this mod's position, including a mod that
                        // requires itself, is out of order.
                        if (targetIndex >= index) AddError(errors, label + " must load after " + Label(ordered[targetIndex]) + ". Use Sort to arrange the load order.");
                    }
                    string versionProblem;
                    if (!MeetsVersion(actual, requirement, out versionProblem)) AddError(errors, label + " requires '" + requirement.Id + "', which " + versionProblem + ".");
                }
                if (mod.LoadAfter != null) foreach (string target in mod.LoadAfter) {
                    if (!SafeId(target)) { AddError(errors, label + ": loadAfter contains an invalid mod ID."); continue; }
                    int parent;
                    if (active.TryGetValue(target, out parent) && parent >= index) AddError(errors, label + " must load after " + Label(ordered[parent]) + ". Use Sort to arrange the load order.");
                }
                if (mod.LoadBefore != null) foreach (string target in mod.LoadBefore) {
                    if (!SafeId(target)) { AddError(errors, label + ": loadBefore contains an invalid mod ID."); continue; }
                    if (Builtin(target)) { AddError(errors, label + " cannot load before the built-in '" + target + "'. Remove this loadBefore rule."); continue; }
                    int child;
                    // A loadBefore target at or before this mod's position is out of order.
                    if (active.TryGetValue(target, out child) && child <= index) AddError(errors, label + " must load before " + Label(ordered[child]) + ". Use Sort to arrange the load order.");
                }
                if (mod.Conflicts != null) foreach (string target in mod.Conflicts) {
                    if (!SafeId(target)) { AddError(errors, label + ": conflicts contains an invalid mod ID."); continue; }
                    // Conflicting with a built-in matters only when that built-in's version was
                    // supplied.
                    if ((IdComparer.Equals(target, "ue4ss") && !string.IsNullOrWhiteSpace(runtimeVersion)) ||
                        (IdComparer.Equals(target, "dradato-launcher") && !string.IsNullOrWhiteSpace(launcherVersion)))
                        AddError(errors, label + " conflicts with the built-in '" + target + "'. Disable this mod.");
                    int conflict;
                    if (active.TryGetValue(target, out conflict)) AddError(errors, label + " conflicts with " + Label(ordered[conflict]) + ". Disable one of these mods.");
                }
            }
            // The graph includes every enabled mod, so a cycle is reported even when the
            // positional checks above already flagged some of its pairs.
            string cycle = FindCycle(ordered, Edges(ordered, active));
            if (cycle != null) AddError(errors, cycle);
            return result;
        }

        /// <summary>
        /// Looks for a launchable subset of the enabled mods. Each mod is first evaluated alone
        /// with its valid non-built-in requirements, load rules and non-built-in conflicts removed.
        /// Those that still fail are skipped with their first error. The survivors are then pruned
        /// repeatedly and sorted. It returns null when nothing remains, sorting fails or the final
        /// Evaluate still reports errors, and skipped explains each removal.
        /// </summary>
        internal static System.Collections.Generic.List<ModInfo> ReducedSelection(System.Collections.Generic.IList<ModInfo> ordered, GameInstall installation, string runtimeVersion, string launcherVersion, out System.Collections.Generic.List<string> skipped)
        {
            if (ordered == null) throw new ArgumentNullException("ordered");
            skipped = new System.Collections.Generic.List<string>();
            var candidates = new System.Collections.Generic.List<ModInfo>();
            foreach (var source in ordered) {
                if (source == null || !source.Enabled) continue;
                var candidate = source.Copy();
                var standalone = candidate.Copy();
                // Invalid requirements are kept so they still fail the single-mod check. Built-in
                // ones are kept so missing runtime or launcher versions are still caught.
                standalone.Requires.RemoveAll(r => r != null && RequirementProblem(r) == null && !Builtin(r.Id));
                standalone.LoadBefore.Clear(); standalone.LoadAfter.Clear();
                standalone.Conflicts.RemoveAll(id => !Builtin(id));
                var singleErrors = Evaluate(new System.Collections.Generic.List<ModInfo> { standalone }, installation, runtimeVersion, launcherVersion).Errors;
                // A mod that is incompatible in isolation is not a reducible dependency.
                if (singleErrors.Count > 0) skipped.Add(singleErrors[0]);
                else candidates.Add(candidate);
            }
            bool removed;
            // Repeats until a pass removes nothing, because dropping one mod can break another. If
            // A requires B, B requires C and C is missing, B goes in the first pass and A in the
            // second.
            do {
                removed = false;
                var byId = new System.Collections.Generic.Dictionary<string, System.Collections.Generic.List<ModInfo>>(IdComparer);
                foreach (var candidate in candidates) {
                    System.Collections.Generic.List<ModInfo> matches;
                    if (!byId.TryGetValue(candidate.Id, out matches)) byId.Add(candidate.Id, matches = new System.Collections.Generic.List<ModInfo>());
                    matches.Add(candidate);
                }
                var unsupported = new System.Collections.Generic.List<ModInfo>();
                foreach (var candidate in candidates) foreach (var requirement in candidate.Requires) {
                    if (requirement.Optional || Builtin(requirement.Id)) continue;
                    System.Collections.Generic.List<ModInfo> matches;
                    string problem;
                    if (!byId.TryGetValue(requirement.Id, out matches)) problem = "is unavailable in this launch selection";
                    else if (matches.Count != 1 || MeetsVersion(matches[0].Version, requirement, out problem)) continue;
                    skipped.Add(Label(candidate) + " requires '" + requirement.Id + "', which " + problem + ".");
                    // The break records only the first unmet requirement of a candidate, so it is
                    // listed once.
                    unsupported.Add(candidate); break;
                }
                foreach (var candidate in unsupported) { candidates.Remove(candidate); removed = true; }
            } while (removed);
            if (candidates.Count == 0) return null;
            // Sort throws InvalidOperationException for ID, phase or cycle problems, which here
            // means no reduced selection.
            try { candidates = Sort(candidates); } catch (InvalidOperationException) { return null; }
            return Evaluate(candidates, installation, runtimeVersion, launcherVersion).Errors.Count == 0 ? candidates : null;
        }

        /// <summary>
        /// A topological sort that, at every step, takes the lowest-index mod whose parents are all
        /// placed, so the existing order survives wherever the rules allow. Disabled mods have no
        /// edges and keep their relative places. For [A, B, C] with A loadAfter C, B goes first,
        /// then C, then A, giving [B, C, A]. ID, phase and cycle problems throw
        /// InvalidOperationException first.
        /// </summary>
        internal static System.Collections.Generic.List<ModInfo> Sort(System.Collections.Generic.IList<ModInfo> ordered)
        {
            if (ordered == null) throw new ArgumentNullException("ordered");
            var errors = new System.Collections.Generic.List<string>();
            var active = Active(ordered, errors);
            foreach (var error in PhaseErrors(ordered, active)) AddError(errors, error);
            if (errors.Count > 0) throw new InvalidOperationException(string.Join(Environment.NewLine, errors.ToArray()));
            var edges = Edges(ordered, active);
            string cycle = FindCycle(ordered, edges);
            if (cycle != null) throw new InvalidOperationException(cycle);
            int[] remainingParents = new int[ordered.Count];
            // Counts each mod's incoming edges; a mod becomes ready when its count reaches zero.
            foreach (var children in edges) foreach (int child in children) remainingParents[child]++;
            var result = new System.Collections.Generic.List<ModInfo>();
            bool[] used = new bool[ordered.Count];
            while (result.Count < ordered.Count) {
                int chosen = -1;
                for (int index = 0; index < ordered.Count; index++) if (!used[index] && remainingParents[index] == 0) { chosen = index; break; }
                // FindCycle has already ruled out cycles, so this is reached only if that check
                // and this loop disagree.
                if (chosen < 0) throw new InvalidOperationException("The load order contains a dependency cycle.");
                used[chosen] = true;
                result.Add(ordered[chosen]);
                foreach (int child in edges[chosen]) remainingParents[child]--;
            }
            return result;
        }
    }
}
