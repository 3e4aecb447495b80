/*
 * Runs a queue of mod update requests in a window and shows each row's outcome. Once the form is
 * shown, RunQueue validates the Nexus account and calls UpdateOne for each request in order. Each
 * row is marked done or failed, and cancellation or a StopBatch error ends the batch. UpdateOne
 * rechecks that the installed mod and chosen release are unchanged. It gets the ZIP by direct
 * download on Premium accounts, otherwise by watching the browser's download folder, and then
 * imports it. While work runs, Cancel and closing only request cancellation. NexusUpdateCell
 * paints two state values as buttons.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.IO;
using System.Linq;
using System.Collections;
using System.Threading;
using System.Threading.Tasks;
using System.Diagnostics;
using System.Windows.Forms;

namespace BelvoTix
{
    internal sealed class NexusForm : Form
    {
        private readonly string root;
        /// <summary>
        /// Called after each successful import, before the Installed callback.
        /// </summary>
        private readonly Action refresh;
        private readonly IList<NexusUpdateRequest> requests;
        private readonly Label status, account;
        private readonly DataGridView grid;
        private readonly Button cancelButton, chooseZip;
        private readonly ToolTip hints;
        private NexusClient client;
        /// <summary>
        /// Exists only while RunQueue runs; Cancel and Closing use it only while working is set.
        /// </summary>
        private CancellationTokenSource cancellation;
        /// <summary>
        /// The active folder watcher while a non-Premium request waits for its browser download;
        /// the ZIP button feeds it through Offer.
        /// </summary>
        private NexusDownloads browserDownload;
        /// <summary>
        /// closeWhenDone is set when the user closes mid-run, so RunQueue's finally closes the form
        /// afterwards.
        /// </summary>
        private bool working, closeWhenDone;
        /// <summary>
        /// Counters for the summary; failed also backs HasFailures.
        /// </summary>
        private int installed, failed;
        /// <summary>
        /// Optional callbacks, raised per request after a successful install or after a row fails,
        /// with the message shown for that row.
        /// </summary>
        internal Action<ModInfo, NexusFile> Installed;
        internal Action<ModInfo, string> Failed;
        /// <summary>
        /// Text set by RunQueue when the queue ends, whether it finishes, is canceled or fails.
        /// </summary>
        internal string Summary;
        internal bool HasFailures { get { return failed != 0; } }

        /// <summary>
        /// The update page: account and status lines, one grid row per request (mod, installed
        /// version, Nexus version, state), Cancel and "Choose downloaded ZIP…". The queue starts
        /// once the form is shown.
        /// </summary>
        internal NexusForm(string root, Action refresh, NexusClient client, ModInfo mod, NexusFile file, IList<NexusUpdateRequest> queue)
        {
            this.root = root; this.refresh = refresh; this.client = client;
            requests = queue;
            Text = "Nexus mod updates"; BackColor = Color.FromArgb(8, 8, 13); ForeColor = Color.FromArgb(235, 236, 242);
            hints = new ToolTip();
            account = new Label { Dock = DockStyle.Fill, Text = "Checking the Nexus connection…", UseMnemonic = false, AccessibleName = "Nexus account" };
            status = new Label { Dock = DockStyle.Fill, Text = "Preparing updates…", UseMnemonic = false, AutoEllipsis = true, ForeColor = Color.FromArgb(255, 224, 155), AccessibleName = "Update status" };
            grid = new DataGridView { Dock = DockStyle.Fill, ReadOnly = true, AllowUserToAddRows = false, AllowUserToDeleteRows = false,
                RowHeadersVisible = false, SelectionMode = DataGridViewSelectionMode.FullRowSelect, MultiSelect = false,
                AutoSizeColumnsMode = DataGridViewAutoSizeColumnsMode.Fill, BackgroundColor = Color.FromArgb(19, 17, 27), AccessibleName = "Requested mod updates" };
            grid.DefaultCellStyle.BackColor = Color.FromArgb(19, 17, 27); grid.DefaultCellStyle.ForeColor = ForeColor;
            foreach (string header in new[] { "MOD", "INSTALLED", "NEXUS", "STATE" }) grid.Columns.Add(header, header);
            foreach (NexusUpdateRequest request in requests)
                grid.Rows.Add(request.Mod.Name, request.Mod.Version, request.File == null ? "" : request.File.Version, "Waiting");
            cancelButton = new LauncherButton(false) { Text = "Cancel", Dock = DockStyle.Fill };
            // Enabled only while UpdateOne waits for a browser download.
            chooseZip = new LauncherButton(false) { Text = "Choose downloaded ZIP…", Dock = DockStyle.Fill, Enabled = false };
            hints.SetToolTip(cancelButton, "Stop after the current step. Completed updates are kept.");
            hints.SetToolTip(chooseZip, "Pick the completed Nexus ZIP yourself if your browser saved it elsewhere.");
            hints.SetToolTip(grid, "Each requested mod and the state of its update.");
            TableLayoutPanel buttons = new TableLayoutPanel { Dock = DockStyle.Fill, ColumnCount = 3, RowCount = 1 };
            buttons.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100));
            buttons.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 220));
            buttons.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 120));
            buttons.Controls.Add(chooseZip, 1, 0); buttons.Controls.Add(cancelButton, 2, 0);
            TableLayoutPanel layout = new TableLayoutPanel { Dock = DockStyle.Fill, ColumnCount = 1, RowCount = 4, Padding = new Padding(12) };
            layout.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100));
            layout.RowStyles.Add(new RowStyle(SizeType.Absolute, 30)); layout.RowStyles.Add(new RowStyle(SizeType.Absolute, 52));
            layout.RowStyles.Add(new RowStyle(SizeType.Percent, 100)); layout.RowStyles.Add(new RowStyle(SizeType.Absolute, 52));
            layout.Controls.Add(account, 0, 0); layout.Controls.Add(status, 0, 1); layout.Controls.Add(grid, 0, 2); layout.Controls.Add(buttons, 0, 3);
            Controls.Add(layout);
            // Shown starts the queue, so the grid is visible before any network call.
            Shown += Start;
            cancelButton.Click += Cancel;
            chooseZip.Click += ChooseDownloadedZip;
            FormClosing += Closing;
            FormClosed += Closed;
        }

        /// <summary>
        /// Also sets the accessible description so assistive tools read the same text; UpdateOne
        /// uses it as the Progress&lt;string&gt; target.
        /// </summary>
        private void SetStatus(string message)
        {
            status.Text = message;
            status.AccessibleDescription = message;
        }
        /// <summary>
        /// Ignores re-entry while working. A failed request only marks its row and the loop
        /// continues, unless the error is a cancellation or a StopBatch NexusException. Those leave
        /// the loop and become the summary, and completed updates stay installed.
        /// </summary>
        private async Task RunQueue()
        {
            if (working) return;
            working = true; cancellation = new CancellationTokenSource();
            try
            {
                // Without a client no request runs, and the outer catch puts this message into the
                // summary.
                if (client == null) throw new NexusException("Connect your Nexus account in Settings before updating.");
                // The account is checked once, and its name and tier are shown before any update.
                NexusUser user = await client.Validate(cancellation.Token);
                account.Text = user.Name + " · " + (user.Premium ? "Nexus Premium" : "Free Nexus account");
                for (int i = 0; i < requests.Count; i++)
                {
                    cancellation.Token.ThrowIfCancellationRequested();
                    NexusUpdateRequest request = requests[i];
                    DataGridViewRow row = grid.Rows[i];
                    try
                    {
                        // Making the row current keeps the request being processed scrolled into
                        // view.
                        row.Cells[3].Value = "Updating…"; grid.CurrentCell = row.Cells[0];
                        await UpdateOne(request);
                        installed++;
                        // After success the installed column takes the new version, e.g. 1.2
                        // becomes 1.3.
                        row.Cells[1].Value = request.File.Version;
                        row.Cells[3].Value = "Up to Date";
                        row.DefaultCellStyle.ForeColor = Color.FromArgb(104, 235, 146);
                    }
                    catch (Exception ex)
                    {
                        // Rethrown so the outer handler writes the cancel summary instead of
                        // marking this row failed.
                        if (ex is OperationCanceledException) throw;
                        // IOException messages, which include NexusException, are shown as
                        // written; any other error gets a generic text.
                        string message = ex is IOException ? ex.Message : "Could not finish this mod update. Try again later.";
                        failed++;
                        row.Cells[3].Value = "Update failed"; row.Cells[3].ToolTipText = message;
                        if (Failed != null) Failed(request.Mod, message);
                        // A StopBatch error ends the loop after this row has been marked failed.
                        if (ex is NexusException && ((NexusException)ex).StopBatch) throw;
                    }
                }
                Summary = installed + " mod update(s) installed." + (failed == 0 ? " All requested updates finished."
                    : " " + failed + " failed; point to their row labels for details.");
            }
            catch (OperationCanceledException) { Summary = "Updates canceled. " + installed + " completed update(s) kept; remaining mods were left unchanged."; }
            catch (Exception ex) { Summary = (ex is IOException ? ex.Message : "Could not finish the update queue.") + " " + installed + " completed update(s) kept."; if (failed == 0) failed++; }
            finally
            {
                working = false; cancellation.Dispose(); cancellation = null;
                // The form stays open with the summary and the row states unless closing was
                // asked for while working; Cancel then closes it.
                SetStatus(Summary);
                // Cancel is re-enabled because once work has ended it closes the form.
                cancelButton.Enabled = true; if (closeWhenDone) Close();
            }
        }
        /// <summary>
        /// Rechecks the session before downloading. The mod folder is rescanned by folder name and
        /// must keep the same identity string. A fresh file listing must still resolve to the
        /// chosen file id. Any mismatch throws a NexusException asking for a new check. The ZIP
        /// goes to a random name under State\nexus\downloads and is deleted in every outcome.
        /// </summary>
        private async Task UpdateOne(NexusUpdateRequest request)
        {
            ModInfo expected = request.Mod; NexusFile chosen = request.File;
            ModFiles.CheckSession(root);
            ModInfo current = ModCatalog.Scan(Path.Combine(root, "Mods")).FirstOrDefault(x => x.FolderName == expected.FolderName);
            if (current == null || NexusRowUpdate.IdentityOf(current) != NexusRowUpdate.IdentityOf(expected))
                throw new NexusException("This mod changed. Check for updates again.");
            await client.Validate(cancellation.Token);
            NexusListing fresh = await client.Files(expected.Nexus.modId, true, cancellation.Token);
            NexusFile selected = NexusClient.Resolve(expected, fresh);
            if (selected == null || selected.Id != chosen.Id) throw new NexusException("The Nexus release changed. Check for updates again.");
            string downloads = Path.Combine(root, "State", "nexus", "downloads");
            NexusAccountStore.Plain(downloads); Directory.CreateDirectory(downloads);
            // A GUID name keeps runs apart and leaves the path free for CopyNext's CreateNew,
            // which refuses an existing file.
            string zip = Path.Combine(downloads, Guid.NewGuid().ToString("N") + ".zip");
            try
            {
                Progress<string> progress = new Progress<string>(SetStatus);
                ModNexusReceipt receipt;
                // Premium accounts download directly; other accounts start the slow download in
                // the browser, and the finished file is picked up here.
                if (client.User.Premium)
                {
                    receipt = await client.Download(expected.Nexus, chosen, null, zip, progress, cancellation.Token);
                }
                else
                {
                    // Watching starts before the page opens, so the new download is not among the
                    // files stamped as already present.
                    using (NexusDownloads completed = new NexusDownloads(DownloadFolder(), chosen.FileName))
                    {
                        // Publishing the watcher enables the ZIP button; the finally clears both
                        // even on cancellation or error.
                        browserDownload = completed; chooseZip.Enabled = true;
                        try
                        {
                            SetStatus("On Nexus, choose Slow download for " + expected.Name + ". DRADATO installs the completed ZIP automatically. Save it in " + completed.DirectoryPath + ".");
                            Open(Page(expected, chosen));
                            // Loops until a copied ZIP verifies. A mismatch is deleted so the next
                            // CopyNext can create the same path again, and its recorded stamp
                            // keeps the rejected file from being copied again.
                            while (true)
                            {
                                await completed.CopyNext(zip, progress, cancellation.Token);
                                // Verification runs on the thread pool; a null receipt means the
                                // ZIP does not match the chosen release.
                                receipt = await Task.Run(() => client.VerifyArchive(expected.Nexus, chosen, zip, "browser", cancellation.Token));
                                if (receipt != null) break;
                                File.Delete(zip);
                                SetStatus("That ZIP does not match the selected Nexus release. Waiting for the correct completed download…");
                            }
                        }
                        finally { browserDownload = null; chooseZip.Enabled = false; }
                    }
                }
                // A cancellation that arrives late still stops the update before anything is
                // installed.
                cancellation.Token.ThrowIfCancellationRequested();
                // Cancel is disabled during the import, which is given no cancellation token.
                cancelButton.Enabled = false; SetStatus("Installing " + expected.Name + ". Keep DRADATO open…");
                await Task.Run(() => ModFiles.ImportNexusZip(root, zip, expected, chosen.Version, receipt));
                refresh();
                if (Installed != null) Installed(expected, chosen);
            }
            finally { cancelButton.Enabled = true; if (File.Exists(zip)) File.Delete(zip); }
        }

        /// <summary>
        /// Reads the saved folder, or the shell default, on each request, so a changed setting
        /// applies to the next update.
        /// </summary>
        private string DownloadFolder() { return NexusDownloads.Folder(root); }
        /// <summary>
        /// Builds the address of the mod's files tab on the Nexus site, with the chosen file id in
        /// the query.
        /// </summary>
        private static string Page(ModInfo m, NexusFile f)
        {
            return "https://www.nexusmods.com/duneawakening/mods/" + m.Nexus.modId +
                "?tab=files&file_id=" + f.Id + "&nmm=0";
        }
        internal static void OpenPage(string url) { Open(url); }
        /// <summary>
        /// Shell execution hands the address to the system's default handler.
        /// </summary>
        private static void Open(string url)
        { Process.Start(new ProcessStartInfo(url) { UseShellExecute = true }); }
        /// <summary>
        /// Reads browserDownload again after the modal dialog because the wait may have ended while
        /// it was open; errors from Offer, such as a non-ZIP path, go to the status line.
        /// </summary>
        private void ChooseDownloadedZip(object sender, EventArgs e)
        {
            NexusDownloads completed = browserDownload;
            if (completed == null) return;
            try
            {
                using (OpenFileDialog dialog = new OpenFileDialog
                {
                    Title = "Choose your completed Nexus ZIP", Filter = "Mod ZIP|*.zip", CheckFileExists = true
                })
                    if (dialog.ShowDialog(this) == DialogResult.OK && browserDownload != null) browserDownload.Offer(dialog.FileName);
            }
            catch (IOException ex) { SetStatus(ex.Message); }
        }
        private void Cancel(object sender, EventArgs e)
        {
            // While working, Cancel only requests cancellation; RunQueue shows the summary as it
            // unwinds.
            if (working) cancellation.Cancel(); else Close();
        }
        /// <summary>
        /// An async void event handler; RunQueue catches its own exceptions.
        /// </summary>
        private async void Start(object sender, EventArgs e) { await RunQueue(); }
        /// <summary>
        /// While working, the close is refused, cancellation is requested and closeWhenDone is set;
        /// RunQueue's finally closes the form once it unwinds.
        /// </summary>
        private void Closing(object s, FormClosingEventArgs e)
        {
            if (!working) return;
            e.Cancel = true; closeWhenDone = true; cancellation.Cancel();
        }
        /// <summary>
        /// The form disposes the client it was given, together with the tooltips.
        /// </summary>
        private void Closed(object sender, FormClosedEventArgs e)
        {
            if (client != null) client.Dispose();
            hints.Dispose();
        }
    }

    internal sealed class NexusRowUpdate
    {
        internal string Identity, Label, Detail;
        internal NexusFile File;
        /// <summary>
        /// Joins id, version, error and the Nexus source fields with '|', leaving the Nexus part
        /// empty when absent; a change in any of them gives a different string, which UpdateOne
        /// treats as a changed mod.
        /// </summary>
        internal static string IdentityOf(ModInfo m)
        {
            return m.Id + "|" + m.Version + "|" + m.Error + "|" +
                (m.Nexus == null ? "" : m.Nexus.gameDomain + "|" + m.Nexus.modId + "|" + m.Nexus.fileId + "|" + m.Nexus.channel);
        }
    }

    /// <summary>
    /// Draws only the "Update Available" and "Up to Date" values as buttons; any other value is
    /// plain grey centered text.
    /// </summary>
    internal sealed class NexusUpdateCell : DataGridViewButtonCell
    {
        protected override void Paint(Graphics g, Rectangle clip, Rectangle bounds, int row,
            DataGridViewElementStates state, object value, object formatted, string error,
            DataGridViewCellStyle style, DataGridViewAdvancedBorderStyle border, DataGridViewPaintParts parts)
        {
            string text = Convert.ToString(formatted);
            if (text != "Update Available" && text != "Up to Date")
            {
                using (SolidBrush backdrop = new SolidBrush((state & DataGridViewElementStates.Selected) != 0 ? style.SelectionBackColor : style.BackColor))
                    g.FillRectangle(backdrop, bounds);
                PaintBorder(g, clip, bounds, style, border);
                TextRenderer.DrawText(g, text, style.Font, bounds, Color.FromArgb(180, 184, 195), TextFormatFlags.EndEllipsis | TextFormatFlags.HorizontalCenter | TextFormatFlags.VerticalCenter);
                return;
            }
            bool available = text == "Update Available";
            using (SolidBrush backdrop = new SolidBrush((state & DataGridViewElementStates.Selected) != 0 ? style.SelectionBackColor : style.BackColor))
                g.FillRectangle(backdrop, bounds);
            PaintBorder(g, clip, bounds, style, border);

            // The button sits 8 px in from each side and 7 px from the top and bottom.
            Rectangle button = Rectangle.Inflate(bounds, -8, -7);
            Color accent = available ? Color.FromArgb(255, 216, 69)
                : Color.FromArgb(104, 235, 146);
            // Three faint outlines, 3, 2 and 1 px outside the button, form the glow.
            for (int radius = 3; radius > 0; radius--)
                using (Pen glow = new Pen(Color.FromArgb(22, accent), 2))
                    g.DrawRectangle(glow, Rectangle.Inflate(button, radius, radius));
            // Available gets a gradient fill, a darker bottom line, a light edge and a bold label
            // with a down arrow; otherwise the button gets a translucent green fill and a check
            // mark.
            if (available)
            {
                using (LinearGradientBrush fill = new LinearGradientBrush(button,
                    Color.FromArgb(255, 229, 130), accent, 90))
                    g.FillRectangle(fill, button);
                using (Pen shade = new Pen(Color.FromArgb(157, 111, 18), 2))
                    g.DrawLine(shade, button.Left, button.Bottom, button.Right, button.Bottom);
                using (Pen edge = new Pen(Color.FromArgb(255, 244, 186)))
                    g.DrawRectangle(edge, button);
                using (Font bold = new Font(style.Font, FontStyle.Bold))
                    TextRenderer.DrawText(g, "↓  " + text, bold, button, Color.FromArgb(37, 26, 9),
                        TextFormatFlags.EndEllipsis | TextFormatFlags.HorizontalCenter | TextFormatFlags.VerticalCenter);
            }
            else
            {
                using (SolidBrush fill = new SolidBrush(Color.FromArgb(26, accent)))
                    g.FillRectangle(fill, button);
                using (Pen edge = new Pen(Color.FromArgb(95, accent))) g.DrawRectangle(edge, button);
                TextRenderer.DrawText(g, "✓  " + text, style.Font, button, accent,
                    TextFormatFlags.EndEllipsis | TextFormatFlags.HorizontalCenter | TextFormatFlags.VerticalCenter);
            }
            // The focus rectangle appears only when the grid has focus and this cell is the
            // current one.
            if (DataGridView != null && DataGridView.Focused &&
                DataGridView.CurrentCellAddress == new Point(ColumnIndex, row))
                ControlPaint.DrawFocusRectangle(g, Rectangle.Inflate(button, -3, -3),
                    available ? Color.Black : accent, style.BackColor);
        }
    }

    /// <summary>
    /// One queued update: the mod as it was at request time and the file chosen for it.
    /// </summary>
    internal sealed class NexusUpdateRequest
    {
        internal ModInfo Mod;
        internal NexusFile File;
    }
}
