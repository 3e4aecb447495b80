// Stand-in for the game, not the launcher's code. Built twice, for x64 so that the launcher's PE
// check accepts it: as DuneSandbox.exe, the bootstrap, it starts the shipping program with its
// arguments; as DuneSandbox\Binaries\Win64\DuneSandbox-Win64-Shipping.exe it acts as the game and
// its UE4SS mod loader on what the launcher deployed: it writes ue4ss\UE4SS.log, creates or
// reads its save, stays up BELVOTIX_GAME_SECONDS (8) and exits with BELVOTIX_GAME_EXIT (0).
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading;
using Microsoft.Win32;

/// <summary>
/// Only logs what it finds: the UE4SS mods switched on with 1 in mods.txt, the .pak files under
/// ~mods and the save's graded stock rows. It then sleeps a set number of seconds and exits with a
/// set code, whereas a real game with UE4SS loads those mods, mounts those paks and runs until the
/// player quits.
/// </summary>
static class Game
{
    static int Main(string[] args)
    {
        string self = Path.GetFileNameWithoutExtension(typeof(Game).Assembly.Location);
        int? rerun = Rerun.AsNamed(self, args);
        if (rerun.HasValue) return rerun.Value;
        string here = AppDomain.CurrentDomain.BaseDirectory;
        if (self == "DuneSandbox")
        {
            string shipping = Path.Combine(here, "DuneSandbox", "Binaries", "Win64", "DuneSandbox-Win64-Shipping.exe");
            ProcessStartInfo start = new ProcessStartInfo(shipping, string.Join(" ", args.Select(Rerun.Quote))) { UseShellExecute = false, WorkingDirectory = Path.GetDirectoryName(shipping) };
            using (Process game = Process.Start(start)) { game.WaitForExit(); return game.ExitCode; }
        }
        List<string> log = new List<string> { "Dune: Awakening stand-in " + DateTime.Now.ToString("s") + ", arguments: " + string.Join(" ", args) };
        string ue4ss = Path.Combine(here, "ue4ss");
        bool loader = File.Exists(Path.Combine(ue4ss, "UE4SS.dll"));
        if (loader)
        {
            log.Add("UE4SS stand-in loader: reading ue4ss\\Mods\\mods.txt");
            string list = Path.Combine(ue4ss, "Mods", "mods.txt");
            foreach (string line in File.Exists(list) ? File.ReadAllLines(list) : new string[0])
            {
                string[] parts = line.Split(':');
                if (parts.Length != 2 || parts[1].Trim() != "1") continue;
                string name = parts[0].Trim(), folder = Path.Combine(ue4ss, "Mods", name);
                if (File.Exists(Path.Combine(folder, "Scripts", "main.lua"))) log.Add("Starting Lua mod '" + name + "'");
                else if (Directory.Exists(Path.Combine(folder, "dlls")) && Directory.GetFiles(Path.Combine(folder, "dlls"), "*.dll").Length != 0) log.Add("Starting C++ mod '" + name + "'");
                else log.Add("Mod '" + name + "' has no Scripts\\main.lua or dll; not started");
            }
        }
        string paks = Path.GetFullPath(Path.Combine(here, "..", "..", "Content", "Paks", "~mods"));
        if (Directory.Exists(paks))
            foreach (string folder in Directory.GetDirectories(paks).OrderBy(x => x, StringComparer.Ordinal))
                foreach (string pak in Directory.GetFiles(folder, "*.pak").OrderBy(x => x, StringComparer.Ordinal))
                    log.Add("Mounted pak ~mods/" + Path.GetFileName(folder) + "/" + Path.GetFileName(pak));
        log.AddRange(Saved(args));
        log.Add("Economy graded stock ready: " + (Environment.GetEnvironmentVariable("DRADATO_ECONOMY_GRADED_STOCK") == "1" ? "yes" : "no"));
        if (loader) File.WriteAllLines(Path.Combine(ue4ss, "UE4SS.log"), log);
        foreach (string line in log) Console.Error.WriteLine(line);
        int seconds, exit;
        Thread.Sleep(1000 * (int.TryParse(Environment.GetEnvironmentVariable("BELVOTIX_GAME_SECONDS"), out seconds) ? seconds : 8));
        return int.TryParse(Environment.GetEnvironmentVariable("BELVOTIX_GAME_EXIT"), out exit) ? exit : 0;
    }

    /// <summary>
    /// The save lives under -UserDir, or LocalAppData\DuneSandbox, in the signed-in Steam
    /// account's folder.
    /// </summary>
    static IEnumerable<string> Saved(string[] args)
    {
        object user = Registry.GetValue(@"HKEY_CURRENT_USER\Software\Valve\Steam\ActiveProcess", "ActiveUser", 0);
        if (!(user is int) || (int)user == 0) return new[] { "No signed-in Steam account; no save." };
        string root = args.Where(a => a.StartsWith("-UserDir=", StringComparison.OrdinalIgnoreCase)).Select(a => a.Substring(9)).FirstOrDefault()
            ?? Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "DuneSandbox");
        string save = Path.Combine(root, "Saved", "Cloud", "PlayerClientStorage", "FLS_retail", (76561197960265728UL + (uint)(int)user).ToString(), "game.db");
        if (!File.Exists(save)) { GameSave.Create(save); return new[] { "Created a new save: " + save }; }
        List<string> rows = GameSave.Stock(save);
        return new[] { "Save " + save + " holds " + rows.Count + " graded stock row(s)" }.Concat(rows.Select(r => "  stock " + r));
    }
}
