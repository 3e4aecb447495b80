/*
 * Drives NexusClient, NexusDownloads, NexusAccountStore and UpdateChecker against a Served object
 * that answers requests from routes keyed by path. Nexus fills those routes with what mod 101's
 * page would return: account validation, a file listing in which file 1001 is replaced by 1002, a
 * download link, the archive bytes, and an MD5 lookup keyed on those bytes. The tests follow an
 * update from finding the newer file, through a direct download or a browser download picked up
 * from disk, to verifying the archive and getting a receipt. Other tests cover the saved download
 * folder, key storage and the launcher's own release check.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using Xunit;

namespace BelvoTix.Tests
{
    public class NexusTests
    {
        /// <summary>
        /// This key is handed to every client. The storage test also checks that it never appears
        /// as plain text in the saved file.
        /// </summary>
        private const string Key = "stand-in-premium-key-0001";

        /// <summary>
        /// premium sets is_premium in the validate response. zip is served at the download route
        /// and also feeds the MD5 lookup route, so verification succeeds only for those exact
        /// bytes.
        /// </summary>
        private static Served Nexus(bool premium, byte[] zip)
        {
            Served served = new Served();
            served.Json("/v1/users/validate.json", "{\"user_id\":7,\"name\":\"Tester\",\"is_premium\":" + (premium ? "true" : "false") + "}");
            // file_updates links old file 1001 to new file 1002. This is the replacement chain
            // Resolve follows from the installed file id.
            served.Json("/v1/games/duneawakening/mods/101/files.json", "{\"files\":[{\"file_id\":1001,\"category_id\":1,\"name\":\"Demo\",\"version\":\"1.0.0\",\"file_name\":\"Demo-1.0.0.zip\"},{\"file_id\":1002,\"category_id\":1,\"name\":\"Demo\",\"version\":\"1.1.0\",\"file_name\":\"Demo-1.1.0.zip\"}],\"file_updates\":[{\"old_file_id\":1001,\"new_file_id\":1002}]}");
            // The link's path matches the archive route set on the next line, so the download is
            // answered by Served too.
            served.Json("/v1/games/duneawakening/mods/101/files/1002/download_link.json", "[{\"URI\":\"https://files.nexus-cdn.com/101/1002/Demo-1.1.0.zip\"}]");
            served.Routes["/101/1002/Demo-1.1.0.zip"] = () => new HttpResponseMessage(HttpStatusCode.OK) { Content = new ByteArrayContent(zip) };
            // The digest is written as lowercase hex with the dashes removed, in the form the
            // md5_search path uses.
            string md5 = BitConverter.ToString(MD5.Create().ComputeHash(zip)).Replace("-", "").ToLowerInvariant();
            served.Json("/v1/games/duneawakening/mods/md5_search/" + md5 + ".json", "[{\"mod\":{\"mod_id\":101},\"file_details\":{\"file_id\":1002}}]");
            return served;
        }

        private static ModInfo InstalledDemo(Fixture f)
        {
            // The manifest records nexus modId 101 and fileId 1001, which is where the replacement
            // chain starts.
            f.Mod(f.Mods, "Demo", "Scripts/main.lua", null, "mod.json", "{\"schemaVersion\":2,\"id\":\"demo\",\"name\":\"Demo\",\"version\":\"1.0.0\"," +
                "\"game\":{\"editions\":[{\"store\":\"steam\",\"steamAppId\":\"1172710\",\"supportedBuilds\":[\"27097626\"]}]}," +
                "\"requires\":[{\"id\":\"dradato-launcher\",\"minVersion\":\"1.2.17\"}],\"nexus\":{\"modId\":101,\"fileId\":1001}}");
            return ModCatalog.Scan(f.Mods).Single();
        }

        private static byte[] UpdateZip(Fixture f)
        {
            // The archive uses the same manifest at version 1.1.0 with fileId 1002, inside a Demo
            // folder.
            return File.ReadAllBytes(f.Zip("update.zip", "Demo/Scripts/main.lua", "1.1", "Demo/mod.json", "{\"schemaVersion\":2,\"id\":\"demo\",\"name\":\"Demo\",\"version\":\"1.1.0\"," +
                "\"game\":{\"editions\":[{\"store\":\"steam\",\"steamAppId\":\"1172710\",\"supportedBuilds\":[\"27097626\"]}]}," +
                "\"requires\":[{\"id\":\"dradato-launcher\",\"minVersion\":\"1.2.17\"}],\"nexus\":{\"modId\":101,\"fileId\":1002}}"));
        }

        [Fact]
        public async Task CheckingForUpdatesFindsTheNewerFileInTheReplacementChain()
        {
            using (Fixture f = new Fixture())
            {
                ModInfo installed = InstalledDemo(f);
                // This is a non-premium account. The archive bytes are never used here because
                // nothing is downloaded.
                using (NexusClient client = new NexusClient(Key, Nexus(false, new byte[1])))
                {
                    Assert.False((await client.Validate(CancellationToken.None)).Premium);
                    // Resolve walks from installed file 1001 to its replacement, 1002.
                    NexusFile file = NexusClient.Resolve(installed, await client.Files(101, false, CancellationToken.None));
                    Assert.Equal(1002, file.Id);
                    installed.Version = "1.1.0";
                    // Once the installed version reads 1.1.0, Resolve returns null because nothing
                    // newer is left.
                    Assert.Null(NexusClient.Resolve(installed, await client.Files(101, false, CancellationToken.None)));
                }
            }
        }

        [Fact]
        public async Task AFreeAccountsBrowserDownloadIsPickedUpFromTheDownloadFolder()
        {
            using (Fixture f = new Fixture())
            {
                ModInfo installed = InstalledDemo(f);
                byte[] update = UpdateZip(f);
                string downloads = Directory.CreateDirectory(Path.Combine(f.Folder, "Downloads")).FullName;
                // A one-byte file already carrying the expected name sits in Downloads before
                // watching starts. It must not be taken as the download, and it fails verification
                // below.
                File.WriteAllBytes(Path.Combine(downloads, "Demo-1.1.0.zip"), new byte[] { 1 });
                // SaveFolder stores the folder, and Folder reads it back for the watcher, which is
                // told to look for Demo-1.1.0.zip.
                NexusDownloads.SaveFolder(f.Launcher, downloads);
                using (NexusClient client = new NexusClient(Key, Nexus(false, update)))
                using (NexusDownloads watcher = new NexusDownloads(NexusDownloads.Folder(f.Launcher), "Demo-1.1.0.zip"))
                {
                    await client.Validate(CancellationToken.None);
                    NexusFile file = NexusClient.Resolve(installed, await client.Files(101, true, CancellationToken.None));
                    // With a non-premium account, Download throws NexusException, which leaves the
                    // browser route.
                    await Assert.ThrowsAsync<NexusException>(() => client.Download(installed.Nexus, file, null, Path.Combine(f.Folder, "x.zip"), null, CancellationToken.None));
                    // The browser's empty placeholder under the final name sits for longer than the
                    // settle second before the download fills it.
                    File.WriteAllBytes(Path.Combine(downloads, "Demo-1.1.0 (1).zip"), new byte[0]);
                    string copy = Path.Combine(f.Folder, "copy.zip");
                    // The 20-second limit bounds CopyNext, so a file the watcher misses fails the
                    // test instead of hanging it.
                    using (CancellationTokenSource limit = new CancellationTokenSource(TimeSpan.FromSeconds(20)))
                    {
                        // CopyNext starts before the real bytes exist. It has to accept the " (1)"
                        // name the browser picks and copy the filled file, not the empty one.
                        Task copied = watcher.CopyNext(copy, null, limit.Token);
                        await Task.Delay(3000);
                        File.WriteAllBytes(Path.Combine(downloads, "Demo-1.1.0 (1).zip"), update);
                        await copied;
                    }
                    // Verification hashes the copy, the lookup answers with file 1002, and the
                    // receipt names that file.
                    ModNexusReceipt receipt = await client.VerifyArchive(installed.Nexus, file, copy, "browser", CancellationToken.None);
                    Assert.Equal(1002, receipt.fileId);
                    // The one-byte file's digest has no lookup route, so verifying it throws.
                    await Assert.ThrowsAsync<NexusException>(() => client.VerifyArchive(installed.Nexus, file, Path.Combine(downloads, "Demo-1.1.0.zip"), "browser", CancellationToken.None));
                }
            }
        }

        [Fact]
        public void TheChosenBrowserDownloadFolderIsKeptAndABadChoiceLeavesIt()
        {
            using (Fixture f = new Fixture())
            {
                string downloads = Directory.CreateDirectory(Path.Combine(f.Folder, "Downloads")).FullName;
                // The saved folder is given with a trailing separator, and Folder returns it
                // without one.
                NexusDownloads.SaveFolder(f.Launcher, downloads + Path.DirectorySeparatorChar);
                Assert.Equal(downloads, NexusDownloads.Folder(f.Launcher));
                // A relative path and a folder that does not exist are both refused, and the
                // folder saved earlier stays in place.
                foreach (string choice in new[] { ".", Path.Combine(f.Folder, "Missing") })
                    Assert.Throws<NexusException>(() => NexusDownloads.SaveFolder(f.Launcher, choice));
                Assert.Equal(downloads, NexusDownloads.Folder(f.Launcher));
            }
        }

        [Fact]
        public async Task ConnectingValidatesTheKeyAndKeepsItEncrypted()
        {
            using (Fixture f = new Fixture())
            {
                string store = Path.Combine(f.Folder, "nexus.key");
                // This is a premium account, and Validate returns the name from the response.
                using (NexusClient client = new NexusClient(Key, Nexus(true, new byte[1])))
                    Assert.Equal("Tester", (await client.Validate(CancellationToken.None)).Name);
                NexusAccountStore.Save(store, Key);
                // The stored bytes, read as UTF-8, must not contain the key, yet Read still gives
                // it back.
                Assert.DoesNotContain(Key, Encoding.UTF8.GetString(File.ReadAllBytes(store)));
                Assert.Equal(Key, NexusAccountStore.Read(store));
                NexusAccountStore.Forget(store);
                // After Forget, Read returns null.
                Assert.Null(NexusAccountStore.Read(store));
                // A Served with no routes set makes Validate fail with a message that says the
                // service is unavailable.
                using (NexusClient client = new NexusClient(Key, new Served()))
                    Assert.Contains("unavailable", (await Assert.ThrowsAsync<NexusException>(() => client.Validate(CancellationToken.None))).Message);
            }
        }

        [Fact]
        public async Task TheLauncherReleaseCheckReadsTheServedRecordAndReportsFailures()
        {
            Served served = new Served();
            served.Json("/mods/belvotix-launcher/release.json", "{\"version\":\"2.2.0\",\"notes\":\"Fixes\",\"publishedAt\":\"2026-11-30T12:00:00Z\",\"pageUri\":\"https://www.launcher-maker.example/mods/belvotix-launcher\"}");
            ReleaseInfo release = await UpdateChecker.CheckAsync(CancellationToken.None, served);
            Assert.Equal("2.2.0", release.Version);
            Assert.True(release.Comparison > 0);
            Assert.Equal(new DateTimeOffset(2026, 11, 30, 12, 0, 0, TimeSpan.Zero), release.PublishedAt);
            // A record whose version is "two" and whose publish time has no time part is refused
            // as a whole.
            served.Json("/mods/belvotix-launcher/release.json", "{\"version\":\"two\",\"publishedAt\":\"2026-11-30\",\"pageUri\":\"https://x.example/\"}");
            await Assert.ThrowsAsync<UpdateCheckException>(() => UpdateChecker.CheckAsync(CancellationToken.None, served));
            // A server error and a transport failure both surface as UpdateCheckException, and the
            // first one names the status code.
            served.Routes["/mods/belvotix-launcher/release.json"] = () => new HttpResponseMessage(HttpStatusCode.InternalServerError);
            Assert.Contains("HTTP 500", (await Assert.ThrowsAsync<UpdateCheckException>(() => UpdateChecker.CheckAsync(CancellationToken.None, served))).Message);
            served.Routes["/mods/belvotix-launcher/release.json"] = () => { throw new HttpRequestException("down"); };
            await Assert.ThrowsAsync<UpdateCheckException>(() => UpdateChecker.CheckAsync(CancellationToken.None, served));
        }
    }
}
