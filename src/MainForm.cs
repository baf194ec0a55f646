/*
 * Main window of a Windows Forms registry cleaner, with tabs for scanning, backups and donations.
 * A scan reads the ticked categories, runs RegistryScanner.Scan on a thread-pool thread, and polls
 * the volatile _cancelScan flag to stop early. Progress and results come back to the UI thread
 * through SafeInvoke, which replaces _allIssues and rebuilds the list through ApplyFilter. Each
 * issue's Selected flag mirrors its list checkbox. Cleaning passes _allIssues, the backup flag and
 * the chosen mode to RegistryCleanerEngine.CleanIssues on a worker thread, then drops the selected
 * issues and reloads the backup list. SetBusy and _isBusy keep a scan and a clean from starting
 * while another runs.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Windows.Forms;
using System.Reflection;
using System.Threading;

namespace ForgeRegistryCleanerPRO
{
    /// <summary>
    /// All mutable state lives in instance fields that only the UI thread touches directly. Worker
    /// threads read _cancelScan and reach the controls only through SafeInvoke or LogAsync.
    /// </summary>
    public class MainForm : Form
    {
        // ===================================================================
        //  State
        // ===================================================================
        private List<RegistryIssue> _allIssues = new List<RegistryIssue>();
        /// <summary>
        /// Holds the subset of _allIssues that matches the filter text, in scan order. ApplyFilter
        /// rebuilds it on every call, and the issue count label reports its size.
        /// </summary>
        private List<RegistryIssue> _filteredIssues = new List<RegistryIssue>();
        /// <summary>
        /// Set only through SetBusy. It makes StartScanAsync and OnCleanSelected return at once,
        /// and it keeps the clean button disabled while a scan or clean runs.
        /// </summary>
        private bool _isBusy = false;
        /// <summary>
        /// Written by the UI thread when the user cancels and read by the worker thread through the
        /// scan's cancel delegate. volatile makes sure the worker sees the new value without a
        /// lock.
        /// </summary>
        private volatile bool _cancelScan = false;
        /// <summary>
        /// While true, the ItemChecked handler ignores check changes. Code that sets checkboxes in
        /// bulk sets Selected itself and refreshes the button once at the end.
        /// </summary>
        private bool _suppressItemCheck = false;

        // UI Elements
        private readonly Dictionary<ScanCategory, CheckBox> _categoryChecks = new Dictionary<ScanCategory, CheckBox>();
        private ComboBox _cmbCleanMode;
        private CheckBox _chkAutoBackup;
        private TabControl _tabs;
        
        // Scanner tab
        private Button _btnStartScan;
        private Button _btnCancelScan;
        private TextBox _txtFilter;
        private Label _lblIssueCount;
        private ListView _lvIssues;
        private TextBox _txtIssueDetails;
        private Button _btnCleanSelected;
        private Button _btnSelectSafe;
        private Button _btnSelectAll;
        private Button _btnSelectNone;

        // Backups tab
        private ListView _lvBackups;
        private Button _btnRestoreBackup;
        private Button _btnDeleteBackup;
        private Button _btnOpenBackupDir;
        private Button _btnRefreshBackups;

        // Log & status
        private TextBox _txtLog;
        private Label _lblStatus;

        /// <summary>
        /// The backup list is filled once here, so existing .reg files show up before any scan or
        /// clean.
        /// </summary>
        public MainForm()
        {
            InitializeUi();
            RefreshBackupList();
        }

        // ===================================================================
        //  UI Construction
        // ===================================================================
        private void InitializeUi()
        {
            // Builds the header, the bottom log and status area, and the tab control, then adds
            // them in the order docking needs.
            Text = "Forge Registry Cleaner PRO - Sichere Systembereinigung";
            Size = new Size(1240, 800);
            MinimumSize = new Size(1000, 660);
            StartPosition = FormStartPosition.CenterScreen;
            Font = new Font("Segoe UI", 9.5f);
            BackColor = Theme.BlackBg;
            ForeColor = Theme.TextWhite;

            // If the icon cannot be taken from the executable, the exception is swallowed and the
            // form keeps the default icon.
            try { Icon = Icon.ExtractAssociatedIcon(Application.ExecutablePath); } catch { }

            // ---- Top header
            Panel headerPanel = new Panel {
                Dock = DockStyle.Top,
                Height = 76,
                Padding = new Padding(18, 10, 18, 10)
            };
            // Paints a horizontal gradient and then a 2-pixel underline two pixels above the
            // bottom edge. The underline is split at half the width, so a 1224-pixel-wide header
            // gets blue from 0 to 612 and orange from 612 to 1224.
            headerPanel.Paint += (sender, e) => {
                Rectangle rc = headerPanel.ClientRectangle;
                using (LinearGradientBrush grad = new LinearGradientBrush(rc, Theme.BlackBg, Theme.BlueDeep, LinearGradientMode.Horizontal))
                    e.Graphics.FillRectangle(grad, rc);
                using (Pen pBlue = new Pen(Theme.BlueSky, 2f))
                    e.Graphics.DrawLine(pBlue, 0, rc.Height - 2, rc.Width / 2, rc.Height - 2);
                using (Pen pOrange = new Pen(Theme.OrangeBright, 2f))
                    e.Graphics.DrawLine(pOrange, rc.Width / 2, rc.Height - 2, rc.Width, rc.Height - 2);
            };

            Label lblHeader = new Label {
                Text = "FORGE REGISTRY CLEANER PRO",
                ForeColor = Theme.YellowGold,
                BackColor = Color.Transparent,
                Font = new Font("Segoe UI", 14.5f, FontStyle.Bold),
                AutoSize = true,
                Location = new Point(18, 10)
            };

            Label lblSub = new Label {
                Text = "Präziser Registry-Tiefenscan, automatisches .reg-Backup & 1-Klick-Wiederherstellung",
                ForeColor = Theme.BlueSky,
                BackColor = Color.Transparent,
                Font = new Font("Segoe UI", 9.0f),
                AutoSize = true,
                Location = new Point(18, 40)
            };

            // Anchored to the top right, so the label and the combo box keep their distance to the
            // header's right edge when the form is resized.
            Label lblMode = new Label {
                Text = "Löschmethode:",
                ForeColor = Theme.YellowGold,
                BackColor = Color.Transparent,
                Font = new Font("Segoe UI", 9.0f, FontStyle.Bold),
                AutoSize = true,
                Anchor = AnchorStyles.Top | AnchorStyles.Right,
                Location = new Point(headerPanel.Width - 525, 25)
            };

            _cmbCleanMode = new ComboBox {
                DropDownStyle = ComboBoxStyle.DropDownList,
                Width = 400,
                Anchor = AnchorStyles.Top | AnchorStyles.Right,
                Location = new Point(headerPanel.Width - 418, 21),
                BackColor = Theme.PanelDark,
                ForeColor = Theme.YellowSoft,
                FlatStyle = FlatStyle.Flat,
                Font = new Font("Segoe UI", 9.0f, FontStyle.Bold)
            };
            // The items are added in the order StandardDelete, Overwrite1Pass, Forensic3Pass,
            // Forensic7PassMax, Gutmann35Pass. GetSelectedCleanMode casts the selected index
            // straight to RegistryCleanMode, so this order must match the enum's values 0 to 4.
            _cmbCleanMode.Items.Add(RegistryCleanModeHelper.GetDisplayName(RegistryCleanMode.StandardDelete));
            _cmbCleanMode.Items.Add(RegistryCleanModeHelper.GetDisplayName(RegistryCleanMode.Overwrite1Pass));
            _cmbCleanMode.Items.Add(RegistryCleanModeHelper.GetDisplayName(RegistryCleanMode.Forensic3Pass));
            _cmbCleanMode.Items.Add(RegistryCleanModeHelper.GetDisplayName(RegistryCleanMode.Forensic7PassMax));
            _cmbCleanMode.Items.Add(RegistryCleanModeHelper.GetDisplayName(RegistryCleanMode.Gutmann35Pass));
            // Index 2 is the third item added, so Forensic3Pass is preselected. That is also the
            // fallback GetSelectedCleanMode returns when no valid index is selected.
            _cmbCleanMode.SelectedIndex = 2;

            headerPanel.Controls.Add(lblHeader);
            headerPanel.Controls.Add(lblSub);
            headerPanel.Controls.Add(lblMode);
            headerPanel.Controls.Add(_cmbCleanMode);

            // ---- Bottom status & log
            Panel bottomContainer = new Panel {
                Dock = DockStyle.Bottom,
                Height = 172,
                Padding = new Padding(12, 6, 12, 8),
                BackColor = Theme.PanelDark
            };
            // Draws only a 1-pixel top border line, which separates the log area from the tabs
            // above it.
            bottomContainer.Paint += (sender, e) => {
                using (Pen pTop = new Pen(Theme.BluePrimary, 1f))
                    e.Graphics.DrawLine(pTop, 0, 0, bottomContainer.Width, 0);
            };

            Label lblLogTitle = new Label {
                Text = "Echtzeit-Sicherheitsprotokoll",
                Font = new Font("Segoe UI", 8.5f, FontStyle.Bold),
                ForeColor = Theme.OrangeBright,
                Dock = DockStyle.Top,
                Height = 18
            };

            _txtLog = new TextBox {
                Multiline = true,
                ReadOnly = true,
                ScrollBars = ScrollBars.Vertical,
                Dock = DockStyle.Fill,
                BackColor = Theme.BlackConsole,
                ForeColor = Theme.BlueSky,
                Font = new Font("Consolas", 8.75f),
                BorderStyle = BorderStyle.FixedSingle
            };

            Panel bottomFooter = new Panel {
                Dock = DockStyle.Bottom,
                Height = 38,
                Padding = new Padding(0, 6, 0, 0),
                BackColor = Theme.PanelDark
            };

            Button btnGlobalDonate = new Button {
                Text = "Spenden & Unterstützen",
                Dock = DockStyle.Right,
                Width = 200,
                Font = new Font("Segoe UI", 9.5f, FontStyle.Bold)
            };
            // Theme.StyleButton gets the back colour, text colour and a third colour, in the order
            // used by every call in this form.
            Theme.StyleButton(btnGlobalDonate, Theme.OrangeAction, Theme.YellowGold, Theme.YellowGold);
            // Opens the support dialog modally over this form and disposes it once it closes.
            btnGlobalDonate.Click += (sender, e) => {
                using (SupportDialog dlg = new SupportDialog()) { dlg.ShowDialog(this); }
            };

            ToolTip ttDon = new ToolTip();
            ttDon.SetToolTip(btnGlobalDonate, SupportDialog.DonationText);

            _lblStatus = new Label {
                Dock = DockStyle.Fill,
                Text = "Bereit. Wähle links die Scan-Kategorien und klicke auf 'Registry jetzt scannen'.",
                ForeColor = Theme.YellowGold,
                Font = new Font("Segoe UI", 9.0f, FontStyle.Bold),
                TextAlign = ContentAlignment.MiddleLeft
            };

            // The Fill label is added before the Right-docked button. WinForms docks the
            // later-added control first, so the button takes its 200 pixels and the status text
            // fills what is left.
            bottomFooter.Controls.Add(_lblStatus);
            bottomFooter.Controls.Add(btnGlobalDonate);

            // Same docking rule as in the footer: the title docks at the top and the footer at the
            // bottom, and the log fills the space between them.
            bottomContainer.Controls.Add(_txtLog);
            bottomContainer.Controls.Add(lblLogTitle);
            bottomContainer.Controls.Add(bottomFooter);

            // ---- Tabs container
            _tabs = new TabControl {
                Dock = DockStyle.Fill,
                DrawMode = TabDrawMode.OwnerDrawFixed,
                SizeMode = TabSizeMode.Fixed,
                ItemSize = new Size(235, 34),
                Padding = new Point(12, 4)
            };
            _tabs.DrawItem += OnDrawTabItem;

            TabPage tabScanner = new TabPage("Registry-Scanner & Bereinigung");
            tabScanner.BackColor = Theme.BlackBg;
            tabScanner.ForeColor = Theme.TextWhite;
            BuildScannerTab(tabScanner);

            TabPage tabBackups = new TabPage("Backups & Wiederherstellung");
            tabBackups.BackColor = Theme.BlackBg;
            tabBackups.ForeColor = Theme.TextWhite;
            BuildBackupsTab(tabBackups);

            TabPage tabSupport = new TabPage("Spenden & Unterstützen");
            tabSupport.BackColor = Theme.BlackBg;
            tabSupport.ForeColor = Theme.TextWhite;
            BuildSupportTab(tabSupport);

            _tabs.TabPages.Add(tabScanner);
            _tabs.TabPages.Add(tabBackups);
            _tabs.TabPages.Add(tabSupport);

            // The Fill control is added first and the header last. Docking runs from the
            // last-added control back to the first, so the header and bottom area claim their
            // strips before the tabs fill the rest.
            Controls.Add(_tabs);
            Controls.Add(bottomContainer);
            Controls.Add(headerPanel);
        }


        /// <summary>
        /// Called once for each tab header whenever the tab strip repaints. Selected tabs get a
        /// blue background, gold text, bold font and a 3-pixel orange bar on top. Unselected tabs
        /// get a dark background, sky-blue text and a thin border.
        /// </summary>
        private void OnDrawTabItem(object sender, DrawItemEventArgs e)
        {
            TabPage page = _tabs.TabPages[e.Index];
            bool selected = (_tabs.SelectedIndex == e.Index);
            Rectangle tabRect = e.Bounds;

            // While the first tab is drawn, the strip behind all tab headers is cleared across the
            // whole control width. This covers the area to the right of the last tab, which
            // otherwise keeps the system colour.
            if (e.Index == 0) {
                using (SolidBrush bgBrush = new SolidBrush(Theme.BlackBg))
                    e.Graphics.FillRectangle(bgBrush, 0, 0, _tabs.Width, tabRect.Bottom + 4);
            }

            Color bgColor = selected ? Theme.BlueDeep : Theme.PanelDark;
            Color textColor = selected ? Theme.YellowGold : Theme.BlueSky;

            using (SolidBrush b = new SolidBrush(bgColor))
                e.Graphics.FillRectangle(b, tabRect);

            if (selected) {
                using (SolidBrush accent = new SolidBrush(Theme.OrangeBright))
                    e.Graphics.FillRectangle(accent, tabRect.X, tabRect.Y, tabRect.Width, 3);
            } else {
                using (Pen p = new Pen(Theme.CardDark, 1f))
                    e.Graphics.DrawRectangle(p, tabRect);
            }

            TextRenderer.DrawText(
                e.Graphics,
                page.Text,
                new Font("Segoe UI", 9.5f, selected ? FontStyle.Bold : FontStyle.Regular),
                tabRect,
                textColor,
                TextFormatFlags.HorizontalCenter | TextFormatFlags.VerticalCenter
            );
        }

        /// <summary>
        /// Lays out the category panel on the left and, on the right, the filter bar, the issue
        /// list and the action panel. It also wires each control to its handler: scan, cancel,
        /// filter, bulk selection, check changes and clean.
        /// </summary>
        private void BuildScannerTab(TabPage tab)
        {
            // Left panel: category selection
            Panel leftPanel = new Panel {
                Dock = DockStyle.Left,
                Width = 278,
                Padding = new Padding(14, 12, 12, 12),
                BackColor = Theme.PanelDark
            };
            leftPanel.Paint += (sender, e) => {
                using (Pen sepPen = new Pen(Theme.BlueDeep, 1f))
                    e.Graphics.DrawLine(sepPen, leftPanel.Width - 1, 0, leftPanel.Width - 1, leftPanel.Height);
            };

            Label lblCategories = new Label {
                Text = "Scan-Kategorien",
                Font = new Font("Segoe UI", 11f, FontStyle.Bold),
                ForeColor = Theme.YellowGold,
                Location = new Point(14, 12),
                AutoSize = true
            };
            leftPanel.Controls.Add(lblCategories);

            // Each AddCategoryCheck call moves catY down by 28. With nine categories starting at
            // 44, catY ends at 296, so the preset buttons sit at 306, the scan button at 350 and
            // the cancel button at 402.
            int catY = 44;
            AddCategoryCheck(leftPanel, ScanCategory.MissingUninstallers, "Verwaiste Deinstallationen", true, ref catY);
            AddCategoryCheck(leftPanel, ScanCategory.BrokenAutostart, "Ungültige Autostart-Einträge", true, ref catY);
            AddCategoryCheck(leftPanel, ScanCategory.BrokenAppPaths, "Fehlerhafte App-Pfade", true, ref catY);
            AddCategoryCheck(leftPanel, ScanCategory.BrokenSharedDlls, "Fehlende Shared DLLs", true, ref catY);
            AddCategoryCheck(leftPanel, ScanCategory.OrphanedMuiCache, "Veralteter MUI-Cache", true, ref catY);
            AddCategoryCheck(leftPanel, ScanCategory.BrokenFileApps, "Verwaiste Öffnen-mit-Apps", true, ref catY);
            AddCategoryCheck(leftPanel, ScanCategory.BrokenFonts, "Ungültige Schriftarten", true, ref catY);
            AddCategoryCheck(leftPanel, ScanCategory.BrokenFirewallRules, "Verwaiste Firewall-Regeln", true, ref catY);
            // This is the only category passed as unchecked by default. It matches the "Standard
            // (Sicher)" preset, which ticks everything except PrivacyMruTraces.
            AddCategoryCheck(leftPanel, ScanCategory.PrivacyMruTraces, "Verlauf & MRU-Spuren (Opt-in)", false, ref catY);

            catY += 10;
            Button btnSelectDefaultCat = new Button {
                Text = "Standard (Sicher)",
                Location = new Point(14, catY),
                Size = new Size(120, 30)
            };
            Theme.StyleButton(btnSelectDefaultCat, Theme.CardDark, Theme.BlueSky, Theme.BluePrimary);
            btnSelectDefaultCat.Click += (sender, e) => {
                foreach (var kv in _categoryChecks) kv.Value.Checked = (kv.Key != ScanCategory.PrivacyMruTraces);
            };

            Button btnSelectAllCat = new Button {
                Text = "Alle an",
                Location = new Point(142, catY),
                Size = new Size(120, 30)
            };
            Theme.StyleButton(btnSelectAllCat, Theme.CardDark, Theme.YellowSoft, Theme.BluePrimary);
            btnSelectAllCat.Click += (sender, e) => {
                foreach (var kv in _categoryChecks) kv.Value.Checked = true;
            };

            catY += 44;
            _btnStartScan = new Button
            {
                Text = "Registry jetzt scannen",
                Location = new Point(14, catY),
                Size = new Size(248, 44),
                Font = new Font("Segoe UI", 10f, FontStyle.Bold)
            };
            Theme.StyleButton(_btnStartScan, Theme.BluePrimary, Theme.TextWhite, Theme.BlueSky);
            // Only queues the work, so the click returns at once. StartScanAsync itself returns
            // early while _isBusy is set.
            _btnStartScan.Click += delegate { StartScanAsync(); };

            catY += 52;
            _btnCancelScan = new Button
            {
                Text = "Scan abbrechen",
                Location = new Point(14, catY),
                Size = new Size(248, 34),
                Enabled = false
            };
            Theme.StyleButton(_btnCancelScan, Theme.CardDark, Theme.OrangeBright, Theme.OrangeAction);
            // Only raises the flag; the scan stops when the worker next calls the cancel delegate.
            // The button is disabled so the request cannot be repeated, and it is reset when the
            // scan finishes.
            _btnCancelScan.Click += delegate {
                _cancelScan = true;
                _btnCancelScan.Enabled = false;
                Log("Scan-Abbruch angefordert...");
            };

            leftPanel.Controls.Add(btnSelectDefaultCat);
            leftPanel.Controls.Add(btnSelectAllCat);
            leftPanel.Controls.Add(_btnStartScan);
            leftPanel.Controls.Add(_btnCancelScan);

            // Right panel: issue list + action panel
            Panel rightPanel = new Panel { Dock = DockStyle.Fill, BackColor = Theme.BlackBg };

            // Filter bar
            Panel filterBar = new Panel {
                Dock = DockStyle.Top,
                Height = 48,
                Padding = new Padding(12, 8, 12, 6),
                BackColor = Theme.PanelDark
            };

            Label lblFilter = new Label {
                Text = "Filter:",
                Location = new Point(12, 14),
                AutoSize = true,
                ForeColor = Theme.YellowGold,
                Font = new Font("Segoe UI", 9.5f, FontStyle.Bold)
            };

            _txtFilter = new TextBox {
                Location = new Point(62, 11),
                Width = 260,
                BackColor = Theme.BlackBg,
                ForeColor = Theme.TextWhite,
                BorderStyle = BorderStyle.FixedSingle,
                Font = new Font("Segoe UI", 9.5f)
            };
            // Runs on every keystroke and rebuilds the whole list from _allIssues each time.
            _txtFilter.TextChanged += (sender, e) => ApplyFilter();

            _btnSelectSafe = new Button {
                Text = "Nur Sichere",
                Location = new Point(338, 9),
                Size = new Size(105, 30)
            };
            Theme.StyleButton(_btnSelectSafe, Theme.CardDark, Theme.BlueSky, Theme.BluePrimary);
            // The two flags pick the mode: (true, false) ticks only issues rated Sicher, (false,
            // true) ticks all of them, and (false, false) clears them all. Only rows visible under
            // the current filter are touched.
            _btnSelectSafe.Click += (sender, e) => SelectByMode(true, false);

            _btnSelectAll = new Button {
                Text = "Alle",
                Location = new Point(449, 9),
                Size = new Size(70, 30)
            };
            Theme.StyleButton(_btnSelectAll, Theme.CardDark, Theme.TextWhite, Theme.BlueDeep);
            _btnSelectAll.Click += (sender, e) => SelectByMode(false, true);

            _btnSelectNone = new Button {
                Text = "Keine",
                Location = new Point(525, 9),
                Size = new Size(75, 30)
            };
            Theme.StyleButton(_btnSelectNone, Theme.CardDark, Theme.TextMuted, Theme.BlueDeep);
            _btnSelectNone.Click += (sender, e) => SelectByMode(false, false);

            Panel issueCountPanel = new Panel {
                Dock = DockStyle.Right,
                Width = 210,
                BackColor = Theme.PanelDark
            };
            _lblIssueCount = new Label {
                Text = "0 Funde",
                Dock = DockStyle.Fill,
                ForeColor = Theme.OrangeBright,
                Font = new Font("Segoe UI", 9.5f, FontStyle.Bold),
                TextAlign = ContentAlignment.MiddleRight
            };
            issueCountPanel.Controls.Add(_lblIssueCount);

            filterBar.Controls.Add(lblFilter);
            filterBar.Controls.Add(_txtFilter);
            filterBar.Controls.Add(_btnSelectSafe);
            filterBar.Controls.Add(_btnSelectAll);
            filterBar.Controls.Add(_btnSelectNone);
            filterBar.Controls.Add(issueCountPanel);

            // Action panel (bottom)
            Panel actionPanel = new Panel
            {
                Dock = DockStyle.Bottom,
                Height = 132,
                BackColor = Theme.PanelDark
            };
            actionPanel.Paint += (sender, e) => {
                using (Pen p = new Pen(Theme.BlueDeep, 1f))
                    e.Graphics.DrawLine(p, 0, 0, actionPanel.Width, 0);
            };

            Panel detailHost = new Panel { Dock = DockStyle.Fill, Padding = new Padding(12, 10, 6, 10), BackColor = Theme.PanelDark };
            _txtIssueDetails = new TextBox
            {
                Multiline = true,
                ReadOnly = true,
                ScrollBars = ScrollBars.Vertical,
                Dock = DockStyle.Fill,
                BackColor = Theme.BlackBg,
                ForeColor = Theme.TextWhite,
                Font = new Font("Consolas", 8.5f),
                BorderStyle = BorderStyle.FixedSingle
            };
            detailHost.Controls.Add(_txtIssueDetails);

            Panel actionRight = new Panel
            {
                Dock = DockStyle.Right,
                Width = 282,
                BackColor = Theme.PanelDark
            };

            _chkAutoBackup = new CheckBox
            {
                Text = ".reg-Backup vor Reinigung erstellen",
                Checked = true,
                AutoSize = true,
                BackColor = Color.Transparent,
                ForeColor = Theme.YellowSoft,
                Font = new Font("Segoe UI", 8.75f, FontStyle.Bold),
                Location = new Point(8, 10)
            };

            // The doubled ampersand shows a literal "&" instead of making the next letter a
            // mnemonic. The button starts disabled and UpdateCleanButtonState turns it on once
            // something is selected.
            _btnCleanSelected = new Button
            {
                Text = "Jetzt bereinigen && löschen",
                Size = new Size(262, 46),
                Location = new Point(8, 36),
                Font = new Font("Segoe UI", 10f, FontStyle.Bold),
                Enabled = false
            };
            Theme.StyleButton(_btnCleanSelected, Theme.OrangeAction, Theme.YellowGold, Theme.YellowGold);
            _btnCleanSelected.Click += OnCleanSelected;

            Button btnCopyPath = new Button
            {
                Text = "Registry-Pfad kopieren",
                Size = new Size(262, 32),
                Location = new Point(8, 88)
            };
            Theme.StyleButton(btnCopyPath, Theme.CardDark, Theme.BlueSky, Theme.BluePrimary);
            // Copies the path of the highlighted row, not of the checked rows. Nothing happens
            // when no row is highlighted.
            btnCopyPath.Click += delegate {
                RegistryIssue issue = GetSelectedIssue();
                if (issue != null) Clipboard.SetText(issue.FullRegistryPath);
            };

            actionRight.Controls.Add(_chkAutoBackup);
            actionRight.Controls.Add(_btnCleanSelected);
            actionRight.Controls.Add(btnCopyPath);

            actionPanel.Controls.Add(detailHost);
            actionPanel.Controls.Add(actionRight);

            // Issue list
            _lvIssues = new ListView
            {
                Dock = DockStyle.Fill,
                View = View.Details,
                CheckBoxes = true,
                FullRowSelect = true,
                GridLines = false,
                MultiSelect = false,
                HideSelection = false,
                BackColor = Theme.BlackBg,
                ForeColor = Theme.TextWhite,
                BorderStyle = BorderStyle.FixedSingle
            };
            // Double buffering cuts flicker when ApplyFilter clears and refills the list.
            EnableDoubleBuffering(_lvIssues);
            _lvIssues.Columns.Add("Kategorie", 140);
            _lvIssues.Columns.Add("Risiko", 76);
            _lvIssues.Columns.Add("Befund / Ursache", 360);
            _lvIssues.Columns.Add("Registry-Ziel", 360);
            Theme.AttachDarkListViewDraw(_lvIssues, 1, 3);

            // Keeps the issue's Selected flag in step with a checkbox the user clicks. Ticking a
            // checkbox marks an issue for cleaning, while highlighting a row only chooses what the
            // details box shows. While a scan or clean runs the flags stay as they are, so the
            // worker and the list rebuilt after it see the same selection.
            _lvIssues.ItemChecked += (sender, e) => {
                if (_suppressItemCheck || _isBusy) return;
                RegistryIssue issue = e.Item.Tag as RegistryIssue;
                if (issue != null) issue.Selected = e.Item.Checked;
                UpdateCleanButtonState();
            };
            _lvIssues.SelectedIndexChanged += (sender, e) => UpdateIssueDetails();

            Panel listHost = new Panel { Dock = DockStyle.Fill, Padding = new Padding(12, 6, 12, 6), BackColor = Theme.BlackBg };
            listHost.Controls.Add(_lvIssues);

            // listHost is added first so that it fills the space left after the action panel docks
            // at the bottom and the filter bar at the top.
            rightPanel.Controls.Add(listHost);
            rightPanel.Controls.Add(actionPanel);
            rightPanel.Controls.Add(filterBar);

            tab.Controls.Add(rightPanel);
            tab.Controls.Add(leftPanel);
        }

        /// <summary>
        /// Adds one category checkbox at the current y, records it in _categoryChecks and advances
        /// y by 28. Categories that are off by default get orange text as an opt-in hint. A
        /// category added twice replaces its earlier entry in the dictionary, but both checkboxes
        /// stay on the panel.
        /// </summary>
        private void AddCategoryCheck(Panel parent, ScanCategory cat, string label, bool defaultChecked, ref int y)
        {
            CheckBox cb = new CheckBox
            {
                Text = label,
                Checked = defaultChecked,
                Location = new Point(14, y),
                Size = new Size(252, 24),
                ForeColor = defaultChecked ? Theme.TextWhite : Theme.OrangeBright,
                Font = new Font("Segoe UI", 9f)
            };
            parent.Controls.Add(cb);
            _categoryChecks[cat] = cb;
            y += 28;
        }

        /// <summary>
        /// Builds the backup list with the restore, open-folder, refresh and delete buttons. The
        /// header shows the backup directory as it was when the tab was built.
        /// </summary>
        private void BuildBackupsTab(TabPage tab)
        {
            Panel headerP = new Panel {
                Dock = DockStyle.Top,
                Height = 62,
                Padding = new Padding(14, 10, 14, 6),
                BackColor = Theme.PanelDark
            };

            Label lblTitle = new Label {
                Text = "Automatische Registry-Backups (.reg)",
                Font = new Font("Segoe UI", 11f, FontStyle.Bold),
                ForeColor = Theme.YellowGold,
                Location = new Point(14, 10),
                AutoSize = true
            };

            Label lblInfo = new Label {
                Text = "Speicherort: " + RegistryCleanerEngine.GetBackupDirectory(),
                Font = new Font("Segoe UI", 9f),
                ForeColor = Theme.BlueSky,
                Location = new Point(14, 34),
                AutoSize = true
            };

            headerP.Controls.Add(lblTitle);
            headerP.Controls.Add(lblInfo);

            Panel sideAction = new Panel { Dock = DockStyle.Right, Width = 260, Padding = new Padding(12), BackColor = Theme.PanelDark };

            _btnRestoreBackup = new Button
            {
                Text = "Backup wiederherstellen",
                Location = new Point(12, 14),
                Size = new Size(234, 44),
                Font = new Font("Segoe UI", 9.5f, FontStyle.Bold)
            };
            Theme.StyleButton(_btnRestoreBackup, Theme.OrangeAction, Theme.YellowSoft, Theme.YellowGold);
            _btnRestoreBackup.Click += OnRestoreBackup;

            _btnOpenBackupDir = new Button
            {
                Text = "Backup-Ordner öffnen",
                Location = new Point(12, 68),
                Size = new Size(234, 36)
            };
            Theme.StyleButton(_btnOpenBackupDir, Theme.BluePrimary, Theme.TextWhite, Theme.BlueSky);
            _btnOpenBackupDir.Click += delegate {
                // Opens the backup folder in Explorer. If the process cannot start, the exception
                // is swallowed and nothing is shown.
                try { Process.Start("explorer.exe", RegistryCleanerEngine.GetBackupDirectory()); } catch { }
            };

            _btnRefreshBackups = new Button
            {
                Text = "Liste aktualisieren",
                Location = new Point(12, 112),
                Size = new Size(234, 34)
            };
            Theme.StyleButton(_btnRefreshBackups, Theme.CardDark, Theme.BlueSky, Theme.BluePrimary);
            _btnRefreshBackups.Click += delegate { RefreshBackupList(); };

            _btnDeleteBackup = new Button
            {
                Text = "Ausgewähltes Backup löschen",
                Location = new Point(12, 154),
                Size = new Size(234, 34)
            };
            Theme.StyleButton(_btnDeleteBackup, Theme.CardDark, Theme.TextMuted, Theme.BlueDeep);
            _btnDeleteBackup.Click += OnDeleteBackup;

            sideAction.Controls.Add(_btnRestoreBackup);
            sideAction.Controls.Add(_btnOpenBackupDir);
            sideAction.Controls.Add(_btnRefreshBackups);
            sideAction.Controls.Add(_btnDeleteBackup);

            _lvBackups = new ListView
            {
                Dock = DockStyle.Fill,
                View = View.Details,
                FullRowSelect = true,
                MultiSelect = false,
                BackColor = Theme.BlackBg,
                ForeColor = Theme.TextWhite,
                BorderStyle = BorderStyle.FixedSingle
            };
            EnableDoubleBuffering(_lvBackups);
            _lvBackups.Columns.Add("Backup-Datei", 290);
            _lvBackups.Columns.Add("Erstellt am", 160);
            _lvBackups.Columns.Add("Größe", 100, HorizontalAlignment.Right);
            _lvBackups.Columns.Add("Pfad", 420);
            Theme.AttachDarkListViewDraw(_lvBackups, 2, 3);

            Panel listHost = new Panel { Dock = DockStyle.Fill, Padding = new Padding(14, 12, 8, 12), BackColor = Theme.BlackBg };
            listHost.Controls.Add(_lvBackups);

            tab.Controls.Add(listHost);
            tab.Controls.Add(sideAction);
            tab.Controls.Add(headerP);
        }

        /// <summary>
        /// Builds a static card with a bordered panel, an orange accent stripe and three ways to
        /// reach the donation page. Both the link and the main button go through
        /// SupportDialog.OpenDonationPage.
        /// </summary>
        private void BuildSupportTab(TabPage tab)
        {
            Panel wrap = new Panel { Dock = DockStyle.Fill, Padding = new Padding(24), BackColor = Theme.BlackBg };

            Panel card = new Panel { Location = new Point(24, 24), Size = new Size(780, 290), BackColor = Theme.PanelDark, Padding = new Padding(24) };
            card.Paint += (sender, e) => {
                using (Pen borderPen = new Pen(Theme.YellowGold, 1f))
                    e.Graphics.DrawRectangle(borderPen, 0, 0, card.Width - 1, card.Height - 1);
                using (SolidBrush accentBrush = new SolidBrush(Theme.OrangeAction))
                    e.Graphics.FillRectangle(accentBrush, 0, 0, 6, card.Height);
            };

            Label lblTitle = new Label {
                Text = "Projekt & Weiterentwicklung unterstützen",
                Font = new Font("Segoe UI", 13f, FontStyle.Bold),
                ForeColor = Theme.YellowGold,
                Location = new Point(26, 20),
                AutoSize = true
            };

            Label lblBody = new Label
            {
                Text = SupportDialog.DonationText,
                Font = new Font("Segoe UI", 10.5f),
                ForeColor = Theme.TextWhite,
                Location = new Point(26, 62),
                Size = new Size(720, 82)
            };

            LinkLabel lnkDonate = new LinkLabel
            {
                Text = "https://buymeacoffee.com/sample-dev",
                Location = new Point(26, 152),
                AutoSize = true,
                LinkColor = Theme.BlueSky,
                ActiveLinkColor = Theme.YellowGold,
                VisitedLinkColor = Theme.BlueSky,
                Font = new Font("Consolas", 10.5f, FontStyle.Bold)
            };
            lnkDonate.LinkClicked += delegate { SupportDialog.OpenDonationPage(); };

            Button btnDonate = new Button
            {
                Text = "BuyMeACoffee öffnen & spenden",
                Location = new Point(26, 200),
                Size = new Size(280, 48),
                Font = new Font("Segoe UI", 10.5f, FontStyle.Bold)
            };
            Theme.StyleButton(btnDonate, Theme.OrangeAction, Theme.YellowSoft, Theme.YellowGold);
            btnDonate.Click += delegate { SupportDialog.OpenDonationPage(); };

            Button btnCopy = new Button
            {
                Text = "Spenden-Link kopieren",
                Location = new Point(322, 200),
                Size = new Size(200, 48),
                Font = new Font("Segoe UI", 9.5f, FontStyle.Bold)
            };
            Theme.StyleButton(btnCopy, Theme.BluePrimary, Theme.TextWhite, Theme.BlueSky);
            // Copies the same link text to the clipboard and changes the button caption as
            // feedback. The caption is not reset afterwards, and clipboard errors are swallowed.
            btnCopy.Click += delegate {
                try {
                    Clipboard.SetText("https://buymeacoffee.com/sample-dev");
                    btnCopy.Text = "Link kopiert!";
                    Log("Spenden-Link in die Zwischenablage kopiert.");
                } catch { }
            };

            card.Controls.Add(lblTitle);
            card.Controls.Add(lblBody);
            card.Controls.Add(lnkDonate);
            card.Controls.Add(btnDonate);
            card.Controls.Add(btnCopy);

            wrap.Controls.Add(card);
            tab.Controls.Add(wrap);
        }

        // ===================================================================
        //  Action Handlers & Engine Hooks
        // ===================================================================
        private void StartScanAsync() {
            // The enabled set is built from the checkboxes on the UI thread before the worker
            // starts. The worker therefore never reads a control.
            if (_isBusy) return;

            HashSet<ScanCategory> enabled = new HashSet<ScanCategory>();
            foreach (var kv in _categoryChecks) {
                if (kv.Value.Checked) enabled.Add(kv.Key);
            }
            if (enabled.Count == 0) {
                MessageBox.Show("Bitte wähle mindestens eine Scan-Kategorie aus.", "Keine Kategorie", MessageBoxButtons.OK, MessageBoxIcon.Information);
                return;
            }

            // The flag is reset before each scan. Without this, a cancel from the previous run
            // would stop the new one at once.
            _cancelScan = false;
            SetBusy(true, "Scanne Windows-Registry auf ungültige & verwaiste Einträge...");
            _btnCancelScan.Enabled = true;
            Log(string.Format("=== Registry-Scan gestartet ({0} Kategorien) ===", enabled.Count));

            // The worker thread only calls the scanner. Every UI update, including the progress
            // text, goes through SafeInvoke.
            ThreadPool.QueueUserWorkItem(delegate {
                List<RegistryIssue> found = RegistryScanner.Scan(
                    enabled,
                    null,
                    delegate(int pct) {
                        SafeInvoke(delegate {
                            _lblStatus.Text = string.Format("Scanne Windows-Registry... {0}%", pct);
                        });
                    },
                    delegate { return _cancelScan; }
                );

                // Runs on the UI thread after Scan returns, including after a cancel. Whatever
                // list the scanner returned becomes the new _allIssues and is shown under the
                // current filter.
                SafeInvoke(delegate {
                    _btnCancelScan.Enabled = false;
                    _allIssues = found;
                    ApplyFilter();
                    SetBusy(false, string.Format("Scan abgeschlossen: {0} Funde.", _allIssues.Count));
                    Log(string.Format("Scan beendet: {0} bereinigbare Einträge gefunden.", _allIssues.Count));
                });
            });
        }

        /// <summary>
        /// Keeps an issue when the trimmed filter is empty or occurs, ignoring case, in its
        /// category label, reason or target text. For example, "run" matches a target containing
        /// "\Run". The ListView is then rebuilt from the matches with no check events, and the
        /// button state and details box are refreshed.
        /// </summary>
        private void ApplyFilter()
        {
            string f = (_txtFilter.Text ?? "").Trim();
            _filteredIssues.Clear();
            foreach (RegistryIssue issue in _allIssues) {
                if (String.IsNullOrEmpty(f)
                    || issue.CategoryLabel.IndexOf(f, StringComparison.OrdinalIgnoreCase) >= 0
                    || issue.Reason.IndexOf(f, StringComparison.OrdinalIgnoreCase) >= 0
                    || issue.TargetDisplay.IndexOf(f, StringComparison.OrdinalIgnoreCase) >= 0) {
                    _filteredIssues.Add(issue);
                }
            }

            // Each new item takes its checkbox from issue.Selected, so ticks survive filtering.
            // Suppressing the handler keeps the rebuild from writing back to the issues or
            // updating the button once per row.
            _suppressItemCheck = true;
            _lvIssues.BeginUpdate();
            _lvIssues.Items.Clear();
            foreach (RegistryIssue issue in _filteredIssues) {
                ListViewItem item = new ListViewItem(issue.CategoryLabel);
                item.SubItems.Add(issue.RiskLabel);
                item.SubItems.Add(issue.Reason);
                item.SubItems.Add(issue.TargetDisplay);
                item.Checked = issue.Selected;
                item.Tag = issue;
                // The row colour follows the risk: Pruefen is orange, Mittel is soft yellow, and
                // everything else is white.
                if (issue.Risk == RiskLevel.Pruefen) item.ForeColor = Theme.OrangeBright;
                else if (issue.Risk == RiskLevel.Mittel) item.ForeColor = Theme.YellowSoft;
                else item.ForeColor = Theme.TextWhite;
                _lvIssues.Items.Add(item);
            }
            _lvIssues.EndUpdate();
            _suppressItemCheck = false;
            UpdateCleanButtonState();
            // Clearing the items removes the highlighted row, so the details box falls back to its
            // hint text.
            UpdateIssueDetails();
        }

        /// <summary>
        /// Sets Selected and the checkbox together for each visible row while check events are
        /// suppressed. The count and the button are then refreshed once.
        /// </summary>
        private void SelectByMode(bool safeOnly, bool selectAll)
        {
            _suppressItemCheck = true;
            _lvIssues.BeginUpdate();
            foreach (ListViewItem item in _lvIssues.Items) {
                RegistryIssue issue = item.Tag as RegistryIssue;
                if (issue != null) {
                    bool newVal = safeOnly ? (issue.Risk == RiskLevel.Sicher) : selectAll;
                    issue.Selected = newVal;
                    item.Checked = newVal;
                }
            }
            _lvIssues.EndUpdate();
            _suppressItemCheck = false;
            UpdateCleanButtonState();
        }

        /// <summary>
        /// MultiSelect is off, so at most one row can be highlighted. Returns null when no row is
        /// highlighted.
        /// </summary>
        private RegistryIssue GetSelectedIssue()
        {
            if (_lvIssues.SelectedItems.Count == 0) return null;
            return _lvIssues.SelectedItems[0].Tag as RegistryIssue;
        }

        /// <summary>
        /// The value-name line shows "(Gesamter Unterschlüssel)" when the target is a whole key and
        /// "(Standard)" when the value name is empty. An empty data string is shown as "-".
        /// </summary>
        private void UpdateIssueDetails()
        {
            RegistryIssue issue = GetSelectedIssue();
            if (issue == null) {
                _txtIssueDetails.Text = "Wähle einen gefundenen Eintrag, um den vollständigen Registry-Pfad, Wert und die Begründung zu prüfen.";
                return;
            }
            _txtIssueDetails.Text =
                "Kategorie : " + issue.CategoryLabel + "  (Risiko: " + issue.RiskLabel + ")\r\n" +
                "Pfad      : " + issue.FullRegistryPath + "\r\n" +
                "Wertname  : " + (issue.TargetKind == IssueTargetKind.RegistryKey ? "(Gesamter Unterschlüssel)" : (String.IsNullOrEmpty(issue.ValueName) ? "(Standard)" : issue.ValueName)) + "\r\n" +
                "Daten     : " + (String.IsNullOrEmpty(issue.RawValueData) ? "-" : issue.RawValueData) + "\r\n" +
                "Befund    : " + issue.Reason;
        }

        /// <summary>
        /// Counts selections across all issues but reports the filtered total. With 40 issues, a
        /// filter showing 12 and 5 selected overall, the label reads "5 ausgewählt / 12 Funde". The
        /// clean button is enabled only when nothing is busy and the count is above zero.
        /// </summary>
        private void UpdateCleanButtonState()
        {
            int selCount = 0;
            foreach (RegistryIssue i in _allIssues) if (i.Selected) selCount++;
            _lblIssueCount.Text = string.Format("{0} ausgewählt / {1} Funde", selCount, _filteredIssues.Count);
            _btnCleanSelected.Enabled = (!_isBusy && selCount > 0);
        }

        /// <summary>
        /// Any index outside 0 to 4, such as -1 when nothing is selected, falls back to
        /// Forensic3Pass.
        /// </summary>
        private RegistryCleanMode GetSelectedCleanMode()
        {
            int idx = _cmbCleanMode.SelectedIndex;
            if (idx >= 0 && idx <= 4) return (RegistryCleanMode)idx;
            return RegistryCleanMode.Forensic3Pass;
        }

        /// <summary>
        /// Cleaning covers every issue in _allIssues with Selected set, including ones hidden by
        /// the filter. So the total in the dialog can be larger than the number of ticked rows
        /// visible on screen.
        /// </summary>
        private void OnCleanSelected(object sender, EventArgs e)
        {
            if (_isBusy) return;
            int total = 0;
            foreach (RegistryIssue i in _allIssues) if (i.Selected) total++;
            if (total == 0) return;

            // The backup choice and the mode are read here on the UI thread, before the worker
            // starts. SetBusy then locks both controls for the rest of the run.
            bool backupFirst = _chkAutoBackup.Checked;
            RegistryCleanMode selMode = GetSelectedCleanMode();

            DialogResult res = MessageBox.Show(
                String.Format("{0} markierte Registry-Einträge jetzt bereinigen?\r\n\r\nLöschmethode: {1}\r\nAutomatisches .reg-Backup vorher: {2}",
                    total,
                    RegistryCleanModeHelper.GetDisplayName(selMode),
                    backupFirst ? "JA (Wiederherstellung jederzeit möglich)" : "NEIN"),
                "Registry-Bereinigung bestätigen",
                MessageBoxButtons.YesNo,
                MessageBoxIcon.Question);

            if (res != DialogResult.Yes) return;

            // The mode is shown by its enum name here and in the log, while the confirm dialog
            // uses the display name.
            SetBusy(true, String.Format("Bereinige Registry [{0}]...", selMode));
            Log(string.Format("=== Bereinigung gestartet ({0} Einträge, Methode={1}, Backup={2}) ===", total, selMode, backupFirst));

            ThreadPool.QueueUserWorkItem(delegate {
                // The engine's log lines are sent to the UI thread through LogAsync. Progress is
                // shown as a whole percentage capped at 100 and skipped when tot is 0. For
                // example, cur 3 of tot 8 gives 37.5, which shows as 37%.
                CleanResult cres = RegistryCleanerEngine.CleanIssues(_allIssues, backupFirst, selMode, LogAsync, delegate(int cur, int tot) {
                    SafeInvoke(delegate {
                        if (tot > 0) _lblStatus.Text = string.Format("Bereinige Registry... {0}%", Math.Min(100, (int)((cur * 100.0) / tot)));
                    });
                });

                SafeInvoke(delegate {
                    // The issues that were selected are dropped from the list and the rest stay
                    // for a later pass. The cleaned, skipped and failed numbers come from cres,
                    // not from this list.
                    List<RegistryIssue> remaining = new List<RegistryIssue>();
                    foreach (RegistryIssue i in _allIssues) if (!i.Selected) remaining.Add(i);
                    _allIssues = remaining;
                    ApplyFilter();
                    // The list is reloaded because the clean may have written a new .reg backup
                    // file.
                    RefreshBackupList();

                    string report = string.Format("Bereinigung abgeschlossen ({0}):\r\n- Entfernte Einträge: {1}\r\n- Übersprungen (bereits weg): {2}\r\n- Fehlgeschlagen: {3}\r\n- Backup-Datei: {4}",
                        selMode,
                        cres.CleanedCount, cres.SkippedCount, cres.FailedCount, String.IsNullOrEmpty(cres.BackupFilePath) ? "(keines erstellt)" : cres.BackupFilePath);
                    // The log is a single-line stream, so the report's line breaks become " | "
                    // separators. The message box shows the multi-line form.
                    Log(report.Replace("\r\n", " | "));
                    SetBusy(false, string.Format("Fertig: {0} Einträge bereinigt.", cres.CleanedCount));
                    // A warning icon is used when at least one entry failed, and an information
                    // icon otherwise.
                    MessageBox.Show(report, "Bereinigungs-Ergebnis", MessageBoxButtons.OK, cres.FailedCount > 0 ? MessageBoxIcon.Warning : MessageBoxIcon.Information);
                });
            });
        }

        /// <summary>
        /// Rebuilds the backup list from RegistryCleanerEngine.ListBackups in the order returned.
        /// Each row's Tag holds its RegistryBackupInfo, which restore and delete read back.
        /// </summary>
        private void RefreshBackupList()
        {
            List<RegistryBackupInfo> backups = RegistryCleanerEngine.ListBackups();
            _lvBackups.BeginUpdate();
            _lvBackups.Items.Clear();
            foreach (RegistryBackupInfo b in backups) {
                ListViewItem item = new ListViewItem(b.FileName);
                item.SubItems.Add(b.CreatedAt.ToString("dd.MM.yyyy HH:mm:ss"));
                item.SubItems.Add(b.FormattedSize);
                item.SubItems.Add(b.FilePath);
                item.Tag = b;
                _lvBackups.Items.Add(item);
            }
            _lvBackups.EndUpdate();
        }

        private RegistryBackupInfo GetSelectedBackup()
        {
            if (_lvBackups.SelectedItems.Count == 0) return null;
            return _lvBackups.SelectedItems[0].Tag as RegistryBackupInfo;
        }

        /// <summary>
        /// Runs the restore on the UI thread after a confirmation. On failure, resMsg carries the
        /// message that is logged and shown.
        /// </summary>
        private void OnRestoreBackup(object sender, EventArgs e)
        {
            RegistryBackupInfo b = GetSelectedBackup();
            if (b == null) {
                MessageBox.Show("Bitte wähle zuerst eine Backup-Datei aus.", "Kein Backup gewählt", MessageBoxButtons.OK, MessageBoxIcon.Information);
                return;
            }

            DialogResult res = MessageBox.Show(
                String.Format("Möchtest du dieses Registry-Backup wirklich wiederherstellen?\r\n\r\n{0}", b.FileName),
                "Backup wiederherstellen", MessageBoxButtons.YesNo, MessageBoxIcon.Question);
            if (res != DialogResult.Yes) return;

            string resMsg;
            if (RegistryCleanerEngine.RestoreBackup(b.FilePath, out resMsg)) {
                Log("Backup erfolgreich wiederhergestellt: " + b.FileName);
                MessageBox.Show("Das Registry-Backup wurde erfolgreich wiederhergestellt.", "Erfolg", MessageBoxButtons.OK, MessageBoxIcon.Information);
            } else {
                Log("Fehler beim Wiederherstellen: " + resMsg);
                MessageBox.Show("Wiederherstellung fehlgeschlagen:\r\n" + resMsg, "Fehler", MessageBoxButtons.OK, MessageBoxIcon.Error);
            }
        }

        /// <summary>
        /// Deletes the selected backup file using the clean mode currently chosen in the header
        /// combo box. The list is refreshed and a log line written only if the engine call does not
        /// throw. Any exception ends in an error box instead.
        /// </summary>
        private void OnDeleteBackup(object sender, EventArgs e)
        {
            RegistryBackupInfo b = GetSelectedBackup();
            if (b == null) return;
            DialogResult res = MessageBox.Show("Ausgewählte Backup-Datei dauerhaft löschen?\r\n" + b.FileName, "Backup löschen", MessageBoxButtons.YesNo, MessageBoxIcon.Warning);
            if (res != DialogResult.Yes) return;
            try {
                // The overwrite method comes from the same combo box that controls registry
                // cleaning.
                RegistryCleanMode selMode = GetSelectedCleanMode();
                RegistryCleanerEngine.SecureDeleteBackupFile(b.FilePath, selMode);
                RefreshBackupList();
                Log(string.Format("Backup-Datei forensisch [{0}] vernichtet: {1}", selMode, b.FileName));
            } catch (Exception ex) {
                MessageBox.Show("Fehler beim Löschen: " + ex.Message, "Fehler", MessageBoxButtons.OK, MessageBoxIcon.Error);
            }
        }

        // ===================================================================
        //  Helpers
        // ===================================================================
        private void SetBusy(bool busy, string statusText)
        {
            // Toggles the controls that could start work or change its settings. The clean button
            // is left to UpdateCleanButtonState, because it also depends on the selection count.
            _isBusy = busy;
            _lblStatus.Text = statusText;
            _btnStartScan.Enabled = !busy;
            _cmbCleanMode.Enabled = !busy;
            _chkAutoBackup.Enabled = !busy;
            _btnSelectSafe.Enabled = !busy;
            _btnSelectAll.Enabled = !busy;
            _btnSelectNone.Enabled = !busy;
            UpdateCleanButtonState();
        }

        /// <summary>
        /// Thread-safe wrapper for Log, used by worker threads and as the engine's log callback.
        /// </summary>
        private void LogAsync(string msg)
        {
            SafeInvoke(delegate {
                Log(msg);
            });
        }

        /// <summary>
        /// Prefixes each line with the local time as HH:mm:ss. Must run on the UI thread, because
        /// it writes straight to the text box.
        /// </summary>
        private void Log(string msg)
        {
            string text = String.Format("[{0}] {1}\r\n", DateTime.Now.ToString("HH:mm:ss"), msg);
            _txtLog.AppendText(text);
        }

        /// <summary>
        /// Does nothing once the form is disposed, so a worker that finishes after the window
        /// closes doesn't touch dead controls. From another thread the action is posted with
        /// BeginInvoke, so the worker doesn't wait. A failed post, for example when the handle is
        /// gone, is swallowed. On the UI thread the action runs at once.
        /// </summary>
        private void SafeInvoke(Action action)
        {
            if (this.IsDisposed) return;
            if (this.InvokeRequired)
            {
                try { this.BeginInvoke(action); } catch { }
            }
            else
            {
                action();
            }
        }

        private static void EnableDoubleBuffering(Control control)
        {
            try
            {
                // DoubleBuffered is a protected property of Control, so it can only be set from
                // outside through reflection. If the property is not found or setting it throws,
                // the control just stays unbuffered.
                PropertyInfo pi = typeof(Control).GetProperty("DoubleBuffered", BindingFlags.Instance | BindingFlags.NonPublic);
                if (pi != null) pi.SetValue(control, true, null);
            }
            catch { }
        }
    }
}
