/*
 * Parses a Nexus manager link with the nxm scheme into mod and file ids, plus an optional download
 * key with its expiry and user id; any deviation from the expected form throws.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text.RegularExpressions;

namespace BelvoTix
{
    internal sealed class NexusLink
    {
        internal int ModId, FileId;
        internal long UserId, Expires;
        internal string Key;
        /// <summary>
        /// Each failed check throws a NexusException with a message meant for the user.
        /// </summary>
        internal static NexusLink Parse(string text)
        {
            Uri uri;
            // Requires the nxm scheme, the one expected host, no user info, no explicit port and
            // no fragment; control characters and text over 8192 characters are refused before the
            // URI is parsed.
            if (text == null || text.Length > 8192 || text.Any(Char.IsControl) || !Uri.TryCreate(text, UriKind.Absolute, out uri)
                || uri.Scheme != "nxm" || uri.Host != "duneawakening" || uri.UserInfo.Length != 0 || !uri.IsDefaultPort
                || uri.Fragment.Length != 0)
                throw new NexusException("Choose a Nexus manager link for Dune: Awakening.");
            // Ids must be positive and have no leading zeros; TryParse then rejects values beyond
            // Int32, e.g. 3000000000.
            Match route = Regex.Match(uri.AbsolutePath, @"^/mods/([1-9][0-9]*)/files/([1-9][0-9]*)$");
            int mod, file;
            if (!route.Success || !Int32.TryParse(route.Groups[1].Value, out mod) || !Int32.TryParse(route.Groups[2].Value, out file))
                throw new NexusException("The Nexus manager link has an invalid mod or file ID.");
            Dictionary<string, string> parameters = new Dictionary<string, string>(StringComparer.Ordinal);
            // Empty pairs, as from "&&", are skipped; every other pair needs '=' after a non-empty
            // key, and keys may not repeat.
            foreach (string pair in uri.Query.TrimStart('?').Split('&'))
            {
                if (pair.Length == 0) continue;
                int separator = pair.IndexOf('=');
                if (separator <= 0) throw new NexusException("The Nexus manager link is incomplete.");
                string key = Uri.UnescapeDataString(pair.Substring(0, separator));
                string value = Uri.UnescapeDataString(pair.Substring(separator + 1));
                if (parameters.ContainsKey(key) || value.Any(Char.IsControl) || value.Length > 2048)
                    throw new NexusException("The Nexus manager link contains invalid or repeated fields.");
                parameters.Add(key, value);
            }
            NexusLink link = new NexusLink { ModId = mod, FileId = file };
            string token;
            // With a key present, expires and user_id are required as plain digits, user_id must
            // be above zero and expires must lie in the future; without a key, neither field may
            // appear.
            if (parameters.TryGetValue("key", out token))
            {
                string expiry, user;
                if (token.Length == 0 || token.Length > 1024 || !parameters.TryGetValue("expires", out expiry) ||
                    !Int64.TryParse(expiry, NumberStyles.None, CultureInfo.InvariantCulture, out link.Expires) ||
                    !parameters.TryGetValue("user_id", out user) || !Int64.TryParse(user, NumberStyles.None, CultureInfo.InvariantCulture, out link.UserId) || link.UserId <= 0)
                    throw new NexusException("The Nexus download link is incomplete. Start the download again on Nexus.");
                if (link.Expires <= UnixNow()) throw new NexusException("The Nexus download link expired. Start the download again on Nexus.");
                link.Key = token;
            }
            else if (parameters.ContainsKey("expires") || parameters.ContainsKey("user_id"))
                throw new NexusException("The Nexus download link is missing its authorization. Start it again on Nexus.");
            return link;
        }
        /// <summary>
        /// Unix time in whole seconds, on the same scale as the expires field.
        /// </summary>
        internal static long UnixNow() { return (long)(DateTime.UtcNow - new DateTime(1970, 1, 1)).TotalSeconds; }
    }
}
