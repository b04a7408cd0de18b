/*
 * Shows the installer window: a banner and language picker above two pages that share one area.
 * The first page holds the licence text and an accept box; the second holds the folder, options,
 * Install and Uninstall buttons, and a log. All visible text is reapplied from Localizer whenever
 * the language changes. UpdateStatus recomputes the status line and which action buttons are
 * enabled after each relevant change. Install and uninstall read their options on the UI thread,
 * then run the Installer steps on a pool thread. Log lines and the final message are sent back
 * with BeginInvoke, and _busy locks the inputs and refuses closing until then.
 */
using System;
using System.Drawing;
using System.IO;
using System.Threading.Tasks;
using System.Windows.Forms;

namespace FenvaRia.ApexWatch.Setup
{
    /// <summary>
    /// ToString supplies the text the combo box shows, while Code is what gets applied and saved.
    /// </summary>
    internal sealed class LanguageItem
    {
        public string Code;
        public string Text;
        public override string ToString() { return Text; }
    }

    internal sealed class SetupForm : Form
    {
        // Two pages in one window: EULA first; the rest behind the Next button.
        private readonly Control[] _page1;
        private readonly Control[] _page2;

        private static readonly Color Accent = Color.FromArgb(30, 136, 229);
        private static readonly Color ErrorColor = Color.FromArgb(211, 47, 47);
        private readonly PictureBox _banner = new PictureBox();
        private readonly Image _bannerIt, _bannerEn;     // one banner per interface language
        private readonly Label _languageLabel = new Label();
        private readonly ComboBox _language = new ComboBox();
        private readonly Label _eulaLabel = new Label();
        private readonly TextBox _eula = new TextBox();
        private readonly CheckBox _eulaAccept = new CheckBox();
        private readonly Button _next = new Button();
        private readonly Label _folderLabel = new Label();
        private readonly TextBox _folder = new TextBox();
        private readonly Button _browse = new Button();
        private readonly Label _status = new Label();
        private readonly CheckBox _firewall = new CheckBox();
        private readonly CheckBox _startSimHub = new CheckBox();
        private readonly Button _install = new Button();
        private readonly Button _uninstall = new Button();
        private readonly Button _close = new Button();
        private readonly TextBox _log = new TextBox();
        /// <summary>
        /// Plugin bytes read once at startup; they are empty when the resource is missing, which
        /// keeps Install disabled.
        /// </summary>
        private readonly byte[] _plugin;
        /// <summary>
        /// True while a job runs; it disables both action buttons and refuses a user close.
        /// </summary>
        private bool _busy;
        /// <summary>
        /// True while FillLanguages rebuilds the list, so OnLanguageChanged ignores the selection
        /// changes this causes.
        /// </summary>
        private bool _loading;

