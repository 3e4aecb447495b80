/*
 * Builds and runs the launcher's one window: a header, two page buttons, a mod page with a
 * load-order grid and a side editor for mod settings, a settings page, a page that hosts the
 * embedded update form, and a status strip. The mods list is the source of truth, and grid rows
 * mirror it by index. User actions pass guards on the busy, fileWork, sessionActive,
 * checkingUpdates and batchStarting flags, change files, then reload mods, refill the grid, save
 * the profile and revalidate. Launching prepares a runtime session, starts the game, polls until
 * it exits and then restores the files.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Security.Principal;
using System.Threading;
using System.Threading.Tasks;
using System.Web.Script.Serialization;
using System.Windows.Forms;

namespace BelvoTix {
    /// <summary>
    /// Every control is kept as a field so that later handlers can refill, enable or resize it. The
    /// root folder is fixed once in the constructor, and all launcher paths used here (Mods, State,
    /// guide, log) are built from it.
    /// </summary>
    internal sealed class Manager : Form {
        private readonly string root;
        private TableLayoutPanel shell;
        private TableLayoutPanel header;
        private Label titleLabel;
        private Button donate;
        /// <summary>
        /// Guards ResizeInterface against re-entry. Changing row heights resizes the shell, which
        /// raises SizeChanged and would call ResizeInterface again in the middle of a pass.
        /// </summary>
        private bool sizingContent;
        internal const string DonateUrl = "https://www.paypal.com/donate/?business=donate%40launcher-maker.example&currency_code=USD";
        private Button launch;
        private Button plain;
        /// <summary>
        /// Unscaled pixel heights of the settings rows, in the order StackRow added them. Index n
        /// matches settingsStack.RowStyles[n], so ResizeInterface can multiply each one by the
        /// current DPI scale.
        /// </summary>
        private readonly List<int> settingRowHeights = new List<int>();
        private Button modsNav;
        private Button settingsNav;
        private Button updateAll;
        private Button checkUpdates;
        private Button viewRelease;
        private Button connectKey;
        private Button disconnectKey;
        private NexusForm nexusForm;
        /// <summary>
        /// The mod, settings and update pages all fill this one panel. ShowPage and OpenUpdateQueue
        /// switch which page is visible and bring it to the front.
        /// </summary>
        private readonly Panel pages = new Panel();
        private readonly Panel settingsPage = new Panel();
        private readonly Panel updatePage = new Panel();
        private TableLayoutPanel modPage;
        private TableLayoutPanel settingsStack;
        /// <summary>
        /// Set while code writes values into controls itself, such as refilling the grid or
        /// restoring the checkbox. Change handlers check it so these writes are not treated as user
        /// edits and saved again.
        /// </summary>
        private bool filling;
        /// <summary>
        /// busy mirrors the last SetBusy call and disables busyControls. fileWork marks work on the
        /// Mods folder or game files in progress. sessionActive spans a launch from preparation to
        /// restore. Reordering, drops and closing test these flags.
        /// </summary>
        private bool busy;
        private bool sessionActive;
        private bool fileWork;
        /// <summary>
        /// True only while Update all runs its pre-install check. ShowPage refuses page changes and
        /// RefreshUpdateAll keeps Update all disabled until the queue is built.
        /// </summary>
        private bool batchStarting;
        private bool checkingUpdates;
        /// <summary>
        /// Stops a Connect and a background account refresh from overlapping. Both also turn the
        /// Connect and Disconnect buttons off until they finish.
        /// </summary>
        private bool connectingSettings;
        /// <summary>
        /// Token source of the update check in progress, or null. FormClosed cancels it so pending
        /// network awaits stop after the window is gone.
        /// </summary>
        private CancellationTokenSource updateCancellation;
        /// <summary>
        /// Set only by CheckLauncher when a newer release was found. OpenReleasePage reads it, and
        /// CheckUpdates clears it at the start of each check.
        /// </summary>
        private ReleaseInfo availableRelease;
        /// <summary>
        /// Holds a pasted key only until Connect reads it. ConnectNexusKey clears the box before
        /// contacting Nexus.
        /// </summary>
        private readonly TextBox nexusKey = new TextBox { UseSystemPasswordChar = true, MaxLength = 4096 };
        private readonly Label nexusAccount = new Label();
        private readonly Label downloadLocation = new Label();
        private readonly ComboBox game = new ComboBox();
        private readonly DataGridView grid = new DataGridView();
        private readonly TextBox details = new TextBox();
        private readonly Label status = new Label();
        private readonly ToolTip statusHint = new ToolTip {
            AutoPopDelay = 30000,
            InitialDelay = 350,
            ReshowDelay = 100
        };
        private readonly Label count = new Label();
        private readonly Label updateStatus = new Label();
        private readonly CheckBox skipIntro = new CheckBox();
        private readonly ZipDropButton zipDrop = new ZipDropButton();
        /// <summary>
        /// Last update result per mod folder, matched case-insensitively. Each entry stores the
        /// identity of the mod it was computed for, so a reinstalled or changed folder no longer
        /// matches its old result and is shown as Not checked.
        /// </summary>
        private readonly Dictionary<string, NexusRowUpdate> nexusRows = new Dictionary<string, NexusRowUpdate>(StringComparer.OrdinalIgnoreCase);
        /// <summary>
        /// Warnings that ValidateChoices shows ahead of normal status, with recovery first, then
        /// profile, then game problems. sessionWarning is put in front of non-error messages by Say
        /// while a session is active.
        /// </summary>
        private string profileWarning;
        private string recoveryWarning;
        private string sessionWarning;
        private string modsDir;
        private string profilePath;
        private string lastImportDirectory;
        /// <summary>
        /// profileLoaded makes the profile read happen once. profileReadFailed stops automatic
        /// preference saves after a bad read. profileSaveBlocked makes every SaveProfile throw when
        /// the unreadable file could not be copied aside.
        /// </summary>
        private bool profileLoaded;
        private bool profileReadFailed;
        private bool profileSaveBlocked;
        /// <summary>
        /// False until Initialize finishes. Window size tracking and automatic saves wait for it,
        /// so resizes made during startup are not written back as preferences.
        /// </summary>
        private bool preferencesReady;
        private Profile savedProfile = new Profile();
        /// <summary>
        /// mods is the current load order shown in the grid. lastMods is the mod set of the most
        /// recent launch, which SaveBetaReport reports in place of mods once a launch has happened.
        /// </summary>
        private List<ModInfo> mods = new List<ModInfo>();
        private List<ModInfo> lastMods = new List<ModInfo>();
        /// <summary>
        /// lastSession and lastInstallation describe the most recent launch attempt. startupReport
        /// records a failure during startup or recovery. SaveBetaReport sends all three to the
        /// report.
        /// </summary>
        private BetaSession lastSession;
        private BetaSession startupReport;
        private GameInstall lastInstallation;
        /// <summary>
        /// Folder of the row pressed for a possible drag, and the point where the mouse went down.
        /// MouseMove starts the drag only after the pointer leaves the system drag rectangle around
        /// that point.
        /// </summary>
        private string rowDragFolder;
        private Point rowDragOrigin;
        /// <summary>
        /// Custom drag-and-drop data format. Only data carrying this name is treated as an internal
        /// row move, not a file drop.
        /// </summary>
        private const string ModRowFormat = "DRADATO.Dune.ModRow";
        private readonly Color bg = Color.FromArgb(8, 8, 13);
        private readonly Color panel = Color.FromArgb(19, 17, 27);
        private readonly Color gold = Color.FromArgb(255, 224, 155);
        private readonly Color purple = Color.FromArgb(151, 93, 221);
        private readonly Color text = Color.FromArgb(235, 236, 242);
        private readonly Color muted = Color.FromArgb(180, 184, 195);
        /// <summary>
        /// Controls that SetBusy disables as a group. ButtonOf adds every button it makes, and a
        /// few buttons are removed again because their enabled state is managed elsewhere.
        /// </summary>
        private readonly List<Control> busyControls = new List<Control>();

        /// <summary>
        /// Sets both the accessible description and the tooltip. ApplyHints later skips any control
        /// that already has a tooltip, so a hint set here wins over text-based fallbacks.
        /// </summary>
        private void Hint(Control control, string message) {
            control.AccessibleDescription = message;
            statusHint.SetToolTip(control, message);
        }
        /// <summary>
        /// The action is a plain Action, so async handlers are often wired by passing an empty
        /// delegate and adding an async Click handler afterwards.
        /// </summary>
        private Button ActionButton(string label, string hint,
                Action action, bool primary = false) {
            Button button = ButtonOf(label, primary);
            button.Margin = new Padding(0, 4, 8, 4);
            button.Click += delegate { action(); };
            Hint(button, hint);
            return button;
        }
        /// <summary>
        /// Single-column stack that auto-sizes to its rows. Placed in the auto-scrolling settings
        /// page, it grows past the visible area and makes the page scroll.
        /// </summary>
        private TableLayoutPanel Stack() { return new TableLayoutPanel { Dock = DockStyle.Top, AutoSize = true,
            AutoSizeMode = AutoSizeMode.GrowAndShrink, ColumnCount = 1,
            Margin = new Padding(0), Padding = new Padding(0),
            ColumnStyles = { new ColumnStyle(SizeType.Percent, 100) } }; }
        /// <summary>
        /// RowCount++ returns the old count, which is the index of the new row. For example, an
        /// empty stack puts the child in row 0 and now has a count of 1. Heights are recorded only
        /// for settingsStack, the one stack ResizeInterface rescales.
        /// </summary>
        private void StackRow(TableLayoutPanel panel, Control child, int height) {
            int row = panel.RowCount++;
            panel.RowStyles.Add(new RowStyle(SizeType.Absolute, height));
            panel.Controls.Add(child, 0, row);
            if (panel == settingsStack) settingRowHeights.Add(height);
        }
        /// <summary>
        /// A width of 0 means a percentage column that fills the remaining space, and any other
        /// value is fixed pixels. Columns(0, 120) gives a stretching field beside a 120-pixel
        /// button. Several zeros split the rest evenly, since each is 100 percent.
        /// </summary>
        private TableLayoutPanel Columns(params int[] widths) {
            TableLayoutPanel layout = new TableLayoutPanel {
                Dock = DockStyle.Fill,
                ColumnCount = widths.Length,
                RowCount = 1,
                Margin = new Padding(0)
            };
            layout.RowStyles.Add(new RowStyle(SizeType.Percent, 100));
            foreach (int width in widths) {
                layout.ColumnStyles.Add(width == 0
                    ? new ColumnStyle(SizeType.Percent, 100)
                    : new ColumnStyle(SizeType.Absolute, width));
            }
            return layout;
        }
        /// <summary>
        /// Shell rows are header 78, navigation 48, page area filling the rest, and status 66.
        /// ResizeInterface later rewrites rows 0, 1 and 3 for scale and compact height.
        /// </summary>
        private void BuildInterface() {
            shell = new TableLayoutPanel {
                Dock = DockStyle.Fill,
                Padding = new Padding(24, 14, 24, 14),
                ColumnCount = 1,
                RowCount = 4
            };
            shell.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100));
            foreach (int height in new[] { 78, 48 }) {
                shell.RowStyles.Add(new RowStyle(SizeType.Absolute, height));
            }
            shell.RowStyles.Add(new RowStyle(SizeType.Percent, 100));
            shell.RowStyles.Add(new RowStyle(SizeType.Absolute, 66));
            Controls.Add(shell);
            // Every shell resize re-runs the layout pass that scales rows and grid columns and
            // remeasures the status text.
            shell.SizeChanged += delegate { ResizeInterface(); };

            header = Columns(134, 0, 112);
            PictureBox logo = new PictureBox {
                Dock = DockStyle.Fill,
                SizeMode = PictureBoxSizeMode.Zoom,
                Margin = new Padding(0, 0, 16, 8),
                AccessibleName = "Sandline Mod Works"
            };
            // The resource image is copied into a new Bitmap, so the stream can be disposed at
            // once. An Image made by FromStream needs its stream to stay open. The window icon
            // comes from a 64 by 32 copy of the logo.
            using (Stream stream = GetType().Assembly.GetManifestResourceStream("BelvoTix.Logo")) {
                if (stream != null) {
                    using (Image source = Image.FromStream(stream)) logo.Image = new Bitmap(source);
                    using (Bitmap icon = new Bitmap(logo.Image, 64, 32)) {
                        Icon = Icon.FromHandle(icon.GetHicon());
                    }
                }
            }
            Hint(logo, "Sandline Mod Works · Dune: Awakening.");
            header.Controls.Add(logo, 0, 0);
            titleLabel = LabelOf("DUNE LAUNCHER", 30, gold, FontStyle.Bold, true);
            header.Controls.Add(titleLabel, 1, 0);
            donate = new Button { Name = "donate",
                Text = "",
                FlatStyle = FlatStyle.Flat,
                BackColor = bg,
                Cursor = Cursors.Hand,
                Dock = DockStyle.Fill,
                BackgroundImageLayout = ImageLayout.Zoom,
                Margin = new Padding(8, 12, 0, 22),
                AccessibleName = "Donate with PayPal"
            };
            donate.FlatAppearance.BorderSize = 0;
            // Without the embedded image, the button shows the text "Donate" so it still has a
            // visible label.
            using (Stream image = GetType().Assembly
                    .GetManifestResourceStream("BelvoTix.PayPalDonate")) {
                if (image != null) {
                    using (Image source = Image.FromStream(image)) {
                        donate.BackgroundImage = new Bitmap(source);
                    }
                } else donate.Text = "Donate";
            }
            donate.Click += delegate { OpenDonationPage(); };
            // The background bitmap is a copy owned by this window, so it is disposed with the
            // button.
            donate.Disposed += delegate {
                if (donate.BackgroundImage != null) donate.BackgroundImage.Dispose();
            };
            Hint(donate, "Open PayPal in your browser. You choose the amount.");
            header.Controls.Add(donate, 2, 0);
            shell.Controls.Add(header, 0, 0);

            TableLayoutPanel nav = Columns(130, 130, 0);
            // Both page buttons leave busyControls, so page switching stays available while work
            // runs. ShowPage refuses the switch itself while an update form is open or Update all
            // is starting.
            modsNav = ActionButton("Your mods", "Manage, reorder and update your installed mods.", delegate { ShowPage(false); });
            settingsNav = ActionButton("Settings", "Game path, download folder, Nexus account and launcher options.", delegate { ShowPage(true); });
            busyControls.Remove(modsNav);
            busyControls.Remove(settingsNav);
            nav.Controls.Add(modsNav, 0, 0);
            nav.Controls.Add(settingsNav, 1, 0);
            Label version = LabelOf("Singleplayer · 2.1.7", 9, muted);
            version.TextAlign = ContentAlignment.MiddleRight;
            Hint(version, "This local launcher manages singleplayer mods.");
            nav.Controls.Add(version, 2, 0);
            shell.Controls.Add(nav, 0, 1);

            pages.Dock = DockStyle.Fill;
            pages.Margin = new Padding(0, 8, 0, 0);
            shell.Controls.Add(pages, 0, 2);

            // Both page builders add to pages. The update page is added last and kept hidden until
            // OpenUpdateQueue fills it with a progress form.
            BuildModPage();
            BuildSettingsPage();
            updatePage.Dock = DockStyle.Fill;
            pages.Controls.Add(updatePage);
            updatePage.Visible = false;

            status.Dock = DockStyle.Fill;
            status.BackColor = panel;
            status.ForeColor = gold;
            status.Padding = new Padding(12, 10, 12, 8);
            status.AccessibleName = "Launcher status";
            status.UseMnemonic = false;
            status.AutoEllipsis = true;
            shell.Controls.Add(status, 0, 3);
            // Shows the mod page first and then gives tooltips to labelled controls that were not
            // given a hint.
            ShowPage(false);
            ApplyHints(this);
        }
        /// <summary>
        /// Eight rows: top bar 44, intro 30, toolbar 48, grid area at 100 percent, ZIP drop 64,
        /// details 76, launch buttons 56, counts 26. ResizeInterface writes new heights to the same
        /// indices and always skips the percentage row 3.
        /// </summary>
        private void BuildModPage() {
            modPage = new TableLayoutPanel { Dock = DockStyle.Fill,
                ColumnCount = 1, RowCount = 8, Margin = new Padding(0) };
            modPage.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100));
            foreach (int height in new[] { 44, 30, 48 }) modPage.RowStyles.Add(new RowStyle(SizeType.Absolute, height));
            modPage.RowStyles.Add(new RowStyle(SizeType.Percent, 100));
            foreach (int height in new[] { 64, 76, 56, 26 }) modPage.RowStyles.Add(new RowStyle(SizeType.Absolute, height));
            pages.Controls.Add(modPage);

            TableLayoutPanel topBar = Columns(0, 130, 120);
            topBar.Controls.Add(LabelOf("YOUR MODS", 18, text, FontStyle.Bold), 0, 0);
            ContextMenuStrip addMenu = new ContextMenuStrip { ShowItemToolTips = true };
            AddMenu(addMenu, "Install mod ZIP…", "Choose a downloaded mod ZIP.",
                async delegate {
                    await BrowseZip();
                });
            AddMenu(addMenu, "Add extracted folder…",
                "Import one extracted mod folder.", async delegate {
                await HandleAction("Add mod folder");
                });
            // The button's own action is empty. Clicking opens the add menu just below it at (0,
            // Height), and the menu items do the work.
            Button add = ActionButton("+ Add mod",
                "Install a ZIP or add an extracted mod folder.", delegate { });
            add.Click += delegate {
                addMenu.Show(add, new Point(0, add.Height));
            };
            topBar.Controls.Add(add, 1, 0);

            ContextMenuStrip moreMenu = new ContextMenuStrip { ShowItemToolTips = true };
            // Each entry gives the menu label, the HandleAction key and the tooltip. The key is
            // copied to a local so each menu delegate keeps its own value.
            foreach (string[] item in new[] {
                    new[] { "Refresh list", "Refresh", "Read installed mods again." },
                    new[] { "Open Mods folder", "Open Mods",
                        "Open this launcher's mod folder." } }) {
                string action = item[1];
                AddMenu(moreMenu, item[0], item[2], async delegate {
                    await HandleAction(action);
                });
            }
            Button more = ActionButton("Mod actions ▾",
                "Refresh the list or open the mod folder.", delegate { });
            more.Click += delegate { moreMenu.Show(more, new Point(0, more.Height)); };
            topBar.Controls.Add(more, 2, 0);
            modPage.Controls.Add(topBar, 0, 0);

            Label intro = LabelOf("Use a gear to configure a mod before launch. Yellow buttons install available updates.", 9, muted);
            Hint(intro, "Yellow buttons install updates. Green labels confirm the current version.");
            modPage.Controls.Add(intro, 0, 1);

            TableLayoutPanel toolbar = Columns(0, 118, 160, 150, 116);
            toolbar.BackColor = panel;
            toolbar.AccessibleName = "Mod order and updates";
            Label order = LabelOf("LOAD ORDER   ·   Drag rows or use ▲ ▼", 9, muted);
            Hint(order, "Drag a mod's name or number to another row, or use the triangles. Dependencies are also checked when you launch.");
            toolbar.Controls.Add(order, 0, 0);
            // Removed from busyControls because CheckUpdates and UpdateAllMods set its Enabled
            // state themselves. SetBusy would otherwise turn it back on in the middle of a check.
            checkUpdates = ActionButton("Check for updates", "Check all configured mods without installing anything.", delegate { });
            busyControls.Remove(checkUpdates);
            checkUpdates.Click += async delegate { await CheckUpdates(); };
            toolbar.Controls.Add(checkUpdates, 2, 0);
            // Primary style. RefreshUpdateAll sets its enabled state from busy, checkingUpdates
            // and batchStarting.
            updateAll = ActionButton("↓ Update all", "Check all configured mods and install available updates. Free accounts approve each download on Nexus.", delegate { }, true);
            updateAll.AccessibleName = "Update all";
            updateAll.Click += async delegate { await UpdateAllMods(); };
            toolbar.Controls.Add(updateAll, 3, 0);
            Button sort = ActionButton("Auto sort",
                "Arrange dependencies before the mods that use them, preserving your selections.",
                    async delegate { await HandleAction("Sort dependencies"); });
            toolbar.Controls.Add(sort, 1, 0);
            Button deleteSelected = ActionButton("Delete mod", "Move the highlighted mod to the Recycle Bin after confirmation.", async delegate { await DeleteSelected(); });
            toolbar.Controls.Add(deleteSelected, 4, 0);
            modPage.Controls.Add(toolbar, 0, 2);

            // The grid must be configured before ModWorkspace puts it in the workspace's first
            // column.
            ConfigureGrid();
            modPage.Controls.Add(ModWorkspace(), 0, 3);

            // The drop area also opens the ZIP file dialog when clicked. Being in busyControls, it
            // is disabled during work, and EnableZipDrop also ignores drops while busy.
            zipDrop.Dock = DockStyle.Fill;
            zipDrop.Margin = new Padding(0, 8, 0, 2);
            zipDrop.Click += async delegate { await BrowseZip(); };
            busyControls.Add(zipDrop);
            Hint(zipDrop, "Drop a mod ZIP here, or click to choose one. New mods start disabled.");
            modPage.Controls.Add(zipDrop, 0, 4);

            details.Dock = DockStyle.Fill;
            details.Multiline = true;
            details.ReadOnly = true;
            details.BorderStyle = BorderStyle.None;
            details.BackColor = bg;
            details.ForeColor = muted;
            details.ScrollBars = ScrollBars.Vertical;
            details.Margin = new Padding(2, 8, 0, 4);
            details.AccessibleName = "Selected mod details";
            Hint(details, "Description, dependencies and compatibility notes for the selected mod.");
            modPage.Controls.Add(details, 0, 5);

            TableLayoutPanel actions = Columns(0, 236);
            // Both launch buttons go through StartGame. The flag passed decides whether checked
            // mods are prepared or a plain launch is made.
            launch = ActionButton("LAUNCH SELECTED MODS", "Launch Dune with the checked mods. Keep the launcher open until the game closes.", delegate { }, true);
            launch.Click += async delegate { await StartGame(false); };
            plain = ActionButton("PLAY WITHOUT MODS", "Launch Dune without selected mods. Your saved selections stay unchanged.", delegate { });
            plain.Click += async delegate { await StartGame(true); };
            actions.Controls.Add(launch, 0, 0);
            actions.Controls.Add(plain, 1, 0);
            modPage.Controls.Add(actions, 0, 6);

            count.Dock = DockStyle.Fill;
            count.Font = new Font("Segoe UI", 9);
            count.ForeColor = muted;
            Hint(count, "Selected and installed mod counts, game edition and launcher version.");
            modPage.Controls.Add(count, 0, 7);
        }
        /// <summary>
        /// Menu clicks do nothing while busy, because menu items are not in busyControls and are
        /// never disabled.
        /// </summary>
        private void AddMenu(ContextMenuStrip menu, string label,
                string hint, Func<Task> action) {
            ToolStripMenuItem item = new ToolStripMenuItem(label) {
                ToolTipText = hint };
            item.Click += async delegate { if (!busy) await action(); };
            menu.Items.Add(item);
        }
        /// <summary>
        /// Each StackRow call adds a row with a fixed unscaled height, which ResizeInterface
        /// rescales. Its order decides the index used in settingRowHeights.
        /// </summary>
        private void BuildSettingsPage() {
            settingsPage.Dock = DockStyle.Fill;
            settingsPage.AutoScroll = true;
            settingsPage.ForeColor = text;
            pages.Controls.Add(settingsPage);
            TableLayoutPanel stack = settingsStack = Stack();
            stack.Padding = new Padding(0, 0, 14, 12);
            settingsPage.Controls.Add(stack);
            StackRow(stack, LabelOf("SETTINGS", 22, text, FontStyle.Bold), 44);
            StackRow(stack, LabelOf("Your game, Nexus connection and launcher preferences. Changes stay on this PC.", 10, muted), 34);

            StackRow(stack, LabelOf("GAME & FOLDERS", 10, gold, FontStyle.Bold), 36);
            StackRow(stack, LabelOf("Dune: Awakening installation", 10, text, FontStyle.Regular), 28);
            TableLayoutPanel gamePath = Columns(0, 120);
            game.Dock = DockStyle.Fill;
            game.BackColor = panel;
            game.ForeColor = text;
            game.FlatStyle = FlatStyle.Flat;
            game.AccessibleName = "Game installation";
            game.Margin = new Padding(0, 7, 10, 4);
            // Typing a path refreshes counts, validation and details at once, but is ignored
            // during work or programmatic fills. Saving happens only when a selection is committed
            // or the box loses focus.
            game.TextChanged += delegate { if (!busy && !filling) { UpdateCount(); ValidateChoices(); ShowDetails(); } };
            game.SelectionChangeCommitted += delegate { SaveGameChoice(); };
            game.Validated += delegate { SaveGameChoice(); };
            busyControls.Add(game);
            Hint(game, "Choose the game installation used by both launch buttons.");
            gamePath.Controls.Add(game, 0, 0);
            Button browse = ActionButton("Browse…", "Choose your Dune: Awakening game folder.", delegate { }, false);
            browse.Click += BrowseGame;
            gamePath.Controls.Add(browse, 1, 0);
            StackRow(stack, gamePath, 48);

            StackRow(stack, LabelOf("Browser download folder", 10, text, FontStyle.Regular), 28);
            TableLayoutPanel downloadPath = Columns(0, 120);
            downloadLocation.Dock = DockStyle.Fill;
            downloadLocation.AutoEllipsis = true;
            downloadLocation.TextAlign = ContentAlignment.MiddleLeft;
            downloadLocation.AccessibleName = "Browser download folder";
            RefreshDownloadLocation();
            downloadPath.Controls.Add(downloadLocation, 0, 0);
            downloadPath.Controls.Add(ActionButton("Change…",
                "Select the folder where your browser saves Nexus ZIPs.",
                ChangeDownloadFolder, false), 1, 0);
            StackRow(stack, downloadPath, 48);
            StackRow(stack, LabelOf("Free downloads install automatically when the completed ZIP arrives in this folder.", 9, muted), 28);

            StackRow(stack, LabelOf("Mods folder · kept beside this portable launcher", 10, text, FontStyle.Regular), 28);
            // modsDir is set in the constructor before BuildInterface runs, so this read-only box
            // already has the final Mods path.
            TextBox mods = new TextBox { Dock = DockStyle.Fill,
                ReadOnly = true, Text = modsDir, BackColor = panel,
                ForeColor = muted, BorderStyle = BorderStyle.FixedSingle,
                AccessibleName = "Mods folder", Margin = new Padding(0, 6, 8, 6) };
            Hint(mods, "Mods are kept beside this portable launcher. Use Mod actions to open the folder.");
            StackRow(stack, mods, 38);

            StackRow(stack, LabelOf("NEXUS MODS", 10, gold, FontStyle.Bold), 46);
            nexusAccount.Dock = DockStyle.Fill;
            nexusAccount.TextAlign = ContentAlignment.MiddleLeft;
            nexusAccount.AutoEllipsis = true;
            nexusAccount.AccessibleName = "Nexus connection status";
            // Starting text depends only on whether a stored key file exists. RefreshNexusAccount
            // checks the key for real each time Settings is shown.
            nexusAccount.Text = File.Exists(NexusAccountStore.Location)
                ? "Saved Nexus connection. Open Settings to verify it."
                : "Not connected. Connect an account to check and install mod updates.";
            Hint(nexusAccount, "The connected Nexus account and its free or Premium status.");
            StackRow(stack, nexusAccount, 34);
            StackRow(stack, LabelOf("Nexus API key", 10, text, FontStyle.Regular), 28);
            TableLayoutPanel keyRow = Columns(0, 120, 120);
            nexusKey.Dock = DockStyle.Fill;
            nexusKey.BackColor = panel;
            nexusKey.ForeColor = text;
            nexusKey.Margin = new Padding(0, 8, 10, 6);
            nexusKey.AccessibleName = "Nexus API key";
            Hint(nexusKey, "Paste your personal Nexus API key. It is saved encrypted for your Windows account.");
            busyControls.Add(nexusKey);
            keyRow.Controls.Add(nexusKey, 0, 0);
            connectKey = ActionButton("Connect", "Validate and save the Nexus key entered here.", delegate { }, false);
            connectKey.Click += async delegate { await ConnectNexusKey(); };
            keyRow.Controls.Add(connectKey, 1, 0);
            disconnectKey = ActionButton("Disconnect", "Remove this launcher's saved local Nexus connection.", DisconnectNexusKey, false);
            keyRow.Controls.Add(disconnectKey, 2, 0);
            StackRow(stack, keyRow, 48);
            LinkLabel keyLink = new LinkLabel {
                Text = "Get your Nexus API key ↗", Dock = DockStyle.Fill,
                LinkColor = gold, ActiveLinkColor = Color.White,
                VisitedLinkColor = gold, TextAlign = ContentAlignment.MiddleLeft
            };
            Hint(keyLink, "Open Nexus API settings in your browser.");
            // Failure to start the browser is shown in the status bar and not raised.
            keyLink.LinkClicked += delegate { try { NexusForm.OpenPage("https://www.nexusmods.com/settings/api-keys"); } catch { Say("Could not open Nexus in your browser.", true); } };
            StackRow(stack, keyLink, 32);
            StackRow(stack, LabelOf("Free accounts approve downloads on Nexus. Premium accounts download in the launcher.", 9, muted), 30);

            StackRow(stack, LabelOf("STARTUP", 10, gold, FontStyle.Bold), 46);
            skipIntro.Text = "Skip intro and splash screens";
            skipIntro.AccessibleName = "Skip intro and splash screens";
            skipIntro.Dock = DockStyle.Fill;
            Hint(skipIntro, "Skip the startup intro with either launch button. Saved for your next launch.");
            // If saving fails, the box is flipped back with filling set. The handler does not run
            // again, and the checkbox matches what is stored.
            skipIntro.CheckedChanged += delegate {
                if (filling) return;
                try { SaveProfile(); } catch (Exception ex) {
                    filling = true;
                    skipIntro.Checked = !skipIntro.Checked;
                    filling = false;
                    Say("Could not save your startup preference: " + ex.Message, true);
                }
            };
            busyControls.Add(skipIntro);
            StackRow(stack, skipIntro, 38);

            StackRow(stack, LabelOf("SUPPORT & LAUNCHER UPDATES", 10, gold, FontStyle.Bold), 46);
            // Three percentage columns of 100 each, so the three support buttons share the row
            // width equally.
            TableLayoutPanel supportRow = Columns(0, 0, 0);
            Button inspect = ActionButton("Check installation", "Check game files and launcher compatibility without starting Dune.",
                delegate { });
            inspect.Click += async delegate { await InspectGame(); };
            supportRow.Controls.Add(inspect, 0, 0);
            Button report = ActionButton("Save report", "Save a local compatibility report for support. Nothing is uploaded.",
                delegate { });
            report.Click += async delegate { await SaveBetaReport(); };
            supportRow.Controls.Add(report, 1, 0);
            Button guide = ActionButton("Player guide", "Open the included player guide.", delegate { });
            guide.Click += async delegate { await HandleAction("Player guide"); };
            supportRow.Controls.Add(guide, 2, 0);
            StackRow(stack, supportRow, 48);
            Button log = ActionButton("View mod-loader log", "Open the latest mod-loader log, if one is available.", delegate { });
            log.Click += async delegate { await HandleAction("View log"); };
            StackRow(stack, log, 44);
            updateStatus.Dock = DockStyle.Fill;
            updateStatus.ForeColor = muted;
            updateStatus.AutoEllipsis = true;
            updateStatus.Text = "Choose Check for updates on Your mods to check the launcher and all configured mods.";
            updateStatus.AccessibleName = "Update check status";
            Hint(updateStatus, "Result of the most recent launcher release check.");
            StackRow(stack, updateStatus, 48);
            viewRelease = ActionButton("View launcher release ↗",
                "Open the official release page. Launcher updates are not installed automatically.",
                OpenReleasePage, false);
            // Hidden until CheckLauncher finds a newer release. Each new check hides it again.
            viewRelease.Visible = false;
            StackRow(stack, viewRelease, 44);
        }

        /// <summary>
        /// Walks the control tree recursively. Buttons, labels, text boxes, checkboxes and combo
        /// boxes without a tooltip get the first line of their accessible description, or of their
        /// text when the description is null. A label reading "Ready\nMore detail" gets the tooltip
        /// "Ready".
        /// </summary>
        private void ApplyHints(Control parent) {
            foreach (Control control in parent.Controls) {
                if (string.IsNullOrEmpty(statusHint.GetToolTip(control))
                        && (control is Button || control is Label || control is TextBox
                            || control is CheckBox || control is ComboBox)) {
                    string label = control.AccessibleDescription ?? control.Text;
                    if (!string.IsNullOrWhiteSpace(label)) {
                        statusHint.SetToolTip(control, label.Split('\n')[0].Trim());
                    }
                }
                ApplyHints(control);
            }
        }
        /// <summary>
        /// If the folder cannot be found, the exception message is shown in place of a path, so the
        /// row is never left empty.
        /// </summary>
        private void RefreshDownloadLocation() {
            try { downloadLocation.Text = NexusDownloads.Folder(root); }
            catch (Exception ex) { downloadLocation.Text = ex.Message; }
            Hint(downloadLocation, "Where DRADATO waits for completed Nexus ZIP downloads. Change it to match your browser.");
        }
        /// <summary>
        /// The chosen folder is saved through NexusDownloads and then read back into the label, so
        /// the label shows the stored value.
        /// </summary>
        private void ChangeDownloadFolder() {
            if (busy) return;
            using (FolderBrowserDialog dialog = new FolderBrowserDialog()) {
                dialog.Description = "Where your browser saves Nexus ZIP downloads";
                if (dialog.ShowDialog(this) == DialogResult.OK) {
                    try { NexusDownloads.SaveFolder(root, dialog.SelectedPath); RefreshDownloadLocation(); Say("Browser download folder saved.", false); }
                    catch (Exception error) { Say(error.Message, true); }
                }
            }
        }
        /// <summary>
        /// The key is read and the box cleared before any await. The key is saved only after
        /// Validate succeeds, so a rejected key is never stored. Cached row results are cleared
        /// because they belong to the previous connection. Only NexusException and IOException
        /// messages reach the user, and other errors get a generic message.
        /// </summary>
        private async Task ConnectNexusKey() {
            if (busy || connectingSettings) return;
            string secret = nexusKey.Text.Trim();
            nexusKey.Clear();
            if (secret.Length == 0) { Say("Paste your Nexus API key before choosing Connect.", true); return; }
            connectingSettings = true;
            connectKey.Enabled = disconnectKey.Enabled = false;
            try {
                using (NexusClient client = new NexusClient(secret))
                {
                    NexusUser user = await client.Validate(CancellationToken.None);
                    NexusAccountStore.Save(NexusAccountStore.Location, secret);
                    ShowNexusAccount(user);
                    nexusRows.Clear(); PaintNexusRows();
                }
                Say("Nexus connected. Return to Your mods to check for updates.", false);
            }
            catch (Exception error) {
                Say(error is NexusException || error is IOException ? error.Message : "Could not connect to Nexus. Your key was kept private.", true);
            }
            finally { connectingSettings = false; if (!IsDisposed) { connectKey.Enabled = disconnectKey.Enabled = !busy; } }
        }
        /// <summary>
        /// Forgetting the stored key also clears every cached row result and repaints the update
        /// column back to Not checked or Not configured.
        /// </summary>
        private void DisconnectNexusKey() {
            if (busy || connectingSettings) return;
            try {
                NexusAccountStore.Forget(NexusAccountStore.Location);
                nexusRows.Clear(); PaintNexusRows();
                nexusAccount.Text = "Not connected.";
                Say("Local Nexus connection removed.", false);
            }
            catch (IOException error) { Say(error.Message, true); }
        }
        private void ShowNexusAccount(NexusUser user) { nexusAccount.Text = user.Name + " · " + (user.Premium ? "Nexus Premium" : "Free Nexus account"); }
        /// <summary>
        /// Called from ShowPage without being awaited, so it runs in the background. With no stored
        /// key, it returns inside the using block and the finally still re-enables the buttons.
        /// Every failure becomes one generic message.
        /// </summary>
        private async Task RefreshNexusAccount() {
            if (connectingSettings) return;
            connectingSettings = true;
            connectKey.Enabled = disconnectKey.Enabled = false;
            nexusAccount.Text = "Checking the saved Nexus connection…";
            try {
                using (NexusClient client = NewNexusConnection()) {
                    if (client == null) { nexusAccount.Text = "Not connected. Add a Nexus API key to enable mod updates."; return; }
                    ShowNexusAccount(await client.Validate(CancellationToken.None));
                }
            }
            catch { if (!IsDisposed) nexusAccount.Text = "Could not verify the saved connection. Reconnect or try again later."; }
            finally { connectingSettings = false; if (!IsDisposed) { connectKey.Enabled = disconnectKey.Enabled = !busy; } }
        }
        /// <summary>
        /// While an update form is open or Update all is starting, the update page must stay in
        /// front, so switching is refused. Opening Settings re-reads the download folder and starts
        /// an account check each time.
        /// </summary>
        private void ShowPage(bool settings) {
            if (nexusForm != null || batchStarting) {
                Say("Finish or cancel the current update first.", false);
                return;
            }
            modPage.Visible = !settings;
            settingsPage.Visible = settings;
            updatePage.Visible = false;
            SetNavStyle(modsNav, !settings);
            SetNavStyle(settingsNav, settings);
            if (settings) {
                settingsPage.BringToFront();
                RefreshDownloadLocation();
                RefreshNexusAccount();
            }
            else modPage.BringToFront();
        }
        /// <summary>
        /// The font is replaced only when the style actually changes, and the old font is disposed
        /// right after. Repeated calls with the same state create no new fonts.
        /// </summary>
        private void SetNavStyle(Button button, bool selected) {
            FontStyle style = selected ? FontStyle.Bold : FontStyle.Regular;
            if (button.Font.Style != style) {
                Font previous = button.Font;
                button.Font = new Font("Segoe UI", 10, style);
                previous.Dispose();
            }
        }
        /// <summary>
        /// The scale is read from the shell padding, which was 24 before DPI auto-scaling. A
        /// padding of 36 gives 1.5. The early return covers calls made before ConfigureGrid has
        /// added the named columns this pass looks up.
        /// </summary>
        private void ResizeInterface() {
            if (shell == null || sizingContent || grid.Columns.Count < 9) return;
            sizingContent = true;
            try {
                float scale = shell.Padding.Left / 24f;
                // Below 920 scaled pixels of page width, the Status column is hidden. Below 760
                // scaled pixels of client height, the compact row heights are used. At scale 1, a
                // 700-pixel-high client gets compact rows.
                bool compactWidth = pages.ClientSize.Width < 920 * scale;
                for (int row = 0; row < settingRowHeights.Count; row++) {
                    settingsStack.RowStyles[row].Height = settingRowHeights[row] * scale;
                }
                bool compact = ClientSize.Height < 760 * scale;
                shell.RowStyles[0].Height = compact ? 62 * scale : 78 * scale;
                shell.RowStyles[1].Height = compact ? 42 * scale : 48 * scale;
                int[] rows = compact
                    ? new[] { 36, 26, 44, 0, 52, 58, 48, 22 }
                    : new[] { 44, 30, 48, 0, 64, 76, 56, 26 };
                for (int row = 0; row < rows.Length; row++) {
                    if (row != 3) modPage.RowStyles[row].Height = rows[row] * scale;
                }
                // Rows 4 and 5, the ZIP drop and the details box, are hidden and given zero height
                // while the mod settings editor is open, leaving that space to the grid and
                // editor.
                foreach (int collapsedRow in new[] { 4, 5 }) {
                    Control content = modPage.GetControlFromPosition(0, collapsedRow);
                    if (content != null) content.Visible = modSettings == null;
                    if (modSettings != null) modPage.RowStyles[collapsedRow].Height = 0;
                }
                // Type is always hidden, and Version hides while the settings editor is open. The
                // fixed widths below are rescaled on each pass; Name keeps filling the remaining
                // width.
                grid.Columns["Type"].Visible = false;
                grid.Columns["Status"].Visible = !compactWidth && modSettings == null;
                grid.Columns["Version"].Visible = modSettings == null;
                grid.Columns["ModSettings"].Width = (int)(42 * scale);
                if (modSettings != null)
                    modWorkspace.ColumnStyles[1].Width = 350 * scale;
                grid.Columns["Name"].MinimumWidth = (int)(140 * scale);
                foreach (string[] size in new[] { new[] { "Enabled", "40" },
                        new[] { "Order", "48" }, new[] { "MoveUp", "32" },
                        new[] { "MoveDown", "32" }, new[] { "Version", "78" },
                        new[] { "NexusUpdate", "190" }, new[] { "Status", "108" } }) {
                    grid.Columns[size[0]].Width = (int)(int.Parse(size[1]) * scale);
                }
                // The status row is made tall enough for its text wrapped to the available width,
                // but never lower than 50 or 60 scaled pixels. A three-line error grows the strip
                // instead of being cut off.
                int width = Math.Max(120, shell.ClientSize.Width - shell.Padding.Horizontal - status.Padding.Horizontal);
                RowStyle statusRow = shell.RowStyles[3];
                float minimum = (compact ? 50 : 60) * scale;
                int measured = status.GetPreferredSize(new Size(width, 0)).Height
                    + status.Margin.Vertical;
                statusRow.Height = Math.Max(minimum, measured);
            }
            finally {
                sizingContent = false;
            }
        }
        /// <summary>
        /// The only place that enables Update all. It stays off while busy, while any check runs,
        /// and while Update all is starting.
        /// </summary>
        private void RefreshUpdateAll() {
            if (updateAll != null) updateAll.Enabled = !busy && !checkingUpdates && !batchStarting;
        }
        /// <summary>
        /// Steps: check that some error-free mod has Nexus details, confirm a key is stored (the
        /// client is disposed at once), then run a full check with batchStarting set, and queue
        /// only the results found.
        /// </summary>
        private async Task UpdateAllMods() {
            if (busy || checkingUpdates || batchStarting || !CanManageMods()) return;
            if (!mods.Any(m => m.Nexus != null && string.IsNullOrEmpty(m.Error))) {
                Say("No installed mods have author-enabled Nexus updates. You can still install mod ZIPs with Add mod.", false);
                return;
            }
            try {
                using (NexusClient client = NewNexusConnection()) {
                    if (client == null) {
                        ShowPage(true);
                        Say("Connect your Nexus account in Settings, then return to Your mods and choose Update all.", false);
                        return;
                    }
                }
            }
            catch (IOException error) { ShowPage(true); Say(error.Message, true); return; }
            // batchStarting does not block CheckUpdates, so the inner check still runs. SetBusy
            // locks the UI for its length. Afterwards, checkUpdates is turned on explicitly,
            // because CheckUpdates set it from the busy state that was still true.
            batchStarting = true; SetBusy(true);
            try { await CheckUpdates(); }
            finally { batchStarting = false; if (!IsDisposed) { SetBusy(false); checkUpdates.Enabled = true; } }
            if (IsDisposed) return;
            // A mod is queued only if its row has a file and the stored identity still matches the
            // mod. This drops results that no longer fit a mod changed during the check. Each
            // request carries a Copy of the mod.
            NexusUpdateRequest[] queue = mods.Where(m => nexusRows.ContainsKey(m.FolderName))
                .Select(m => new { Mod = m, Found = nexusRows[m.FolderName] })
                .Where(x => x.Found.File != null && x.Found.Identity == NexusRowUpdate.IdentityOf(x.Mod))
                .Select(x => new NexusUpdateRequest { Mod = x.Mod.Copy(), File = x.Found.File }).ToArray();
            if (queue.Length == 0) {
                // With nothing to install, the message is coloured as an error only when at least
                // one row shows Check failed.
                Say("No available mod updates to install. Check the row labels for any failed checks or unconfigured mods.", nexusRows.Values.Any(r => r.Label == "Check failed"));
                return;
            }
            OpenUpdateQueue(queue);
        }
        /// <summary>
        /// The Nexus client is created here and handed to NexusForm. client is set to null at once,
        /// so the catch block disposes it only if the form was never created. The profile is saved
        /// first. The delegate given to the form reloads mods, saves and revalidates.
        /// </summary>
        private void OpenUpdateQueue(IList<NexusUpdateRequest> queue) {
            if (checkingUpdates || !CanManageMods() || nexusForm != null) return;
            NexusClient client = null;
            try {
                client = NewNexusConnection();
                if (client == null) { ShowPage(true); Say("Connect your Nexus account in Settings, then choose Update all.", true); return; }
                SaveProfile();
                // Failed checks are counted before the form opens, so the closing summary can
                // still mention them after the form's results overwrite rows.
                int uncheckedMods = nexusRows.Values.Count(r => r.Label == "Check failed");
                NexusForm progress = new NexusForm(root, delegate {
                    LoadMods(); SaveProfile(); ValidateChoices();
                }, client, null, null, queue);
                client = null;
                nexusForm = progress;
                progress.TopLevel = false;
                progress.FormBorderStyle = FormBorderStyle.None;
                progress.Dock = DockStyle.Fill;
                // After an install, the reloaded list is searched for the same folder, the same id
                // and the new version. Only a match is marked Up to Date, so an install that did
                // not take effect leaves the row unchanged.
                progress.Installed = delegate(ModInfo previous, NexusFile file) {
                    ModInfo result = mods.FirstOrDefault(m => m.FolderName == previous.FolderName && m.Id == previous.Id && m.Version == file.Version);
                    if (result != null) {
                        nexusRows[result.FolderName] = new NexusRowUpdate { Identity = NexusRowUpdate.IdentityOf(result), Label = "Up to Date", Detail = "Installed and verified Nexus version " + file.Version + "." };
                        PaintNexusRows();
                    }
                };
                progress.Failed = delegate(ModInfo mod, string message) {
                    nexusRows[mod.FolderName] = new NexusRowUpdate { Identity = NexusRowUpdate.IdentityOf(mod), Label = "Update failed", Detail = message }; PaintNexusRows();
                };
                // Closing the progress form removes it from the update page, clears nexusForm and
                // fileWork, unlocks the UI and returns to the mod page. The summary is coloured as
                // an error if installs failed or checks were missing.
                progress.FormClosed += delegate {
                    string message = progress.Summary + (uncheckedMods == 0 ? "" : " " + uncheckedMods + " mod(s) could not be checked; see their row labels.");
                    bool problem = progress.HasFailures || uncheckedMods != 0;
                    updatePage.Controls.Remove(progress);
                    nexusForm = null; fileWork = false; SetBusy(false); ShowPage(false); Say(message, problem); progress.Dispose();
                };
                // Both normal pages are hidden, and the embedded form fills the update page while
                // fileWork and busy stay set.
                modPage.Visible = settingsPage.Visible = false;
                updatePage.Visible = true;
                updatePage.BringToFront();
                updatePage.Controls.Add(progress);
                fileWork = true; SetBusy(true); progress.Show();
            }
            catch (Exception ex) {
                if (client != null) client.Dispose();
                nexusForm = null; fileWork = false; SetBusy(false); ShowPage(false);
                Say(ex is IOException ? ex.Message : "Could not start the mod update. Close Dune and try again.", true);
            }
        }

        /// <summary>
        /// Column order of addition fixes each Index: Enabled 0, Order 1, Name 2, Version 3,
        /// NexusUpdate 4, Type 5, Status 6, MoveUp 7, MoveDown 8, then ModSettings 9. FillGrid's
        /// row values, Changed and Initialize rely on these indices. DisplayIndex sets the
        /// on-screen order separately.
        /// </summary>
        private void ConfigureGrid() {
            grid.Dock = DockStyle.Fill;
            grid.Font = new Font("Segoe UI", 10);
            grid.BackgroundColor = panel;
            grid.BorderStyle = BorderStyle.None;
            grid.GridColor = Color.FromArgb(52, 42, 64);
            grid.EnableHeadersVisualStyles = false;
            grid.ColumnHeadersDefaultCellStyle.BackColor = Color.FromArgb(37, 28, 47);
            grid.ColumnHeadersDefaultCellStyle.ForeColor = gold;
            grid.ColumnHeadersDefaultCellStyle.SelectionBackColor =
                    Color.FromArgb(37, 28, 47);
            grid.ColumnHeadersDefaultCellStyle.SelectionForeColor = gold;
            grid.ColumnHeadersDefaultCellStyle.Font = new Font("Segoe UI", 9, FontStyle.Bold);
            grid.ColumnHeadersHeight = 34;
            grid.ColumnHeadersHeightSizeMode = DataGridViewColumnHeadersHeightSizeMode.DisableResizing;
            grid.DefaultCellStyle.BackColor = panel;
            grid.DefaultCellStyle.ForeColor = text;
            grid.DefaultCellStyle.SelectionBackColor = Color.FromArgb(71, 44, 95);
            grid.DefaultCellStyle.SelectionForeColor = Color.White;
            grid.AlternatingRowsDefaultCellStyle.BackColor = Color.FromArgb(24, 21, 34);
            grid.RowTemplate.Height = 44;
            grid.RowHeadersVisible = false;
            grid.AllowUserToResizeRows = grid.AllowUserToDeleteRows = grid.AllowUserToAddRows = false;
            grid.SelectionMode = DataGridViewSelectionMode.FullRowSelect;
            grid.MultiSelect = false;
            grid.AutoGenerateColumns = false;
            grid.Columns.Add(new DataGridViewCheckBoxColumn { Name = "Enabled",
                HeaderText = "ON", Width = 48 });
            grid.Columns.Add(new DataGridViewTextBoxColumn { Name = "Order",
                HeaderText = "ORDER", Width = 60, ReadOnly = true });
            grid.Columns.Add(new DataGridViewTextBoxColumn { Name = "Name",
                HeaderText = "MOD", AutoSizeMode = DataGridViewAutoSizeColumnMode.Fill,
                MinimumWidth = 180, ReadOnly = true });
            grid.Columns.Add(new DataGridViewTextBoxColumn { Name = "Version",
                HeaderText = "VERSION", Width = 90, ReadOnly = true });
            grid.Columns.Add(new DataGridViewColumn(new NexusUpdateCell()) { Name = "NexusUpdate",
                HeaderText = "UPDATES", Width = 168, ReadOnly = true });
            // Clicks and Enter or Space on the update cell go to UpdateMod. UpdateMod acts only
            // when that row has a current result with a file.
            grid.CellClick += delegate(object s, DataGridViewCellEventArgs e) { if (e.ColumnIndex == grid.Columns["NexusUpdate"].Index && e.RowIndex >= 0) UpdateMod(e.RowIndex); };
            grid.KeyDown += delegate(object s, KeyEventArgs e) { if (grid.CurrentCell != null && grid.CurrentCell.OwningColumn.Name == "NexusUpdate" && (e.KeyCode == Keys.Return || e.KeyCode == Keys.Space)) { e.Handled = true; e.SuppressKeyPress = true; UpdateMod(grid.CurrentCell.RowIndex); } };
            // The hand cursor appears only over cells that show Update Available, the only state
            // that starts an install.
            grid.CellMouseEnter += delegate(object s, DataGridViewCellEventArgs e) { grid.Cursor = e.RowIndex >= 0 && e.ColumnIndex == grid.Columns["NexusUpdate"].Index && Convert.ToString(grid.Rows[e.RowIndex].Cells[e.ColumnIndex].Value) == "Update Available" ? Cursors.Hand : Cursors.Default; };
            grid.Columns.Add(new DataGridViewTextBoxColumn { Name = "Type",
                HeaderText = "FORMAT", Width = 110, ReadOnly = true });
            grid.Columns.Add(new DataGridViewTextBoxColumn { Name = "Status",
                HeaderText = "STATUS", Width = 180, ReadOnly = true });
            foreach (DataGridViewColumn column in grid.Columns) column.SortMode =
                    DataGridViewColumnSortMode.NotSortable;
            // A checkbox edit is committed as soon as the cell becomes dirty. CellValueChanged
            // then fires on the click itself, not when focus leaves the cell.
            grid.CurrentCellDirtyStateChanged += delegate {
                if (grid.IsCurrentCellDirty) grid.CommitEdit(DataGridViewDataErrorContexts.Commit);
            };
            grid.CellValueChanged += Changed;
            grid.SelectionChanged += delegate { ShowDetails(); };
            // Data errors are dropped, so a bad cell value never opens the grid's default error
            // dialog.
            grid.DataError += delegate(object s, DataGridViewDataErrorEventArgs e) {
                e.ThrowException = false; };
            busyControls.Add(grid);
            grid.Columns.Add(new DataGridViewButtonColumn { Name = "MoveUp",
                HeaderText = "▲", Width = 32, ReadOnly = true,
                FlatStyle = FlatStyle.Flat });
            grid.Columns.Add(new DataGridViewButtonColumn { Name = "MoveDown",
                HeaderText = "▼", Width = 32, ReadOnly = true,
                FlatStyle = FlatStyle.Flat });
            string[] displayOrder = { "Enabled", "Order", "MoveUp", "MoveDown",
                "Name", "Version", "NexusUpdate", "Type", "Status" };
            for (int i = 0; i < displayOrder.Length; i++) grid.Columns[displayOrder[i]].DisplayIndex = i;
            grid.Columns["MoveUp"].ToolTipText = "Move a mod up one place.";
            grid.Columns["MoveDown"].ToolTipText = "Move a mod down one place.";
            grid.Columns["NexusUpdate"].ToolTipText = "Click yellow Update Available buttons to install. Green means Up to Date.";
            grid.Columns["Enabled"].ToolTipText = "Choose which mods to use.";
            grid.Columns["Order"].ToolTipText = "Mods load in this order, with dependency checks when launching.";
            grid.Columns["Name"].ToolTipText = "Select a mod to read its details.";
            grid.Columns["Version"].ToolTipText = "The version currently installed.";
            grid.Columns["Status"].ToolTipText = "Selection and compatibility status.";
            grid.Columns["Type"].ToolTipText = "Mod package format.";
            // Row clicks on the arrow buttons go to MoveModRow. Its bounds check ignores the first
            // row's up arrow and the last row's down arrow, which show a dash.
            grid.CellClick += async delegate(object s, DataGridViewCellEventArgs e) {
                if (e.RowIndex < 0) return;
                if (e.ColumnIndex == grid.Columns["MoveUp"].Index) await MoveModRow(e.RowIndex, true);
                if (e.ColumnIndex == grid.Columns["MoveDown"].Index) await MoveModRow(e.RowIndex, false);
            };
            // Alt with Up or Down moves the current row. The key is swallowed so the grid does not
            // also move the selection.
            grid.KeyDown += async delegate(object s, KeyEventArgs e) {
                if (e.Alt && (e.KeyCode == Keys.Up || e.KeyCode == Keys.Down)
                        && grid.CurrentRow != null) {
                    e.Handled = e.SuppressKeyPress = true;
                    await MoveModRow(grid.CurrentRow.Index, e.KeyCode == Keys.Up);
                }
            };
            grid.CellMouseEnter += delegate(object s, DataGridViewCellEventArgs e) {
                if (e.RowIndex >= 0 && e.ColumnIndex >= 0
                        && (grid.Columns[e.ColumnIndex].Name == "MoveUp"
                            || grid.Columns[e.ColumnIndex].Name == "MoveDown")) {
                    grid.Cursor = Convert.ToString(grid.Rows[e.RowIndex].Cells[e.ColumnIndex].Value) == "–"
                        ? Cursors.Default : Cursors.Hand;
                }
            };
            // A drag starts only from the Name or Order cell of a real mod row with the left
            // button. Checkbox, arrow, gear and update cells keep their click behaviour. Any
            // earlier candidate is cleared first.
            grid.MouseDown += delegate(object s, MouseEventArgs e) {
                rowDragFolder = null;
                if (e.Button != MouseButtons.Left || !CanReorderMods()) return;
                DataGridView.HitTestInfo hit = grid.HitTest(e.X, e.Y);
                if (hit.RowIndex < 0 || hit.RowIndex >= mods.Count || hit.ColumnIndex < 0) return;
                string column = grid.Columns[hit.ColumnIndex].Name;
                if (column != "Name" && column != "Order") return;
                rowDragOrigin = e.Location;
                rowDragFolder = mods[hit.RowIndex].FolderName;
            };
            grid.MouseUp += delegate { rowDragFolder = null; };
            // The drag starts once the pointer leaves a DragSize rectangle centred on the press
            // point. With a 4 by 4 size and a press at (100,50), the rectangle covers x 98 to 101,
            // so a move to (102,50) starts the drag. The data carries this window as Owner, so
            // other launcher windows ignore it.
            grid.MouseMove += delegate(object s, MouseEventArgs e) {
                if (rowDragFolder == null || e.Button != MouseButtons.Left
                        || !CanReorderMods()) return;
                Size minimum = SystemInformation.DragSize;
                Rectangle trigger = new Rectangle(rowDragOrigin.X - minimum.Width / 2,
                    rowDragOrigin.Y - minimum.Height / 2, minimum.Width, minimum.Height);
                if (trigger.Contains(e.Location)) return;
                string folder = rowDragFolder;
                rowDragFolder = null;
                try { grid.DoDragDrop(new DataObject(ModRowFormat, new ModRowDrag { Owner = this, Folder = folder }), DragDropEffects.Move); }
                finally { rowDragFolder = null; }
            };
            // The gear column is added after the others, so it takes the last Index, but it is
            // displayed right after Name.
            SettingsGearColumn();
            Hint(grid, "Choose mods with the checkboxes, use gears for mod settings, drag to reorder and click yellow buttons to install updates.");
        }
        /// <summary>
        /// The first row's up arrow and the last row's down arrow show a dash. A single row shows
        /// dashes in both. The cursor handler reads the same dash to show the normal cursor.
        /// </summary>
        private void ConfigureRowTools() {
            foreach (DataGridViewRow row in grid.Rows) {
                row.Cells["MoveUp"].Value = row.Index == 0 ? "–" : "▲";
                row.Cells["MoveDown"].Value = row.Index == grid.Rows.Count - 1 ? "–" : "▼";
                row.Cells["MoveUp"].ToolTipText = row.Index == 0
                    ? "Already first in the list." : "Move this mod up one place.";
                row.Cells["MoveDown"].ToolTipText = row.Index == grid.Rows.Count - 1
                    ? "Already last in the list." : "Move this mod down one place.";
                row.Cells["Enabled"].ToolTipText = "Use this mod when launching with mods.";
                row.Cells["Order"].ToolTipText = "Drag to reorder, or use the adjacent triangles.";
                row.Cells["Name"].ToolTipText = "Select to read details. Drag to change load order.";
                row.Cells["Version"].ToolTipText = "Currently installed mod version.";
                row.Cells["Type"].ToolTipText = "Mod package format.";
                row.Cells["Status"].ToolTipText = "Whether this mod is selected or needs attention.";
            }
        }
        /// <summary>
        /// The Name cell of the row is made current because HandleAction's move branch reads the
        /// row from CurrentRow, not from a parameter.
        /// </summary>
        private async Task MoveModRow(int row, bool up) {
            if (!CanReorderMods() || row < 0 || row >= mods.Count
                    || (up && row == 0) || (!up && row == mods.Count - 1)) return;
            grid.CurrentCell = grid.Rows[row].Cells["Name"];
            await HandleAction(up ? "Move up" : "Move down");
        }
        private bool CanReorderMods() { return !busy && !fileWork && !sessionActive; }
        /// <summary>
        /// A drop counts as a row move only if it has the custom format, was started by this same
        /// window, and names a folder still in the list. Anything else is handled as a possible ZIP
        /// drop.
        /// </summary>
        private ModRowDrag DroppedModRow(IDataObject data) {
            ModRowDrag row;
            if (data == null || !data.GetDataPresent(ModRowFormat)
                    || (row = data.GetData(ModRowFormat) as ModRowDrag) == null
                    || !ReferenceEquals(row.Owner, this)
                    || !mods.Any(m => m.FolderName == row.Folder)) return null;
            return row;
        }
        /// <summary>
        /// The mod is removed and inserted at the target index. Moving index 0 in A,B,C,D to 2
        /// gives B,C,A,D, so A ends at the target row. FillGrid keeps A selected, and SaveProfile
        /// stores the order. SaveProfile can throw to the caller, as HandleAction and the drop
        /// handler expect.
        /// </summary>
        private void MoveModTo(int source, int target) {
            if (!CanReorderMods() || source < 0 || source >= mods.Count
                    || target < 0 || target >= mods.Count || source == target) return;
            ModInfo mod = mods[source];
            mods.RemoveAt(source);
            mods.Insert(target, mod);
            FillGrid(mod.FolderName);
            SaveProfile();
            ValidateChoices();
        }
        internal Manager() : this(AppDomain.CurrentDomain.BaseDirectory) { }
        /// <summary>
        /// modsDir and profilePath are set before BuildInterface because the settings page reads
        /// modsDir as it is built. Layout is suspended during construction and resumed before the
        /// first size pass.
        /// </summary>
        internal Manager(string launcherRoot) {
            root = Path.GetFullPath(launcherRoot);
            SuspendLayout();
            Text = "BelvoTix Launcher 2.1.7";
            Font = new Font("Segoe UI", 10);
            ForeColor = text;
            BackColor = bg;
            AutoScaleDimensions = new SizeF(96, 96);
            AutoScaleMode = AutoScaleMode.Dpi;
            ClientSize = new Size(1120, 820);
            MinimumSize = new Size(760, 580);
            StartPosition = FormStartPosition.CenterScreen;
            modsDir = Path.Combine(root, "Mods");
            profilePath = Path.Combine(root, "State\\profile.json");
            BuildInterface();
            EnableZipDrop(this);
            // The profile is read before Initialize so the saved window position can be restored.
            // When there is none, the window is fitted inside the working area of its screen.
            Shown += async delegate {
                LoadSavedProfile();
                if (!Prefs.RestoreWindow(this, savedProfile.window)) {
                    FitWorkingArea(Screen.FromControl(this).WorkingArea);
                }
                await Initialize();
            };
            // Every non-minimized resize after startup records the window bounds in memory. The
            // profile is written only when a user resize ends and no work is running.
            Resize += delegate { if (preferencesReady && WindowState != FormWindowState.Minimized) savedProfile.window = Prefs.CaptureWindow(this, savedProfile.window); };
            ResizeEnd += delegate { if (preferencesReady && !busy) SavePreferences(); };
            // Unsaved mod settings are resolved first, but only when idle. During a game session
            // or file work, closing is cancelled so the launcher can still restore files or finish
            // the update.
            FormClosing += delegate(object s, FormClosingEventArgs e) {
                if (!busy && !ResolveModSettingsEdits()) {
                    e.Cancel = true;
                    return;
                }
                if (sessionActive || fileWork) {
                    e.Cancel = true;
                    Say(nexusForm != null
                        ? "Cancel the mod update before closing the launcher."
                        : "Keep the launcher open until the game closes so it can restore your files. You can minimize it.", false);
                    return;
                }
                // A failed save keeps the window open once to show why; the next close skips it.
                if (preferencesReady && !SavePreferences()) { e.Cancel = true; preferencesReady = false; }
            };
            // Cancels a pending update check and disposes any embedded update form. These are not
            // children of the window, so they are not disposed with it.
            FormClosed += delegate {
                if (updateCancellation != null) updateCancellation.Cancel();
                if (nexusForm != null) nexusForm.Dispose();
                statusHint.Dispose();
            };
            ResumeLayout(true);
            SizeContent();
        }
        private void OpenDonationPage() {
            try {
                Process.Start(new ProcessStartInfo(DonateUrl) { UseShellExecute = true });
            } catch (Exception) {
                Say("Could not open PayPal in your browser. Please try again.", true);
            }
        }
        /// <summary>
        /// Without a mod, this only shows Settings. With one, it queues a single update request
        /// through the same path as Update all.
        /// </summary>
        private void OpenNexus(ModInfo target = null, NexusFile release = null) {
            if (target == null) { ShowPage(true); return; }
            OpenUpdateQueue(new[] { new NexusUpdateRequest { Mod = target, File = release } });
        }
        private void SizeContent() {
            ResizeInterface();
        }
        /// <summary>
        /// The minimum size and size are shrunk to the work area, and the window is moved inside
        /// it. A 1136 by 859 window at (100,50) in a 1280 by 720 area becomes 720 high. Left stays
        /// 100, since the limit is 1280 - 1136 = 144, and Top becomes 0, since 720 - 720 = 0.
        /// </summary>
        internal void FitWorkingArea(Rectangle work) {
            MinimumSize = new Size(Math.Min(MinimumSize.Width, work.Width), Math.Min(MinimumSize.Height, work.Height));
            Size = new Size(Math.Min(Width, work.Width), Math.Min(Height, work.Height));
            Location = new Point(
                Math.Max(work.Left, Math.Min(Left, work.Right - Width)),
                Math.Max(work.Top, Math.Min(Top, work.Bottom - Height)));
            SizeContent();
        }
        /// <summary>
        /// The Nexus and launcher checks start together on the UI context and share one token.
        /// CheckLauncher catches its own errors, so only exceptions that escape both checks reach
        /// the catches here. The finally block clears the token field and sets the check button
        /// from busy.
        /// </summary>
        private async Task CheckUpdates() {
            if (checkingUpdates || IsDisposed) return;
            checkingUpdates = true;
            checkUpdates.Enabled = false;
            viewRelease.Visible = false;
            availableRelease = null;
            updateStatus.Text = "Checking the DRADATO website...";
            updateStatus.ForeColor = muted;
            CancellationTokenSource cancellation = updateCancellation = new CancellationTokenSource();
            try {
                Task nexusTask = CheckNexusMods(cancellation.Token);
                Task launcherTask = CheckLauncher(cancellation.Token);
                await Task.WhenAll(nexusTask, launcherTask);
            }
            catch (OperationCanceledException) {
                if (!IsDisposed) updateStatus.Text = "Update check canceled.";
            }
            catch (UpdateCheckException exception) {
                if (!IsDisposed) {
                    updateStatus.Text = exception.Message;
                    updateStatus.ForeColor = Color.FromArgb(255, 182, 148);
                }
            }
            catch (Exception) {
                if (IsDisposed) return;
                updateStatus.Text = "Could not check for updates. Try again later.";
                updateStatus.ForeColor = Color.FromArgb(255, 182, 148);
            }
            finally {
                updateCancellation = null;
                cancellation.Dispose();
                checkingUpdates = false;
                if (!IsDisposed) { checkUpdates.Enabled = !busy; RefreshUpdateAll(); }
            }
        }
        /// <summary>
        /// Comparison above zero means a newer release, zero means the same, and below zero means
        /// the published release is older. Only the newer case stores availableRelease and shows
        /// the release button.
        /// </summary>
        private async Task CheckLauncher(CancellationToken token) {
            try {
                ReleaseInfo release = await UpdateChecker.CheckAsync(token);
                if (IsDisposed) return;
                if (release.Comparison > 0) {
                    availableRelease = release;
                    updateStatus.Text = "Version " + release.Version + " is available. Installed: 2.1.7.";
                    updateStatus.ForeColor = gold;
                    viewRelease.Visible = true;
                }
                else if (release.Comparison == 0) updateStatus.Text = "You're up to date. Version 2.1.7.";
                else updateStatus.Text = "No newer release. Installed: 2.1.7; published: " + release.Version + ".";
            }
            catch (OperationCanceledException) { if (!IsDisposed) updateStatus.Text = "Update check canceled."; }
            catch (UpdateCheckException exception) { if (!IsDisposed) updateStatus.Text = exception.Message; }
            catch (Exception) { if (!IsDisposed) updateStatus.Text = "Could not check the Launcher release. Try again later."; }
        }
        /// <summary>
        /// Returns null when no key is stored. Otherwise, the caller owns the returned client and
        /// must dispose it. The local copy of the key is cleared in the finally block.
        /// </summary>
        private NexusClient NewNexusConnection() { string key = NexusAccountStore.Read(NexusAccountStore.Location); try { return string.IsNullOrEmpty(key) ? null : new NexusClient(key); } finally { key = null; } }
        /// <summary>
        /// Installs only when the row's cached result has a file and was computed for the mod as it
        /// is now. The update queue gets a copy of the mod, not the list entry.
        /// </summary>
        private void UpdateMod(int row) { if (row >= 0 && row < mods.Count && !checkingUpdates && !busy) { ModInfo mod = mods[row]; NexusRowUpdate result; if (nexusRows.TryGetValue(mod.FolderName, out result) && result.File != null && result.Identity == NexusRowUpdate.IdentityOf(mod)) OpenNexus(mod.Copy(), result.File); } }
        /// <summary>
        /// For each row, a cached result whose identity matches is shown with its detail. Otherwise
        /// the cell shows Not configured when the mod has no Nexus details, or Not checked when it
        /// has them. The column is invalidated so the custom cells repaint.
        /// </summary>
        private void PaintNexusRows() { if (IsDisposed) return; for (int i = 0; i < mods.Count && i < grid.Rows.Count; i++) { ModInfo mod = mods[i]; NexusRowUpdate update; bool current = nexusRows.TryGetValue(mod.FolderName, out update) && update.Identity == NexusRowUpdate.IdentityOf(mod); DataGridViewCell cell = grid.Rows[i].Cells["NexusUpdate"]; cell.Value = current ? update.Label : (mod.Nexus == null ? "Not configured" : "Not checked"); cell.ToolTipText = current ? update.Detail : (mod.Nexus == null ? "This mod has no author-enabled Nexus update details. Ordinary ZIP imports remain available." : "Choose Check for updates to check all participating mods."); } grid.InvalidateColumn(grid.Columns["NexusUpdate"].Index); }
        /// <summary>
        /// Copies of the error-free mods with Nexus details are taken first, so later list changes
        /// do not affect the loop. Each mod starts as Checking... so rows show progress.
        /// </summary>
        private async Task CheckNexusMods(CancellationToken token) {
            List<ModInfo> snapshot = mods.Where(modInfo => modInfo.Nexus != null && string.IsNullOrEmpty(modInfo.Error)).Select(modInfo => modInfo.Copy()).ToList();
            nexusRows.Clear();
            foreach (ModInfo mod in snapshot) { nexusRows[mod.FolderName] = new NexusRowUpdate { Identity = NexusRowUpdate.IdentityOf(mod), Label = "Checking...", Detail = "Checking this variant on Nexus." }; }
            PaintNexusRows();
            if (snapshot.Count == 0) { Say("No installed mods have author-enabled Nexus update details.", false); return; }
            int updates = 0, failed = 0;
            try {
                using (NexusClient client = NewNexusConnection()) {
                    if (client == null) throw new NexusException("Connect your Nexus account in Settings, then choose Check for updates.", false);
                    await client.Validate(token);
                    // Listings and failure messages are cached by Nexus mod id, so variants
                    // sharing one mod page cost one request. If three folders share id 42 and the
                    // first fetch fails, the other two get the same message without new requests.
                    Dictionary<int, NexusListing> listings = new Dictionary<int, NexusListing>();
                    Dictionary<int, string> failures = new Dictionary<int, string>();
                    foreach (ModInfo mod in snapshot) {
                        token.ThrowIfCancellationRequested();
                        try {
                            string cachedFailure;
                            if (failures.TryGetValue(mod.Nexus.modId, out cachedFailure)) throw new NexusException(cachedFailure, false);
                            NexusListing listing;
                            if (!listings.TryGetValue(mod.Nexus.modId, out listing)) {
                                try {
                                    listing = await client.Files(mod.Nexus.modId, false, token);
                                    listings[mod.Nexus.modId] = listing;
                                }
                                catch (NexusException error) { failures[mod.Nexus.modId] = error.Message; throw; }
                            }
                            // Resolve decides from the listing whether this mod has a newer file.
                            // Null means Up to Date, and a file means Update Available with that
                            // version.
                            NexusFile file = NexusClient.Resolve(mod, listing);
                            nexusRows[mod.FolderName] = new NexusRowUpdate { Identity = NexusRowUpdate.IdentityOf(mod), File = file, Label = file == null ? "Up to Date" : "Update Available", Detail = file == null ? "No newer release in this mod's Nexus replacement chain." : "Click to download and install Nexus version " + file.Version + "." };
                            if (file != null) updates++;
                        }
                        catch (NexusException error) { nexusRows[mod.FolderName] = new NexusRowUpdate { Identity = NexusRowUpdate.IdentityOf(mod), Label = "Check failed", Detail = error.Message }; failed++; if (error.StopBatch) throw; }
                        PaintNexusRows();
                    }
                }
                Say(updates + " mod update(s) available." + (failed == 0 ? "" : " " + failed + " check(s) failed; point to the label for details."), failed != 0);
            }
            catch (Exception error) {
                // Cancellation, Nexus or IO errors and other errors get different messages. Only
                // rows still Checking... are overwritten, so results already found stay.
                string message = error is OperationCanceledException ? "Update check canceled." : (error is NexusException || error is IOException ? error.Message : "Could not check Nexus. Try again later.");
                foreach (ModInfo mod in snapshot) { NexusRowUpdate result = nexusRows[mod.FolderName]; if (result.Label == "Checking...") { result.Label = "Check failed"; result.Detail = message; } }
                Say(message, true);
            }
            finally { PaintNexusRows(); }
        }
        /// <summary>
        /// The browser opens only when the release's page address exactly matches the fixed address
        /// compared here. Any other address does nothing.
        /// </summary>
        private void OpenReleasePage() {
            if (availableRelease == null || availableRelease.PageUri.AbsoluteUri != "https://www.launcher-maker.example/mods/belvotix-launcher") return;
            try { Process.Start(new ProcessStartInfo(availableRelease.PageUri.AbsoluteUri) { UseShellExecute = true }); }
            catch (Exception) { updateStatus.Text = "Could not open your browser. Visit launcher-maker.example to view the release."; }
        }
        /// <summary>
        /// Two-column row: a stretching first column and a fixed-width second column of lastWidth
        /// pixels.
        /// </summary>
        private TableLayoutPanel Row(int lastWidth) {
            return new TableLayoutPanel { Dock = DockStyle.Fill, ColumnCount = 2, RowCount = 1,
                Margin = new Padding(0), RowStyles = { new RowStyle(SizeType.Percent, 100) },
                ColumnStyles = { new ColumnStyle(SizeType.Percent, 100), new ColumnStyle(SizeType.Absolute, lastWidth) } };
        }
        /// <summary>
        /// Mnemonics are off, so an ampersand, as in "GAME &amp; FOLDERS", shows literally and is
        /// not read as an access key. The display flag switches to the display font used for the
        /// title.
        /// </summary>
        private Label LabelOf(string value, float size, Color color,
                FontStyle style = FontStyle.Regular, bool display = false) {
            return new Label { Text = value,
                UseMnemonic = false,
                Dock = DockStyle.Fill, TextAlign = ContentAlignment.MiddleLeft,
                AutoEllipsis = true, ForeColor = color,
                Font = new Font(display ? "Agency FB" : "Segoe UI", size, style),
                Margin = new Padding(0) };
        }
        /// <summary>
        /// Every button made here joins busyControls, so SetBusy disables it unless the caller
        /// removes it again.
        /// </summary>
        private Button ButtonOf(string value, bool primary) {
            LauncherButton button = new LauncherButton(primary);
            button.Text = value;
            button.Dock = DockStyle.Fill;
            button.Font = new Font("Segoe UI", primary ? 11 : 9, FontStyle.Bold);
            button.Cursor = Cursors.Hand;
            button.Margin = new Padding(0, 8, 0, 3);
            busyControls.Add(button);
            return button;
        }
        /// <summary>
        /// Calls from worker threads, such as RuntimeSession progress inside Task.Run, are posted
        /// back to the UI thread. During a session, non-error messages are prefixed with the
        /// compatibility notice. Each message resizes the status row to fit.
        /// </summary>
        private void Say(string message, bool error) {
            if (InvokeRequired) { BeginInvoke(new Action(delegate { Say(message, error); })); return; }
            if (sessionActive && !error && !string.IsNullOrEmpty(sessionWarning)) {
                message = sessionWarning + " " + message;
            }
            status.Text = message;
            status.AccessibleDescription = message;
            statusHint.SetToolTip(status, message);
            status.ForeColor = error ? Color.FromArgb(255, 182, 148) : gold;
            SizeContent();
        }
        /// <summary>
        /// Toggles every control in busyControls at once and refreshes Update all, which follows
        /// additional flags.
        /// </summary>
        private void SetBusy(bool value) {
            busy = value;
            foreach (Control control in busyControls) control.Enabled = !value;
            RefreshUpdateAll();
        }
        /// <summary>
        /// Steps: lock the UI, create the Mods and State folders, load mods, restore the game path
        /// from the profile or else the settings file, find installations on a worker, rescale
        /// columns, then recover and validate. Whatever happens, the finally block unlocks the UI
        /// and sets preferencesReady.
        /// </summary>
        private async Task Initialize() {
            SetBusy(true);
            fileWork = true;
            try {
                Directory.CreateDirectory(modsDir);
                Directory.CreateDirectory(Path.GetDirectoryName(profilePath));
                LoadMods();
                string saved = savedProfile.gamePath
                    ?? Core.LoadPath(Core.SettingsFile);
                if (saved != null) game.Text = saved;
                List<string> discovered = await Task.Run(() =>
                    GameInstall.Discover().Select(x => x.Root).ToList());
                // A saved path that discovery did not find is still listed first, so an earlier
                // manual choice stays selectable.
                if (saved != null && !discovered.Contains(saved)) discovered.Insert(0, saved);
                foreach (string path in discovered) game.Items.Add(path);
                game.Text = saved ?? discovered.FirstOrDefault() ?? "";
                // These widths come from the real DPI and use column Index, not display order.
                // Index 3 is Version and index 5 is Type. ResizeInterface sets its own widths on
                // later passes.
                using (Graphics graphics = CreateGraphics()) {
                    float scale = graphics.DpiX / 96f;
                    grid.Columns[0].Width = (int)(48 * scale);
                    grid.Columns[1].Width = (int)(62 * scale);
                    grid.Columns[3].Width = (int)(90 * scale);
                    grid.Columns[4].Width = (int)(168 * scale);
                    grid.Columns[5].Width = (int)(90 * scale);
                    grid.Columns[6].Width = (int)(135 * scale);
                    grid.ColumnHeadersHeight = (int)(34 * scale);
                    grid.RowTemplate.Height = (int)(34 * scale);
                    foreach (DataGridViewRow row in grid.Rows) row.Height = grid.RowTemplate.Height;
                }
                // While the game runs, recovery and validation are skipped so files in use are not
                // touched. The profile warning, if any, takes priority over the running-game
                // notice.
                if (Core.GameRunning()) {
                    Say(profileWarning ?? "Dune: Awakening is running. Your new mod choices will apply after you save and close the game.", profileWarning != null);
                    return;
                } else {
                    // A recovery failure is swallowed here. CheckRecovery has already set
                    // recoveryWarning, which ValidateChoices shows ahead of other status.
                    try { await CheckRecovery(); } catch (Exception) { }
                    LoadMods();
                }
                ValidateChoices();
            }
            catch (Exception error) {
                // A startup error with no report yet gets a new one in the initialization phase,
                // so Save report can include it.
                if (startupReport == null) startupReport = new BetaSession { startedUtc = DateTime.UtcNow.ToString("o"), phase = "initialization" };
                startupReport.Fail(error);
                startupReport.completedUtc = DateTime.UtcNow.ToString("o");
                Say(error.Message, true);
            }
            finally {
                fileWork = false;
                SetBusy(false);
                preferencesReady = true;
                SizeContent();
            }
        }
        /// <summary>
        /// game.Text is read on the UI thread before the worker starts. Recovery of an earlier
        /// session runs only for a resolved installation with a binary path, while the session
        /// check on the Mods folder always runs. Afterwards, the list is reloaded keeping the
        /// current choices.
        /// </summary>
        private async Task CheckRecovery() {
            try {
                string selectedGame = game.Text;
                await Task.Run(() => {
                    GameInstall installation = GameInstall.Resolve(selectedGame);
                    if (installation != null && !string.IsNullOrWhiteSpace(installation.BinPath)) {
                        RuntimeSession.Recover(root, installation, delegate(string completed) { });
                    }
                    ModFiles.CheckSession(root);
                });
                ReloadMods(true);
                recoveryWarning = null;
                if (startupReport != null && startupReport.phase == "recovery") {
                    startupReport.outcome = "recovered";
                    startupReport.restorationComplete = true;
                    startupReport.completedUtc = DateTime.UtcNow.ToString("o");
                }
            }
            catch (Exception error) {
                // On failure, a recovery warning and a fresh recovery-phase report are set, and
                // the exception is rethrown. Import and delete then stop instead of changing
                // files.
                recoveryWarning = "Session recovery needs attention. " + error.Message + " Save a compatibility report for the recovery details.";
                startupReport = new BetaSession { startedUtc = DateTime.UtcNow.ToString("o"), phase = "recovery" };
                startupReport.Fail(error);
                startupReport.completedUtc = DateTime.UtcNow.ToString("o");
                throw;
            }
        }
        private void LoadMods() {
            ReloadMods(false);
        }
        /// <summary>
        /// With preserveChoices, the current order and checkbox states are kept for each rescanned
        /// folder whose id still matches. Without it, the saved profile's order and choices are
        /// applied. Mods found but not placed are then appended in scan order.
        /// </summary>
        private void ReloadMods(bool preserveChoices) {
            string selection = SelectedFolder();
            List<ModInfo> loaded = ModCatalog.Scan(modsDir);
            List<ModInfo> ordered = new List<ModInfo>();
            bool skipIntro = preserveChoices ? this.skipIntro.Checked : false;
            // Example: current order B, A and a scan finding A, B, C gives B, A, C. If B's id
            // changed, B is not kept; A is placed, and B and C follow in scan order, giving A, B,
            // C.
            if (preserveChoices) {
                foreach (ModInfo choice in mods) {
                    ModInfo refreshed = loaded.FirstOrDefault(m =>
                            m.FolderName.Equals(choice.FolderName,
                                StringComparison.OrdinalIgnoreCase));
                    if (refreshed != null && !ordered.Contains(refreshed)
                            && string.Equals(refreshed.Id, choice.Id,
                                StringComparison.OrdinalIgnoreCase)) {
                        refreshed.Enabled = choice.Enabled;
                        ordered.Add(refreshed);
                    }
                }
            }
            else {
                LoadSavedProfile();
                skipIntro = savedProfile.skipIntroScreens;
                lastImportDirectory = savedProfile.lastImportDirectory;
                ordered = Prefs.Apply(savedProfile, loaded);
            }
            ordered.AddRange(loaded.Where(m => !ordered.Contains(m)));
            mods = ordered;
            filling = true;
            // The startup checkbox is written with filling set, so its change handler does not
            // save the profile during a reload.
            try { this.skipIntro.Checked = skipIntro; }
            finally { filling = false; }
            FillGrid(selection);
        }
        /// <summary>
        /// The profile is loaded first so the save merges with what is stored. When an unreadable
        /// profile could not be copied aside, saving throws, so the original file is never
        /// overwritten. The game path is stored only when it resolves to a valid installation.
        /// </summary>
        private void SaveProfile() {
            LoadSavedProfile();
            if (profileSaveBlocked) throw new IOException(
                "Your saved choices could not be backed up. Reopen the launcher once the profile file is accessible.");
            Prefs.Merge(savedProfile, mods);
            savedProfile.skipIntroScreens = skipIntro.Checked;
            savedProfile.lastImportDirectory = lastImportDirectory;
            string installation = Core.SelectedRoot(game.Text);
            if (installation != null) savedProfile.gamePath = installation;
            savedProfile.window = Prefs.CaptureWindow(this, savedProfile.window);
            Prefs.Save(profilePath, savedProfile);
            profileReadFailed = false;
            profileWarning = null;
        }
        /// <summary>
        /// Reads once per run. On failure, the file is copied to a timestamped ".unreadable-" name
        /// without overwriting, and defaults are used. If even the copy fails, saving is blocked.
        /// </summary>
        private void LoadSavedProfile() {
            if (profileLoaded) return;
            try {
                savedProfile = Prefs.Read(profilePath);
            } catch (Exception) {
                profileReadFailed = true;
                string preservedPath = profilePath + ".unreadable-"
                    + DateTime.Now.ToString("yyyyMMdd-HHmmssfff");
                savedProfile = new Profile();
                try {
                    File.Copy(profilePath, preservedPath, false);
                    profileWarning = "Saved choices could not be read. A copy was "
                        + "preserved in State. Select your mods again.";
                }
                catch (Exception) {
                    profileSaveBlocked = true;
                    profileWarning = "Saved choices could not be read or backed up. "
                        + "Your original file was kept. Reopen the launcher once "
                        + "the profile file is accessible.";
                }
            }
            profileLoaded = true;
        }
        /// <summary>
        /// After a failed read, automatic saves report success without writing, so window or
        /// game-path changes alone do not replace the unreadable profile. Explicit saves from mod
        /// actions still go through SaveProfile.
        /// </summary>
        private bool SavePreferences() {
            if (profileReadFailed) return true;
            try { SaveProfile(); return true; }
            catch (Exception error) { Say("Could not save your launcher choices: " + error.Message, true); return false; }
        }
        /// <summary>
        /// Saves only after startup, when idle, outside programmatic fills, and when the text names
        /// a valid installation.
        /// </summary>
        private void SaveGameChoice() {
            if (!preferencesReady || busy || filling
                    || Core.SelectedRoot(game.Text) == null) return;
            SavePreferences();
        }
        /// <summary>
        /// Rows are rebuilt with filling set, so CellValueChanged ignores them. Values follow
        /// column Index, with an empty placeholder for the update cell. The row whose folder
        /// matches the old selection gets its Name cell made current.
        /// </summary>
        private void FillGrid(string selection) {
            filling = true;
            grid.Rows.Clear();
            for (int i = 0; i < mods.Count; i++) {
                ModInfo mod = mods[i];
                int row = grid.Rows.Add(mod.Enabled, i + 1, mod.Name, mod.Version, "", mod.Type,
                    !string.IsNullOrEmpty(mod.Error) ? "Needs attention" : (mod.Enabled ? "Selected" : "Disabled"));
                if (!string.IsNullOrEmpty(mod.Error)) grid.Rows[row].DefaultCellStyle.ForeColor = Color.FromArgb(255, 182, 148);
                if (selection != null && mod.FolderName == selection) grid.CurrentCell = grid.Rows[row].Cells[2];
            }
            ConfigureRowTools();
            FillSettingsGears();
            filling = false;
            PaintNexusRows();
            UpdateCount();
            ShowDetails();
        }
        /// <summary>
        /// Only checkbox edits in column 0 from real rows count. The in-memory choice changes even
        /// if saving fails, and the error is shown. The status cell and counts are recomputed in
        /// both cases.
        /// </summary>
        private void Changed(object sender, DataGridViewCellEventArgs args) {
            if (filling || args.RowIndex < 0 || args.ColumnIndex != 0) return;
            mods[args.RowIndex].Enabled = Convert.ToBoolean(
                grid.Rows[args.RowIndex].Cells[0].Value);
            try { SaveProfile(); ValidateChoices(); } catch (Exception error) {
                Say("Could not save your mod choices: " + error.Message, true);
            }
            grid.Rows[args.RowIndex].Cells["Status"].Value = !string.IsNullOrEmpty(mods[args.RowIndex].Error) ? "Needs attention" : (mods[args.RowIndex].Enabled ? "Selected" : "Disabled");
            UpdateCount();
        }
        /// <summary>
        /// The edition text checks, in order: no installation, Microsoft Store with package
        /// version, a folder that does not need Steam, unknown Steam build, or the known Steam
        /// build.
        /// </summary>
        private void UpdateCount() {
            GameInstall installation = GameInstall.Resolve(game.Text);
            string edition = installation == null ? "Choose a game installation"
                : (installation.Store == "microsoft"
                    ? "Xbox PC / Microsoft Store " + installation.PackageVersion
                    : (installation.RequiresSteam == false ? "Selected game folder"
                        : (installation.SteamBuild == null ? "Steam build unknown"
                            : "Steam build " + installation.SteamBuild)));
            count.Text = mods.Count(m => m.Enabled) + " selected / " + mods.Count + " installed   |   "
                + edition + "   ·   2.1.7";
        }
        /// <summary>
        /// Dependencies use "= v" for an exact version, otherwise "&gt;= min" and "&lt;= max" when
        /// given. Id "core" with minimum "1.2", marked optional, shows "core &gt;= 1.2 (optional)".
        /// Compatibility and notices follow the optional error text.
        /// </summary>
        private void ShowDetails() {
            int row = grid.CurrentRow == null ? -1 : grid.CurrentRow.Index;
            if (row < 0 || row >= mods.Count) {
                details.Text = "Add extracted mod folders to Mods, then select the ones you want to use.";
                return;
            }
            ModInfo mod = mods[row];
            string dependencies = string.Join(", ", mod.Requires.Select(r => r.Id
                + (!string.IsNullOrEmpty(r.Version) ? " = " + r.Version
                    : (string.IsNullOrEmpty(r.MinVersion) ? "" : " >= " + r.MinVersion)
                    + (string.IsNullOrEmpty(r.MaxVersion) ? "" : " <= " + r.MaxVersion))
                + (r.Optional ? " (optional)" : "")));
            string gameDetails = GameDetails(mod);
            details.Text = mod.Name + (string.IsNullOrEmpty(mod.Author) ? "" : "  ·  " + mod.Author)
                + Environment.NewLine + mod.Description + Environment.NewLine
                + (string.IsNullOrEmpty(dependencies) ? "No declared dependencies." : "Dependencies: " + dependencies)
                + (string.IsNullOrEmpty(gameDetails) ? "" : Environment.NewLine + gameDetails)
                + (string.IsNullOrEmpty(mod.Error) ? "" : Environment.NewLine + mod.Error);
            ModBuildWarning build = ModCatalog.CompatibilityWarning(mod, GameInstall.Resolve(game.Text));
            if (build != null) details.Text += Environment.NewLine + build.Message;
            if (mod.Notices.Count > 0) details.Text += Environment.NewLine + string.Join(Environment.NewLine, mod.Notices);
        }
        /// <summary>
        /// Schema 1 has a single Steam section where an explicit build list wins over a range.
        /// Minimum "100" and maximum "200" with no list give "Author-listed Steam range: &gt;= 100
        /// &lt;= 200". Other schemas print one line per edition, with fixed text for manual
        /// folders.
        /// </summary>
        private static string GameDetails(ModInfo mod) {
            if (mod.Game == null) return "";
            if (mod.SchemaVersion == 1) {
                string builds = mod.Game.SupportedBuilds.Count > 0
                    ? string.Join(", ", mod.Game.SupportedBuilds)
                    : (string.IsNullOrEmpty(mod.Game.MinBuild) ? "" : ">= " + mod.Game.MinBuild)
                        + (string.IsNullOrEmpty(mod.Game.MaxBuild) ? "" : " <= " + mod.Game.MaxBuild);
                return builds.Length == 0 ? "" : (mod.Game.SupportedBuilds.Count > 0
                    ? "Author-confirmed Steam builds: " + builds
                    : "Author-listed Steam range: " + builds);
            }
            List<string> groups = new List<string>();
            foreach (ModEdition edition in mod.Game.Editions) {
                if (edition.Store == "manual") groups.Add("Game folder: runtime compatibility is checked by the mod.");
                else {
                    bool steam = edition.Store == "steam";
                    List<string> versions = steam ? edition.SupportedBuilds : edition.SupportedVersions;
                    string minimum = steam ? edition.MinBuild : edition.MinVersion;
                    string maximum = steam ? edition.MaxBuild : edition.MaxVersion;
                    groups.Add((steam ? "Steam" : "Microsoft " + edition.PackageName)
                        + (versions.Count == 0 ? "" : " · Author-listed " + (steam ? "builds: " : "versions: ") + string.Join(", ", versions))
                        + (minimum.Length == 0 ? "" : " · Listed >= " + minimum)
                        + (maximum.Length == 0 ? "" : " · Listed <= " + maximum));
                }
            }
            return string.Join(Environment.NewLine, groups);
        }
        /// <summary>
        /// If sorting throws InvalidOperationException, evaluation uses the current order.
        /// Recovery, profile and game problems outrank the result message. When everything is valid
        /// but the sorted order differs, the message says launch will arrange it. The errors are
        /// returned to the caller.
        /// </summary>
        private List<string> ValidateChoices() {
            GameInstall installation = GameInstall.Resolve(game.Text);
            List<ModInfo> order = mods;
            try { order = ModCatalog.Sort(mods); }
            catch (InvalidOperationException) { }
            ModValidationResult result = ModCatalog.Evaluate(order, installation, RuntimeVersion(), "2.1.7");
            string message = result.Errors.Count > 0 ? string.Join("\n", result.Errors.Take(2))
                : (result.BuildWarnings.Count > 0
                    ? "Ready to attempt your selected mods. Compatibility notes for "
                        + result.BuildWarnings.Count + " mod(s) are available in their details; features may remain inactive."
                    : (mods.Any(m => m.Enabled)
                        ? "Ready to attempt your selected mods. Keep the launcher open until the game closes."
                        : "No mods selected. Ready to attempt a game launch."));
            string gameProblem = Core.LaunchProblem(installation);
            if (result.Errors.Count == 0 && result.BuildWarnings.Count == 0 && !order.SequenceEqual(mods)) message = "Your selected mods are ready. Their load order will be arranged automatically when you launch.";
            Say(recoveryWarning ?? profileWarning ?? gameProblem ?? message, recoveryWarning != null || profileWarning != null || gameProblem != null || result.Errors.Count > 0);
            return result.Errors;
        }
        /// <summary>
        /// Shows skipped mods with blank lines between them. Confirming launches only the remaining
        /// mods and leaves the saved checkboxes unchanged.
        /// </summary>
        private bool ConfirmRemaining(IList<string> skipped, int count) {
            return ReviewLaunch("Review selected mods",
                "These mods cannot load with the current selection. You can launch "
                + "the remaining " + count + " mod(s) for this session, or cancel "
                + "to review your choices. Your saved checkboxes will stay unchanged.",
                string.Join(Environment.NewLine + Environment.NewLine, skipped),
                "Launch remaining");
        }
        /// <summary>
        /// The right-to-left flow puts the first-added Cancel at the far right. Enter and Escape
        /// both map to Cancel, and Cancel takes focus on show, so only a click on the action button
        /// returns true.
        /// </summary>
        private bool ReviewLaunch(string title, string explanation,
                string items, string action) {
            using (Form form = new Form {
                Text = title, Font = Font,
                AutoScaleDimensions = new SizeF(96, 96),
                AutoScaleMode = AutoScaleMode.Dpi,
                ClientSize = new Size(660, 420),
                FormBorderStyle = FormBorderStyle.FixedDialog,
                StartPosition = FormStartPosition.CenterParent,
                MinimizeBox = false, MaximizeBox = false, ShowInTaskbar = false,
                BackColor = bg, ForeColor = text
            }) {
                TableLayoutPanel layout = new TableLayoutPanel { Dock = DockStyle.Fill, Padding = new Padding(20), ColumnCount = 1, RowCount = 3 };
                layout.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100));
                layout.RowStyles.Add(new RowStyle(SizeType.AutoSize));
                layout.RowStyles.Add(new RowStyle(SizeType.Percent, 100));
                layout.RowStyles.Add(new RowStyle(SizeType.AutoSize));
                layout.Controls.Add(new Label { Dock = DockStyle.Fill, AutoSize = true,
                    Margin = new Padding(3, 0, 3, 16), Text = explanation }, 0, 0);
                layout.Controls.Add(new TextBox { Dock = DockStyle.Fill, Multiline = true,
                    ReadOnly = true, ScrollBars = ScrollBars.Vertical,
                    BackColor = panel, ForeColor = text,
                    BorderStyle = BorderStyle.FixedSingle,
                    AccessibleName = "Mod review details",
                    Text = items }, 0, 1);
                FlowLayoutPanel actions = new FlowLayoutPanel { Dock = DockStyle.Fill,
                    AutoSize = true, AutoSizeMode = AutoSizeMode.GrowAndShrink, WrapContents = false,
                    FlowDirection = FlowDirection.RightToLeft,
                    Padding = new Padding(0, 16, 0, 0) };
                Button cancel = new Button { Text = "Cancel", DialogResult = DialogResult.Cancel,
                    AutoSize = true, MinimumSize = new Size(124, 44), Padding = new Padding(12, 6, 12, 6), Margin = new Padding(8, 0, 0, 0),
                    FlatStyle = FlatStyle.Flat, BackColor = panel, ForeColor = text };
                Button launch = new Button { Text = action, DialogResult = DialogResult.OK,
                    AutoSize = true, MinimumSize = new Size(124, 44), Padding = new Padding(12, 6, 12, 6), Margin = new Padding(8, 0, 0, 0),
                    FlatStyle = FlatStyle.Flat, BackColor = purple, ForeColor = text };
                actions.Controls.Add(cancel);
                actions.Controls.Add(launch);
                layout.Controls.Add(actions, 0, 2);
                form.Controls.Add(layout);
                form.AcceptButton = cancel;
                form.CancelButton = cancel;
                form.Shown += delegate { cancel.Focus(); };
                return form.ShowDialog(this) == DialogResult.OK;
            }
        }
        /// <summary>
        /// SelectedRoot both checks the folder and resolves the installation root from it. If
        /// saving to the settings file or profile fails, the game stays selected for this run only.
        /// </summary>
        private void BrowseGame(object sender, EventArgs args) {
            using (FolderBrowserDialog dialog = new FolderBrowserDialog()) {
                dialog.Description = "Choose your installed Dune: Awakening game folder";
                dialog.ShowNewFolderButton = false;
                if (Directory.Exists(game.Text)) dialog.SelectedPath = game.Text;
                if (dialog.ShowDialog(this) != DialogResult.OK) return;
                string selected = Core.SelectedRoot(dialog.SelectedPath);
                if (selected == null) { Say("That folder does not contain a complete Dune: Awakening installation.", true); return; }
                game.Text = selected;
                try { Core.SavePath(Core.SettingsFile, selected); SaveProfile(); ValidateChoices(); }
                catch (Exception error) { Say("Game selected for this session. Its location could not be saved: " + error.Message, true); }
            }
        }
        /// <summary>
        /// The installation is resolved again on the worker from its stored root. If it changed
        /// after the dialog opened, saving stops with a message and does not write stale data.
        /// </summary>
        private async Task InspectGame() {
            if (busy) return;
            GameInstall selected = GameInstall.Resolve(game.Text);
            if (selected == null) {
                Say("Choose your game installation first.", true);
                return;
            }
            using (SaveFileDialog dialog = new SaveFileDialog {
                    Title = "Save installation report",
                    Filter = "Installation report|*.json",
                    FileName = "BelvoTix-install-" + DateTime.Now.ToString("yyyyMMdd-HHmmss") + ".json",
                    OverwritePrompt = true }) {
                if (dialog.ShowDialog(this) != DialogResult.OK) return;
                SetBusy(true);
                fileWork = true;
                try {
                    await Task.Run(delegate {
                        GameInstall current = GameInstall.Resolve(selected.Root);
                        if (current == null) throw new IOException("The installation changed. Choose it again before saving a report.");
                        InstallReport.Save(dialog.FileName, new List<GameInstall> { current });
                    });
                    Say("Installation report saved. It includes no saves or account details and has not been uploaded.", false);
                } catch (Exception error) {
                    Say(error.Message, true);
                } finally {
                    fileWork = false;
                    SetBusy(false);
                }
            }
        }
        /// <summary>
        /// Once a launch has happened, the report covers that launch's mods and installation.
        /// Before that, it uses the current list and selection. The startup report goes in either
        /// way.
        /// </summary>
        private async Task SaveBetaReport() {
            if (busy) return;
            GameInstall selected = GameInstall.Resolve(game.Text);
            using (SaveFileDialog dialog = new SaveFileDialog {
                    Title = "Save compatibility report", Filter = "Compatibility report|*.json",
                    FileName = "BelvoTix-compatibility-" + DateTime.Now.ToString("yyyyMMdd-HHmmss") + ".json",
                    OverwritePrompt = true }) {
                if (dialog.ShowDialog(this) != DialogResult.OK) return;
                SetBusy(true);
                fileWork = true;
                try {
                    ModInfo[] chosen = lastSession == null ? mods.ToArray() : lastMods.ToArray();
                    GameInstall reportedInstallation = lastSession == null ? selected : lastInstallation;
                    await Task.Run(() => BetaReport.Save(dialog.FileName, reportedInstallation, chosen, lastSession, startupReport));
                    Say("Compatibility report saved. Share it in the launcher's Nexus Posts or Bugs with what happened. Nothing was uploaded.", false);
                } catch (Exception error) { Say(error.Message, true); } finally { fileWork = false; SetBusy(false); }
            }
        }
        /// <summary>
        /// Only the log and guide actions run while busy, since they just open files. Any key not
        /// matched below reaches the move branch, which moves up for "Move up" and down by one for
        /// anything else. All errors become a status message.
        /// </summary>
        private async Task HandleAction(string action) {
            if (busy && action != "View log" && action != "Player guide") return;
            try {
                switch (action) {
                    case "Open Mods":
                        Directory.CreateDirectory(modsDir);
                        Process.Start(new ProcessStartInfo(modsDir) { UseShellExecute = true });
                        break;
                    case "Player guide":
                        string guide = Path.Combine(root, "Guide.html");
                        Process.Start(new ProcessStartInfo(File.Exists(guide) ? guide : "https://www.launcher-maker.example/dl/dune/beta/guide/Guide.html") { UseShellExecute = true });
                        break;
                    case "View log":
                        string log = Path.Combine(root, "UE4SS.log");
                        if (!File.Exists(log)) throw new IOException("No mod-loader log is available yet. Launch a UE4SS mod first.");
                        Process.Start(new ProcessStartInfo(log) { UseShellExecute = true });
                        break;
                    case "Add mod folder":
                        await ImportFolder();
                        break;
                    case "Delete mod":
                        await DeleteSelected();
                        break;
                    case "Refresh":
                        LoadMods();
                        ValidateChoices();
                        break;
                    case "Sort dependencies":
                        mods = ModCatalog.Sort(mods);
                        FillGrid(null);
                        SaveProfile();
                        ValidateChoices();
                        break;
                    default:
                        int selected = grid.CurrentRow == null ? -1 : grid.CurrentRow.Index;
                        int target = selected + (action == "Move up" ? -1 : 1);
                        if (selected >= 0 && target >= 0 && target < mods.Count) {
                            MoveModTo(selected, target);
                        }
                        break;
                }
            }
            catch (Exception error) { Say(error.Message, true); }
        }
        /// <summary>
        /// Returns the folder of the current row, or null when there is no valid row. Refills use
        /// it to restore the selection by folder, not by index.
        /// </summary>
        private string SelectedFolder() {
            int index = grid.CurrentRow == null ? -1 : grid.CurrentRow.Index;
            return index < 0 || index >= mods.Count ? null : mods[index].FolderName;
        }
        /// <summary>
        /// Returns false during any work or session. A running game also gives false and shows why,
        /// since mod files may be in use.
        /// </summary>
        private bool CanManageMods() {
            if (busy || fileWork || sessionActive) return false;
            if (Core.GameRunning()) {
                Say("Save and close Dune: Awakening before adding, updating or deleting mods.", true);
                return false;
            }
            return true;
        }
        /// <summary>
        /// Walks up from the remembered path to the nearest folder that exists. A remembered
        /// "D:\Mods\Old\Sub" with Sub deleted returns "D:\Mods\Old". Path and access exceptions
        /// fall back to Documents, or to the user profile, while other exceptions are rethrown.
        /// </summary>
        internal static string ImportDirectory(string remembered) {
            try {
                if (!string.IsNullOrWhiteSpace(remembered)) {
                    string path = Core.FullPath(remembered);
                    while (!string.IsNullOrEmpty(path)) {
                        if (Directory.Exists(path)) return path;
                        path = Path.GetDirectoryName(path);
                    }
                }
            } catch (Exception error) {
                if (!(error is ArgumentException) && !(error is IOException)
                        && !(error is NotSupportedException)
                        && !(error is System.Security.SecurityException)
                        && !(error is UnauthorizedAccessException)) throw;
            }
            string documents = Environment.GetFolderPath(
                Environment.SpecialFolder.Personal);
            return Directory.Exists(documents) ? documents
                : Environment.GetFolderPath(Environment.SpecialFolder.UserProfile);
        }
        private async Task ImportFolder() {
            if (!CanManageMods()) return;
            using (FolderBrowserDialog dialog = new FolderBrowserDialog {
                    Description = "Choose one extracted mod folder (the folder containing Scripts, dlls, Paks or mod.json).",
                    ShowNewFolderButton = false }) {
                dialog.SelectedPath = ImportDirectory(lastImportDirectory);
                if (dialog.ShowDialog(this) != DialogResult.OK) return;
                await ImportPath(dialog.SelectedPath, false);
            }
        }
        private async Task BrowseZip() {
            if (!CanManageMods()) return;
            using (OpenFileDialog dialog = new OpenFileDialog {
                    Title = "Add or update mods from a ZIP",
                    Filter = "Mod ZIP archives (*.zip)|*.zip",
                    Multiselect = false, CheckFileExists = true,
                    InitialDirectory = ImportDirectory(lastImportDirectory),
                    RestoreDirectory = true }) {
                if (dialog.ShowDialog(this) == DialogResult.OK) await ImportPath(dialog.FileName, true);
            }
        }
        /// <summary>
        /// Accepts exactly one dropped file with a .zip extension, in any case, that exists.
        /// Several files, other types and paths with invalid characters all give null.
        /// </summary>
        internal static string DroppedZip(IDataObject data) {
            if (data == null || !data.GetDataPresent(DataFormats.FileDrop)) return null;
            string[] paths = data.GetData(DataFormats.FileDrop) as string[];
            try {
                return paths != null && paths.Length == 1
                    && string.Equals(Path.GetExtension(paths[0]), ".zip", StringComparison.OrdinalIgnoreCase)
                    && File.Exists(paths[0]) ? paths[0] : null;
            } catch (ArgumentException) { return null; }
        }
        /// <summary>
        /// Add stays disabled until the name has non-space characters. The trimmed name is
        /// returned, or null when the dialog is cancelled.
        /// </summary>
        private string ImportName() {
            using (Form form = new Form {
                    Text = "Name this mod folder", Font = Font,
                    BackColor = bg, ForeColor = text,
                    AutoScaleDimensions = new SizeF(96, 96),
                    AutoScaleMode = AutoScaleMode.Dpi,
                    ClientSize = new Size(560, 260), FormBorderStyle = FormBorderStyle.FixedDialog,
                    StartPosition = FormStartPosition.CenterParent, MinimizeBox = false,
                    MaximizeBox = false, ShowInTaskbar = false }) {
                TableLayoutPanel layout = new TableLayoutPanel { Dock = DockStyle.Fill,
                    Padding = new Padding(20), ColumnCount = 1, RowCount = 3 };
                layout.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100));
                layout.RowStyles.Add(new RowStyle(SizeType.Percent, 100));
                layout.RowStyles.Add(new RowStyle(SizeType.AutoSize));
                layout.RowStyles.Add(new RowStyle(SizeType.AutoSize));
                layout.Controls.Add(new Label { Dock = DockStyle.Fill,
                    Text = "This ZIP contains the mod files directly and does not identify its installation folder. Enter the folder name specified by its author. The files and their relative paths will be kept together." }, 0, 0);
                TextBox name = new TextBox { Dock = DockStyle.Fill, MaxLength = 100,
                    BackColor = panel, ForeColor = text, AccessibleName = "Installation folder name", Margin = new Padding(0, 12, 0, 12) };
                layout.Controls.Add(name, 0, 1);
                FlowLayoutPanel actions = new FlowLayoutPanel { Dock = DockStyle.Fill,
                    AutoSize = true, WrapContents = false, FlowDirection = FlowDirection.RightToLeft };
                Button cancel = new Button { Text = "Cancel", AutoSize = true, MinimumSize = new Size(100, 40),
                    DialogResult = DialogResult.Cancel };
                Button add = new Button { Text = "Add mod", AutoSize = true, MinimumSize = new Size(120, 40),
                    DialogResult = DialogResult.OK, Enabled = false };
                name.TextChanged += delegate { add.Enabled = !string.IsNullOrWhiteSpace(name.Text); };
                actions.Controls.Add(cancel);
                actions.Controls.Add(add);
                layout.Controls.Add(actions, 0, 2);
                form.Controls.Add(layout);
                form.AcceptButton = add;
                form.CancelButton = cancel;
                return form.ShowDialog(this) == DialogResult.OK ? name.Text.Trim() : null;
            }
        }
        /// <summary>
        /// Drop handling is attached recursively to every child existing at call time, so a ZIP can
        /// be dropped anywhere on the window. Only the grid also accepts internal row moves, and
        /// those are checked before ZIP drops.
        /// </summary>
        private void EnableZipDrop(Control control) {
            control.AllowDrop = true;
            control.DragEnter += delegate(object s, DragEventArgs e) {
                if (control == grid && DroppedModRow(e.Data) != null) {
                    e.Effect = CanReorderMods() && (e.AllowedEffect & DragDropEffects.Move) != 0 ? DragDropEffects.Move : DragDropEffects.None;
                    return;
                }
                bool drop = !busy && !fileWork && !sessionActive && DroppedZip(e.Data) != null
                    && (e.AllowedEffect & DragDropEffects.Copy) != 0;
                e.Effect = drop ? DragDropEffects.Copy : DragDropEffects.None;
                zipDrop.SetDragHighlight(drop);
            };
            if (control == grid) control.DragOver += delegate(object s,
                    DragEventArgs e) {
                if (DroppedModRow(e.Data) != null)
                    e.Effect = CanReorderMods() && (e.AllowedEffect & DragDropEffects.Move) != 0
                        ? DragDropEffects.Move : DragDropEffects.None;
            };
            control.DragLeave += delegate { zipDrop.SetDragHighlight(false); };
            // A row move drops onto the row under the pointer. Points over column headers are
            // ignored, and points below the last row move the mod to the end. Other drops must be
            // a single ZIP, or a message explains the limit.
            control.DragDrop += async delegate(object s, DragEventArgs e) {
                zipDrop.SetDragHighlight(false);
                ModRowDrag row = control == grid ? DroppedModRow(e.Data) : null;
                if (row != null) {
                    if (CanReorderMods()) {
                        Point point = grid.PointToClient(new Point(e.X, e.Y));
                        if (point.Y >= grid.ColumnHeadersHeight) {
                            int target = grid.HitTest(point.X, point.Y).RowIndex;
                            if (target < 0) target = mods.Count - 1;
                            try { MoveModTo(mods.FindIndex(m => m.FolderName == row.Folder), target); }
                            catch (Exception error) { Say(error.Message, true); }
                        }
                    }
                    return;
                }
                string path = DroppedZip(e.Data);
                if (path == null) Say("Drop one mod ZIP at a time, or click the ZIP area to browse.", true);
                else await ImportPath(path, true);
            };
            foreach (Control child in control.Controls) EnableZipDrop(child);
        }
        /// <summary>
        /// Recovery runs before importing so an unfinished session is settled first.
        /// previousFolders tells added folders from replaced ones. A ZIP without a folder name
        /// prompts for one and is imported again with it.
        /// </summary>
        private async Task ImportPath(string path, bool zip) {
            if (!CanManageMods()) return;
            SetBusy(true);
            fileWork = true;
            try {
                try {
                await CheckRecovery();
                lastImportDirectory = Path.GetDirectoryName(Core.FullPath(path));
                SaveProfile();
                HashSet<string> previousFolders = new HashSet<string>(mods.Select(m => m.FolderName), StringComparer.OrdinalIgnoreCase);
                Say("Adding or updating mods. Keep the launcher open until this finishes.", false);
                List<string> installed = null;
                bool needsName = false;
                try {
                    installed = await Task.Run(() => zip
                        ? ModFiles.ImportZip(root, path) : ModFiles.ImportFolder(root, path));
                } catch (ModFiles.MissingModNameException) { needsName = true; }
                if (needsName) {
                    string name = ImportName();
                    if (name == null) { Say("Import cancelled. Your installed mods are unchanged.", false); return; }
                    installed = await Task.Run(() => ModFiles.ImportZip(root, path, name));
                }
                LoadMods();
                // Imported folders with no saved choice start unchecked, so a new mod never loads
                // until the user enables it.
                foreach (ModInfo imported in mods) {
                    if (installed.Contains(imported.FolderName, StringComparer.OrdinalIgnoreCase)
                            && !Prefs.HasChoice(savedProfile, imported, mods)) imported.Enabled = false;
                }
                FillGrid(installed.FirstOrDefault());
                SaveProfile();
                ValidateChoices();
                // Example: installing A and B when A existed gives one replaced of two, so the
                // message is "2 mods added or updated." All replaced gives "updated", and none
                // replaced gives "added".
                int replaced = installed.Count(item => previousFolders.Contains(item));
                string countText = replaced == 0
                    ? (installed.Count == 1 ? "Mod added." : installed.Count + " mods added.")
                    : (replaced == installed.Count ? (replaced == 1 ? "Mod updated." : replaced + " mods updated.")
                        : installed.Count + " mods added or updated.");
                Say(countText + " Your remembered selections were kept; new mods start unchecked."
                    + (replaced == 0 ? "" : " Saved data settings were kept. Previous copies are in State\\backups."), false);
                } catch (Exception e) { Say(e.Message, true); }
            } finally { fileWork = false; SetBusy(false); }
        }
        /// <summary>
        /// Errors are evaluated with and without the selected mod, and only new errors are listed.
        /// If removing a library breaks two dependents, only those two dependency errors appear.
        /// </summary>
        private string DeletePrompt(ModInfo selected) {
            GameInstall installation = GameInstall.Resolve(game.Text);
            List<string> before = ModCatalog.Evaluate(mods, installation, RuntimeVersion(), "2.1.7").Errors;
            string[] newProblems = ModCatalog.Evaluate(mods.Where(m => m != selected).ToList(), installation, RuntimeVersion(), "2.1.7").Errors
                .Where(error => !before.Contains(error)).ToArray();
            return "Move this mod folder to the Recycle Bin?"
                + Environment.NewLine + Environment.NewLine + selected.Name + "  " + selected.Version
                + Environment.NewLine + selected.Folder + Environment.NewLine + Environment.NewLine
                + "This removes the entire folder, including any settings and other files stored inside it."
                + (newProblems.Length == 0 ? "" : Environment.NewLine + Environment.NewLine
                    + "Your remaining selection will need attention:" + Environment.NewLine
                    + string.Join(Environment.NewLine, newProblems));
        }
        /// <summary>
        /// The default button is No, so pressing Enter keeps the mod.
        /// </summary>
        private bool ConfirmDelete(string message) {
            return MessageBox.Show(this, message, "Delete mod",
                    MessageBoxButtons.YesNo, MessageBoxIcon.Warning,
                    MessageBoxDefaultButton.Button2) == DialogResult.Yes;
        }
        /// <summary>
        /// The folder and id are taken before recovery because recovery reloads the list with new
        /// instances. The mod is then searched again, and deletion stops if it no longer matches.
        /// The profile is saved before and after deleting, so the removed mod leaves the stored
        /// profile.
        /// </summary>
        private async Task DeleteSelected() {
            if (!CanManageMods() || !ResolveModSettingsEdits()) return;
            CloseModSettings(false);
            int index = grid.CurrentRow == null ? -1 : grid.CurrentRow.Index;
            if (index < 0 || index >= mods.Count) { Say("Highlight the mod you want to delete first.", false); return; }
            ModInfo selected = mods[index];
            string selectedFolder = selected.FolderName;
            string selectedId = selected.Id;
            SetBusy(true);
            fileWork = true;
            try {
                await CheckRecovery();
                selected = mods.FirstOrDefault(m =>
                        string.Equals(m.FolderName, selectedFolder,
                                StringComparison.OrdinalIgnoreCase)
                        && string.Equals(m.Id, selectedId,
                                StringComparison.OrdinalIgnoreCase));
                if (selected == null) {
                    FillGrid(selectedFolder);
                    ValidateChoices();
                    Say("The selected mod changed during recovery. The list was "
                        + "refreshed; select the mod again before deleting.", true);
                    return;
                }
                if (!ConfirmDelete(DeletePrompt(selected))) return;
                SaveProfile();
                await Task.Run(() => ModFiles.Delete(root, selected.Folder));
                LoadMods();
                SaveProfile();
                ValidateChoices();
                List<string> problems = ModCatalog.Evaluate(mods,
                    GameInstall.Resolve(game.Text), RuntimeVersion(), "2.1.7").Errors;
                Say(selected.Name + " was moved to the Recycle Bin."
                    + (problems.Count == 0 ? "" : " " + string.Join(" ", problems.Take(2))),
                    problems.Count > 0);
            }
            catch (Exception error) { Say(error.Message, true); }
            finally {
                fileWork = false;
                SetBusy(false);
            }
        }
        /// <summary>
        /// If Steam is not running, the first steam.exe found is started and false is returned. The
        /// user launches again after signing in.
        /// </summary>
        private bool EnsureSteam() {
            if (Core.SteamRunning()) return true;
            foreach (string root in Core.SteamRoots()) {
                string steam = Path.Combine(root, "steam.exe");
                if (File.Exists(steam)) {
                    ProcessStartInfo steamStart = new ProcessStartInfo();
                    steamStart.FileName = steam;
                    steamStart.WorkingDirectory = root;
                    steamStart.UseShellExecute = false;
                    using (Process.Start(steamStart)) { }
                    Say("Steam is opening. Sign in, then select Launch again.", false);
                    return false;
                }
            }
            Say("Open Steam and sign in before launching the game.", true);
            return false;
        }
        /// <summary>
        /// StartGame records each step in lastSession for the compatibility report. Unsaved mod
        /// settings are resolved before anything else.
        /// </summary>
        private async Task StartGame(bool withoutMods) {
            if (!ResolveModSettingsEdits()) return;
            if (busy) return;
            SetBusy(true);
            sessionWarning = null;
            RuntimeSession session = null;
            bool started = false;
            bool launchAttempted = false;
            Exception failure = null;
            lastSession = new BetaSession { startedUtc = DateTime.UtcNow.ToString("o"), withoutMods = withoutMods, phase = "preflight", requestedMods = withoutMods ? 0 : mods.Count(m => m.Enabled) };
            lastInstallation = null;
            // This first snapshot keeps only report metadata of the enabled mods. After validation
            // it is replaced by copies of the selection actually prepared.
            lastMods = (withoutMods ? new List<ModInfo>() : mods).Where(m => m.Enabled)
                .Select(m => new ModInfo { SchemaVersion = m.SchemaVersion, Id = m.Id, Version = m.Version,
                    Type = m.Type, Enabled = true, HasNative = m.HasNative,
                    Game = m.Game == null ? null : m.Game.Copy() }).ToList();
            try {
                try {
                    if (Core.GameRunning()) throw new IOException("Dune: Awakening is already running. Save and close it before applying a new mod selection.");
                    GameInstall installation = GameInstall.Resolve(game.Text);
                    Core.TrackInstallation(installation);
                    lastInstallation = installation;
                    lastSession.store = installation == null ? "unknown" : installation.Store;
                    lastSession.packageVersion = installation == null ? null : installation.PackageVersion;
                    string problem = Core.LaunchProblem(installation);
                    if (problem != null) throw new IOException(problem);
                    // Recovery runs with fileWork set, so closing and file drops are refused while
                    // earlier session files are restored.
                    fileWork = true;
                    try { await CheckRecovery(); }
                    finally { fileWork = false; }
                    string root = installation.Root;
                    if (installation.RequiresSteam && !EnsureSteam()) { lastSession.outcome = "waiting-for-store"; return; }
                    Core.SavePath(Core.SettingsFile, root);
                    // With no mod checked, the launch button acts like a plain launch, and the
                    // report records it as without mods.
                    bool moddedLaunch = !withoutMods && mods.Any(m => m.Enabled);
                    lastSession.withoutMods = !moddedLaunch;
                    List<ModInfo> selection = moddedLaunch ? mods : new List<ModInfo>();
                    if (moddedLaunch && !installation.CanDeploy) throw new IOException(
                        "This installation cannot load the selected mods. " + (installation.Issues.Count == 0
                            ? "Its supported 64-bit game executable could not be verified."
                            : string.Join(" ", installation.Issues.Take(3))) + " You can play without mods or save an installation report.");
                    try { selection = ModCatalog.Sort(selection); }
                    catch (InvalidOperationException) { }
                    ModValidationResult validation = ModCatalog.Evaluate(selection, installation, RuntimeVersion(), "2.1.7");
                    bool naturalOrder = false;
                    // Load errors call for a reduced selection. When none exists, the first three
                    // errors are raised. When the user accepts, naturalOrder keeps the reduced
                    // list out of mods, so saved choices stay unchanged.
                    if (validation.Errors.Count > 0) {
                        List<string> skipped;
                        List<ModInfo> reduced = ModCatalog.ReducedSelection(selection,
                            installation, RuntimeVersion(), "2.1.7", out skipped);
                        if (reduced == null) throw new IOException(string.Join("\n", validation.Errors.Take(3)));
                        if (!ConfirmRemaining(skipped, reduced.Count(m => m.Enabled))) {
                            Say("Launch cancelled. Your mod choices are unchanged.", false);
                            lastSession.outcome = "cancelled";
                            return;
                        }
                        selection = reduced;
                        naturalOrder = true;
                        lastSession.skippedMods = lastSession.requestedMods - selection.Count(m => m.Enabled);
                        validation = ModCatalog.Evaluate(selection, installation,
                            RuntimeVersion(), "2.1.7");
                        if (validation.Errors.Count > 0) throw new IOException(
                            string.Join("\n", validation.Errors.Take(3)));
                    }
                    // Only a full modded launch writes a changed, dependency-sorted order back
                    // into mods and the grid, before the profile is saved.
                    bool reordered = moddedLaunch && !naturalOrder
                            && !selection.SequenceEqual(mods);
                    if (reordered) {
                        string focusedMod = SelectedFolder();
                        mods = selection;
                        FillGrid(focusedMod);
                    }
                    SaveProfile();
                    lastMods = selection.Where(m => m.Enabled).Select(m => m.Copy()).ToList();
                    lastSession.preparedMods = lastMods.Count;
                    // From here until the finally block, closing is refused, reordering stops and
                    // drops are ignored, because files may be deployed into the game.
                    sessionActive = true;
                    lastSession.phase = "preparing";
                    if (!moddedLaunch) Say("Preparing to play without mods...", false);
                    else Say(reordered ? "Load order arranged. Preparing your selected mods..." : "Preparing your selected mods...", false);
                    // A session is prepared only when the installation can deploy mods. Without
                    // one, session stays null and no cleanup runs later. Progress messages come
                    // from the worker through Say.
                    if (installation.CanDeploy) session = await Task.Run(() =>
                            RuntimeSession.Prepare(this.root, installation, selection,
                            delegate(string s) { Say(s, false); }));
                    sessionWarning = session?.CompatibilityNotice;
                    if (sessionWarning != null) Say("Starting game. Keep this launcher open while you play.", false);
                    var began = DateTime.UtcNow;
                    launchAttempted = true;
                    Core.StartInstallation(installation, session?.StartInfo,
                        skipIntro.Checked);
                    lastSession.launchRoute = Core.LastLaunchRoute;
                    started = true;
                    lastSession.processStarted = true;
                    lastSession.phase = "waiting-for-game";
                    bool gameSeen = false;
                    // For up to 120 seconds, the game is polled once a second. A direct exit code
                    // other than zero ends the launch as a startup crash.
                    while ((DateTime.UtcNow - began).TotalSeconds < 120) {
                        await Task.Delay(1000);
                        if (Core.DirectGameExitCode.HasValue) {
                            if (Core.DirectGameExitCode.Value != 0) {
                                lastSession.gameExitCode = Core.DirectGameExitCode;
                                lastSession.directGameExitObserved = true;
                                throw new IOException("The game closed during startup (exit code " + lastSession.gameExitCode.Value + "). Save a compatibility report for troubleshooting.");
                            }
                        }
                        // The game counts as seen when its main process runs. When the
                        // installation has no shipping executable path, the process the launcher
                        // started is checked instead.
                        gameSeen = Core.MainGameRunning(installation)
                            || (string.IsNullOrEmpty(installation.ShippingPath)
                                && Core.LaunchedProcessRunning());
                        if (gameSeen) break;
                    }
                    if (!gameSeen) throw new IOException(
                        "The game did not reach its main process. Check your game client and the launcher log.");
                    lastSession.shippingProcessSeen = Core.MainGameRunning(installation);
                    lastSession.phase = "game-running";
                    Say((lastSession.shippingProcessSeen
                        ? "Game started. Keep this window open; you can minimize it while you play."
                        : "Windows accepted the game launch. Keep this window open until the game closes.")
                        + (string.IsNullOrWhiteSpace(Core.LastLaunchOptionsNote)
                            ? ""
                            : " " + Core.LastLaunchOptionsNote), false);
                    bool confirmed = false;
                    DateTime? quietSince = null;
                    // The game is polled every 1.5 seconds. Any sign of it resets the quiet timer,
                    // and the loop ends after 5 quiet seconds in a row. A game closing just before
                    // a poll is noticed there and restored about 6 seconds later.
                    while (quietSince == null || (DateTime.UtcNow - quietSince.Value).TotalSeconds < 5) {
                        await Task.Delay(1500);
                        if (Core.GameRunning()) { quietSince = null; }
                        else { quietSince = quietSince ?? DateTime.UtcNow; }
                        // The loader log is checked until a record from this launch appears. The
                        // report then notes that mods started.
                        if (!confirmed && session != null) {
                            bool currentLoaderRecord;
                            if (BetaReport.HasFreshLoader(session.LogPath, began,
                                    out currentLoaderRecord)) lastSession.freshLoaderLog = true;
                            if (currentLoaderRecord) {
                                lastSession.modsStarted = true;
                                confirmed = true;
                                Say("The mod loader is running. Keep this launcher open until the game closes.", false);
                            }
                        }
                    }
                    // Files are restored on a worker after the game has closed. session is set to
                    // null before leaving, so the failure path does not clean up twice.
                    lastSession.phase = "restoring";
                    if (session != null) await Task.Run(() => session.Cleanup());
                    session = null;
                    lastSession.restorationComplete = true;
                    lastSession.phase = "complete";
                    lastSession.outcome = "game-closed";
                    lastSession.gameExitCode = Core.DirectGameExitCode;
                    lastSession.directGameExitObserved = lastSession.gameExitCode.HasValue;
                    // A non-zero exit code is reported as an error, even though the files were
                    // restored.
                    if (lastSession.gameExitCode.HasValue && lastSession.gameExitCode.Value != 0) {
                        lastSession.outcome = "game-exited-with-error";
                        Say("The game exited with code " + lastSession.gameExitCode.Value + ". Your files have been restored. Save a compatibility report for troubleshooting.", true);
                    } else Say("Game session ended. Your files have been restored and your mod choices are saved.", false);
                }
                catch (Exception error) { failure = error; }
                if (failure != null) {
                    if (lastSession != null) lastSession.Fail(failure);
                    if (lastSession != null && launchAttempted) {
                        if (Core.LastLaunchRoute != null) lastSession.launchRoute = Core.LastLaunchRoute;
                        lastSession.gameExitCode = Core.DirectGameExitCode;
                        lastSession.directGameExitObserved = lastSession.gameExitCode.HasValue;
                    }
                    // After a failure past the start, the same 5-second quiet wait runs, so
                    // restoration happens only after the game has closed.
                    if (started) {
                        Say(Core.LaunchError(failure) + " Keep the launcher open while the game closes.", true);
                        DateTime? quietSince = null;
                        while (quietSince == null || (DateTime.UtcNow - quietSince.Value).TotalSeconds < 5) {
                            await Task.Delay(1500);
                            if (Core.GameRunning()) { quietSince = null; }
                            else quietSince = quietSince ?? DateTime.UtcNow;
                        }
                    }
                    // A failed restore records the error, sets the recovery warning and returns
                    // early. The finally block still ends the session and unlocks the UI.
                    if (session != null) {
                        try { await Task.Run(() => session.Cleanup()); session = null; if (lastSession != null) lastSession.restorationComplete = true; }
                        catch (Exception restoreError) {
                            if (lastSession != null) {lastSession.phase = "restoring"; lastSession.Fail(restoreError);}
                            recoveryWarning = "Session recovery needs attention. " + restoreError.Message;
                            Say(Core.LaunchError(failure) + " Restore needs attention: " + restoreError.Message, true); return;
                        }
                    }
                    Say(Core.LaunchError(failure), true);
                }
            }
            finally {
                // Always runs: it stamps completion time, clears the session flags and notice, and
                // unlocks the UI, including after early returns for Steam or a cancelled review.
                if (lastSession != null) lastSession.completedUtc = DateTime.UtcNow.ToString("o");
                sessionActive = false;
                sessionWarning = null;
                SetBusy(false);
            }
        }
        /// <summary>
        /// Drag payload: the owning window, so only its own drops are accepted, and the folder that
        /// identifies the dragged mod.
        /// </summary>
        private sealed class ModRowDrag { internal Manager Owner; internal string Folder; }
        private string RuntimeVersion() { return AuthorValidation.RuntimeVersion(root); }

        /// <summary>
        /// Folders whose rows currently show a settings gear. FillSettingsGears rebuilds it on each
        /// grid refill.
        /// </summary>
        private readonly HashSet<string> configurableMods = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        private TableLayoutPanel modWorkspace;
        private TableLayoutPanel settingsEditor;
        private FlowLayoutPanel modSettingsBody;
        private Label modSettingsTitle;
        private Label modSettingsNotice;
        private ComboBox modSettingsGroup;
        private Button modSettingsSave;
        /// <summary>
        /// A non-null modSettings means the editor is open. ResizeInterface checks it to collapse
        /// rows and hide columns. settingsDraft holds edited values until Save, and settingsDirty
        /// marks any difference from the stored values.
        /// </summary>
        private ModSettingsDocument modSettings;
        private ModInfo settingsMod;
        private Dictionary<string, object> settingsDraft;
        private bool fillingSettings, settingsDirty;

        /// <summary>
        /// The editor column starts at zero width and hidden. OpenModSettings widens it to 350
        /// scaled pixels, and CloseModSettings collapses it again.
        /// </summary>
        private Control ModWorkspace() {
            modWorkspace = Columns(0, 0);
            modWorkspace.Margin = new Padding(0);
            modWorkspace.ColumnStyles[1].SizeType = SizeType.Absolute;
            modWorkspace.ColumnStyles[1].Width = 0;
            modWorkspace.Controls.Add(grid, 0, 0);
            settingsEditor = new TableLayoutPanel { Dock = DockStyle.Fill,
                ColumnCount = 1, RowCount = 5, BackColor = panel,
                Padding = new Padding(14, 12, 14, 12),
                Margin = new Padding(12, 0, 0, 0), Visible = false };
            settingsEditor.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100));
            settingsEditor.RowStyles.Add(new RowStyle(SizeType.Absolute, 62));
            settingsEditor.RowStyles.Add(new RowStyle(SizeType.Absolute, 38));
            settingsEditor.RowStyles.Add(new RowStyle(SizeType.Percent, 100));
            settingsEditor.RowStyles.Add(new RowStyle(SizeType.Absolute, 44));
            settingsEditor.RowStyles.Add(new RowStyle(SizeType.Absolute, 44));
            modSettingsTitle = LabelOf("MOD SETTINGS", 12, gold, FontStyle.Bold);
            modSettingsTitle.UseMnemonic = false;
            settingsEditor.Controls.Add(modSettingsTitle, 0, 0);
            modSettingsGroup = new ComboBox { Dock = DockStyle.Fill,
                DropDownStyle = ComboBoxStyle.DropDownList, BackColor = panel,
                ForeColor = text, AccessibleName = "Mod settings category" };
            modSettingsGroup.SelectedIndexChanged += delegate {
                BuildModSettingsFields();
            };
            // If the combo box text names an existing group that is not selected, that group
            // becomes the selection, keeping text and fields in sync, except during programmatic
            // fills.
            modSettingsGroup.TextChanged += delegate {
                if (!fillingSettings
                        && modSettingsGroup.Items.Contains(modSettingsGroup.Text)
                        && !object.Equals(modSettingsGroup.SelectedItem,
                            modSettingsGroup.Text)) {
                    modSettingsGroup.SelectedItem = modSettingsGroup.Text;
                }
            };
            settingsEditor.Controls.Add(modSettingsGroup, 0, 1);
            modSettingsBody = new FlowLayoutPanel { Dock = DockStyle.Fill,
                FlowDirection = FlowDirection.TopDown, WrapContents = false,
                AutoScroll = true, Margin = new Padding(0),
                Padding = new Padding(0, 6, 8, 6) };
            // Resizing the editor body rewraps every field row to the new width.
            modSettingsBody.SizeChanged += delegate {
                FitModSettingsFields();
            };
            settingsEditor.Controls.Add(modSettingsBody, 0, 2);
            modSettingsNotice = LabelOf("Applies next launch", 9, muted);
            modSettingsNotice.UseMnemonic = false;
            settingsEditor.Controls.Add(modSettingsNotice, 0, 3);
            TableLayoutPanel actions = Columns(0, 120);
            // Cancel closes without prompting and drops all draft values, since it calls
            // CloseModSettings with resolve set to false.
            Button cancel = ActionButton("Cancel", "Discard unsaved changes and close these mod settings.",
                delegate { CloseModSettings(false); }, false);
            modSettingsSave = ActionButton("Save settings", "Save this mod's settings for the next game launch.",
                delegate { SaveModSettings(); }, true);
            actions.Controls.Add(cancel, 0, 0);
            actions.Controls.Add(modSettingsSave, 1, 0);
            settingsEditor.Controls.Add(actions, 0, 4);
            modWorkspace.Controls.Add(settingsEditor, 1, 0);
            busyControls.Add(settingsEditor);
            return modWorkspace;
        }
        /// <summary>
        /// The gear column is shown right after Name. Click, Enter and Space open the editor, but
        /// clicks reach it only when the cell holds a gear.
        /// </summary>
        private void SettingsGearColumn() {
            grid.Columns.Add(new DataGridViewColumn(new SettingsGearCell()) { Name = "ModSettings", HeaderText = "", Width = 42, ReadOnly = true });
            int nameIndex = grid.Columns["Name"].DisplayIndex;
            grid.Columns["ModSettings"].DisplayIndex = nameIndex + 1;
            grid.Columns["ModSettings"].ToolTipText = "Configure this mod before launching the game.";
            grid.CellClick += delegate(object s, DataGridViewCellEventArgs e) {
                if (e.RowIndex >= 0 && e.ColumnIndex == grid.Columns["ModSettings"].Index
                        && !string.IsNullOrEmpty(Convert.ToString(grid.Rows[e.RowIndex].Cells["ModSettings"].Value)))
                    OpenModSettings(e.RowIndex);
            };
            grid.KeyDown += delegate(object s, KeyEventArgs e) {
                if (grid.CurrentCell != null && grid.CurrentCell.OwningColumn.Name == "ModSettings"
                        && (e.KeyCode == Keys.Return || e.KeyCode == Keys.Space)) {
                    e.Handled = e.SuppressKeyPress = true;
                    OpenModSettings(grid.CurrentCell.RowIndex);
                }
            };
        }
        /// <summary>
        /// Each mod's settings document is found again on every refill. A mod counts as
        /// configurable only when it declares at least one field. Read errors show in the gear
        /// cell's tooltip, not in the status bar.
        /// </summary>
        private void FillSettingsGears() {
            configurableMods.Clear();
            for (int row = 0; row < mods.Count && row < grid.Rows.Count; row++) {
                string error = null;
                bool configurable = false;
                try {
                    ModSettingsDocument document = ModSettingsDocument.Discover(mods[row]);
                    configurable = document != null && document.Fields.Count > 0;
                } catch (Exception ex) { error = ex.Message; }
                DataGridViewCell cell = grid.Rows[row].Cells["ModSettings"];
                cell.Value = configurable ? "⚙" : "";
                cell.ToolTipText = configurable
                    ? "Settings for " + mods[row].Name + ". Applies next launch."
                    : (error == null ? "No supported settings are declared by this mod." : "Settings unavailable: " + error);
                if (configurable) configurableMods.Add(mods[row].FolderName);
            }
        }
        /// <summary>
        /// Pending edits for the mod currently open are resolved first. Groups are filled with
        /// fillingSettings set so fields are not built early. Fields are built after SizeContent,
        /// so they use the widened panel's width.
        /// </summary>
        private void OpenModSettings(int row) {
            if (!CanManageMods() || row < 0 || row >= mods.Count
                    || !ResolveModSettingsEdits()) return;
            try {
                ModInfo target = mods[row];
                ModSettingsDocument document = ModSettingsDocument.Discover(target);
                if (document == null || document.Fields.Count == 0) { Say("This mod has no supported settings page.", false); return; }
                settingsMod = target;
                modSettings = document;
                settingsDraft = document.Values();
                settingsDirty = false;
                modSettingsTitle.Text = "MOD SETTINGS" + Environment.NewLine + target.Name;
                fillingSettings = true;
                modSettingsGroup.Items.Clear();
                foreach (string group in document.Fields.Select(f => f.Group).Distinct()) modSettingsGroup.Items.Add(group);
                modSettingsGroup.SelectedIndex = 0;
                fillingSettings = false;
                modWorkspace.ColumnStyles[1].SizeType = SizeType.Absolute;
                modWorkspace.ColumnStyles[1].Width = (int)(350 * shell.Padding.Left / 24f);
                settingsEditor.Visible = true;
                foreach (string column in new[] { "Version", "Type", "Status" }) grid.Columns[column].Visible = false;
                SizeContent();
                BuildModSettingsFields();
                UpdateModSettingsNotice();
            }
            catch (Exception error) { Say("Could not open mod settings: " + error.Message, true); }
        }
        /// <summary>
        /// Old field controls are disposed before rebuilding. Each field goes in a fixed-width row
        /// 24 scaled pixels narrower than the body. Booleans become a checkbox, numbers a
        /// NumericUpDown, listed choices a drop-down, and everything else a text box.
        /// fillingSettings keeps the first values from marking the draft dirty.
        /// </summary>
        private void BuildModSettingsFields() {
            if (fillingSettings || modSettings == null || modSettingsGroup.SelectedItem == null) return;
            fillingSettings = true;
            try {
                foreach (Control old in modSettingsBody.Controls.Cast<Control>().ToArray()) old.Dispose();
                modSettingsBody.Controls.Clear();
                string group = Convert.ToString(modSettingsGroup.SelectedItem);
                foreach (ModSetting field in modSettings.Fields.Where(x => x.Group == group)) {
                    int width = Math.Max(100, modSettingsBody.ClientSize.Width - (int)(24 * shell.Padding.Left / 24f));
                    TableLayoutPanel row = new TableLayoutPanel {
                        ColumnCount = 1, RowCount = 3, AutoSize = true,
                        AutoSizeMode = AutoSizeMode.GrowAndShrink,
                        MinimumSize = new Size(width, 0), MaximumSize = new Size(width, 0),
                        Width = width, Margin = new Padding(0, 5, 0, 13) };
                    row.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100));
                    Label title = new Label { Text = field.Label, ForeColor = text, AutoSize = true,
                        UseMnemonic = false, Font = new Font(Font, FontStyle.Bold), Margin = new Padding(0, 0, 0, 4), MaximumSize = new Size(width, 0) };
                    row.Controls.Add(title, 0, 0);
                    Label help = new Label { Text = field.Description, ForeColor = muted, AutoSize = true,
                        UseMnemonic = false, Margin = new Padding(0, 0, 0, 6), MaximumSize = new Size(width, 0) };
                    row.Controls.Add(help, 0, 1);
                    Control control;
                    if (field.Type == "boolean") {
                        CheckBox check = new CheckBox { Text = "Enabled", Checked = (bool)settingsDraft[field.Id], ForeColor = text, AutoSize = true };
                        check.CheckedChanged += (s, e) => SetDraft(field, check.Checked);
                        control = check;
                    }
                    else if (field.Type == "integer" || field.Type == "number") {
                        // Decimal places are the largest found over step, minimum, maximum and
                        // current value, capped at 6. A step of 0.25 gives 2.5 after one multiply
                        // by 10 and 25 after two, so it shows 2 places.
                        int places = 0;
                        foreach (decimal value in new[] { field.Step, field.Min, field.Max,
                                Convert.ToDecimal(settingsDraft[field.Id], CultureInfo.InvariantCulture) }) {
                            decimal scaled = value;
                            int i = 0;
                            for (; i < 6 && scaled % 1 != 0; i++, scaled *= 10) { }
                            places = Math.Max(places, i);
                        }
                        NumericUpDown number = new NumericUpDown { Minimum = field.Min,
                            Maximum = field.Max, Increment = field.Step, DecimalPlaces = places,
                            Value = Convert.ToDecimal(settingsDraft[field.Id], CultureInfo.InvariantCulture),
                            BackColor = bg, ForeColor = text, Dock = DockStyle.Top, ThousandsSeparator = true };
                        number.ValueChanged += (s, e) => SetDraft(field, number.Value);
                        // Typed text is parsed in the current culture. Text within range, and
                        // whole for integers, goes straight into the draft. Anything else still
                        // marks the editor dirty so unsaved input is flagged.
                        number.TextChanged += delegate {
                            if (fillingSettings) return;
                            decimal parsed;
                            if (decimal.TryParse(number.Text, NumberStyles.Number,
                                    CultureInfo.CurrentCulture, out parsed) && parsed >= field.Min
                                    && parsed <= field.Max && (field.Type != "integer" || decimal.Truncate(parsed) == parsed)) SetDraft(field, parsed);
                            else {
                                settingsDirty = true;
                                UpdateModSettingsNotice();
                            }
                        };
                        control = number;
                    }
                    else if (field.Choices != null) {
                        ComboBox choices = new ComboBox { DropDownStyle = ComboBoxStyle.DropDownList,
                            Dock = DockStyle.Top, BackColor = bg, ForeColor = text };
                        choices.Items.AddRange(field.Choices.Cast<object>().ToArray());
                        // The stored value is matched as a string. When no choice equals it,
                        // nothing is selected.
                        choices.SelectedItem = Convert.ToString(settingsDraft[field.Id]);
                        choices.SelectedIndexChanged += (s, e) => SetDraft(field, Convert.ToString(choices.SelectedItem));
                        control = choices;
                    }
                    else {
                        TextBox edit = new TextBox { Text = Convert.ToString(settingsDraft[field.Id]), MaxLength = 1024,
                            BackColor = bg, ForeColor = text, Dock = DockStyle.Top };
                        edit.TextChanged += (s, e) => SetDraft(field, edit.Text);
                        control = edit;
                    }
                    control.AccessibleName = field.Label;
                    Hint(control, field.Description);
                    row.Controls.Add(control, 0, 2);
                    modSettingsBody.Controls.Add(row);
                }
            }
            finally { fillingSettings = false; }
        }
        /// <summary>
        /// Width matches the row width set in BuildModSettingsFields, and only labels are capped so
        /// their text wraps.
        /// </summary>
        private void FitModSettingsFields() {
            if (modSettingsBody == null || shell == null) return;
            int width = Math.Max(100, modSettingsBody.ClientSize.Width - (int)(24 * shell.Padding.Left / 24f));
            foreach (Control row in modSettingsBody.Controls) {
                row.MinimumSize = new Size(width, 0);
                row.MaximumSize = new Size(width, 0);
                row.Width = width;
                foreach (Control child in row.Controls)
                    if (child is Label) child.MaximumSize = new Size(width, 0);
            }
        }
        /// <summary>
        /// Dirty is recomputed by comparing every field's stored value with the draft. Changing a
        /// value and then setting it back clears the unsaved mark.
        /// </summary>
        private void SetDraft(ModSetting field, object value) {
            if (fillingSettings || settingsDraft == null) return;
            settingsDraft[field.Id] = value;
            settingsDirty = modSettings.Fields.Any(x => !object.Equals(x.Value, settingsDraft[x.Id]));
            UpdateModSettingsNotice();
        }
        /// <summary>
        /// Save is enabled only for unsaved changes while idle. The notice turns gold when there
        /// are unsaved changes.
        /// </summary>
        private void UpdateModSettingsNotice() {
            if (modSettingsNotice != null) {
                modSettingsNotice.Text = settingsDirty ? "Unsaved changes. Applies next launch." : "Applies next launch.";
                modSettingsNotice.ForeColor = settingsDirty ? gold : muted;
                modSettingsSave.Enabled = settingsDirty && !busy;
            }
        }
        /// <summary>
        /// ValidateChildren first lets controls commit text typed but not yet validated. The draft
        /// is then saved and the editor marked clean. Any error keeps the draft and returns false.
        /// </summary>
        private bool SaveModSettings() {
            if (modSettings == null || !CanManageMods()) return false;
            try {
                ValidateChildren();
                modSettings.Save(settingsDraft);
                settingsDirty = false;
                UpdateModSettingsNotice();
                modSettingsNotice.Text = "Saved. Applies next launch.";
                Say(settingsMod.Name + " settings saved for the next launch.", false);
                return true;
            }
            catch (Exception error) { Say("Settings were not saved: " + error.Message, true); return false; }
        }
        /// <summary>
        /// With unsaved changes, Yes saves and lets the caller go on only if saving worked. No
        /// drops the changes and goes on, and Cancel stops the caller.
        /// </summary>
        private bool ResolveModSettingsEdits() {
            if (!settingsDirty) return true;
            switch (MessageBox.Show(this, "Save settings for " + settingsMod.Name + " before continuing?",
                    "Unsaved mod settings", MessageBoxButtons.YesNoCancel,
                    MessageBoxIcon.Question, MessageBoxDefaultButton.Button1)) {
                case DialogResult.Cancel: return false;
                case DialogResult.Yes: return SaveModSettings();
                default: settingsDirty = false; return true;
            }
        }
        /// <summary>
        /// Passing true prompts for unsaved changes first. The editor state is then cleared, the
        /// column collapsed and the hidden grid columns shown again before the layout is rescaled.
        /// </summary>
        private void CloseModSettings(bool resolve) {
            if (resolve && !ResolveModSettingsEdits()) return;
            settingsDirty = false;
            modSettings = null;
            settingsDraft = null;
            settingsMod = null;
            if (settingsEditor != null) {
                settingsEditor.Visible = false;
                modWorkspace.ColumnStyles[1].Width = 0;
                foreach (string column in new[] { "Version", "Type", "Status" }) grid.Columns[column].Visible = true;
                SizeContent();
            }
        }
    }
}
