using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Net;
using System.Net.Http;
using System.Threading;
using System.Threading.Tasks;
using System.Linq;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Text;

namespace BelvoTix.Tests
{
    /// <summary>
    /// A scratch folder per test, with a launcher folder, a Steam library holding a game
    /// installation laid out as GameInstall expects, and a Mods folder.
    /// </summary>
    internal sealed class Fixture : IDisposable
    {
        internal readonly string Folder = Path.Combine(Path.GetTempPath(), "belvotix-test-" + Guid.NewGuid().ToString("N"));
        internal string Launcher { get { return Path.Combine(Folder, "Launcher"); } }
        internal string Mods { get { return Path.Combine(Launcher, "Mods"); } }
        internal string Library { get { return Path.Combine(Folder, "Steam"); } }
        internal string Game { get { return Path.Combine(Library, "steamapps", "common", "DuneAwakening"); } }
        internal string Bin { get { return Path.Combine(Game, "DuneSandbox", "Binaries", "Win64"); } }
        internal static readonly string Repository = FindRepository();

        internal Fixture() { Directory.CreateDirectory(Mods); }

        public void Dispose() { try { Directory.Delete(Folder, true); } catch (IOException) { } }

        private static string FindRepository()
        {
            string folder = AppDomain.CurrentDomain.BaseDirectory;
            while (!Directory.Exists(Path.Combine(folder, "stubs"))) folder = Path.GetDirectoryName(folder);
            return folder;
        }

        internal string Write(string path, string text)
        {
            Directory.CreateDirectory(Path.GetDirectoryName(path));
            File.WriteAllText(path, text);
            return path;
        }

        /// <summary>
        /// A Steam library with the game at the given build. The launch file is a shell script
        /// that records its arguments and exits with the given code; the shipping executable only
        /// carries the AMD64 PE32+ header GameInstall checks.
        /// </summary>
        internal GameInstall MakeGame(string build = "27097626", int exitCode = 0)
        {
            Write(Path.Combine(Library, "steamapps", "appmanifest_1172710.acf"),
                "\"AppState\"\n{\n\t\"appid\"\t\t\"1172710\"\n\t\"installdir\"\t\t\"DuneAwakening\"\n\t\"buildid\"\t\t\"" + build + "\"\n}\n");
            string launch = Write(Path.Combine(Game, "DuneSandbox.exe"), "#!/bin/sh\necho \"$@\" > \"$(dirname \"$0\")/arguments.txt\"\nexit " + exitCode + "\n");
            Chmod(launch);
            byte[] pe = new byte[64 + 24 + 240];
            pe[0] = (byte)'M'; pe[1] = (byte)'Z'; pe[60] = 64;
            Encoding.ASCII.GetBytes("PE\0\0").CopyTo(pe, 64);
            BitConverter.GetBytes((ushort)0x8664).CopyTo(pe, 68);
            BitConverter.GetBytes((ushort)240).CopyTo(pe, 84);
            BitConverter.GetBytes((ushort)0x20b).CopyTo(pe, 88);
            Directory.CreateDirectory(Bin);
            File.WriteAllBytes(Path.Combine(Bin, "DuneSandbox-Win64-Shipping.exe"), pe);
            File.WriteAllText(Path.Combine(Bin, "steam_api64.dll"), "placeholder");
            return GameInstall.Resolve(Game);
        }

        [DllImport("libc", EntryPoint = "chmod")] private static extern int chmod(string path, int mode);
        internal static void Chmod(string path) { chmod(path, Convert.ToInt32("755", 8)); }

        /// <summary>
        /// A mod folder with the given files; a null text makes a one-line placeholder.
        /// </summary>
        internal string Mod(string parent, string folder, params string[] files)
        {
            string path = Path.Combine(parent, folder);
            for (int i = 0; i < files.Length; i += 2) Write(Path.Combine(path, files[i]), files[i + 1] ?? "placeholder");
            return path;
        }

        internal static string Manifest(string id, string version, string extra = "")
        {
            return "{\"id\":\"" + id + "\",\"name\":\"" + id + "\",\"version\":\"" + version + "\"" + extra + "}";
        }

        internal string Zip(string name, params string[] entries)
        {
            string path = Path.Combine(Folder, name);
            using (ZipArchive archive = ZipFile.Open(path, ZipArchiveMode.Create))
                for (int i = 0; i < entries.Length; i += 2)
                    using (StreamWriter writer = new StreamWriter(archive.CreateEntry(entries[i]).Open())) writer.Write(entries[i + 1] ?? "placeholder");
            return path;
        }

        /// <summary>
        /// Every file's digest and every folder below root, so a restored tree can be compared.
        /// </summary>
        internal static SortedDictionary<string, string> Snapshot(string root)
        {
            SortedDictionary<string, string> result = new SortedDictionary<string, string>(StringComparer.Ordinal);
            foreach (string folder in Directory.GetDirectories(root, "*", SearchOption.AllDirectories)) result[folder] = "folder";
            using (SHA256 sha = SHA256.Create())
                foreach (string file in Directory.GetFiles(root, "*", SearchOption.AllDirectories))
                    result[file] = Convert.ToBase64String(sha.ComputeHash(File.ReadAllBytes(file)));
            return result;
        }
    }

    /// <summary>
    /// Answers the launcher's requests from a table of paths, so the client's own HTTP code
    /// runs without a network.
    /// </summary>
    internal sealed class Served : HttpMessageHandler
    {
        internal readonly Dictionary<string, Func<HttpResponseMessage>> Routes = new Dictionary<string, Func<HttpResponseMessage>>();
        protected override Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken cancel)
        {
            Func<HttpResponseMessage> route;
            return Task.FromResult(Routes.TryGetValue(request.RequestUri.AbsolutePath, out route) ? route() : new HttpResponseMessage(HttpStatusCode.NotFound));
        }
        internal void Json(string path, string json) { Routes[path] = () => new HttpResponseMessage(HttpStatusCode.OK) { Content = new StringContent(json) }; }
    }
}