        public SetupForm()
        {
            _plugin = Installer.ReadResource(Program.ResourceName);
            _bannerIt = Installer.ReadImage("ApexWatch.Banner.it.png");
            _bannerEn = Installer.ReadImage("ApexWatch.Banner.en.png");
            Localizer.Apply(Localizer.SystemLanguage());   // before the first FillLanguages/ApplyTexts

            Font = new System.Drawing.Font("Segoe UI", 9.5f);
            AutoScaleMode = AutoScaleMode.Dpi;
            FormBorderStyle = FormBorderStyle.FixedDialog;
            MaximizeBox = false;
            StartPosition = FormStartPosition.CenterScreen;
            BackColor = Color.FromArgb(245, 247, 250);
            ClientSize = new Size(640, 650);
            // If the icon cannot be read, the form keeps its default icon.
            try { Icon = Icon.ExtractAssociatedIcon(Application.ExecutablePath); } catch { }

            _banner.Location = new Point(0, 0);
            _banner.Size = new Size(640, 208);
            _banner.SizeMode = PictureBoxSizeMode.Zoom;
            _banner.BackColor = Color.FromArgb(245, 247, 250);

            _languageLabel.AutoSize = true;
            _languageLabel.Location = new Point(16, 222);
            _language.DropDownStyle = ComboBoxStyle.DropDownList;
            _language.Location = new Point(16, 244);
            _language.Width = 260;
            _language.SelectedIndexChanged += OnLanguageChanged;

            // ----- Page 1: licence agreement -----
            _eulaLabel.AutoSize = true;
            // Page 1 and page 2 controls use the same area from y 280 down; ShowPage hides
            // whichever page is not shown.
            _eulaLabel.Location = new Point(16, 280);
            _eula.Location = new Point(16, 302);
            _eula.Size = new Size(608, 262);
            _eula.Multiline = true;
            _eula.ReadOnly = true;
            _eula.ScrollBars = ScrollBars.Vertical;
            _eula.BackColor = Color.White;
            _eula.TabStop = false;
            _eulaAccept.AutoSize = true;
            _eulaAccept.Location = new Point(16, 574);
            // Accepting enables Next. UpdateStatus also runs, because Install requires the box to
            // be checked too.
            _eulaAccept.CheckedChanged += (s, e) => { _next.Enabled = _eulaAccept.Checked; UpdateStatus(); };
            _next.Location = new Point(334, 604);
            _next.Size = new Size(140, 36);
            _next.BackColor = Accent;
            _next.ForeColor = Color.White;
            _next.FlatStyle = FlatStyle.Flat;
            _next.FlatAppearance.BorderSize = 0;
            _next.Enabled = false;
            _next.Click += (s, e) => ShowPage(2);

            // ----- Page 2: install options -----
            _folderLabel.AutoSize = true;
            _folderLabel.Location = new Point(16, 280);
            _folder.Location = new Point(16, 302);
            _folder.Width = 500;
            // Every edit re-checks the folder, so the status and buttons follow typing.
            _folder.TextChanged += (s, e) => UpdateStatus();
            _browse.Location = new Point(524, 299);
            _browse.Size = new Size(100, 28);
            _browse.Click += OnBrowse;
            _status.Location = new Point(16, 334);
            _status.Size = new Size(608, 56);
            // Adding firewall rules and restarting SimHub are both on by default.
            _firewall.Checked = true;
            _firewall.AutoSize = true;
            _firewall.Location = new Point(16, 394);
            _startSimHub.Checked = true;
            _startSimHub.AutoSize = true;
            _startSimHub.Location = new Point(16, 420);
            _install.Location = new Point(16, 454);
            _install.Size = new Size(160, 36);
            _install.BackColor = Accent;
            _install.ForeColor = Color.White;
            _install.FlatStyle = FlatStyle.Flat;
            _install.FlatAppearance.BorderSize = 0;
            // Run(true) installs and Run(false) uninstalls; both go through the same checks.
            _install.Click += (s, e) => Run(true);
            _uninstall.Location = new Point(186, 454);
            _uninstall.Size = new Size(140, 36);
            _uninstall.Click += (s, e) => Run(false);
            _close.Location = new Point(484, 454);
            _close.Size = new Size(140, 36);
            _close.Click += (s, e) => Close();

            // ----- Log area (page 2) -----
            _log.Location = new Point(16, 502);
            _log.Size = new Size(608, 134);
            _log.Multiline = true;
            _log.ReadOnly = true;
            _log.ScrollBars = ScrollBars.Vertical;
            _log.BackColor = Color.White;
            _log.Font = new System.Drawing.Font("Consolas", 9f);

            Controls.AddRange(new Control[] { _banner,
                _languageLabel, _language,
                _eulaLabel, _eula, _eulaAccept, _next,
                _folderLabel, _folder, _browse, _status, _firewall, _startSimHub, _install, _uninstall, _close,
                _log });

            // _banner, _language, its label and _close belong to neither page, so they stay
            // visible on both.
            _page1 = new Control[] { _eulaLabel, _eula, _eulaAccept, _next };
            _page2 = new Control[] { _folderLabel, _folder, _browse, _status, _firewall, _startSimHub,
                _install, _uninstall, _log };
            // Escape triggers Close, which is disabled while busy, so a running job cannot be left
            // by that key; the title-bar close and Alt+F4 are refused while busy too.
            CancelButton = _close;
            FormClosing += (s, e) => { if (_busy && e.CloseReason == CloseReason.UserClosing) e.Cancel = true; };
            ShowPage(1);
            FillLanguages(Localizer.Current);   // before ApplyTexts, which reads Localizer.Current
            ApplyTexts();

            Log(Localizer.FormatText("inst_log_header_fmt", Program.VersionText()));
            // UpdateStatus also checks _plugin.Length, so later refreshes keep Install off.
            if (_plugin.Length == 0) { Log(Localizer.Translate("inst_err_no_plugin")); _install.Enabled = false; }
            string found = Installer.FindSimHub();
            // Setting the text fires TextChanged, which already refreshes the status.
            if (found != null) { _folder.Text = found; Log(Localizer.FormatText("inst_simhub_found_fmt", found)); }
            else Log(Localizer.Translate("inst_simhub_not_found"));
            UpdateStatus();
        }

