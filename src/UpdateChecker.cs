/*
 * Fetches the launcher's release record over HTTP and turns it into a ReleaseInfo whose Comparison
 * ranks the published version against this build's 2.1.7. CheckAsync downloads the body with a
 * size cap and strict UTF-8 decoding, then hands the text to Parse, which checks the JSON fields
 * and builds the result. Every expected failure along the way becomes an UpdateCheckException
 * carrying a finished sentence for the user. A cancellation requested by the caller's token is not
 * converted and reaches the caller as a cancellation exception.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Net.Http;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using System.Web.Script.Serialization;

namespace BelvoTix
{
    /// <summary>
    /// Its message is the sentence the status line shows.
    /// </summary>
    internal sealed class UpdateCheckException : Exception
    {
        internal UpdateCheckException(string message) : base(message) { }
    }

    /// <summary>
    /// Reads the launcher's published release record and compares its version with this build.
    /// </summary>
    internal static class UpdateChecker
    {
        internal const string ReleaseUri = "https://www.launcher-maker.example/mods/belvotix-launcher/release.json";
        /// <summary>
        /// Caps both the downloaded body in bytes and the serializer's MaxJsonLength in characters,
        /// so a record of 65536 bytes passes and 65537 is refused.
        /// </summary>
        private const int MaxBytes = 65536;

        /// <summary>
        /// When handler is null a fresh HttpClientHandler is built. A handler that is passed in is
        /// used instead and, like the default one, is disposed together with the HttpClient at the
        /// end of the using block.
        /// </summary>
        internal static async Task<ReleaseInfo> CheckAsync(CancellationToken token, HttpMessageHandler handler = null)
        {
            // Redirects are not followed, so a 3xx answer reaches the status check below as a
            // failure: a 301 gives "answered HTTP 301".
            using (HttpClient client = new HttpClient(handler ?? new HttpClientHandler { AllowAutoRedirect = false, UseCookies = false }))
            {
                // When this timeout expires, the request fails with a TaskCanceledException while
                // the caller's token is still uncancelled; the filtered catch below uses that to
                // tell a timeout apart from a caller cancellation.
                client.Timeout = TimeSpan.FromSeconds(20);
                client.DefaultRequestHeaders.UserAgent.ParseAdd("BelvoTixLauncher/2.1.7");
                string body;
                // Only failures inside this block are translated into messages; Parse runs after
                // it and throws its own UpdateCheckException.
                try
                {
                    // ResponseHeadersRead returns as soon as the headers arrive, so the body is
                    // read as a stream below and the size cap can stop an oversized body before
                    // all of it is held in memory.
                    using (HttpResponseMessage response = await client.GetAsync(ReleaseUri, HttpCompletionOption.ResponseHeadersRead, token).ConfigureAwait(false))
                    {
                        if (!response.IsSuccessStatusCode)
                            throw new UpdateCheckException("The launcher release site answered HTTP " + (int)response.StatusCode + ". Try again later.");
                        using (Stream source = await response.Content.ReadAsStreamAsync().ConfigureAwait(false))
                        using (MemoryStream memory = new MemoryStream())
                        {
                            byte[] buffer = new byte[8192];
                            int read;
                            // Each chunk is at most 8192 bytes. The check runs before the write,
                            // so memory never grows past MaxBytes: at 61440 bytes, a read of 4096
                            // fits exactly, while any further non-empty read throws.
                            while ((read = await source.ReadAsync(buffer, 0, buffer.Length, token).ConfigureAwait(false)) != 0)
                            {
                                if (memory.Length + read > MaxBytes) throw new UpdateCheckException("The launcher release record is too large. Try again later.");
                                memory.Write(buffer, 0, read);
                            }
                            // The second argument makes invalid byte sequences throw a
                            // DecoderFallbackException rather than becoming replacement
                            // characters. That exception derives from ArgumentException, so the
                            // catch below reports it as an unreadable record.
                            body = new UTF8Encoding(false, true).GetString(memory.ToArray());
                        }
                    }
                }
                catch (HttpRequestException) { throw new UpdateCheckException("Could not reach the launcher release site. Check your connection and try again."); }
                catch (TaskCanceledException) when (!token.IsCancellationRequested) { throw new UpdateCheckException("The launcher release site did not respond in time. Try again later."); }
                catch (ArgumentException) { throw new UpdateCheckException("The launcher release record is unreadable. Try again later."); }
                // Runs only when the download succeeded; body is always assigned by then because
                // every other path out of the try throws.
                return Parse(body);
            }
        }

        /// <summary>
        /// Requires a JSON object with a string "version", a string "publishedAt" and an absolute
        /// https "pageUri"; "notes" is optional and becomes "" when missing or not a string.
        /// </summary>
        private static ReleaseInfo Parse(string body)
        {
            try
            {
                // A JSON root that is not an object, such as an array or a bare string, fails the
                // cast, leaves data null and is reported as incomplete. Syntax errors and inputs
                // nested deeper than 8 levels throw from the serializer and reach the filtered
                // catch.
                Dictionary<string, object> data = new JavaScriptSerializer { MaxJsonLength = MaxBytes, RecursionLimit = 8 }.DeserializeObject(body) as Dictionary<string, object>;
                object version, notes, published, page;
                Uri pageUri;
                // When pageUri is not a string, page as string is null and Uri.TryCreate returns
                // false, so that case also counts as incomplete. An http or ftp address is refused
                // by the scheme test.
                if (data == null || !data.TryGetValue("version", out version) || !(version is string) ||
                    !data.TryGetValue("publishedAt", out published) || !(published is string) ||
                    !data.TryGetValue("pageUri", out page) || !Uri.TryCreate(page as string, UriKind.Absolute, out pageUri) || pageUri.Scheme != "https")
                    throw new UpdateCheckException("The launcher release record is incomplete. Try again later.");
                data.TryGetValue("notes", out notes);
                return new ReleaseInfo
                {
                    Version = (string)version,
                    Notes = notes as string ?? "",
                    PublishedAt = DateTimeOffset.Parse((string)published, CultureInfo.InvariantCulture, DateTimeStyles.AssumeUniversal),
                    PageUri = pageUri,
                    Comparison = NexusClient.Compare((string)version, "2.1.7")
                };
            }
            catch (Exception error) when (error is ArgumentException || error is InvalidOperationException || error is FormatException || error is NexusException)
            {
                throw new UpdateCheckException("The launcher release record is unreadable. Try again later.");
            }
        }
    }
}
