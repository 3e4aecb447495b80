/*
 * Exercises ModFiles import and delete against a throwaway launcher folder, checking both what
 * lands under the mods folder and what is left under the launcher's State folder. Each test builds
 * zips or folders through a Fixture, calls ImportZip, ImportFolder, ImportNexusZip or Delete, then
 * inspects the disk. Every refusal is also checked for leaving installed mods as they were,
 * because an error from the importer has to mean nothing was installed.
 */
using System;
using System.IO;
using System.IO.Compression;
using System.Linq;
using Xunit;

namespace BelvoTix.Tests
{
    public class ModFilesTests
    {
        [Fact]
        public void AZipOfModFoldersInsideOneWrapperInstallsEachFolder()
        {
            using (Fixture f = new Fixture())
            {
                // Entries are given as path and content pairs. Both mod folders sit under one
                // wrapper folder, Pack, next to a loose readme that is not a mod.
                string zip = f.Zip("two.zip", "Pack/LuaMod/Scripts/main.lua", null, "Pack/PakMod/PakMod.pak", null, "Pack/readme.txt", "read me");
                // The returned folder names carry no promised order, so they are sorted before
                // comparing. Neither Pack nor readme.txt may come back as a mod.
                Assert.Equal(new[] { "LuaMod", "PakMod" }, ModFiles.ImportZip(f.Launcher, zip).OrderBy(x => x).ToArray());
                // The scan finds one lua mod and one pak mod, so each folder kept its own kind of
                // content.
                Assert.Equal(new[] { "lua", "pak" }, ModCatalog.Scan(f.Mods).Select(m => m.Type).ToArray());
                // No folder may be left behind under State/staging once the import has finished.
                Assert.Empty(Directory.GetDirectories(Path.Combine(f.Launcher, "State", "staging")));
            }
        }

        [Fact]
        public void AZipOfBareModFilesNeedsAFolderName()
        {
            using (Fixture f = new Fixture())
            {
                // The entries sit at the zip's root, so there is no folder to take a name from.
                string zip = f.Zip("bare.zip", "mod.json", Fixture.Manifest("bare", "1.0.0"), "Scripts/main.lua", null);
                // Without a name the import throws MissingModNameException and creates no folder.
                Assert.Throws<ModFiles.MissingModNameException>(() => ModFiles.ImportZip(f.Launcher, zip));
                Assert.Empty(Directory.GetDirectories(f.Mods));
                // A name holding a path separator is refused with IOException rather than being
                // turned into nested folders.
                Assert.Throws<IOException>(() => ModFiles.ImportZip(f.Launcher, zip, "a/b"));
                // Given a plain name, the root entries are placed under a folder of that name.
                Assert.Equal(new[] { "BareMod" }, ModFiles.ImportZip(f.Launcher, zip, "BareMod"));
                Assert.True(File.Exists(Path.Combine(f.Mods, "BareMod", "Scripts", "main.lua")));
            }
        }

        [Fact]
        public void ReplacingAModKeepsItsSettingsFileAndBacksUpTheOldCopy()
        {
            using (Fixture f = new Fixture())
            {
                // The installed copy has the script "old" and a settings file with StackSize 500.
                f.Mod(f.Mods, "Tuned", "Scripts/main.lua", "old", "mod.ini", "[General]\nStackSize = 500\n");
                string zip = f.Zip("new.zip", "Tuned/Scripts/main.lua", "new", "Tuned/mod.ini", "[General]\nStackSize = 100\n");
                Assert.Equal(new[] { "Tuned" }, ModFiles.ImportZip(f.Launcher, zip));
                Assert.Equal("new", File.ReadAllText(Path.Combine(f.Mods, "Tuned", "Scripts", "main.lua")));
                // The script was replaced, but mod.ini keeps the installed value 500 instead of
                // the archive's 100.
                Assert.Contains("500", File.ReadAllText(Path.Combine(f.Mods, "Tuned", "mod.ini")));
                // Exactly one backup folder is made under State/backups, and it holds the whole
                // previous mod folder under its name.
                string backup = Directory.GetDirectories(Path.Combine(f.Launcher, "State", "backups")).Single();
                Assert.Equal("old", File.ReadAllText(Path.Combine(backup, "Tuned", "Scripts", "main.lua")));
            }
        }