        // ---------------- pages ----------------

        private void ShowPage(int page)
        {
            // Page 2 stays unreachable while the licence box is unchecked, whoever calls this.
            if (page == 2 && !_eulaAccept.Checked) return;
            foreach (Control c in _page1) c.Visible = (page == 1);
            foreach (Control c in _page2) c.Visible = (page == 2);
            // _close is shared, so it moves to the Next row on page 1 and to the Install row on
            // page 2.
            _close.Location = page == 1 ? new Point(484, 604) : new Point(484, 454);
            // Enter presses Next on page 1 and Install on page 2.
            AcceptButton = page == 1 ? _next : _install;
            UpdateStatus();
        }

        /// <summary>
        /// Normalises the typed folder: " "C:\SimHub\" " with spaces and quotes becomes C:\SimHub.
        /// </summary>
        private string Folder { get { return _folder.Text.Trim().Trim('"').TrimEnd('\\'); } }

        private string SelectedLanguage
        {
            get
            {
                LanguageItem item = _language.SelectedItem as LanguageItem;
                // When no item is selected, the current language is used.
                return item == null ? Localizer.Current : item.Code;
            }
        }

        /// <summary>
        /// Items are built from Codes and NativeNames by index. The item with the given code is
        /// selected, or the first item if none has it.
        /// </summary>
        private void FillLanguages(string select)
        {
            _loading = true;
            _language.Items.Clear();
            for (int i = 0; i < Localizer.Codes.Length; i++)
                _language.Items.Add(new LanguageItem { Code = Localizer.Codes[i], Text = Localizer.NativeNames[i] });
            for (int i = 0; i < _language.Items.Count; i++)
                if (((LanguageItem)_language.Items[i]).Code == select) _language.SelectedIndex = i;
            if (_language.SelectedIndex < 0) _language.SelectedIndex = 0;
            _loading = false;
        }

        private void OnLanguageChanged(object sender, EventArgs e)
        {
            // Ignores changes caused by FillLanguages itself.
            if (_loading) return;
            // Apply has to update Localizer's index before ApplyTexts reads it.
            Localizer.Apply(SelectedLanguage);
            ApplyTexts();
            UpdateStatus();
        }

