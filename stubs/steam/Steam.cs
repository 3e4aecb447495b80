// Stand-in for Steam (steam.exe), not the launcher's code: registers its folder and a signed-in
// account in Mono's registry (HKCU\Software\Valve\Steam), as Steam does on Windows, and runs
// until stopped. With --register-only it registers and exits.
using System;
using System.Linq;
using System.Threading;
using Microsoft.Win32;

static class Steam
{
    static int Main(string[] args)
    {
        int? rerun = Rerun.AsNamed("steam", args);
        if (rerun.HasValue) return rerun.Value;
        string folder = AppDomain.CurrentDomain.BaseDirectory.TrimEnd('/');
        using (RegistryKey key = Registry.CurrentUser.CreateSubKey(@"Software\Valve\Steam")) { key.SetValue("SteamPath", folder); key.Flush(); }
        using (RegistryKey key = Registry.CurrentUser.CreateSubKey(@"Software\Valve\Steam\ActiveProcess")) { key.SetValue("ActiveUser", 22202, RegistryValueKind.DWord); key.Flush(); }
        if (args.Contains("--register-only")) return 0;
        Console.WriteLine("Steam stand-in: signed in, library " + folder);
        Thread.Sleep(Timeout.Infinite);
        return 0;
    }
}
