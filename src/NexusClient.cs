/*
 * Talks to the Nexus Mods v1 API for one account and downloads mod archives from it. Every API
 * call goes through Read, which applies a deadline, a body size cap, a Retry-After block after
 * HTTP 429 and JSON parsing. The static helpers then pull typed fields out of the parsed
 * dictionaries. An update runs Validate to set User, Files to get a mod's listing and Resolve to
 * find a newer file. Download then gets an address from DownloadLink, streams the archive through
 * vetted redirects and confirms it with VerifyArchive. DownloadLink and VerifyArchive throw until
 * Validate has set User.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using System.Web.Script.Serialization;

namespace BelvoTix {
    internal sealed class NexusClient : IDisposable {
        internal const string ApiRoot = "https://api.nexusmods.com/v1/";
        /// <summary>
        /// Byte cap checked against both the declared Content-Length and the running count of
        /// received bytes.
        /// </summary>
        internal const long MaxDownload = 4294967296;
        private readonly HttpClient api;
        private readonly HttpClient transfer;
        /// <summary>
        /// UTC instant before which Read refuses requests. It is set only when a response has
        /// status 429.
        /// </summary>
        private DateTime blockedUntil;
        internal NexusUser User;
        /// <summary>
        /// Listings per mod ID with the UTC time they were fetched, reused by Files for five
        /// minutes.
        /// </summary>
        private readonly Dictionary<int, Tuple<DateTime, NexusListing>> cache = new Dictionary<int, Tuple<DateTime, NexusListing>>();

        /// <summary>
        /// A malformed key is rejected before any client is built. The transfer client has no
        /// overall timeout, because Download applies its own header and per-read idle deadlines, so
        /// a large archive is not cut off by total time.
        /// </summary>
        internal NexusClient(string key, HttpMessageHandler apiHandler = null, HttpMessageHandler transferHandler = null) {
            NexusAccountStore.Validate(key);
            api = new HttpClient(apiHandler ?? Handler());
            api.Timeout = TimeSpan.FromSeconds(25);
            api.DefaultRequestHeaders.Add("apikey", key);
            api.DefaultRequestHeaders.Add("Application-Name", "BelvoTix Launcher");
            api.DefaultRequestHeaders.Add("Application-Version", "2.1.7");
            api.DefaultRequestHeaders.UserAgent.ParseAdd("BelvoTixLauncher/2.1.7");
            transfer = new HttpClient(transferHandler ?? Handler());
            transfer.Timeout = Timeout.InfiniteTimeSpan;
            transfer.DefaultRequestHeaders.UserAgent.ParseAdd("BelvoTixLauncher/2.1.7");
        }

        /// <summary>
        /// Redirects are not followed automatically, so Download can vet every hop with
        /// NexusDownloadUri. An API redirect ends up as a non-success status in Read.
        /// </summary>
        private static HttpMessageHandler Handler() {
            return new HttpClientHandler {
                AllowAutoRedirect = false,
                UseCookies = false,
                UseDefaultCredentials = false,
                AutomaticDecompression = DecompressionMethods.GZip | DecompressionMethods.Deflate
            };
        }

        internal static Dictionary<string, object> Object(object value) {
            return value as Dictionary<string, object> ?? throw new NexusException("Nexus returned incomplete information. Try again later.", false);
        }

        internal static string Text(Dictionary<string, object> data, string field) {
            object value;
            return data.TryGetValue(field, out value) && value is string ? (string)value : "";
        }

        internal static long Number(Dictionary<string, object> data, string field) {
            object value;
            long parsed;
            // NumberStyles.None accepts plain digits only. A missing field, a bool, a negative
            // number, a decimal such as 5.0 or any text therefore yields 0 rather than an error.
            if (!data.TryGetValue(field, out value) || value is bool || !long.TryParse(Convert.ToString(value, CultureInfo.InvariantCulture), NumberStyles.None, CultureInfo.InvariantCulture, out parsed))
                return 0;
            return parsed;
        }

        internal static int Id(Dictionary<string, object> data, string field) {
            long value = Number(data, field);
            // Number maps bad input to 0, so the lower bound also rejects absent or unreadable
            // IDs.
            if (value <= 0 || value > int.MaxValue) throw new NexusException("Nexus returned an invalid file identity.", false);
            return (int)value;
        }

        internal static object[] ArrayOf(Dictionary<string, object> data, string field) {
            object value;
            if (!data.TryGetValue(field, out value) || !(value is object[])) throw new NexusException("Nexus returned an incomplete file listing.", false);
            return (object[])value;
        }

        /// <summary>
        /// The second constructor argument is true for 401, 403 and 429 and false for every other
        /// status.
        /// </summary>
        private static NexusException HttpError(HttpResponseMessage response) {
            switch (response.StatusCode) {
                case HttpStatusCode.Unauthorized: return new NexusException("Your Nexus connection expired or was revoked. Connect again.", true);
                case HttpStatusCode.Forbidden: return new NexusException("Nexus did not authorize this request. Free accounts must start downloads on the Nexus website using the connected account.", true);
                case HttpStatusCode.NotFound: return new NexusException("This Nexus mod or file is unavailable. Open its Nexus page for details.", false);
                case HttpStatusCode.Gone: return new NexusException("The Nexus download link expired. Start the download again on Nexus.", false);
                default:
                    if ((int)response.StatusCode == 429) return new NexusException("Nexus's request limit has been reached. Wait for your account limit to reset before trying again.", true);
                    return new NexusException("Nexus could not complete the request (HTTP " + (int)response.StatusCode + "). Try again later.", false);
            }
        }

        internal async Task<object> Read(string relative, CancellationToken cancel) {
            // The relative part is appended to ApiRoot, so leading slashes, colons and ".." are
            // refused to keep requests under that root.
            if (relative.StartsWith("/", StringComparison.Ordinal) || relative.Contains(":") || relative.Contains(".."))
                throw new NexusException("Unsupported Nexus API request.", false);
            // After a 429, calls fail here without contacting the server until blockedUntil
            // passes.
            if (DateTime.UtcNow < blockedUntil)
                throw new NexusException("Nexus asked this connection to wait. Try again after its request limit resets.", true);
            try {
                using (CancellationTokenSource deadline = CancellationTokenSource.CreateLinkedTokenSource(cancel)) {
                    // This 25-second deadline, linked to the caller's token, covers the headers
                    // and the whole body read.
                    deadline.CancelAfter(TimeSpan.FromSeconds(25));
                    using (HttpResponseMessage response = await api.GetAsync(ApiRoot + relative, HttpCompletionOption.ResponseHeadersRead, deadline.Token).ConfigureAwait(false)) {
                        if ((int)response.StatusCode == 429)
                            blockedUntil = response.Headers.RetryAfter == null ? DateTime.UtcNow.AddMinutes(1) : (response.Headers.RetryAfter.Date.HasValue ? response.Headers.RetryAfter.Date.Value.UtcDateTime : DateTime.UtcNow.Add(response.Headers.RetryAfter.Delta ?? TimeSpan.FromMinutes(1)));
                        if (!response.IsSuccessStatusCode) throw HttpError(response);
                        using (Stream source = await response.Content.ReadAsStreamAsync().ConfigureAwait(false)) {
                            using (MemoryStream memory = new MemoryStream()) {
                                byte[] buffer = new byte[32768];
                                int read;
                                // The body is aborted as soon as it would pass 8388608 bytes,
                                // which matches the serializer's MaxJsonLength.
                                while ((read = await source.ReadAsync(buffer, 0, buffer.Length, deadline.Token).ConfigureAwait(false)) != 0) {
                                    if (memory.Length + read > 8388608) throw new NexusException("The Nexus response is too large.", false);
                                    memory.Write(buffer, 0, read);
                                }
                                try {
                                    // The strict UTF-8 decoder throws on invalid bytes with an
                                    // exception derived from ArgumentException, so bad bytes and
                                    // malformed JSON end in the same message.
                                    return new JavaScriptSerializer { MaxJsonLength = 8388608, RecursionLimit = 32 }.DeserializeObject(new UTF8Encoding(false, true).GetString(memory.ToArray()));
                                } catch (ArgumentException) { throw new NexusException("Nexus returned unreadable information. Try again later.", false); }
                            }
                        }
                    }
                }
            } catch (HttpRequestException) {
                throw new NexusException("Could not reach Nexus Mods. Check your connection and try again.", false);
            } catch (TaskCanceledException) when (!cancel.IsCancellationRequested) {
                throw new NexusException("Nexus did not respond in time. Try again later.", false);
            }
        }

        internal async Task<NexusUser> Validate(CancellationToken cancel) {
            Dictionary<string, object> data = Object(await Read("users/validate.json", cancel).ConfigureAwait(false));
            object premium;
            // Premium is true only for a JSON true; a missing field or the string "true" counts as
            // a free account.
            User = new NexusUser { Id = Number(data, "user_id"), Name = Text(data, "name"), Premium = data.TryGetValue("is_premium", out premium) && premium is bool && (bool)premium };
            if (User.Id <= 0 || User.Name.Length == 0) throw new NexusException("Nexus did not identify the connected account.", false);
            return User;
        }

        /// <summary>
        /// Both arrays must be present, every file and edge needs a positive ID, and a file ID
        /// repeated in "files" throws. The count limits are checked only after everything is
        /// parsed.
        /// </summary>
        internal static NexusListing ParseListing(object value) {
            Dictionary<string, object> root = Object(value);
            NexusListing listing = new NexusListing();
            HashSet<int> seen = new HashSet<int>();
            foreach (object raw in ArrayOf(root, "files")) {
                Dictionary<string, object> file = Object(raw);
                int id = Id(file, "file_id");
                if (!seen.Add(id)) throw new NexusException("Nexus returned repeated file identities.", false);
                listing.Files.Add(new NexusFile { Id = id, Category = (int)Number(file, "category_id"), Name = Text(file, "name"), Version = Text(file, "version"), FileName = Text(file, "file_name") });
            }
            foreach (object raw in ArrayOf(root, "file_updates")) {
                Dictionary<string, object> edge = Object(raw);
                listing.Updates.Add(new NexusEdge { Old = Id(edge, "old_file_id"), New = Id(edge, "new_file_id") });
            }
            if (listing.Files.Count > 10000 || listing.Updates.Count > 20000) throw new NexusException("This Nexus file listing exceeds the supported limit.", false);
            return listing;
        }

        internal async Task<NexusListing> Files(int modId, bool fresh, CancellationToken cancel) {
            if (modId <= 0) throw new NexusException("Invalid Nexus mod ID.", false);
            Tuple<DateTime, NexusListing> cached;
            if (!fresh && cache.TryGetValue(modId, out cached) && DateTime.UtcNow - cached.Item1 < TimeSpan.FromMinutes(5)) return cached.Item2;
            NexusListing parsed = ParseListing(await Read("games/duneawakening/mods/" + modId + "/files.json", cancel).ConfigureAwait(false));
            // The whole cache is dropped once it holds 128 mods; single entries are not evicted.
            if (cache.Count >= 128) cache.Clear();
            cache[modId] = Tuple.Create(DateTime.UtcNow, parsed);
            return parsed;
        }

        /// <summary>
        /// Follows update edges depth first from the recorded file ID and collects the files that
        /// have no replacement. Exactly one such end file must exist. From 10, the edges 10→11 and
        /// 11→12 give 12, while 10→11 plus 10→13 give two ends and throw. A file with no edges is
        /// its own end.
        /// </summary>
        internal static NexusFile Resolve(ModInfo mod, NexusListing listing) {
            if (mod.Nexus == null) throw new NexusException("This author has not enabled Nexus updates.", false);
            Dictionary<int, int[]> edges = listing.Updates.GroupBy(e => e.Old).ToDictionary(g => g.Key, g => g.Select(e => e.New).Distinct().ToArray());
            Dictionary<int, int> state = new Dictionary<int, int>();
            HashSet<int> leaves = new HashSet<int>();
            Action<int, int> visit = null;
            // State 1 marks a file on the current path and 2 a finished one. Meeting a 1 again
            // means a cycle; a 2 was reached through another branch and is skipped.
            visit = (id, depth) => {
                int current;
                if (state.TryGetValue(id, out current)) {
                    if (current == 1) throw new NexusException("The Nexus update chain contains a cycle. Open the mod's page.", false); return;
                }
                // Bounds the recursion depth and the number of visited files.
                if (depth > 128 || state.Count > 10000) throw new NexusException("The Nexus update chain is too long.", false);
                state[id] = 1;
                int[] next;
                if (!edges.TryGetValue(id, out next) || next.Length == 0) leaves.Add(id); else foreach (int item in next) visit(item, depth + 1);
                state[id] = 2;
            };
            visit(mod.Nexus.fileId, 0);
            if (leaves.Count != 1) throw new NexusException("This file has more than one replacement. Open Nexus and choose the variant you want.", false);
            NexusFile file = listing.Files.SingleOrDefault(f => f.Id == leaves.First());
            if (file == null || !new[] { 1, 2, 3, 5 }.Contains(file.Category)) throw new NexusException("The author-selected Nexus file is unavailable or archived. Open its Nexus page.", false);
            if (!file.FileName.EndsWith(".zip", StringComparison.OrdinalIgnoreCase)) throw new NexusException("This update is not a ZIP package supported by DRADATO. Open Nexus for its installation instructions.", false);
            // Returns the file only when its version is strictly newer than the installed one; an
            // equal or older version yields null.
            return Compare(file.Version, mod.Version) <= 0 ? null : file;
        }

        /// <summary>
        /// Compares one to four dot-separated numbers, then an optional hyphen suffix; a plus
        /// suffix is ignored. Missing parts count as 0, so "1.2" equals "1.2.0", and "1.2" is below
        /// "1.10" because 2 &lt; 10. No suffix ranks above any suffix, so "1.0-beta" &lt; "1.0".
        /// </summary>
        internal static int Compare(string left, string right) {
            Func<string, Match> by = v => Regex.Match(v ?? "", "^([0-9]+(?:\\.[0-9]+){0,3})(?:-([0-9A-Za-z.-]+))?(?:\\+[0-9A-Za-z.-]+)?$");
            Match a = by(left), b = by(right);
            if (!a.Success || !b.Success) throw new NexusException("The file and mod need numeric release versions before DRADATO can compare updates.", false);
            string[] x = a.Groups[1].Value.Split('.'), y = b.Groups[1].Value.Split('.');
            for (int i = 0; i < Math.Max(x.Length, y.Length); i++) {
                long l = 0, r = 0;
                if ((i < x.Length && !long.TryParse(x[i], out l)) || (i < y.Length && !long.TryParse(y[i], out r))) throw new NexusException("A release version is too large.", false);
                if (l != r) return l.CompareTo(r);
            }
            string p = a.Groups[2].Value, q = b.Groups[2].Value;
            if (p == q) return 0;
            if (p.Length == 0) return 1;
            if (q.Length == 0) return -1;
            string[] leftPieces = p.Split('.'), rightPieces = q.Split('.');
            for (int i = 0; i < Math.Min(leftPieces.Length, rightPieces.Length); i++) {
                long l, r; bool ln = long.TryParse(leftPieces[i], out l), rn = long.TryParse(rightPieces[i], out r);
                // Suffix pieces compare numerically when both are numbers and ordinally when both
                // are text, and a number ranks below text. So "alpha.2" < "alpha.10" and "1" <
                // "alpha".
                int c = ln && rn ? l.CompareTo(r) : ln == rn ? string.CompareOrdinal(leftPieces[i], rightPieces[i]) : ln ? -1 : 1;
                if (c != 0) return c;
            }
            // When one suffix is a prefix of the other, the one with more pieces is greater.
            return leftPieces.Length.CompareTo(rightPieces.Length);
        }

        /// <summary>
        /// Requires HTTPS on the default port with no user info or fragment, on the two domains or
        /// their subdomains. "xnexusmods.com" fails because the subdomain test needs the leading
        /// dot.
        /// </summary>
        internal static bool NexusDownloadUri(Uri uri) {
            return uri != null && uri.Scheme == "https" && uri.IsDefaultPort && uri.UserInfo.Length == 0 && uri.Fragment.Length == 0 && (uri.Host == "nexusmods.com" || uri.Host.EndsWith(".nexusmods.com", StringComparison.OrdinalIgnoreCase) || uri.Host == "nexus-cdn.com" || uri.Host.EndsWith(".nexus-cdn.com", StringComparison.OrdinalIgnoreCase));
        }

        /// <summary>
        /// A link from the website must name the same mod and file. If it carries a key, it must
        /// also belong to the connected user and be unexpired, and its key and expiry are sent as
        /// query parameters. Free accounts can continue only with such a keyed link. The first
        /// returned location that parses as absolute and passes NexusDownloadUri is used.
        /// </summary>
        internal async Task<Uri> DownloadLink(ModNexus origin, NexusFile file, NexusLink link, CancellationToken cancel) {
            if (User == null) throw new NexusException("Connect your Nexus account first.", false);
            string endpoint = "games/duneawakening/mods/" + origin.modId + "/files/" + file.Id + "/download_link.json";
            if (link != null) {
                if (link.ModId != origin.modId || link.FileId != file.Id || (link.Key != null && (link.UserId != User.Id || link.Expires <= NexusLink.UnixNow()))) throw new NexusException("Use the matching Nexus file and the same account connected to DRADATO. Start the download again on Nexus.", false);
                if (link.Key != null) endpoint += "?key=" + Uri.EscapeDataString(link.Key) + "&expires=" + link.Expires.ToString(CultureInfo.InvariantCulture);
            }
            if (!User.Premium && (link == null || link.Key == null)) throw new NexusException("Free accounts download through the Nexus website. DRADATO installs the completed ZIP automatically.", false);
            object[] locations = await Read(endpoint, cancel).ConfigureAwait(false) as object[] ?? throw new NexusException("Nexus returned no download locations.", false);
            foreach (object raw in locations) {
                Uri uri;
                if (Uri.TryCreate(Text(Object(raw), "URI"), UriKind.Absolute, out uri) && NexusDownloadUri(uri)) return uri;
            }
            throw new NexusException("Nexus returned an unsupported download server. Open its mod page to download the file.", false);
        }

        /// <summary>
        /// Returns lowercase hex without separators and disposes the algorithm passed in.
        /// </summary>
        internal static string Digest(string path, HashAlgorithm algorithm) {
            using (algorithm) using (FileStream stream = File.OpenRead(path)) return BitConverter.ToString(algorithm.ComputeHash(stream)).Replace("-", "").ToLowerInvariant();
        }

        internal async Task<ModNexusReceipt> Download(ModNexus origin, NexusFile file, NexusLink link, string destination, IProgress<string> progress, CancellationToken cancel) {
            Uri location = await DownloadLink(origin, file, link, cancel).ConfigureAwait(false);
            NexusAccountStore.Plain(destination);
            bool created = false, completed = false;
            try {
                long total = 0;
                int redirect = 0;
                while (true) {
                    // The host is re-checked on every pass. redirect counts the hops followed, so
                    // at most five redirects (six requests) are allowed.
                    if (redirect > 5 || !NexusDownloadUri(location)) throw new NexusException("The Nexus download redirected outside its supported servers.", false);
                    using (CancellationTokenSource headersWait = CancellationTokenSource.CreateLinkedTokenSource(cancel)) {
                        headersWait.CancelAfter(TimeSpan.FromSeconds(60));
                        using (HttpResponseMessage response = await transfer.GetAsync(location, HttpCompletionOption.ResponseHeadersRead, headersWait.Token).ConfigureAwait(false)) {
                            int status = (int)response.StatusCode;
                            if (new[] { 301, 302, 303, 307, 308 }.Contains(status)) {
                                Uri target = response.Headers.Location;
                                if (target == null) throw new NexusException("Nexus returned an incomplete download redirect.", false);
                                location = target.IsAbsoluteUri ? target : new Uri(location, target);
                            } else {
                                if (!response.IsSuccessStatusCode) throw HttpError(response);
                                long? length = response.Content.Headers.ContentLength;
                                // A declared length of zero or above MaxDownload is refused before
                                // any byte is written. A missing length is allowed, and the
                                // running total still bounds the download.
                                if (length.HasValue && (length.Value <= 0 || length.Value > MaxDownload)) throw new NexusException("The Nexus archive exceeds the supported download size.", false);
                                using (Stream source = await response.Content.ReadAsStreamAsync().ConfigureAwait(false))
                                using (FileStream target = new FileStream(destination, FileMode.CreateNew, FileAccess.Write, FileShare.None, 65536, true)) {
                                    created = true;
                                    byte[] buffer = new byte[65536];
                                    DateTime last = DateTime.MinValue;
                                    while (true) {
                                        int read;
                                        using (CancellationTokenSource idle = CancellationTokenSource.CreateLinkedTokenSource(cancel)) {
                                            // Each read has its own 60-second idle deadline, so a
                                            // stalled connection is cancelled while a slow but
                                            // steady one continues.
                                            idle.CancelAfter(TimeSpan.FromSeconds(60));
                                            read = await source.ReadAsync(buffer, 0, buffer.Length, idle.Token).ConfigureAwait(false);
                                        }
                                        if (read == 0) break;
                                        total += read;
                                        if (total > MaxDownload) throw new NexusException("The Nexus archive exceeds the supported download size.", false);
                                        await target.WriteAsync(buffer, 0, read, cancel).ConfigureAwait(false);
                                        // Reports at most about every 200 ms, in units of 1048576
                                        // bytes; 3145728 bytes shows as "3.0 MB".
                                        if (progress != null && (DateTime.UtcNow - last).TotalMilliseconds > 200) { progress.Report("Downloading from Nexus: " + (total / 1048576.0).ToString("0.0", CultureInfo.InvariantCulture) + " MB" + (length.HasValue ? " / " + (length.Value / 1048576.0).ToString("0.0", CultureInfo.InvariantCulture) + " MB" : "")); last = DateTime.UtcNow; }
                                    }
                                }
                                // An empty body, or a count that differs from the declared length,
                                // means the transfer ended early.
                                if (total == 0 || (length.HasValue && total != length.Value)) throw new NexusException("The Nexus download is incomplete. Your installed mod was kept.", false);
                                break;
                            }
                        }
                    }
                    redirect++;
                }
                progress?.Report("Checking the downloaded file against Nexus...");
                cancel.ThrowIfCancellationRequested();
                // Until completed is set, the finally block deletes the file this call created.
                // That happens on a failed MD5 match as well as on errors.
                ModNexusReceipt verified = await VerifyArchive(origin, file, destination, "api", cancel).ConfigureAwait(false);
                if (verified == null)
                    throw new NexusException("Nexus could not confirm the downloaded file's identity. Your installed mod was kept; try again later.", false);
                completed = true;
                return verified;
            } catch (HttpRequestException) {
                throw new NexusException("The Nexus download was interrupted. Try again when your connection is available.", false);
            } finally {
                if (!completed && created && File.Exists(destination)) File.Delete(destination);
            }
        }

        /// <summary>
        /// Hashes a local archive with MD5 and SHA-256 and asks the md5_search endpoint which files
        /// have that MD5. It returns a receipt only when a result names this mod ID and file ID,
        /// and null otherwise; a response that is not an array counts as no match.
        /// </summary>
        internal async Task<ModNexusReceipt> VerifyArchive(ModNexus origin, NexusFile file, string path, string method, CancellationToken cancel) {
            cancel.ThrowIfCancellationRequested();
            NexusAccountStore.Plain(path);
            long total = new FileInfo(path).Length;
            if (User == null || !NexusDownloads.SupportedLength(total)) throw new NexusException("The Nexus download cannot be verified.", false);
            string md5; string sha;
            // The file stays open with read-only sharing while both hashes are computed, so other
            // processes cannot open it for writing in between.
            using (FileStream stream = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.Read)) {
                md5 = Digest(path, MD5.Create()); sha = Digest(path, SHA256.Create());
            }
            object value = await Read("games/duneawakening/mods/md5_search/" + md5 + ".json", cancel).ConfigureAwait(false);
            bool matched = false;
            object[] matches = value as object[];
            if (matches != null) foreach (object raw in matches) {
                Dictionary<string, object> result = Object(raw);
                object rawMod, details;
                if (result.TryGetValue("mod", out rawMod) && result.TryGetValue("file_details", out details) && Number(Object(rawMod), "mod_id") == origin.modId && Number(Object(details), "file_id") == file.Id) matched = true;
            }
            if (!matched) return null;
            return new ModNexusReceipt { gameDomain = origin.gameDomain, modId = origin.modId, fileId = file.Id, channel = origin.channel, version = file.Version, userId = User.Id, bytes = total, md5 = md5, sha256 = sha, downloadedUtc = DateTime.UtcNow.ToString("o"), nexusHistoryVerified = false, downloadMethod = method };
        }

        public void Dispose() {
            api.Dispose();
            transfer.Dispose();
        }
    }
}