        // Live UI: every visible string comes from the currently selected language.
        private void ApplyTexts()
        {
            this.Text = Localizer.FormatText("inst_title_fmt", Program.VersionText());
            // The Italian banner is used only for "it", and every other language gets the English
            // one. Each falls back to the other when missing, so no image shows only if both
            // failed to load.
            _banner.Image = Localizer.Current == "it" ? (_bannerIt ?? _bannerEn) : (_bannerEn ?? _bannerIt);
            _banner.Refresh();
            _languageLabel.Text = Localizer.Translate("inst_language");
            _eulaLabel.Text = Localizer.Translate("eula_title");
            // Line ends are unified to \n and then expanded to Environment.NewLine, because a
            // multiline TextBox breaks lines on CR LF. Text with \r\n, \n or a mix of both ends up
            // the same.
            _eula.Text = Localizer.Translate("eula_text").Replace("\r\n", "\n").Replace("\n", Environment.NewLine);
            _eula.SelectionStart = 0;
            _eula.SelectionLength = 0;
            _eulaAccept.Text = Localizer.Translate("eula_accept");
            _next.Text = Localizer.Translate("inst_next");
            _folderLabel.Text = Localizer.Translate("inst_folder");
            _browse.Text = Localizer.Translate("inst_browse");
            _firewall.Text = Localizer.Translate("inst_firewall");
            _startSimHub.Text = Localizer.Translate("inst_start");
            _install.Text = Localizer.Translate("inst_install");
            _uninstall.Text = Localizer.Translate("inst_uninstall");
            _close.Text = Localizer.Translate("inst_close");
        }

        private void UpdateStatus()
        {
            // Without the SimHub executable in the folder, both actions are disabled and the error
            // is shown; nothing else is checked.
            if (!Installer.IsSimHubFolder(Folder))
            {
                _status.Text = Localizer.Translate("inst_no_simhub_exe");
                _status.ForeColor = ErrorColor;
                _install.Enabled = false;
                _uninstall.Enabled = false;
                return;
            }
            // Null means no plugin DLL. "?" means a DLL that could not be read, which still counts
            // as installed and enables Uninstall.
            string version = Installer.InstalledVersion(Folder);
            _status.ForeColor = SystemColors.ControlText;
            _status.Text = version == null
                ? Localizer.FormatText("inst_not_installed_fmt", Program.VersionText())
                : Localizer.FormatText("inst_installed_fmt", version, Program.VersionText());
            // The legacy DLL note is added below the main status line; Install deletes that file.
            if (Installer.OldPluginPresent(Folder))
                _status.Text += Environment.NewLine + Localizer.Translate("inst_old_found");
            // Install needs an idle form, plugin bytes and an accepted licence. Uninstall needs an
            // idle form and an installed DLL.
            _install.Enabled = !_busy && _plugin.Length > 0 && _eulaAccept.Checked;
            _uninstall.Enabled = !_busy && version != null;
        }

        private void OnBrowse(object sender, EventArgs e)
        {
            using (FolderBrowserDialog dlg = new FolderBrowserDialog())
            {
                dlg.Description = Localizer.Translate("inst_browse_desc");
                // The dialog starts at the current folder only if that folder is already valid.
                if (Installer.IsSimHubFolder(Folder)) dlg.SelectedPath = Folder;
                if (dlg.ShowDialog(this) == DialogResult.OK) _folder.Text = dlg.SelectedPath;
            }
        }

        private void Log(string text)
        {
            // Also called from the install task. Off the UI thread it posts itself with
            // BeginInvoke and returns at once.
            if (InvokeRequired) { BeginInvoke(new Action<string>(Log), text); return; }
            _log.AppendText(text + Environment.NewLine);
        }

        private void SetBusy(bool busy)
        {
            // UpdateStatus runs after the flag changes, because Install and Uninstall depend on
            // _busy.
            _busy = busy;
            _browse.Enabled = !busy;
            _folder.Enabled = !busy;
            _language.Enabled = !busy;
            _close.Enabled = !busy;
            UseWaitCursor = busy;
            UpdateStatus();
        }

