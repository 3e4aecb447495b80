/*
 * Parses Steam KeyValues text into nested case-insensitive dictionaries, whose values are either
 * strings or further dictionaries. Parse starts one top-level section that ends at the end of the
 * text. The private Section loops over key/value pairs, calling Next to skip white space and
 * comments and Quoted to read each token, and recurses at every '{'. Everything shares one
 * position counter passed by ref, which always points at the next unread character. The public
 * Section and Text overloads are lookups that tolerate null, so chained lookups give null instead
 * of throwing.
 */
using System;
using System.Collections.Generic;
using System.Text;

namespace BelvoTix
{
    /// <summary>
    /// Reads Steam's KeyValues text (appmanifest_*.acf, libraryfolders.vdf): quoted keys, each
    /// followed by a quoted value or a braced section. Keys ignore case; // starts a comment.
    /// Malformed text throws FormatException.
    /// </summary>
    internal static class Vdf
    {
        internal static Dictionary<string, object> Parse(string text)
        {
            int at = 0;
            return Section(text, ref at, false);
        }

        /// <summary>
        /// Gives null when map is null, when the key is missing, or when the key holds a string
        /// rather than a section; so Section(Section(m, "a"), "b") is null, not an exception, as
        /// soon as any link is missing.
        /// </summary>
        internal static Dictionary<string, object> Section(Dictionary<string, object> map, string name)
        {
            object value;
            return map != null && map.TryGetValue(name, out value) ? value as Dictionary<string, object> : null;
        }

        /// <summary>
        /// Gives null when the key holds a section, so a path that should be a value cannot be read
        /// by mistake from a braced block.
        /// </summary>
        internal static string Text(Dictionary<string, object> map, string key)
        {
            object value;
            return map != null && map.TryGetValue(key, out value) ? value as string : null;
        }

        /// <summary>
        /// nested decides how the loop may end: a nested section must end at '}' and the top level
        /// must end at the end of the text. Each mismatch throws FormatException.
        /// </summary>
        private static Dictionary<string, object> Section(string text, ref int at, bool nested)
        {
            // Assignment through the indexer means a repeated key, in any letter case, keeps the
            // value seen last.
            Dictionary<string, object> map = new Dictionary<string, object>(StringComparer.OrdinalIgnoreCase);
            while (true)
            {
                char next = Next(text, ref at);
                if (next == '\0')
                {
                    if (nested) throw new FormatException("A KeyValues section is not closed.");
                    return map;
                }
                if (next == '}')
                {
                    if (!nested) throw new FormatException("A KeyValues section closes twice.");
                    // Steps past the closing brace so the caller's next Next call starts after it.
                    at++;
                    return map;
                }
                // A key must be quoted. A quoted key that is the last token also fails here,
                // because Next then gives '\0' and Quoted finds no opening quote.
                string key = Quoted(text, ref at);
                next = Next(text, ref at);
                // The position moves past '{' before recursing so the inner loop starts on the
                // section's first key.
                if (next == '{') { at++; map[key] = Section(text, ref at, true); }
                else map[key] = Quoted(text, ref at);
            }
        }

        /// <summary>
        /// Skips white space and comments; gives the next character, or '\0' at the end.
        /// </summary>
        private static char Next(string text, ref int at)
        {
            while (at < text.Length)
            {
                // A // comment runs up to the newline, which the loop leaves in place and then
                // skips as white space on its next pass.
                if (char.IsWhiteSpace(text[at])) at++;
                else if (text[at] == '/' && at + 1 < text.Length && text[at + 1] == '/')
                    while (at < text.Length && text[at] != '\n') at++;
                else return text[at];
            }
            return '\0';
        }

        private static string Quoted(string text, ref int at)
        {
            // Called with the position on the opening quote; the loop below starts one character
            // after it.
            if (at >= text.Length || text[at] != '"') throw new FormatException("KeyValues text expects a quoted token.");
            StringBuilder value = new StringBuilder();
            for (at++; at < text.Length; at++)
            {
                char c = text[at];
                // Steps past the closing quote so the caller continues after the token.
                if (c == '"') { at++; return value.ToString(); }
                // Only \n and \t are translated; any other escaped character is kept as is, so \\
                // gives \ and \" gives a quote inside the value. A backslash at the very end is
                // kept literally, and the loop then ends without a closing quote and throws.
                if (c == '\\' && at + 1 < text.Length)
                {
                    c = text[++at];
                    value.Append(c == 'n' ? '\n' : c == 't' ? '\t' : c);
                }
                else value.Append(c);
            }
            throw new FormatException("A KeyValues token is not closed.");
        }
    }
}
