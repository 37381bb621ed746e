/*
 * A Windows Forms window that lets the user pick a Valheim profile folder, save it as a one-time
 * setup, and then download, verify and install the latest Wayfinder release into it. Candidate
 * folders come from mod-manager profile directories, the Steam path in the registry and the saved
 * settings file. The `saved` flag blocks updates until the current selection has been written by
 * SaveSetup. RunUpdate downloads and checks the manifest and package, then hands them to
 * UpdaterCore on a worker thread, which calls back into WaitForClosed, SetCritical and Log.
 * `busy`, `critical` and `cancellation` are shared between the UI handlers and that worker.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Net;
using System.Net.Http;
using System.Reflection;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;
using Microsoft.Win32;

namespace TallaTix.WayfinderUpdater {
    public sealed class UpdaterForm : Form {
        private readonly ComboBox profiles = new ComboBox { DropDownStyle = ComboBoxStyle.DropDownList, Dock = DockStyle.Fill };
        private readonly TextBox messages = new TextBox { ReadOnly = true, Multiline = true, ScrollBars = ScrollBars.Vertical, Dock = DockStyle.Fill, BackColor = Color.FromArgb(22, 38, 44), ForeColor = Color.FromArgb(233, 229, 217), BorderStyle = BorderStyle.FixedSingle };
        private readonly Button browse = new Button { Text = "Browse...", AutoSize = true };
        private readonly Button setup = new Button { Text = "Save one-time setup", AutoSize = true };
        private readonly Button update = new Button { Text = "Install latest Wayfinder", AutoSize = true };
        private readonly Button cancel = new Button { Text = "Cancel", AutoSize = true, Enabled = false };
        private readonly Label status = new Label { Text = "Choose the Valheim profile you use to play.", AutoSize = true, Dock = DockStyle.Fill };
        /// <summary>
        /// Copied from the constructor argument; when true, the Shown handler starts an update at
        /// once if a saved setup was loaded.
        /// </summary>
        private readonly bool autoUpdate;
        /// <summary>
        /// Created fresh for each RunUpdate and disposed and nulled in its finally block, so every
        /// handler null-checks it before cancelling.
        /// </summary>
        private CancellationTokenSource cancellation;
        /// <summary>
        /// True for the whole of RunUpdate; it blocks a second run and makes FormClosing refuse to
        /// close the window.
        /// </summary>
        private bool busy;
        /// <summary>
        /// Set through SetCritical from the install step; while true, Cancel and closing stop
        /// requesting cancellation and WaitForClosed ignores the token.
        /// </summary>
        private bool critical;
        /// <summary>
        /// True only while the selected item is the profile written to the settings file; any
        /// selection change clears it.
        /// </summary>
        private bool saved;

        public UpdaterForm(bool fromButton) {
            autoUpdate = fromButton;
            Text = "Wayfinder updater";
            Size = new Size(750, 540);
            MinimumSize = new Size(600, 460);
            StartPosition = FormStartPosition.CenterScreen;
            BackColor = Color.FromArgb(17, 30, 36);
            ForeColor = Color.FromArgb(233, 229, 217);
            Font = new Font("Segoe UI", 10F);
            profiles.ForeColor = Color.Black;
            profiles.BackColor = Color.White;
            foreach (Button button in new[] { browse, setup, update, cancel }) {
                button.ForeColor = Color.FromArgb(22, 38, 44);
                button.BackColor = Color.FromArgb(224, 196, 129);
                button.UseVisualStyleBackColor = false;
                button.MinimumSize = new Size(75, 34);
            }

            // Of the seven rows, only row 5 (the log box) is Percent 100, so it takes all extra
            // height while the other rows size to their content.
            TableLayoutPanel page = new TableLayoutPanel { Dock = DockStyle.Fill, Padding = new Padding(22), ColumnCount = 1, RowCount = 7 };
            page.RowStyles.Add(new RowStyle(SizeType.AutoSize));
            page.RowStyles.Add(new RowStyle(SizeType.AutoSize));
            page.RowStyles.Add(new RowStyle(SizeType.AutoSize));
            page.RowStyles.Add(new RowStyle(SizeType.AutoSize));
            page.RowStyles.Add(new RowStyle(SizeType.AutoSize));
            page.RowStyles.Add(new RowStyle(SizeType.Percent, 100F));
            page.RowStyles.Add(new RowStyle(SizeType.AutoSize));
            page.Controls.Add(new Label { Text = "WAYFINDER  /  WINDOWS UPDATER", ForeColor = Color.FromArgb(224, 196, 129), Font = new Font("Segoe UI", 15F, FontStyle.Bold), AutoSize = true, Margin = new Padding(0, 0, 0, 12) }, 0, 0);
            page.Controls.Add(new Label { Text = "One-time setup selects your profile and connects the website's Install update button.\nUpdates wait for Valheim to close. Your settings, observations and other mods stay intact.", AutoSize = true, Margin = new Padding(0, 0, 0, 15) }, 0, 1);

            TableLayoutPanel profileRow = new TableLayoutPanel { Dock = DockStyle.Fill, ColumnCount = 2, AutoSize = true, Margin = new Padding(0, 0, 0, 12) };
            profileRow.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100F));
            profileRow.ColumnStyles.Add(new ColumnStyle(SizeType.AutoSize));
            profileRow.Controls.Add(profiles, 0, 0);
            profileRow.Controls.Add(browse, 1, 0);
            page.Controls.Add(profileRow, 0, 2);
            FlowLayoutPanel buttons = new FlowLayoutPanel { AutoSize = true, Dock = DockStyle.Fill, Margin = new Padding(0, 0, 0, 12) };
            buttons.Controls.Add(setup); buttons.Controls.Add(update); buttons.Controls.Add(cancel);
            page.Controls.Add(buttons, 0, 3);
            status.Margin = new Padding(0, 0, 0, 10); page.Controls.Add(status, 0, 4);
            page.Controls.Add(messages, 0, 5);
            page.Controls.Add(new Label { Text = "Wayfinder only. No administrator access, network listener or automatic game launch.\nBackups are kept in your selected profile's WayfinderUpdaterBackups folder.", AutoSize = true, ForeColor = Color.FromArgb(175, 194, 185), Margin = new Padding(0, 12, 0, 0) }, 0, 6);
            Controls.Add(page);

            browse.Click += Browse;
            setup.Click += SaveSetup;
            update.Click += async delegate { await RunUpdate(); };
            cancel.Click += delegate { if (cancellation != null && !critical) cancellation.Cancel(); };
            // Closing is always refused while busy, even after a cancel request, so the user
            // closes again once the run has ended and the finally block has cleared busy.
            FormClosing += delegate(object sender, FormClosingEventArgs e) { if (busy) { e.Cancel = true; if (!critical && cancellation != null) cancellation.Cancel(); Log("Finishing or cancelling safely before closing this window."); } };
            // LoadProfiles runs before SelectedIndexChanged is hooked, so its own selection of the
            // saved profile does not clear `saved` straight after setting it.
            LoadProfiles();
            profiles.SelectedIndexChanged += delegate { saved = false; status.Text = "Save the setup to use this selected profile."; };
            // The Shown event is used instead of the constructor so the window is visible and the
            // log can display progress during the automatic run.
            Shown += async delegate {
                if (autoUpdate && saved) await RunUpdate();
                else if (autoUpdate) Log("Run the one-time setup first. Choose your profile, save setup, then install the update.");
            };
        }
        /// <summary>
        /// Candidates that fail validation are skipped silently; duplicates are detected by exact,
        /// case-sensitive string equality on the validated path.
        /// </summary>
        private void AddProfile(string root) { try { root = UpdaterCore.ValidateProfile(root); if (!profiles.Items.Contains(root)) profiles.Items.Add(root); } catch { } }
        private void LoadProfiles() {
            string appData = Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData);
            foreach (string manager in new[] { "r2modmanPlus-local", "Thunderstore Mod Manager", "ThunderstoreModManager" }) {
                string folder = Path.Combine(appData, manager, "Valheim", "profiles");
                // Each subfolder of a manager's Valheim profiles directory is a candidate; an
                // unreadable directory only skips that manager.
                try { if (Directory.Exists(folder)) foreach (string profile in Directory.GetDirectories(folder)) AddProfile(profile); } catch { }
            }
            // The Steam install root is read from the per-user SteamPath value, and the game
            // folder is assumed under steamapps\common\Valheim.
            try { using (RegistryKey steam = Registry.CurrentUser.OpenSubKey(@"Software\Valve\Steam")) { string path = steam == null ? null : steam.GetValue("SteamPath") as string; if (!string.IsNullOrEmpty(path)) AddProfile(Path.Combine(path, "steamapps", "common", "Valheim")); } } catch { }
            // Preserve a previously selected path even when it is a manual game installation.
            string savedProfile = null;
            // A missing, unreadable or unparsable settings file leaves savedProfile null and the
            // form starts unsaved.
            try { if (File.Exists(Program.SettingsFile)) savedProfile = UpdaterCore.Json.Deserialize<UpdaterSettings>(File.ReadAllText(Program.SettingsFile)).profile; if (savedProfile != null) AddProfile(savedProfile); } catch { }
            // The raw saved string must match an item verbatim; otherwise the first candidate is
            // selected and `saved` stays false.
            if (savedProfile != null && profiles.Items.Contains(savedProfile)) { profiles.SelectedItem = savedProfile; saved = true; Log("Saved profile loaded. Install update on the website will use this profile."); }
            else if (profiles.Items.Count > 0) profiles.SelectedIndex = 0;
        }
        private void Browse(object sender, EventArgs e) {
            using (FolderBrowserDialog dialog = new FolderBrowserDialog { Description = "Select your Valheim mod profile or game folder containing BepInEx." }) {
                if (dialog.ShowDialog(this) != DialogResult.OK) return;
                // `saved` is cleared here directly because SelectedIndexChanged does not fire when
                // the chosen folder is already the selected item.
                try { string selected=UpdaterCore.ValidateProfile(dialog.SelectedPath); AddProfile(selected); profiles.SelectedItem = selected; saved = false; }
                catch(Exception ex) { MessageBox.Show(this, ex.Message, "Choose a profile"); }
            }
        }
        /// <summary>
        /// All steps run in order inside one try; any exception before the last line leaves `saved`
        /// unchanged and only logs the reason.
        /// </summary>
        private void SaveSetup(object sender, EventArgs e) {
            try {
                string selected=UpdaterCore.ValidateProfile(profiles.SelectedItem as string ?? "");
                UpdaterCore.FindPlugin(selected);
                UpdaterCore.NoLinks(Program.Home);
                Directory.CreateDirectory(Program.Home);
                string updater=Path.Combine(Program.Home,"Wayfinder-Updater.exe");
                string current=Assembly.GetExecutingAssembly().Location;
                // The copy is skipped when the updater already runs from its home location, since
                // copying the running executable onto itself would fail; paths are compared
                // case-insensitively, as on Windows.
                if (!string.Equals(UpdaterCore.Full(updater), UpdaterCore.Full(current), StringComparison.OrdinalIgnoreCase)) File.Copy(current, updater, true);
                // The settings file is written before the registry entry, so the protocol handler
                // never points at an updater without a saved profile.
                File.WriteAllText(Program.SettingsFile,UpdaterCore.Json.Serialize(new UpdaterSettings{profile=selected}));
                // Registers the per-user wayfinder-update URL scheme; the empty "URL Protocol"
                // value marks the key as a protocol, and the launched command receives the whole
                // URI quoted after --uri.
                using(RegistryKey protocol=Registry.CurrentUser.CreateSubKey(@"Software\Classes\wayfinder-update")){ protocol.SetValue("", "URL:Wayfinder update"); protocol.SetValue("URL Protocol", ""); using(RegistryKey command=protocol.CreateSubKey(@"shell\open\command")) command.SetValue("", "\""+updater+"\" --uri \"%1\""); }
                saved = true; Log("Setup saved. You can now use Install update on downloads.example. Your selected profile: " + selected); status.Text = "Updater ready. You can install now or use the website button later.";
            } catch(Exception ex) { Log("Setup was not completed: " + ex.Message); }
        }
        /// <summary>
        /// Worker-thread calls are re-posted to the UI thread without blocking. The status label is
        /// capped at 100 characters: a 150-character message shows its first 97 characters plus
        /// "...".
        /// </summary>
        private void Log(string text) { if (IsDisposed) return; if (InvokeRequired) { BeginInvoke(new Action<string>(Log), text); return; } messages.AppendText(DateTime.Now.ToString("HH:mm:ss") + "  " + text + Environment.NewLine); status.Text = text.Length > 100 ? text.Substring(0, 97) + "..." : text; }
        /// <summary>
        /// Uses blocking Invoke, so the flag and the Cancel button are updated on the UI thread
        /// before the install continues past this call.
        /// </summary>
        private void SetCritical(bool value) { if (InvokeRequired) { Invoke(new Action<bool>(SetCritical), value); return; } critical=value; cancel.Enabled=busy && !value; }
        /// <summary>
        /// Polls once a second and logs only the first time. The final token check also catches a
        /// cancel made during the last sleep, or while the game was never running.
        /// </summary>
        private void WaitForClosed(CancellationToken token) { bool noted=false; while (UpdaterCore.GameRunning()) { if (!critical) token.ThrowIfCancellationRequested(); if (!noted) { Log("Valheim is running. Close it when you are ready; no mod files will be replaced while it is open."); noted=true; } Thread.Sleep(1000); } if(!critical)token.ThrowIfCancellationRequested(); }
        /// <summary>
        /// ResponseHeadersRead lets the length check happen before the body is read. A declared
        /// Content-Length over the limit fails at once; otherwise bytes are counted. With a 65536
        /// limit and 32768-byte reads, a 70000-byte body passes two reads (65536 is not over the
        /// limit) and fails on the third.
        /// </summary>
        private static async Task<byte[]> GetBytes(HttpClient client,string url,long limit,CancellationToken token) {
            using(HttpResponseMessage response=await client.GetAsync(url,HttpCompletionOption.ResponseHeadersRead,token)) {
                response.EnsureSuccessStatusCode();
                if(response.Content.Headers.ContentLength>limit) throw new InvalidDataException("Download is too large.");
                using(Stream stream=await response.Content.ReadAsStreamAsync()) using(MemoryStream memory=new MemoryStream()) { byte[] buffer=new byte[32768]; int count; while((count=await stream.ReadAsync(buffer,0,buffer.Length,token))!=0){ if(memory.Length+count>limit)throw new InvalidDataException("Download exceeded its size limit."); memory.Write(buffer,0,count);} return memory.ToArray(); }
            }
        }
        private async Task RunUpdate() {
            // The busy check stops a double click or the Shown auto-run from starting a second
            // overlapping update.
            if(busy)return; string profile; try{profile=UpdaterCore.ValidateProfile(profiles.SelectedItem as string ?? "");}catch(Exception ex){Log(ex.Message);return;}
            if(!saved){Log("Save the one-time setup first so the website knows which profile this updater should use.");return;}
            // The finally block re-enables these controls, clears busy and critical, and disposes
            // the token source, whether the run succeeds, fails or is cancelled.
            busy=true; profiles.Enabled=setup.Enabled=update.Enabled=browse.Enabled=false; cancel.Enabled=true; cancellation=new CancellationTokenSource(); CancellationToken token=cancellation.Token;
            // Cancellation is reported as a user cancel only when this run's token was cancelled;
            // an HTTP timeout surfaces as a cancellation without it and falls to the general error
            // message.
            try {
                Log("Checking the latest published Wayfinder release...");
                // TLS 1.2 is added to the protocols already enabled rather than replacing them.
                // Redirects are disabled, so a 3xx reply fails in EnsureSuccessStatusCode.
                ServicePointManager.SecurityProtocol |= SecurityProtocolType.Tls12; UpdateManifest manifest; byte[] package;
                // The manifest is capped at 64 KiB and validated before the package is requested,
                // so a bad manifest stops the run before the larger download; each request has a
                // 90-second timeout.
                using(HttpClientHandler handler=new HttpClientHandler{AllowAutoRedirect=false}) using(HttpClient client=new HttpClient(handler)) { client.Timeout=TimeSpan.FromSeconds(90); byte[] json=await GetBytes(client,"https://downloads.example/update-manifest.json",64*1024,token); manifest=UpdaterCore.Json.Deserialize<UpdateManifest>(Encoding.UTF8.GetString(json)); UpdaterCore.ValidateManifest(manifest); Log("Downloading mod "+manifest.modVersion+" and local map "+manifest.siteVersion+"..."); package=await GetBytes(client,"https://downloads.example/Wayfinder-Mod.zip",UpdaterCore.MaxDownload,token); }
                // Package reading and installation run on the thread pool so the window stays
                // responsive; Install drives waiting, critical marking and logging through the
                // passed callbacks, and a null result means no backup path is logged.
                Dictionary<string,byte[]> files=await Task.Run(()=>UpdaterCore.ReadPackage(package,manifest),token); Log("Download size and SHA-256 verified. Waiting for a closed game before installation."); string backup=await Task.Run(()=>UpdaterCore.Install(profile,files,manifest,()=>WaitForClosed(token),SetCritical,Log,Directory.Move),token); if(backup!=null) Log("Previous Wayfinder files backed up to: "+backup);
            } catch(OperationCanceledException) when(token.IsCancellationRequested) { Log("Update cancelled. The updater did not replace your running game's files."); } catch(Exception ex) { Log("Update could not complete: " + ex.GetBaseException().Message + " Your backup, if created, is kept in the profile's WayfinderUpdaterBackups folder."); }
            finally { critical=false; busy=false; cancel.Enabled=false; profiles.Enabled=setup.Enabled=update.Enabled=browse.Enabled=true; cancellation.Dispose(); cancellation=null; }
        }
    }
}