        private void Run(bool install)
        {
            // The checks run on the UI thread in this order: a valid folder, the licence for
            // install, a confirmation for uninstall, then consent to close SimHub if it is
            // running. Any refusal returns with nothing changed.
            string dir = Folder;
            if (!Installer.IsSimHubFolder(dir)) return;
            if (install && !_eulaAccept.Checked)
            {
                MessageBox.Show(this, Localizer.Translate("eula_required"), "ApexWatch", MessageBoxButtons.OK, MessageBoxIcon.Information);
                return;
            }

            if (!install && MessageBox.Show(this, Localizer.Translate("inst_confirm_uninstall"), "ApexWatch",
                                            MessageBoxButtons.YesNo, MessageBoxIcon.Question) != DialogResult.Yes)
                return;
            if (Installer.IsSimHubRunning() && MessageBox.Show(this,
                    Localizer.Translate(install ? "inst_simhub_running_install" : "inst_simhub_running_uninstall"),
                    "ApexWatch", MessageBoxButtons.YesNo, MessageBoxIcon.Question) != DialogResult.Yes)
                return;

            // Options are copied into locals before Task.Run, so the worker never reads controls.
            // The language combo is disabled while busy, so Localizer's language also stays fixed
            // for the job's messages.
            bool firewall = _firewall.Checked;
            bool start = _startSimHub.Checked;
            string language = SelectedLanguage;
            SetBusy(true);
            Task.Run(() =>
            {
                // Any exception from these steps ends the job through Fail, which unlocks the
                // form. Access denied gets a translated text, and other errors show their own
                // message.
                try
                {
                    // Checked again on the worker, since SimHub may have started or stopped while
                    // the questions were open. Closing it first keeps the DLL from being in use
                    // while it is replaced.
                    if (Installer.IsSimHubRunning()) Installer.CloseSimHub(Log);
                    if (install)
                    {
                        // Order: legacy files are removed, the new DLL is swapped in, then the
                        // language file is written. Firewall rules come last, and their failure is
                        // only logged.
                        if (Installer.RemoveOldPlugin(dir)) Log(Localizer.Translate("inst_old_removed"));
                        Log(Localizer.FormatText("inst_copying_fmt", Path.Combine(dir, Program.DllName)));
                        Installer.CopyPlugin(dir, _plugin);
                        Installer.SaveLanguage(dir, language);
                        Log(Localizer.Translate("inst_installed"));
                        Log(Localizer.FormatText("inst_language_saved_fmt", Localizer.NativeName(language)));
                        if (firewall) Log(Installer.AddFirewallRules() ? Localizer.Translate("inst_fw_added") : Localizer.Translate("inst_fw_failed"));
                    }
                    else
                    {
                        // Firewall rules are removed whether or not the DLL was there.
                        Log(Installer.RemovePlugin(dir) ? Localizer.Translate("inst_removed") : Localizer.Translate("inst_not_present"));
                        Installer.RemoveFirewallRules();
                        Log(Localizer.Translate("inst_fw_removed"));
                    }
                    // SimHub is started after either action when its box was ticked.
                    if (start) { Log(Localizer.Translate("inst_starting")); Installer.StartSimHub(dir); }
                    Log(install ? Localizer.Translate("inst_done_install") : Localizer.Translate("inst_done"));
                    // Reached only on success. The form is unlocked on the UI thread and the final
                    // message shown, with an activation note added when Program.IsLicensed.
                    BeginInvoke((Action)(() =>
                    {
                        SetBusy(false);
                        MessageBox.Show(this, install
                            ? Localizer.FormatText("inst_msg_installed_fmt", Program.VersionText()) + (Program.IsLicensed ? "\n\n" + Localizer.Translate("inst_msg_activate") : "")
                            : Localizer.Translate("inst_msg_uninstalled"), "ApexWatch", MessageBoxButtons.OK, MessageBoxIcon.Information);
                    }));
                }
                catch (UnauthorizedAccessException) { Fail(Localizer.Translate("inst_access_denied")); }
                catch (Exception ex) { Fail(ex.Message); }
            });
        }

        /// <summary>
        /// Runs on the worker thread. The log line goes through Log, and unlocking the form and
        /// showing the error box are posted to the UI thread.
        /// </summary>
        private void Fail(string message)
        {
            Log(Localizer.FormatText("inst_error_fmt", message));
            BeginInvoke((Action)(() =>
            {
                SetBusy(false);
                MessageBox.Show(this, message, "ApexWatch", MessageBoxButtons.OK, MessageBoxIcon.Error);
            }));
        }
    }
}
