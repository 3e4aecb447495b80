/*
 * Checks that ModSettingsDocument reads a mod.ini whose keys are typed by "; @" comment lines and
 * writes edits back without touching the rest of the text. It also checks that the declared range
 * is enforced on save, and that saving is refused once the file changed on disk after it was read.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Xunit;

namespace BelvoTix.Tests
{
    public class SettingsTests
    {
        [Fact]
        public void TheGearEditsAnnotatedSettingsInPlaceAndRefusesOutsideChanges()
        {
            using (Fixture f = new Fixture())
            {
                // There are three annotated keys: an integer from 1 to 999 with a trailing note, a
                // boolean stored as 1, and an enum with three choices.
                string ini = "[General]\n; @type integer\n; @min 1\n; @max 999\nStackSize = 100   ; note\n; @type boolean\nShowHints = 1\n; @type enum\n; @choices Low, Medium, High\nQuality = Medium\n";
                f.Mod(f.Mods, "Tuned", "Scripts/main.lua", null, "mod.ini", ini);
                ModSettingsDocument document = ModSettingsDocument.Discover(ModCatalog.Scan(f.Mods).Single());
                Dictionary<string, object> values = document.Values();
                // Values are keyed as Section/Key. Integers come back as decimal and enums as
                // their text.
                Assert.Equal(100m, values["General/StackSize"]);
                values["General/StackSize"] = 250m;
                values["General/ShowHints"] = false;
                Assert.Equal("Medium", values["General/Quality"]);
                values["General/Quality"] = "High";
                document.Save(values);
                string path = Path.Combine(f.Mods, "Tuned", "mod.ini");
                // The saved file equals the original with only the three values changed. Spacing,
                // comments and the trailing note are kept, and false is written as 0.
                Assert.Equal(ini.Replace("100", "250").Replace("ShowHints = 1", "ShowHints = 0").Replace("= Medium", "= High"), File.ReadAllText(path));
                values["General/StackSize"] = 5000m;
                // 5000 is above @max 999, so Save throws FormatException.
                Assert.Throws<FormatException>(() => document.Save(values));
                File.AppendAllText(path, "; edited elsewhere\n");
                values["General/StackSize"] = 7m;
                // After the outside append, even the in-range value 7 is refused with IOException.
                Assert.Throws<IOException>(() => document.Save(values));
            }
        }
    }
}
