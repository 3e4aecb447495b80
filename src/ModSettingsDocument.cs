/*
 * Loads a mod's editable settings and writes edited values back, using either a mod.settings.json
 * definition that points at an INI or JSON file, or @-prefixed comment annotations in INI files.
 * Discover chooses the source, New reads and decodes the file, Field builds each setting from its
 * attributes, and BindIni locates each INI key's line, prefix and suffix. Value checks every value
 * against its setting. Save revalidates the values, confirms the files on disk still match the
 * bytes read at load, rebuilds the text and swaps it in through a temporary file and a backup.
 * After that it refreshes Original, Lines and Json.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using System.Web.Script.Serialization;

namespace BelvoTix
{
    internal sealed class ModSettingsDocument
    {
        /// <summary>
        /// Size cap in bytes (1 MiB) for every file read and for the bytes Save writes; it is also
        /// the serializer's maximum JSON length.
        /// </summary>
        internal const int Limit = 1024 * 1024;
        /// <summary>
        /// Folder and Relative are passed back through Under before saving so that Path can be
        /// checked to still resolve to the same place. DefinitionPath is set only for documents
        /// built from mod.settings.json.
        /// </summary>
        internal string Path, DefinitionPath, Format, Folder, Relative;
        /// <summary>
        /// Bytes as read at load. Save compares the files on disk against these to detect outside
        /// edits, and after a successful save Original becomes the bytes just written.
        /// </summary>
        internal byte[] Original, DefinitionOriginal;
        /// <summary>
        /// INI text after CRLF is turned into LF and one trailing newline is removed;
        /// ModSetting.Line indexes into this array.
        /// </summary>
        internal string[] Lines;
        /// <summary>
        /// Eol is CRLF if any CRLF appears in the file, otherwise LF. Bom and FinalNewline let Save
        /// reproduce the original framing of the bytes.
        /// </summary>
        internal string Eol;
        internal bool Bom, FinalNewline;
        /// <summary>
        /// Parsed root object, set only for the json format.
        /// </summary>
        internal Dictionary<string, object> Json;
        internal List<ModSetting> Fields = new List<ModSetting>();
        /// <summary>
        /// Each entry holds 2 to 8 setting ids and the largest product their values may reach
        /// together.
        /// </summary>
        internal List<Tuple<string[], decimal>> ProductLimits = new List<Tuple<string[], decimal>>();
        internal static readonly CultureInfo Invariant = CultureInfo.InvariantCulture;
        /// <summary>
        /// Fixed choice list given to every keybind setting, replacing any choices that were
        /// declared.
        /// </summary>
        static readonly string[] Keys = "A,B,C,D,E,F,G,H,I,J,K,L,M,N,O,P,Q,R,S,T,U,V,W,X,Y,Z,F1,F2,F3,F4,F5,F6,F7,F8,F9,F10,F11,F12,Zero,One,Two,Three,Four,Five,Six,Seven,Eight,Nine,SpaceBar,PageUp,PageDown,End,Home,Left,Up,Right,Down,Insert,Delete,LeftShift,RightShift,LeftControl,RightControl,LeftAlt,RightAlt".Split(',');

        /// <summary>
        /// A fresh serializer each call, limited to Limit characters and a nesting depth of 32.
        /// </summary>
        static JavaScriptSerializer Serializer()
        {
            return new JavaScriptSerializer { MaxJsonLength = Limit, RecursionLimit = 32 };
        }

        /// <summary>
        /// A missing key gives the fallback. A present null converts to an empty string, not to the
        /// fallback.
        /// </summary>
        static string Text(IDictionary<string, object> data, string key, string fallback)
        {
            object value;
            return data.TryGetValue(key, out value) ? Convert.ToString(value, Invariant) : fallback;
        }

        /// <summary>
        /// A missing key gives the fallback, but a present value that does not parse throws. Only a
        /// leading sign and a decimal point are allowed, so "1e3", "1,000" or padded text like " 5"
        /// are rejected.
        /// </summary>
        static decimal Number(IDictionary<string, object> data, string key, decimal fallback)
        {
            object value;
            decimal result;
            if (!data.TryGetValue(key, out value))
                return fallback;
            if (!decimal.TryParse(Convert.ToString(value, Invariant), NumberStyles.AllowLeadingSign | NumberStyles.AllowDecimalPoint, Invariant, out result))
                throw new FormatException("Invalid numeric setting: " + key);
            return result;
        }

        /// <summary>
        /// The size is checked before reading, from FileInfo, and again on the bytes, because the
        /// file can grow between the two steps.
        /// </summary>
        static byte[] Read(string path)
        {
            if (new FileInfo(path).Length > Limit)
                throw new IOException("The settings file exceeds 1 MiB.");
            byte[] data = File.ReadAllBytes(path);
            if (data.Length > Limit)
                throw new IOException("The settings file exceeds 1 MiB.");
            return data;
        }

        /// <summary>
        /// Returns the full path of relative inside folder, or throws. It rejects an empty, rooted
        /// or colon-containing path, and any segment that is empty, "." or "..", ends in a dot or
        /// space, or holds control characters. It also rejects reparse points on the root, on its
        /// ancestors and on every existing segment. Example: "cfg/game.ini" under C:\Mods\X gives
        /// C:\Mods\X\cfg\game.ini, while "../x.ini" fails the segment check.
        /// </summary>
        internal static string Under(string folder, string relative)
        {
            if (string.IsNullOrWhiteSpace(relative) || System.IO.Path.IsPathRooted(relative) || relative.IndexOf(':') >= 0)
                throw new IOException("Settings must be inside this mod's folder.");
            // Trailing separators are trimmed so the final prefix check builds root plus exactly
            // one separator.
            string root = System.IO.Path.GetFullPath(folder).TrimEnd('\\', '/');
            string[] parts = relative.Replace('/', '\\').Split('\\');
            if (parts.Any(x => x.Length == 0 || x == "." || x == ".." || x.EndsWith(".", StringComparison.Ordinal) || x.EndsWith(" ", StringComparison.Ordinal) || x.Any(char.IsControl)))
                throw new IOException("Unsupported settings path.");
            // Walks upward until GetDirectoryName returns null at the drive root.
            for (string walk = root; !string.IsNullOrEmpty(walk); walk = System.IO.Path.GetDirectoryName(walk))
                if ((Directory.Exists(walk) || File.Exists(walk)) && (File.GetAttributes(walk) & FileAttributes.ReparsePoint) != 0)
                    throw new IOException("Linked settings files and folders are not supported.");
            string full = root;
            // The first item is root itself; the segments are then appended one at a time so each
            // existing level is checked for a link.
            foreach (string part in new[] { root }.Concat(parts))
            {
                full = part == root ? root : System.IO.Path.Combine(full, part);
                if ((File.Exists(full) || Directory.Exists(full)) && (File.GetAttributes(full) & FileAttributes.ReparsePoint) != 0)
                    throw new IOException("Linked settings files and folders are not supported.");
            }
            full = System.IO.Path.GetFullPath(full);
            // The case-insensitive prefix check requires the result to lie strictly below root;
            // root itself fails.
            if (!full.StartsWith(root + System.IO.Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase))
                throw new IOException("Settings path leaves the mod folder.");
            return full;
        }

        /// <summary>
        /// Priority order: an existing mod.settings.json always wins, then mod.ini if it has
        /// annotated fields, then the single other top-level *.ini that has any. Returns null when
        /// nothing qualifies. Example: if mod.ini has no annotations while a.ini and b.ini both do,
        /// the method throws instead of picking one.
        /// </summary>
        internal static ModSettingsDocument Discover(ModInfo mod)
        {
            string definition = Under(mod.Folder, "mod.settings.json");
            if (File.Exists(definition))
                return Declared(mod.Folder, definition);
            string main = Under(mod.Folder, "mod.ini");
            if (File.Exists(main))
            {
                ModSettingsDocument doc = Annotated(main);
                if (doc.Fields.Count > 0)
                    return doc;
            }
            List<ModSettingsDocument> candidates = new List<ModSettingsDocument>();
            // Only the mod folder itself is searched, in ordinal case-insensitive order. Each file
            // name passes through Under again, so the link and name checks apply to it too.
            foreach (string file in Directory.GetFiles(mod.Folder, "*.ini").OrderBy(x => x, StringComparer.OrdinalIgnoreCase))
            {
                // mod.ini was already tried above.
                if (String.Equals(file, main, StringComparison.OrdinalIgnoreCase))
                    continue;
                ModSettingsDocument doc = Annotated(Under(mod.Folder, System.IO.Path.GetFileName(file)));
                if (doc.Fields.Count > 0)
                    candidates.Add(doc);
            }
            if (candidates.Count > 1)
                throw new FormatException("Several annotated settings files are available. The mod author can select one with mod.settings.json.");
            return candidates.Count == 1 ? candidates[0] : null;
        }

        /// <summary>
        /// Returns the settings file path named by mod.settings.json, relative to the folder and
        /// with forward slashes changed to the platform separator, or null when there is no
        /// definition. It runs the same schema, extension and Under checks as Declared without
        /// reading the settings file.
        /// </summary>
        internal static string DeclaredFile(string folder)
        {
            string definition = Under(folder, "mod.settings.json");
            if (!File.Exists(definition))
                return null;
            // The strict decoder throws on invalid UTF-8. GetString keeps a byte order mark as
            // U+FEFF, so it is trimmed before parsing.
            Dictionary<string, object> root = Serializer().DeserializeObject(new UTF8Encoding(false, true).GetString(Read(definition)).TrimStart('\uFEFF')) as Dictionary<string, object>;
            // schemaVersion must equal 1 exactly; a missing value defaults to 0 and fails.
            if (root == null || Number(root, "schemaVersion", 0M) != 1M)
                throw new FormatException("Unsupported mod.settings.json schema.");
            string file = Text(root, "file", "mod.ini");
            if (!new[] { ".ini", ".cfg", ".json" }.Contains(System.IO.Path.GetExtension(file).ToLowerInvariant()))
                throw new FormatException("Unsupported settings file extension.");
            // The result is discarded; the call is made only for the exceptions it can raise.
            Under(folder, file);
            return file.Replace('/', System.IO.Path.DirectorySeparatorChar);
        }

        /// <summary>
        /// Reads the file, records whether it starts with the UTF-8 byte order mark, and decodes
        /// the rest strictly. Example for INI: "a=1\r\nb=2\r\n" gives Eol CRLF, FinalNewline true
        /// and Lines ["a=1","b=2"].
        /// </summary>
        static ModSettingsDocument New(string path, string format)
        {
            ModSettingsDocument doc = new ModSettingsDocument { Path = path, Format = format, Original = Read(path), Folder = System.IO.Path.GetDirectoryName(path), Relative = System.IO.Path.GetFileName(path) };
            doc.Bom = doc.Original.Length >= 3 && doc.Original[0] == 239 && doc.Original[1] == 187 && doc.Original[2] == 191;
            string text = new UTF8Encoding(false, true).GetString(doc.Original, doc.Bom ? 3 : 0, doc.Original.Length - (doc.Bom ? 3 : 0));
            if (format == "json")
            {
                doc.Json = Serializer().DeserializeObject(text) as Dictionary<string, object>;
                if (doc.Json == null)
                    throw new FormatException("Settings JSON must contain an object.");
            }
            else
            {
                // A single CRLF anywhere selects CRLF for every line that Save writes back.
                doc.Eol = text.Contains("\r\n") ? "\r\n" : "\n";
                doc.FinalNewline = text.EndsWith("\n", StringComparison.Ordinal);
                text = text.Replace("\r\n", "\n");
                // Only one trailing newline is dropped, so "a\n\n" becomes the lines ["a",""].
                if (doc.FinalNewline) text = text.Substring(0, text.Length - 1);
                doc.Lines = text.Split('\n');
            }
            return doc;
        }

        /// <summary>
        /// Builds a setting from a JSON field object or from collected INI annotations. The
        /// defaults are: a label made from the key with underscores turned into spaces, a group
        /// equal to the section or "General", apply "restart", range ±1000000 (0 to 1 for booleans)
        /// and step 1.
        /// </summary>
        static ModSetting Field(IDictionary<string, object> data, string section, string key)
        {
            string type = Text(data, "type", "");
            if (!new[] { "integer", "number", "boolean", "string", "keybind", "enum" }.Contains(type))
                throw new FormatException("Unsupported setting type: " + type);
            ModSetting field = new ModSetting
            {
                Section = section,
                Key = key,
                Id = section + "/" + key,
                Type = type,
                Label = Text(data, "label", key.Replace('_', ' ')),
                Description = Text(data, "description", ""),
                Group = Text(data, "group", section.Length == 0 ? "General" : section),
                Apply = Text(data, "apply", "restart"),
                Min = Number(data, "min", type == "boolean" ? 0M : -1000000M),
                Max = Number(data, "max", type == "boolean" ? 1M : 1000000M),
                Step = Number(data, "step", 1M)
            };
            if (field.Label.Length == 0 || field.Label.Length > 160 || field.Description.Length > 1024 || field.Group.Length > 160 || field.Id.Length > 256)
                throw new FormatException("Setting text exceeds its supported length.");
            // Example: min 0, max 10, step 0.5 passes, while step 0 or min 5 with max 2 throws.
            // Explicit bounds may reach ±1000000000.
            if (field.Step <= 0 || field.Min > field.Max || field.Min < -1000000000M || field.Max > 1000000000M)
                throw new FormatException("Invalid setting range: " + field.Label);
            // A nonzero remainder modulo 1 means the number has a fraction.
            if (type == "integer" && (field.Step % 1M != 0 || field.Min % 1M != 0 || field.Max % 1M != 0))
                throw new FormatException("Integer setting requires whole-number bounds and step.");
            // Rounding to six places changes 0.1234567, so that value is rejected.
            if ((type == "number" || type == "integer") && new[] { field.Min, field.Max, field.Step }.Any(x => Decimal.Round(x, 6) != x))
                throw new FormatException("Numeric settings support up to six decimal places.");
            object choices;
            // JSON arrays arrive as object[]. An INI @choices list arrives as string[], which the
            // as-cast accepts through array covariance.
            if (data.TryGetValue("choices", out choices))
            {
                object[] values = choices as object[];
                if (values == null || values.Length == 0 || values.Length > 128 || values.Any(x => !(x is string)))
                    throw new FormatException("Invalid setting choices.");
                field.Choices = values.Cast<string>().ToArray();
            }
            // Keybind overrides any declared choices.
            if (type == "keybind")
                field.Choices = Keys;
            // Choices on a string setting also restrict its values, because Value checks Choices
            // for every non-numeric, non-boolean type.
            if (type == "enum" && field.Choices == null)
                throw new FormatException("Enum setting needs choices.");
            return field;
        }

        /// <summary>
        /// Converts a raw value to the stored form for its type: bool, decimal or string. It throws
        /// a FormatException naming the label when the value does not fit.
        /// </summary>
        static object Value(ModSetting field, object raw)
        {
            if (field.Type == "boolean")
            {
                if (raw is bool) return raw;
                // Accepts "true", "false", "1" or "0", ignoring case and surrounding spaces.
                switch (Convert.ToString(raw, Invariant).Trim().ToLowerInvariant())
                {
                    case "true": case "1": return true;
                    case "false": case "0": return false;
                    default: throw new FormatException("Expected on or off: " + field.Label);
                }
            }
            if (field.Type == "integer" || field.Type == "number")
            {
                decimal value;
                // The step is counted from Min: with min 1 and step 2, the values 1, 3 and 5 pass,
                // but 4 fails because (4 - 1) % 2 is 1. Integer settings also reject any fraction.
                if (!decimal.TryParse(Convert.ToString(raw, Invariant), NumberStyles.AllowLeadingSign | NumberStyles.AllowDecimalPoint, Invariant, out value) || value < field.Min || value > field.Max || (value - field.Min) % field.Step != 0 || field.Type == "integer" && value % 1M != 0)
                    throw new FormatException("Value is outside the allowed range or step: " + field.Label);
                return value;
            }
            string text = Convert.ToString(raw, Invariant);
            // CR, LF and NUL are rejected so a value cannot split or break an INI line.
            if (text.Length > 1024 || text.IndexOfAny(new[] { '\r', '\n', '\0' }) >= 0)
                throw new FormatException("Invalid setting text: " + field.Label);
            if (field.Choices != null && !field.Choices.Contains(text))
                throw new FormatException("Unsupported choice: " + field.Label);
            return text;
        }

        /// <summary>
        /// Splits the text after '=' at the first '#' or ';' that lies outside quotes; a backslash
        /// inside quotes skips the next character. Whitespace before the comment goes into the
        /// suffix, so value + suffix always equals rhs. Example: "\"a;b\"  ; note" gives the value
        /// "\"a;b\"" and the suffix "  ; note".
        /// </summary>
        static void SplitValue(string rhs, out string value, out string suffix)
        {
            bool quoted = false, escape = false;
            char quote = '\0';
            int comment = rhs.Length;
            for (int i = 0; i < rhs.Length; i++)
            {
                char ch = rhs[i];
                if (quoted)
                {
                    if (escape)
                        escape = false;
                    else if (ch == '\\')
                        escape = true;
                    else if (ch == quote)
                        quoted = false;
                }
                else if (ch == '"' || ch == '\'')
                {
                    quoted = true;
                    quote = ch;
                }
                else if (ch == '#' || ch == ';')
                {
                    comment = i;
                    break;
                }
            }
            string valueAndSpace = rhs.Substring(0, comment);
            value = valueAndSpace.TrimEnd();
            suffix = valueAndSpace.Substring(value.Length) + rhs.Substring(comment);
        }

        /// <summary>
        /// Walks the INI lines while tracking the current section. With declared set, it binds only
        /// those ids and ignores annotations. Otherwise, annotation lines just above a key,
        /// including a "type", define that key's setting. For each bound key it records the line
        /// index, prefix, suffix, quote and parsed value that Save needs to rewrite the line.
        /// </summary>
        static List<ModSetting> BindIni(ModSettingsDocument doc, Dictionary<string, ModSetting> declared, bool annotations)
        {
            string section = "";
            Dictionary<string, object> pending = new Dictionary<string, object>();
            HashSet<string> found = new HashSet<string>();
            List<ModSetting> settings = new List<ModSetting>();
            for (int lineNo = 0; lineNo < doc.Lines.Length; lineNo++)
            {
                string line = doc.Lines[lineNo];
                // Matches lines such as "; @type integer" and captures the name and the trimmed
                // rest. When annotations is false, these lines fall through to the comment skip
                // below.
                Match annotation = Regex.Match(line, @"^\s*[;#]\s*@([\w_-]+)\s*(.*?)\s*$");
                if (annotation.Success && annotations)
                {
                    if (pending.ContainsKey(annotation.Groups[1].Value))
                        throw new FormatException("Repeated settings annotation.");
                    // "@choices Low, Medium, High" gives the list Field expects, as in JSON.
                    pending.Add(annotation.Groups[1].Value, annotation.Groups[1].Value == "choices"
                        ? (object)annotation.Groups[2].Value.Split(',').Select(x => x.Trim()).ToArray() : annotation.Groups[2].Value);
                    continue;
                }
                // Blank and comment lines keep pending, so blank lines may sit between annotations
                // and their key.
                if (Regex.IsMatch(line, @"^\s*(?:[;#]|$)"))
                    continue;
                // A heading sets the section (trimmed) and drops annotations gathered before it.
                Match heading = Regex.Match(line, @"^\s*\[([^\]]+)\]\s*(?:[;#].*)?$");
                if (heading.Success)
                {
                    section = heading.Groups[1].Value.Trim();
                    pending.Clear();
                    continue;
                }
                // Group 1 keeps the indentation, key, '=' and spacing verbatim as Prefix; group 3
                // is the rest of the line.
                Match assignment = Regex.Match(line, @"^(\s*([\w.-]+)\s*=\s*)(.*)$");
                if (!assignment.Success)
                {
                    pending.Clear();
                    continue;
                }
                string key = assignment.Groups[2].Value, id = section + "/" + key;
                ModSetting field = null;
                if (declared != null) declared.TryGetValue(id, out field);
                else if (pending.ContainsKey("type")) field = Field(pending, section, key);
                // Cleared after every assignment, so annotations apply to one key only.
                pending.Clear();
                if (field == null)
                    continue;
                // The same section and key appearing twice throws, even when the section heading
                // is repeated later in the file.
                if (!found.Add(id))
                    throw new FormatException("Duplicate configured INI key: " + id);
                string value, suffix;
                SplitValue(assignment.Groups[3].Value, out value, out suffix);
                field.Line = lineNo;
                field.Prefix = assignment.Groups[1].Value;
                field.Suffix = suffix;
                // Matching outer quotes are removed only for string settings, and Save restores
                // the same quote character. Escapes inside the quotes are kept as written.
                if (field.Type == "string" && value.Length >= 2 && (value[0] == '"' || value[0] == '\'') && value[value.Length - 1] == value[0])
                {
                    field.Quote = value[0];
                    value = value.Substring(1, value.Length - 2);
                }
                // Recorded for every type, but Save uses it only for booleans.
                field.BooleanDigits = value == "1" || value == "0";
                field.Value = Value(field, value);
                settings.Add(field);
            }
            // found blocks repeats, so equal counts mean every declared setting was bound exactly
            // once.
            if (declared != null && settings.Count != declared.Count)
                throw new FormatException("A declared setting is missing from its configuration file.");
            if (settings.Count > 128)
                throw new FormatException("A mod may expose at most 128 settings.");
            return settings;
        }

        /// <summary>
        /// Files over 64 KiB give a document with no fields and no loaded content, which Discover
        /// then skips.
        /// </summary>
        internal static ModSettingsDocument Annotated(string path)
        {
            ModSettingsDocument doc = New(path, "ini");
            if (doc.Original.Length > 65536)
                return new ModSettingsDocument { Path = path, Format = "ini" };
            doc.Fields = BindIni(doc, null, true);
            return doc;
        }

        /// <summary>
        /// Parses the definition, loads the named file in the declared format, builds the declared
        /// settings and product constraints, and binds the current values from the INI lines or
        /// JSON objects.
        /// </summary>
        static ModSettingsDocument Declared(string folder, string definition)
        {
            byte[] definitionData = Read(definition);
            Dictionary<string, object> root = Serializer().DeserializeObject(new UTF8Encoding(false, true).GetString(definitionData).TrimStart('\uFEFF')) as Dictionary<string, object>;
            if (root == null || Number(root, "schemaVersion", 0M) != 1M)
                throw new FormatException("Unsupported mod.settings.json schema.");
            string format = Text(root, "format", "ini"), file = Text(root, "file", "mod.ini");
            if (format != "ini" && format != "json")
                throw new FormatException("Settings format must be ini or json.");
            if (!new[] { ".ini", ".cfg", ".json" }.Contains(System.IO.Path.GetExtension(file).ToLowerInvariant()))
                throw new FormatException("Unsupported settings file extension.");
            ModSettingsDocument doc = New(Under(folder, file), format);
            doc.DefinitionPath = definition; doc.DefinitionOriginal = definitionData;
            // New set Folder to the file's own directory and Relative to its bare name. Resetting
            // them to the mod folder and the declared path lets Save's Under(Folder, Relative)
            // rebuild Path when the file sits in a subfolder.
            doc.Folder = folder; doc.Relative = file;
            object rawFields;
            object[] fields = root.TryGetValue("fields", out rawFields) ? rawFields as object[] : null;
            if (fields == null || fields.Length == 0 || fields.Length > 128)
                throw new FormatException("Declare 1 to 128 settings fields.");
            Dictionary<string, ModSetting> definitions = new Dictionary<string, ModSetting>();
            foreach (object raw in fields)
            {
                Dictionary<string, object> item = raw as Dictionary<string, object>;
                if (item == null)
                    throw new FormatException("Invalid settings field.");
                string section = Text(item, "section", ""), key = Text(item, "key", "");
                // Keys use the same characters as the INI assignment pattern. A section without
                // '/' makes the first '/' in an Id always separate section from key.
                if (!Regex.IsMatch(key, @"^[\w.-]+$") || section.Contains("/"))
                    throw new FormatException("Invalid settings key.");
                ModSetting field = Field(item, section, key);
                // A repeated section and key pair makes Dictionary.Add throw an ArgumentException.
                definitions.Add(field.Id, field);
            }
            object rawConstraints;
            if (root.TryGetValue("constraints", out rawConstraints))
            {
                object[] constraints = rawConstraints as object[];
                if (constraints == null || constraints.Length > 32)
                    throw new FormatException("Invalid settings constraints.");
                foreach (object raw in constraints)
                {
                    Dictionary<string, object> item = raw as Dictionary<string, object>;
                    object rawKeys;
                    if (item == null || !item.TryGetValue("keys", out rawKeys) || !(rawKeys is object[]))
                        throw new FormatException("Invalid settings constraint keys.");
                    // Keys are setting ids in "section/key" form; between 2 and 8 are allowed, and
                    // all must be declared.
                    string[] keys = ((object[])rawKeys).Select(x => Convert.ToString(x, Invariant)).ToArray();
                    if (keys.Length < 2 || keys.Length > 8 || keys.Any(x => !definitions.ContainsKey(x)))
                        throw new FormatException("Unknown setting in product constraint.");
                    // Example: keys ["/a","/b"] with maxProduct 10 let Save accept 2 × 4 = 8 but
                    // reject 3 × 4 = 12.
                    decimal limit = Number(item, "maxProduct", 0M);
                    if (limit <= 0)
                        throw new FormatException("Invalid product limit.");
                    doc.ProductLimits.Add(Tuple.Create(keys, limit));
                }
            }
            if (format == "ini")
            {
                doc.Fields = BindIni(doc, definitions, false);
            }
            else
            {
                // A JSON section is a dotted path of nested objects, and the key must already
                // exist in the innermost one.
                foreach (ModSetting field in definitions.Values)
                {
                    Dictionary<string, object> container = JsonContainer(doc.Json, field.Section);
                    object value;
                    if (!container.TryGetValue(field.Key, out value))
                        throw new FormatException("Declared JSON setting is missing: " + field.Id);
                    field.Value = Value(field, value);
                    doc.Fields.Add(field);
                }
            }
            return doc;
        }

        /// <summary>
        /// Follows the dot-separated section through nested objects. An empty section returns root,
        /// and empty parts are dropped, so "a..b" acts like "a.b".
        /// </summary>
        static Dictionary<string, object> JsonContainer(Dictionary<string, object> root, string section)
        {
            Dictionary<string, object> current = root;
            foreach (string part in section.Split(new[] { '.' }, StringSplitOptions.RemoveEmptyEntries))
            {
                object child;
                if (!current.TryGetValue(part, out child) || !(child is Dictionary<string, object>))
                    throw new FormatException("JSON settings section is missing: " + section);
                current = (Dictionary<string, object>)child;
            }
            return current;
        }

        /// <summary>
        /// Current values keyed by Id, in the form Value produced.
        /// </summary>
        internal Dictionary<string, object> Values()
        {
            return Fields.ToDictionary(x => x.Id, x => x.Value);
        }

        internal void Save(Dictionary<string, object> candidate)
        {
            // The candidate must hold exactly the loaded ids and no others.
            if (candidate.Count != Fields.Count || Fields.Any(f => !candidate.ContainsKey(f.Id)))
                throw new FormatException("Settings fields changed. Reopen the panel.");
            // Every value is validated before any file is touched.
            Dictionary<string, object> values = Fields.ToDictionary(f => f.Id, f => Value(f, candidate[f.Id]));
            foreach (Tuple<string[], decimal> limit in ProductLimits)
            {
                decimal product = 1M;
                foreach (string key in limit.Item1)
                    product *= Convert.ToDecimal(values[key], Invariant);
                if (product > limit.Item2)
                    throw new FormatException("The combined multiplier exceeds " + limit.Item2.ToString(Invariant) + ". Reduce the overall or individual multiplier.");
            }
            // Both paths are resolved again so a link added since load, or a moved path, stops the
            // save.
            if (!String.Equals(Under(Folder, Relative), Path, StringComparison.OrdinalIgnoreCase))
                throw new IOException("Settings path changed.");
            if (DefinitionPath != null) Under(Folder, "mod.settings.json");
            // Byte-for-byte comparison with the load-time copies catches any outside edit to the
            // settings file or the definition.
            if (!Read(Path).SequenceEqual(Original) || DefinitionPath != null && !Read(DefinitionPath).SequenceEqual(DefinitionOriginal))
                throw new IOException("Settings changed outside the launcher. Close and reopen this settings panel before saving.");
            string text;
            if (Format == "ini")
            {
                // Edits go to a copy, so Lines stays intact if the save fails.
                string[] updated = (string[])Lines.Clone();
                foreach (ModSetting field in Fields)
                {
                    object value = values[field.Id];
                    // Unchanged values keep their original text; for example 1.50 equals 1.5 as a
                    // decimal, so "1.50" is not rewritten.
                    if (Equals(value, field.Value))
                        continue;
                    // Booleans keep the file's style: a line that read "1" or "0" gets digits, and
                    // any other gets "true" or "false".
                    string representation = field.Type == "boolean" ? ((bool)value ? (field.BooleanDigits ? "1" : "true") : (field.BooleanDigits ? "0" : "false")) : Convert.ToString(value, Invariant);
                    if (field.Type == "string")
                    {
                        // These characters would be read as a comment or a quote by SplitValue on
                        // the next load.
                        if (representation.IndexOfAny(new[] { ';', '#', '"', '\'' }) >= 0)
                            throw new FormatException("INI text cannot contain comment or quote characters: " + field.Label);
                        // Unquoted, outer spaces would be read back as part of the prefix or suffix.
                        if (field.Quote == 0 && representation.Trim() != representation)
                            throw new FormatException("Unquoted INI text cannot start or end with spaces: " + field.Label);
                        if (field.Quote != 0) representation = field.Quote + representation + field.Quote;
                    }
                    // Each edit replaces one line with one line, so the Line indexes stay valid.
                    updated[field.Line] = field.Prefix + representation + field.Suffix;
                }
                text = String.Join(Eol, updated) + (FinalNewline ? Eol : "");
            }
            else
            {
                // A round trip through the serializer gives a deep copy, so Json is untouched on
                // failure. Every field is written, and the output is compact text ending in LF.
                Dictionary<string, object> edited = Serializer().DeserializeObject(Serializer().Serialize(Json)) as Dictionary<string, object>;
                foreach (ModSetting field in Fields)
                    JsonContainer(edited, field.Section)[field.Key] = values[field.Id];
                text = Serializer().Serialize(edited) + "\n";
            }
            byte[] encoded = new UTF8Encoding(false, true).GetBytes(text);
            // The byte order mark is restored only if the file had one.
            byte[] data = Bom ? new byte[] { 239, 187, 191 }.Concat(encoded).ToArray() : encoded;
            if (data.Length > Limit) throw new IOException("Settings exceed the supported file size.");
            // Identical bytes mean there is nothing to write.
            if (data.SequenceEqual(Original)) return;
            string temporary = Path + ".dradato.tmp", backup = Path + ".dradato.bak";
            // A leftover temporary file from an interrupted save blocks saving until it is
            // removed.
            if (File.Exists(temporary) || Directory.Exists(temporary))
                throw new IOException("An unfinished settings write needs review: " + temporary);
            // An existing regular backup file is overwritten by File.Replace; a link or a
            // directory there stops the save.
            if ((File.Exists(backup) && (File.GetAttributes(backup) & FileAttributes.ReparsePoint) != 0) || Directory.Exists(backup))
                throw new IOException("Settings backup path is not a regular file.");
            bool committed = false;
            try
            {
                // CreateNew fails if the temporary file appears after the check above. Flush(true)
                // pushes the data to disk before the replace.
                using (FileStream output = new FileStream(temporary, FileMode.CreateNew, FileAccess.Write, FileShare.None))
                {
                    output.Write(data, 0, data.Length);
                    output.Flush(true);
                }
                // All paths are checked again after the write; the results are discarded.
                Under(Folder, Relative); Under(Folder, Relative + ".dradato.tmp"); Under(Folder, Relative + ".dradato.bak");
                if (DefinitionPath != null) Under(Folder, "mod.settings.json");
                // The temporary file and both originals are compared once more just before
                // replacing.
                if (!Read(temporary).SequenceEqual(data) || !Read(Path).SequenceEqual(Original) || DefinitionPath != null && !Read(DefinitionPath).SequenceEqual(DefinitionOriginal))
                    throw new IOException("Settings changed while saving. No settings were replaced.");
                // Moves the temporary file over Path and keeps the previous file as the backup;
                // metadata errors are ignored.
                File.Replace(temporary, Path, backup, true);
                // The temporary file no longer exists after Replace, so the finally block deletes
                // it only on an earlier failure.
                committed = true;
                // On a mismatch, Original is left unchanged, so any later Save refuses until the
                // panel is reopened.
                if (!File.ReadAllBytes(Path).SequenceEqual(data))
                    throw new IOException("Settings verification failed. The previous file is retained in the backup.");
                // State is updated to match the written file, so the next Save compares against
                // it.
                Original = data;
                foreach (ModSetting field in Fields) field.Value = values[field.Id];
                if (Format == "ini")
                {
                    // Uses the same normalization as New, keeping Lines consistent with the file.
                    string normalized = text.Replace("\r\n", "\n");
                    if (FinalNewline) normalized = normalized.Substring(0, normalized.Length - 1);
                    Lines = normalized.Split('\n');
                }
                else
                {
                    Json = Serializer().DeserializeObject(text) as Dictionary<string, object>;
                }
            }
            finally
            {
                if (!committed && File.Exists(temporary)) File.Delete(temporary);
            }
        }
    }
}
