/*
 * Runs the real Windows Forms windows and reads their controls back, to check how the Manager list
 * and the NexusForm update page tie into files on disk. Find searches the control tree for the
 * first control of a type that passes an optional test. Pump keeps processing window messages
 * until a condition holds or 30 seconds pass. Each test shows a window, waits through Pump for its
 * background work, then closes it and checks what was saved.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;
using Xunit;

namespace BelvoTix.Tests
{
    /// <summary>
    /// The window's own joins, run on a display (CI gives one through xvfb-run).
    /// </summary>
    public class WindowTests
    {
        /// <summary>
        /// The search is depth first: each child is tested before its own children, so the first
        /// match in Controls order wins, and null means nothing matched.
        /// </summary>
        private static T Find<T>(Control parent, Func<T, bool> match = null) where T : Control
        {
            foreach (Control child in parent.Controls)
            {
                T found = child as T;
                if (found != null && (match == null || match(found))) return found;
                found = Find(child, match);
                if (found != null) return found;
            }
            return null;
        }

        private static void Pump(Func<bool> done)
        {
            // Calling DoEvents every 20 ms lets results queued to the window be applied on this
            // thread.
            for (DateTime end = DateTime.UtcNow.AddSeconds(30); !done() && DateTime.UtcNow < end; Thread.Sleep(20)) Application.DoEvents();
            // This fails the test if the condition still does not hold when the 30 seconds run
            // out.
            Assert.True(done());
        }

        [Fact]
        public void StartListsTheModsWithTheirStatusAndClosingRemembersTheWindow()
        {
            using (Fixture f = new Fixture())
            {
                // There are three mods: LuaMod with a manifest, Broken with only a text file, and
                // Tuned with a labelled integer setting.
                f.Mod(f.Mods, "LuaMod", "Scripts/main.lua", null, "mod.json", Fixture.Manifest("lua.mod", "1.2.0"));
                f.Mod(f.Mods, "Broken", "notes.txt", null);
                f.Mod(f.Mods, "Tuned", "Scripts/main.lua", null, "mod.ini", "; @type integer\n; @label Stack size\nStackSize = 100\n");
                using (Manager manager = new Manager(f.Launcher))
                {
                    manager.Show();
                    DataGridView grid = Find<DataGridView>(manager);
                    // The grid being enabled with three rows marks the end of the first load.
                    Pump(() => grid.Enabled && grid.Rows.Count == 3);
                    // Rows come in folder order Broken, LuaMod, Tuned. Broken needs attention, and
                    // the other two start disabled.
                    Assert.Equal(new[] { "Needs attention", "Disabled", "Disabled" }, grid.Rows.Cast<DataGridViewRow>().Select(r => (string)r.Cells["Status"].Value));
                    // Only Tuned, which has annotated settings, gets the gear in its ModSettings
                    // cell.
                    Assert.Equal(new[] { "", "", "⚙" }, grid.Rows.Cast<DataGridViewRow>().Select(r => (string)r.Cells["ModSettings"].Value));
                    Assert.Contains("0 selected / 3 installed", Find<Label>(manager, l => l.Text.Contains("installed")).Text);
                    manager.Close();
                }
                // Closing wrote profile.json with the window placement and one entry per mod
                // folder.
                Profile saved = Prefs.Read(Path.Combine(f.Launcher, "State", "profile.json"));
                Assert.NotNull(saved.window);
                Assert.Equal(new[] { "Broken", "LuaMod", "Tuned" }, saved.mods.Select(c => c.folder));
                // A profile that can be read but not replaced keeps the window open once, with the
                // reason, and the next close goes through.
                File.Delete(Path.Combine(f.Launcher, "State", "profile.json.bak"));
                // A directory now stands where the backup file was.
                Directory.CreateDirectory(Path.Combine(f.Launcher, "State", "profile.json.bak"));
                using (Manager manager = new Manager(f.Launcher))
                {
                    manager.Show();
                    DataGridView grid = Find<DataGridView>(manager);
                    Pump(() => grid.Enabled && grid.Rows.Count == 3);
                    manager.Close();
                    // The first Close is cancelled and the reason is shown in a label. The second
                    // Close disposes the form.
                    Assert.True(manager.Visible);
                    Assert.NotNull(Find<Label>(manager, l => l.Text.StartsWith("Could not save your launcher choices")));
                    manager.Close();
                    Assert.True(manager.IsDisposed);
                }
            }
        }

        [Fact]
        public void TheUpdatePageRunsItsQueueWhenShownAndKeepsItsSummaryUntilClosed()
        {
            using (Fixture f = new Fixture())
            {
                // The {0} and {1} slots are filled with Replace rather than string.Format, because
                // Format would fail on the JSON braces.
                string manifest = "{\"schemaVersion\":2,\"id\":\"demo\",\"name\":\"Demo\",\"version\":\"{0}\",\"game\":{\"editions\":[{\"store\":\"steam\",\"steamAppId\":\"1172710\"}]}," +
                    "\"requires\":[{\"id\":\"dradato-launcher\",\"minVersion\":\"1.2.17\"}],\"nexus\":{\"modId\":101,\"fileId\":{1}}}";
                f.Mod(f.Mods, "Demo", "Scripts/main.lua", null, "mod.json", manifest.Replace("{0}", "1.0.0").Replace("{1}", "1001"));
                ModInfo installed = ModCatalog.Scan(f.Mods).Single();
                byte[] zip = File.ReadAllBytes(f.Zip("update.zip", "Demo/Scripts/main.lua", "new", "Demo/mod.json", manifest.Replace("{0}", "1.1.0").Replace("{1}", "1002")));
                Served served = new Served();
                served.Json("/v1/users/validate.json", "{\"user_id\":7,\"name\":\"Tester\",\"is_premium\":true}");
                served.Json("/v1/games/duneawakening/mods/101/files.json", "{\"files\":[{\"file_id\":1002,\"category_id\":1,\"version\":\"1.1.0\",\"file_name\":\"Demo-1.1.0.zip\"}],\"file_updates\":[{\"old_file_id\":1001,\"new_file_id\":1002}]}");
                served.Json("/v1/games/duneawakening/mods/101/files/1002/download_link.json", "[{\"URI\":\"https://files.nexus-cdn.com/101/1002/Demo-1.1.0.zip\"}]");
                served.Routes["/101/1002/Demo-1.1.0.zip"] = () => new HttpResponseMessage(HttpStatusCode.OK) { Content = new ByteArrayContent(zip) };
                // The lookup key is NexusClient.Digest of update.zip, the same bytes served at the
                // download route.
                served.Json("/v1/games/duneawakening/mods/md5_search/" + NexusClient.Digest(Path.Combine(f.Folder, "update.zip"), System.Security.Cryptography.MD5.Create()) + ".json",
                    "[{\"mod\":{\"mod_id\":101},\"file_details\":{\"file_id\":1002}}]");
                NexusClient client = new NexusClient("stand-in-premium-key-0001", served, served);
                // The target file is resolved offline from the same listing, parsed by
                // ParseListing from the deserialized JSON.
                NexusFile file = NexusClient.Resolve(installed, NexusClient.ParseListing(new System.Web.Script.Serialization.JavaScriptSerializer().DeserializeObject(
                    "{\"files\":[{\"file_id\":1002,\"category_id\":1,\"version\":\"1.1.0\",\"file_name\":\"Demo-1.1.0.zip\"}],\"file_updates\":[{\"old_file_id\":1001,\"new_file_id\":1002}]}")));
                int refreshed = 0;
                bool closed = false;
                // The refresh callback counts its calls. The form is given one queued request to
                // move Demo to file 1002.
                using (NexusForm form = new NexusForm(f.Launcher, delegate { refreshed++; }, client, null, null, new[] { new NexusUpdateRequest { Mod = installed, File = file } }))
                {
                    form.FormClosed += delegate { closed = true; };
                    form.Show();
                    // Waiting for both a summary and an enabled Cancel button means the queue has
                    // finished.
                    Pump(() => form.Summary != null && Find<Button>(form, b => b.Text == "Cancel").Enabled);
                    Assert.False(form.HasFailures);
                    Assert.StartsWith("1 mod update(s) installed.", form.Summary);
                    // The form stays open after finishing, so its summary remains visible.
                    Assert.False(closed);
                    // The fourth cell of the Demo row reads "Up to Date".
                    Assert.Equal("Up to Date", Find<DataGridView>(form).Rows[0].Cells[3].Value);
                    Find<Button>(form, b => b.Text == "Cancel").PerformClick();
                    Assert.True(closed);
                }
                // The refresh callback ran exactly once.
                Assert.Equal(1, refreshed);
                Assert.Equal("1.1.0", ModCatalog.Scan(f.Mods).Single().Version);
                // The installed manifest now reads 1.1.0, and the receipt under
                // State/nexus/receipts records file 1002.
                Assert.Contains("\"fileId\":1002", File.ReadAllText(Path.Combine(f.Launcher, "State", "nexus", "receipts", "Demo.json")));
            }
        }
    }
}