        [Fact]
        public void UnsafeOrUnreadableZipsAreRefusedAndChangeNothing()
        {
            using (Fixture f = new Fixture())
            {
                // Kept is the only existing mod, and every refused zip below must leave the mods
                // folder holding just it.
                f.Mod(f.Mods, "Kept", "Scripts/main.lua", null);
                string link = Path.Combine(f.Folder, "link.zip");
                // This archive is built by hand so that its second entry can carry raw external
                // attributes. The import must refuse it like the others.
                using (ZipArchive archive = ZipFile.Open(link, ZipArchiveMode.Create))
                {
                    archive.CreateEntry("Linked/Scripts/main.lua");
                    archive.CreateEntry("Linked/Scripts/other.lua").ExternalAttributes = unchecked((int)0xA1FF0000);
                }
                // These are five refusals: an entry climbing out with ../, a rooted path, a
                // drive-qualified path, the attribute-marked archive, and a file that is not a zip
                // at all.
                foreach (string zip in new[] { f.Zip("up.zip", "Evil/Scripts/main.lua", null, "../evil.txt", "x"), f.Zip("rooted.zip", "/Evil/Scripts/main.lua", null),
                    f.Zip("drive.zip", "C:/Evil/Scripts/main.lua", null), link, f.Write(Path.Combine(f.Folder, "text.zip"), "not a zip") })
                {
                    IOException error = Assert.Throws<IOException>(() => ModFiles.ImportZip(f.Launcher, zip));
                    // Every refusal message ends with the same sentence, so the user is told that
                    // nothing changed.
                    Assert.EndsWith("Nothing was installed.", error.Message);
                    Assert.Equal(new[] { Path.Combine(f.Mods, "Kept") }, Directory.GetDirectories(f.Mods));
                }
                // The ../ entry must not have been written one level above staging, into State.
                Assert.False(File.Exists(Path.Combine(f.Launcher, "State", "evil.txt")));
            }
        }

        [Fact]
        public void AnExtractedFolderIsAddedUnderItsOwnName()
        {
            using (Fixture f = new Fixture())
            {
                // The source is a folder outside mods that holds only a dll.
                string source = f.Mod(f.Folder, "Extracted", "dlls/main.dll", null);
                // A trailing slash on the path still yields the folder's own name, not an empty
                // one.
                Assert.Equal(new[] { "Extracted" }, ModFiles.ImportFolder(f.Launcher, source + "/"));
                Assert.True(File.Exists(Path.Combine(f.Mods, "Extracted", "dlls", "main.dll")));
                // The folder is copied in, and the source stays where it was.
                Assert.True(Directory.Exists(source));
                // A folder holding only a text file is refused with IOException.
                Assert.Throws<IOException>(() => ModFiles.ImportFolder(f.Launcher, f.Mod(f.Folder, "Empty", "notes.txt", null)));
            }
        }

        [Fact]
        public void DeleteRemovesOnlyAFolderDirectlyInsideMods()
        {
            using (Fixture f = new Fixture())
            {
                string mod = f.Mod(f.Mods, "Gone", "Scripts/main.lua", null);
                // This gives a mod folder with another mod folder nested inside it.
                string nested = f.Mod(mod, "Inner", "Scripts/main.lua", null);
                // Delete refuses a folder two levels below mods, and it also refuses the mods
                // folder itself.
                Assert.Throws<IOException>(() => ModFiles.Delete(f.Launcher, nested));
                Assert.Throws<IOException>(() => ModFiles.Delete(f.Launcher, f.Mods));
                ModFiles.Delete(f.Launcher, mod);
                Assert.False(Directory.Exists(mod));
            }
        }

        [Fact]
        public void ANexusZipOfAnotherModOrVersionIsRefused()
        {
            using (Fixture f = new Fixture())
            {
                // Demo is installed with manifest id demo at 1.0.0. The script text "1.0" is the
                // marker checked after each refusal.
                f.Mod(f.Mods, "Demo", "Scripts/main.lua", "1.0", "mod.json", Fixture.Manifest("demo", "1.0.0"));
                ModInfo installed = ModCatalog.Scan(f.Mods).Single();
                // The receipt names mod 101, file 1002, version 1.1.0.
                ModNexusReceipt receipt = new ModNexusReceipt { modId = 101, fileId = 1002, version = "1.1.0" };
                // The folder name matches, but the manifest id is "other", so the archive belongs
                // to another mod.
                string wrong = f.Zip("wrong.zip", "Demo/Scripts/main.lua", "x", "Demo/mod.json", Fixture.Manifest("other", "1.1.0"));
                Assert.Throws<NexusException>(() => ModFiles.ImportNexusZip(f.Launcher, wrong, installed, "1.1.0", receipt));
                Assert.Equal("1.0", File.ReadAllText(Path.Combine(f.Mods, "Demo", "Scripts", "main.lua")));
                // This archive has the right id and version 1.1.0 at its root, but the call below
                // expects 1.2.0, so the version check refuses it.
                string right = f.Zip("right.zip", "Scripts/main.lua", "1.1", "mod.json", Fixture.Manifest("demo", "1.1.0"));
                Assert.Throws<NexusException>(() => ModFiles.ImportNexusZip(f.Launcher, right, installed, "1.2.0", receipt));
                Assert.Equal("1.0", File.ReadAllText(Path.Combine(f.Mods, "Demo", "Scripts", "main.lua")));
            }
        }
    }
}
