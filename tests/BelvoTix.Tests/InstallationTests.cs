/*
 * Covers finding and recording the game installation, parsing KeyValues text, splitting command
 * lines, validating mods, sorting them by dependency, and writing the compatibility report. Most
 * tests build a throwaway folder tree through Fixture, whose MakeGame lays out a Steam-style
 * installation with an app manifest for build 27097626. The assembly attribute turns off parallel
 * runs, so tests that touch shared state such as the current user's registry do not overlap.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Web.Script.Serialization;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace BelvoTix.Tests
{
    public class InstallationTests
    {
        /// <summary>
        /// Exit codes as shown here: 0 for a game folder, 3 for a folder that is not one, and 2 for
        /// a second run writing to the same report file.
        /// </summary>
        [Fact]
        public void InspectGameReportsTheSteamInstallationAndItsManifestBuild()
        {
            using (Fixture f = new Fixture())
            {
                f.MakeGame();
                string report = Path.Combine(f.Folder, "report.json");
                Assert.Equal(0, InstallReport.Run(new[] { "--inspect-game", f.Game, "--report", report }));
                // The serializer turns JSON arrays into object[] and objects into
                // Dictionary<string, object>, hence the casts.
                var data = (Dictionary<string, object>)new JavaScriptSerializer().DeserializeObject(File.ReadAllText(report));
                var installation = (Dictionary<string, object>)((object[])data["installations"])[0];
                Assert.Equal("steam", installation["store"]);
                Assert.Equal("27097626", installation["steamBuild"]);
                Assert.Equal(true, installation["canDeploy"]);
                Assert.Equal(3, InstallReport.Run(new[] { "--inspect-game", f.Mods, "--report", Path.Combine(f.Folder, "none.json") }));
                Assert.Equal(2, InstallReport.Run(new[] { "--inspect-game", f.Game, "--report", report }));
            }
        }

        /// <summary>
        /// The library path is written with doubled backslashes because the KeyValues reader turns
        /// \\ into \. A leading // line checks that comments are skipped before the first key.
        /// </summary>
        [Fact]
        public void DiscoverFollowsSteamLibraryFoldersToTheGame()
        {
            using (Fixture f = new Fixture())
            {
                f.MakeGame();
                string steam = Path.Combine(f.Folder, "SteamMain");
                // The library is listed under the key "0" with a "path" value, inside the
                // top-level "libraryfolders" section.
                f.Write(Path.Combine(steam, "steamapps", "libraryfolders.vdf"),
                    "// libraries\n\"libraryfolders\"\n{\n\t\"0\"\n\t{\n\t\t\"path\"\t\t\"" + f.Library.Replace("\\", "\\\\") + "\"\n\t}\n}\n");
                List<GameInstall> games = GameInstall.Discover(new[] { steam }, null);
                Assert.Single(games);
                Assert.Equal(f.Game, games[0].Root);
                Assert.Equal("27097626", games[0].SteamBuild);
            }
        }

        [Fact]
        public void KeyValuesTextKeepsEscapesAndRefusesMalformedText()
        {
            // The parsed text is "A" // note, then { "Path" "C:\\Games\"x\"" "inner" { } }, where
            // the comment runs to the newline and both escapes are decoded.
            Dictionary<string, object> map = Vdf.Parse("\"A\" // note\n{ \"Path\" \"C:\\\\Games\\\"x\\\"\" \"inner\" { } }");
            // Lookups use other letter cases than the text ("a", "path", "INNER") because sections
            // compare keys without regard to case.
            Assert.Equal("C:\\Games\"x\"", Vdf.Text(Vdf.Section(map, "a"), "path"));
            Assert.NotNull(Vdf.Section(Vdf.Section(map, "A"), "INNER"));
            // "A" holds a section, so reading it as text gives null.
            Assert.Null(Vdf.Text(map, "A"));
            // The three malformed inputs fail in order on an unclosed section, on a '}' at top
            // level, and on an unquoted key.
            Assert.Throws<FormatException>(() => Vdf.Parse("\"A\" { \"b\" \"c\""));
            Assert.Throws<FormatException>(() => Vdf.Parse("\"A\" \"b\" }"));
            Assert.Throws<FormatException>(() => Vdf.Parse("A { }"));
        }

        [Fact]
        public void TheChosenGameFolderIsSavedAndOtherFoldersAreRefused()
        {
            using (Fixture f = new Fixture())
            {
                f.MakeGame();
                // A folder inside the installation, such as Bin, resolves to the game root; the
                // mods folder resolves to nothing.
                Assert.Equal(f.Game, Core.SelectedRoot(f.Bin));
                Assert.Null(Core.SelectedRoot(f.Mods));
                string file = Path.Combine(f.Launcher, "State", "game-path.txt");
                Assert.Null(Core.LoadPath(file));
                // Saving a quoted and padded path must not throw; the plain save that follows is
                // the value that LoadPath is expected to return.
                Core.SavePath(file, " \"" + f.Game + "/\" ");
                Core.SavePath(file, f.Game);
                Assert.Equal(f.Game, Core.LoadPath(file));
                // FullPath refuses both a path that is only white space and one containing a tab.
                Assert.Throws<ArgumentException>(() => Core.FullPath("  "));
                Assert.Throws<ArgumentException>(() => Core.FullPath("a\tb"));
            }
        }

        [Fact]
        public void ArgumentsSplitByWindowsQuoteAndBackslashRules()
        {
            Assert.Equal(new[] { "-UserDir=C:\\Saves\\A B", "-x" }, Core.SplitArguments("\"-UserDir=C:\\Saves\\A B\"  -x"));
            // The raw text is a\\b c\"d e\\"" "". Backslashes not before a quote stay as they are
            // (a\\b); an odd count before a quote yields a literal quote (c"d); an even count
            // halves and the quote toggles quoting, so e\\"" gives e\. The lone "" gives an empty
            // argument.
            Assert.Equal(new[] { "a\\\\b", "c\"d", "e\\" , "" }, Core.SplitArguments("a\\\\b c\\\"d e\\\\\"\" \"\""));
            // Three backslashes before a quote give one backslash and a literal quote: x\\\"y
            // becomes x\"y.
            Assert.Equal(new[] { "x\\\"y" }, Core.SplitArguments("x\\\\\\\"y"));
            Assert.Empty(Core.SplitArguments("   "));
        }

        [Fact]
        public void ValidationReportsValidAndInvalidModsWithTheirExitCodes()
        {
            using (Fixture f = new Fixture())
            {
                f.Mod(f.Mods, "PakMod", "Paks/PakMod.pak", null, "mod.json", Fixture.Manifest("pak.mod", "1.0.0"));
                string report = Path.Combine(f.Folder, "valid.json");
                // Exit 0 with "valid":true while the only mod is complete.
                Assert.Equal(0, AuthorValidation.Run(new[] { "--validate", f.Mods, "--game-build", "27097626", "--report", report }));
                Assert.Contains("\"valid\":true", File.ReadAllText(report));
                f.Mod(f.Mods, "Needs", "Paks/Needs.pak", null, "mod.json", Fixture.Manifest("needs", "1.0.0", ",\"requires\":[{\"id\":\"missing.dep\"}]"));
                // Adding a mod that requires an id no scanned mod provides makes the run return 1
                // and name the missing id in the report.
                Assert.Equal(1, AuthorValidation.Run(new[] { "--validate", f.Mods, "--game-build", "27097626", "--report", report }));
                Assert.Contains("missing.dep", File.ReadAllText(report));
                // Without --game-build and with the report path inside the validated folder, the
                // run returns 2.
                Assert.Equal(2, AuthorValidation.Run(new[] { "--validate", f.Mods, "--report", Path.Combine(f.Mods, "inside.json") }));
            }
        }

        [Fact]
        public void AutoSortPutsADependencyFirstKeepsTheRestInOrderAndRefusesACycle()
        {
            using (Fixture f = new Fixture())
            {
                f.Mod(f.Mods, "A_User", "Scripts/main.lua", null, "mod.json", Fixture.Manifest("user", "1.0.0", ",\"requires\":[{\"id\":\"lib\"}]"));
                f.Mod(f.Mods, "B_Free", "Scripts/main.lua", null, "mod.json", Fixture.Manifest("free", "1.0.0"));
                f.Mod(f.Mods, "C_Lib", "Scripts/main.lua", null, "mod.json", Fixture.Manifest("lib", "1.0.0"));
                // Mods come back in folder order A_User, B_Free, C_Lib. Sorting moves C_Lib ahead
                // of A_User because "user" requires "lib", and B_Free, which has no links, stays
                // first.
                List<ModInfo> mods = ModCatalog.Scan(f.Mods);
                foreach (ModInfo mod in mods) mod.Enabled = true;
                Assert.Equal(new[] { "B_Free", "C_Lib", "A_User" }, ModCatalog.Sort(mods).Select(m => m.FolderName));
                // "lib" now also loads after "user", while "user" still requires "lib", which
                // closes a cycle that Sort must refuse.
                f.Write(Path.Combine(f.Mods, "C_Lib", "mod.json"), Fixture.Manifest("lib", "1.0.0", ",\"loadAfter\":[\"user\"]"));
                mods = ModCatalog.Scan(f.Mods);
                foreach (ModInfo mod in mods) mod.Enabled = true;
                Assert.Throws<InvalidOperationException>(() => ModCatalog.Sort(mods));
            }
        }

        [Fact]
        public void TheCompatibilityReportHoldsTheInstallationModsAndSessionWithoutAbsolutePaths()
        {
            using (Fixture f = new Fixture())
            {
                GameInstall game = f.MakeGame();
                f.Mod(f.Mods, "LuaMod", "Scripts/main.lua", null, "mod.json", Fixture.Manifest("lua.mod", "1.2.0"));
                List<ModInfo> mods = ModCatalog.Scan(f.Mods);
                mods[0].Enabled = true;
                BetaSession session = new BetaSession { withoutMods = false, requestedMods = 1, launchRoute = "direct-shipping", gameExitCode = 3 };
                // Fail on the session is what makes the saved outcome "failed" below.
                session.Fail(new IOException("The game closed during startup"));
                string report = BetaReport.Save(Path.Combine(f.Folder, "compatibility.json"), game, mods, session);
                string text = File.ReadAllText(report);
                var data = (Dictionary<string, object>)new JavaScriptSerializer().DeserializeObject(text);
                Assert.Equal("steam", ((Dictionary<string, object>)data["installation"])["store"]);
                Assert.Equal("lua.mod", ((Dictionary<string, object>)((object[])data["selectedMods"])[0])["id"]);
                var saved = (Dictionary<string, object>)data["session"];
                Assert.Equal("failed", saved["outcome"]);
                Assert.Equal("direct-shipping", saved["launchRoute"]);
                // JavaScriptSerializer reads the number back as an int, so it compares equal to 3.
                Assert.Equal(3, saved["gameExitCode"]);
                // The fixture's temporary folder must not appear anywhere in the report text, so
                // absolute paths are kept out of it.
                Assert.DoesNotContain(f.Folder, text);
            }
        }
    }
}
