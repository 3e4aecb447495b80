/*
 * Covers what a launch does to the game folder: deploying mods, restoring the folder afterwards,
 * recovering after a crash, refusing Economy content that does not match, grading the save's
 * vendor stock, and starting the game without mods. Each test takes a Fixture.Snapshot of the game
 * folder before preparing and compares it again after cleanup, recovery or failure.
 * RuntimeSession.Prepare writes a restore record in the launcher folder that Cleanup or Recover
 * removes. While that record exists, ModFiles.CheckSession and further Prepare calls throw.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading;
using Xunit;

namespace BelvoTix.Tests
{
    public class LaunchTests
    {
        /// <summary>
        /// Enables every scanned mod and returns them in the order Sort gives, which is the order
        /// Prepare deploys them.
        /// </summary>
        private static List<ModInfo> Chosen(Fixture f)
        {
            List<ModInfo> mods = ModCatalog.Scan(f.Mods);
            foreach (ModInfo mod in mods) mod.Enabled = true;
            return ModCatalog.Sort(mods);
        }

        /// <summary>
        /// Supplies the runtime files that Prepare deploys next to the game, a loader DLL and a
        /// dwmapi.dll proxy, plus one Lua mod, one DLL mod and one pak mod with its signature file.
        /// </summary>
        private static void LuaNativeAndPakMods(Fixture f)
        {
            f.Write(Path.Combine(f.Launcher, "Runtime", "ue4ss", "UE4SS.dll"), "runtime");
            f.Write(Path.Combine(f.Launcher, "Runtime", "dwmapi.dll"), "proxy");
            f.Mod(f.Mods, "LuaMod", "Scripts/main.lua", null);
            f.Mod(f.Mods, "NativeMod", "dlls/main.dll", null);
            f.Mod(f.Mods, "PakMod", "Paks/PakMod.pak", null, "Paks/PakMod.sig", null);
        }

        [Fact]
        public void LaunchDeploysTheChosenModsInLoadOrderAndCleanupRestoresTheGameFolder()
        {
            using (Fixture f = new Fixture())
            {
                GameInstall game = f.MakeGame();
                LuaNativeAndPakMods(f);
                // The game's own dwmapi.dll lies where the proxy goes, so the test checks that it
                // is replaced during the session and brought back by Cleanup.
                f.Write(Path.Combine(f.Bin, "dwmapi.dll"), "the game's own file");
                SortedDictionary<string, string> before = Fixture.Snapshot(f.Game);
                List<ModInfo> mods = Chosen(f);
                Assert.Empty(ModCatalog.Evaluate(mods, game, AuthorValidation.RuntimeVersion(f.Launcher), "2.1.7").Errors);
                // One second is taken off so that the log written just below still counts as newer
                // than the start time.
                DateTime began = DateTime.UtcNow.AddSeconds(-1);
                RuntimeSession session = RuntimeSession.Prepare(f.Launcher, game, mods, delegate { });
                // Only the Lua and DLL mods are listed, NativeMod before LuaMod in sorted order;
                // the pak mod goes under ~mods with a numbered folder, 001_PakMod, instead.
                Assert.Equal(new[] { "NativeMod : 1", "LuaMod : 1" }, File.ReadAllLines(Path.Combine(f.Bin, "ue4ss", "Mods", "mods.txt")));
                Assert.True(File.Exists(Path.Combine(f.Bin, "ue4ss", "Mods", "LuaMod", "Scripts", "main.lua")));
                Assert.Equal("proxy", File.ReadAllText(Path.Combine(f.Bin, "dwmapi.dll")));
                Assert.True(File.Exists(Path.Combine(f.Game, "DuneSandbox", "Content", "Paks", "~mods", "001_PakMod", "PakMod.sig")));
                Assert.Equal(game.ShippingPath, session.StartInfo.FileName);
                Assert.Equal(f.Bin, session.StartInfo.WorkingDirectory);
                File.WriteAllText(session.LogPath, "UE4SS v3.0.1\nStarting Lua mod 'LuaMod'\n");
                bool started;
                Assert.True(BetaReport.HasFreshLoader(session.LogPath, began, out started) && started);
                // Cleanup must restore the snapshot exactly, keep a copy of the loader log in the
                // launcher folder, and delete the restore record.
                session.Cleanup();
                Assert.Equal(before, Fixture.Snapshot(f.Game));
                Assert.Contains("LuaMod", File.ReadAllText(Path.Combine(f.Launcher, "UE4SS.log")));
                Assert.False(File.Exists(RuntimeSession.RecordPath(f.Launcher)));
            }
        }

        [Fact]
        public void AStartAfterACrashRecoversTheGameFolderFromTheRecord()
        {
            using (Fixture f = new Fixture())
            {
                GameInstall game = f.MakeGame();
                LuaNativeAndPakMods(f);
                SortedDictionary<string, string> before = Fixture.Snapshot(f.Game);
                // No Cleanup follows, which leaves the restore record in place as after a crash.
                RuntimeSession.Prepare(f.Launcher, game, Chosen(f), delegate { });
                Assert.Throws<IOException>(() => ModFiles.CheckSession(f.Launcher));
                Assert.Throws<IOException>(() => RuntimeSession.Prepare(f.Launcher, game, Chosen(f), delegate { }));
                RuntimeSession.Recover(f.Launcher, game, delegate { });
                Assert.Equal(before, Fixture.Snapshot(f.Game));
                ModFiles.CheckSession(f.Launcher);
            }
        }

        [Fact]
        public void AnUnreadableRestoreRecordIsAReportedRecoveryFailure()
        {
            using (Fixture f = new Fixture())
            {
                GameInstall game = f.MakeGame();
                f.Write(RuntimeSession.RecordPath(f.Launcher), "{ not json");
                // A record that is not JSON makes Recover throw RecoveryException, which Fail maps
                // to the code "record-unreadable" at the stage "read".
                RecoveryException error = Assert.Throws<RecoveryException>(() => RuntimeSession.Recover(f.Launcher, game, delegate { }));
                BetaSession report = new BetaSession();
                report.Fail(error);
                Assert.Equal("record-unreadable", report.recoveryCode);
                Assert.Equal("read", report.recoveryStage);
            }
        }

        [Fact]
        public void AFailedPreparationLeavesTheGameFolderUntouched()
        {
            using (Fixture f = new Fixture())
            {
                GameInstall game = f.MakeGame();
                LuaNativeAndPakMods(f);
                SortedDictionary<string, string> before = Fixture.Snapshot(f.Game);
                List<ModInfo> mods = Chosen(f);
                // The Lua mod's folder is deleted after the scan, so Prepare fails partway; it
                // must leave no trace in the game folder and no restore record.
                Directory.Delete(Path.Combine(f.Mods, "LuaMod"), true);
                Assert.Throws<IOException>(() => RuntimeSession.Prepare(f.Launcher, game, mods, delegate { }));
                Assert.Equal(before, Fixture.Snapshot(f.Game));
                Assert.False(File.Exists(RuntimeSession.RecordPath(f.Launcher)));
            }
        }

        [Fact]
        public void EconomyModsWhoseFrameworkContentDoesNotMatchGiveEconomysError()
        {
            using (Fixture f = new Fixture())
            {
                GameInstall game = f.MakeGame();
                f.Write(Path.Combine(f.Launcher, "Runtime", "ue4ss", "UE4SS.dll"), "runtime");
                foreach (string folder in new[] { "DRADATO_Framework", "DRADATO_Economy_Ammo" })
                    ModFiles.ImportFolder(f.Launcher, Path.Combine(Fixture.Repository, "stubs", "mods", folder));
                SortedDictionary<string, string> before = Fixture.Snapshot(f.Game);
                IOException error = Assert.Throws<IOException>(() => RuntimeSession.Prepare(f.Launcher, game, Chosen(f), delegate { }));
                // A framework and an Economy mod whose content does not match must fail in
                // Prepare, with a message starting "Economy content:", before anything is
                // deployed.
                Assert.StartsWith("Economy content:", error.Message);
                Assert.Equal(before, Fixture.Snapshot(f.Game));
            }
        }

        [Fact]
        public void EconomyDirectGradesTheSavesStockBeforeTheGameStarts()
        {
            using (Fixture f = new Fixture())
            {
                GameInstall game = f.MakeGame();
                f.Write(Path.Combine(f.Launcher, "Runtime", "ue4ss", "UE4SS.dll"), "runtime");
                ModFiles.ImportFolder(f.Launcher, Path.Combine(Fixture.Repository, "stubs", "mods", "DRADATO_Economy_Direct"));
                RuntimeSession session = RuntimeSession.Prepare(f.Launcher, game, Chosen(f), delegate { });
                // Prepare only flags the request in the start environment; the stock is graded
                // later by EconomyRolls.Prepare.
                Assert.Equal("1", session.StartInfo.EnvironmentVariables[EconomyRolls.RequestKey]);
                session.Cleanup();
                string users = Path.Combine(f.Folder, "User");
                // The account folder is 76561197960265728 + 22202 = 76561197960287930, where 22202
                // is the ActiveUser value set below.
                string save = Path.Combine(users, "Saved", "Cloud", "PlayerClientStorage", "FLS_retail", "76561197960287930", "game.db");
                GameSave.Create(save);
                session.StartInfo.Arguments = "-UserDir=\"" + users + "\"";
                // The current user's ActiveUser value is replaced for the call and restored
                // afterwards, or deleted if it did not exist, so the machine's Steam state is left
                // as it was.
                using (Microsoft.Win32.RegistryKey steam = Microsoft.Win32.Registry.CurrentUser.CreateSubKey(@"Software\Valve\Steam\ActiveProcess"))
                {
                    object activeUser = steam.GetValue("ActiveUser");
                    steam.SetValue("ActiveUser", 22202);
                    try { EconomyRolls.Prepare(game, session.StartInfo); }
                    finally { if (activeUser != null) steam.SetValue("ActiveUser", activeUser); else steam.DeleteValue("ActiveUser", false); }
                }
                Assert.Equal("1", session.StartInfo.EnvironmentVariables[EconomyRolls.ReadyKey]);
                // After grading, the save holds 15 stock rows, and ReadyKey is set so the game is
                // told the stock is ready.
                Assert.Equal(15, GameSave.Stock(save).Count);
                Assert.Contains("TradingPost_Vendor1 Item_Ingot_Steel 4", GameSave.Stock(save));
                Assert.Equal(0, EconomyRolls.Refresh(save, new[] { "Item_Ammo_Rifle:3" }));
            }
        }

        [Fact]
        public void LocalSavePathsAreTheOnlyOnesEconomyRewrites()
        {
            // A rooted local path to a file named game.db is accepted. A relative path, a UNC
            // share in either slash style, and a file with another name are refused.
            RuntimeSession.CheckLocalSavePath(Path.Combine(Path.GetTempPath(), "game.db"));
            foreach (string path in new[] { "game.db", @"\\server\share\game.db", "//server/share/game.db", Path.Combine(Path.GetTempPath(), "other.db") })
                Assert.Throws<IOException>(() => RuntimeSession.CheckLocalSavePath(path));
        }

        [Fact]
        public void PlayWithoutModsStartsTheShippingProgramWithSkipIntroAndSeesItsExitCode()
        {
            using (Fixture f = new Fixture())
            {
                // The installation is made to exit with code 5 so the test can see that the code
                // is passed on.
                GameInstall game = f.MakeGame(exitCode: 5);
                SortedDictionary<string, string> before = Fixture.Snapshot(f.Game);
                RuntimeSession session = RuntimeSession.Prepare(f.Launcher, game, new List<ModInfo>(), delegate { });
                Assert.Equal(before, Fixture.Snapshot(f.Game));
                // The fixture's shipping program only carries the header GameInstall checks; the
                // launch script, which records its arguments, runs in its place.
                File.Copy(game.LaunchPath, game.ShippingPath, true);
                // true selects the route without mods, which is recorded as "direct-shipping".
                Core.StartInstallation(game, session.StartInfo, true);
                Assert.Equal("direct-shipping", Core.LastLaunchRoute);
                // The exit code arrives asynchronously, so the test polls up to 100 times at 100
                // ms, about 10 seconds.
                for (int wait = 0; wait < 100 && !Core.DirectGameExitCode.HasValue; wait++) Thread.Sleep(100);
                Assert.Equal(5, Core.DirectGameExitCode);
                // The script records the arguments it received, which must be exactly the two
                // intro-skipping switches.
                Assert.Equal("-nosplash -nostartupmovies", File.ReadAllText(Path.Combine(f.Bin, "arguments.txt")).Trim());
            }
        }
    }
}
