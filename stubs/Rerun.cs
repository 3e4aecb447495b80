// Part of the stand-ins for Steam and the game (not the launcher's code). Mono runs a started
// .exe as "mono-sgen", but the launcher finds Steam and the game by process name, so each
// stand-in runs itself again through a copy of the Mono runtime named after it.
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;

static class Rerun
{
    /// <summary>
    /// The exit code of the named run, or null when this is that run.
    /// </summary>
    internal static int? AsNamed(string name, string[] args)
    {
        if (Environment.GetEnvironmentVariable("BELVOTIX_STAND_IN") == name) return null;
        string folder = Path.Combine(Path.GetTempPath(), "belvotix-stand-in-runtime");
        string runtime = Path.Combine(folder, name);
        if (!File.Exists(runtime))
        {
            Directory.CreateDirectory(folder);
            string temp = runtime + "." + Guid.NewGuid().ToString("N");
            File.Copy("/usr/bin/mono-sgen", temp);
            using (Process chmod = Process.Start("chmod", "755 \"" + temp + "\"")) chmod.WaitForExit();
            if (!File.Exists(runtime)) File.Move(temp, runtime); else File.Delete(temp);
        }
        string self = typeof(Rerun).Assembly.Location;
        ProcessStartInfo start = new ProcessStartInfo(runtime, string.Join(" ", new[] { self }.Concat(args).Select(Quote))) { UseShellExecute = false };
        start.EnvironmentVariables["BELVOTIX_STAND_IN"] = name;
        using (Process child = Process.Start(start)) { child.WaitForExit(); return child.ExitCode; }
    }

    internal static string Quote(string value) { return "\"" + value.Replace("\\", "\\\\").Replace("\"", "\\\"") + "\""; }
}
