/*
 * Builds the main window's tool tabs for player-file backups, the player directory, plugin
 * installs and config-file editing, plus a few shared helpers. Each Build method lays out controls
 * on the panel it is given, wires the button handlers, and ends by filling its grid once. PbReload
 * and DirReload both reload the directory data into pdData, and DirReload counts backups from
 * pbIdx, so its Backups column reflects the last PbReload. Slow work is awaited or sent to
 * Task.Run, and the pbBusy and dirBusy flags make repeated clicks return while a run is in
 * progress. Saving an ini passes both the edited text and iniOriginal to Ini.Unmask.
 */
using System.Diagnostics;
using System.Text.Json;
using BradaBex.Core;
namespace BradaBex.UI;

public partial class MainForm : Form
{
    /// <summary>
    /// Dark theme colours for the form; the grids built here use Panel2 as their background.
    /// </summary>
    static readonly Color Bg = Color.FromArgb(30, 30, 34), Panel2 = Color.FromArgb(42, 42, 48), Fg = Color.Gainsboro;

    /// <summary>
    /// Maps each installed mod's id to its display name from the library JSON beside the server
    /// executable. Any exception (missing property, bad JSON, unreadable file) is swallowed, so the
    /// caller gets whatever was collected before the failure, possibly an empty map.
    /// </summary>
    internal static Dictionary<string, string> GetModNames(ServerProfile sp)
    {
        var names = new Dictionary<string, string>();
        try
        {
            // A null directory from GetDirectoryName falls back to an empty string, which makes
            // the path relative to the current directory.
            var path = Path.Combine(Path.GetDirectoryName(sp.ExePath) ?? "", "ShooterGame", "ModsUserData", "83374", "library.json");
            if (!File.Exists(path)) return names;
            using var doc = JsonDocument.Parse(File.ReadAllText(path));
            foreach (var mod in doc.RootElement.GetProperty("installedMods").EnumerateArray())
            { var d = mod.GetProperty("details"); names[d.GetProperty("id").ToString()] = d.GetProperty("name").GetString() ?? ""; }
        }
        catch { }
        return names;
    }

    async Task LoadPlayersGrid()
    {
        // The grid is cleared only after the RCON reply arrives, so the old rows stay visible
        // while waiting.
        var ps = Rcon.ParsePlayers(await sup.Rcon("ListPlayers", 8000));
        players.Rows.Clear();
        foreach (var pl in ps) players.Rows.Add(pl.Index, pl.Name, pl.Id);
        SafeLog.Write($"{ps.Count} player(s) online.");
    }

    string? SelPlayerEos()
    {
        if (players.SelectedRows.Count <= 0) return null;
        // Cell 2 is the Id column, given the Index, Name, Id order used by LoadPlayersGrid;
        // returns null when nothing is selected or the cell is empty.
        return players.SelectedRows[0].Cells[2].Value?.ToString();
    }

    /// <summary>
    /// Indexes 0 and 1 pick the two ini files; any other index, including the "Plugin config.json"
    /// entry, builds config.json under the plugin folder typed in the plugin tab's folder box. That
    /// box must therefore hold the right name before the plugin config is edited.
    /// </summary>
    string IniPath() => cIniFile.SelectedIndex switch
    {
        0 => P.GusIni, 1 => P.GameIni,
        _ => Path.Combine(P.PluginsDir, tPlug.Text.Trim(), "config.json")
    };

    async Task RunSnapshot(string tag)
    {
        // The flag is set before the first await on the UI thread, so a second click during a
        // snapshot returns here without doing anything.
        if (pbBusy) return;
        pbBusy = true; pbStatus.Text = "Snapshot running…";
        try
        {
            // The snapshot runs on the thread pool and returns copied and scanned counts plus a
            // list of errors; the "Next in" figure is the configured interval, not a measured
            // countdown.
            var (copied, scanned, errs) = await Task.Run(() => pbs.Snapshot(tag));
            pbStatus.Text = $"Last snapshot {DateTime.Now:HH:mm} ({tag}): copied {copied} of {scanned} files, {errs.Count} error(s). Next in {cfg.PlayerBackups.IntervalMinutes} min.";
            PbReload();
        }
        catch (Exception ex) { pbStatus.Text = "Snapshot failed: " + SafeLog.Redact(ex.Message); }
        finally { pbBusy = false; }
    }

    void PbReload()
    {
        // Both the backup index and the player directory are reread from disk on every call, which
        // includes every keystroke in the search box.
        pbIdx = pbs.LoadIndex();
        pdData = pdir.Load();
        pbGrid.Rows.Clear();
        // Newest entries come first and only 2000 rows are shown; older matches are left out of
        // the grid.
        foreach (var e in PlayerBackupService.Search(pbIdx, pbSearch.Text, pdData).OrderByDescending(x => x.Time).Take(2000))
        {
            // Size is divided by 1024, so 2560 shows as "2.5 KB"; an unknown level shows "?", and
            // the id column shows the EOS id when there is one, else the file id.
            var r = pbGrid.Rows.Add(e.Time.ToString("yyyy-MM-dd HH:mm:ss"), e.Server, e.Map, e.Kind,
                PlayerBackupService.NameFor(e, pdData), e.Level?.ToString() ?? "?",
                (e.Size / 1024.0).ToString("0.0") + " KB", e.Tag, e.EosId.Length > 0 ? e.EosId : e.FileId, e.ParseStatus);
            // The row keeps its entry object so the selection and restore handlers work with the
            // entry itself, not with cell text.
            pbGrid.Rows[r].Tag = e;
        }
    }

    void BuildPlayerBackups(Control p)
    {
        L(p, "Search (name / EOS ID / player ID):", 12, 14);
        pbSearch = T(p, 240, 12, 300, "");
        pbSearch.TextChanged += (_, _) => PbReload();
        B(p, "Refresh", 550, 10, 90, async () => PbReload());
        B(p, "Snapshot now", 648, 10, 120, () => RunSnapshot("manual"));
        // The store folder is created first so the file explorer always opens an existing
        // directory.
        B(p, "Open store", 776, 10, 100, () => { Directory.CreateDirectory(cfg.PlayerBackups.StoreDir); Process.Start("explorer.exe", cfg.PlayerBackups.StoreDir); return Task.CompletedTask; });
        pbStatus = new Label { Left = 12, Top = 44, Width = 1100, Height = 20, ForeColor = Color.Khaki,
            Text = $"Store: {cfg.PlayerBackups.StoreDir}  |  {cfg.PlayerBackups.Servers.Count(x => x.Enabled)} servers  |  every {cfg.PlayerBackups.IntervalMinutes} min  |  keep all {cfg.PlayerBackups.KeepAllDays} d, hourly {cfg.PlayerBackups.KeepHourlyDays} d, daily {cfg.PlayerBackups.KeepDailyDays} d" };
        p.Controls.Add(pbStatus);

        pbGrid = new DataGridView { Left = 12, Top = 70, Width = 1100, Height = 360, ReadOnly = true, AllowUserToAddRows = false, RowHeadersVisible = false, AutoSizeColumnsMode = DataGridViewAutoSizeColumnsMode.Fill, SelectionMode = DataGridViewSelectionMode.FullRowSelect, MultiSelect = false, Anchor = AnchorStyles.Top | AnchorStyles.Left | AnchorStyles.Right | AnchorStyles.Bottom, BackgroundColor = Panel2, ForeColor = Color.Black };
        foreach (var (k, h) in new[] { ("d", "Date"), ("s", "Server"), ("m", "Map"), ("k", "Kind"), ("n", "Name"), ("l", "Level"), ("z", "Size"), ("t", "Tag"), ("id", "EOS / file ID"), ("ps", "Parse") }) pbGrid.Columns.Add(k, h);
        p.Controls.Add(pbGrid);

        L(p, "Restore to server:", 12, 442).Anchor = AnchorStyles.Left | AnchorStyles.Bottom;
        pbTarget = new ComboBox { Left = 140, Top = 440, Width = 220, DropDownStyle = ComboBoxStyle.DropDownList, Anchor = AnchorStyles.Left | AnchorStyles.Bottom };
        foreach (var s in cfg.PlayerBackups.Servers) pbTarget.Items.Add(s.Id);
        // With no configured servers nothing is selected, and Restore then finds no server and
        // returns silently.
        if (pbTarget.Items.Count > 0) pbTarget.SelectedIndex = 0;
        p.Controls.Add(pbTarget);
        pbGrid.SelectionChanged += (_, _) => {
            // Selecting a backup moves the restore target to the server the backup came from,
            // which the user can still change before restoring.
            if (pbGrid.SelectedRows.Count > 0 && pbGrid.SelectedRows[0].Tag is PbEntry e)
                pbTarget.SelectedItem = e.Server;
        };
        B(p, "Restore selected…", 370, 438, 170, async () =>
        {
            if (pbGrid.SelectedRows.Count == 0 || pbGrid.SelectedRows[0].Tag is not PbEntry e) { SafeLog.Write("Select a backup first."); return; }
            // The target is matched by server id; if none matches, the handler stops without a
            // message.
            var srv = cfg.PlayerBackups.Servers.FirstOrDefault(x => x.Id == pbTarget.SelectedItem as string);
            if (srv == null) return;
            // If TargetPath throws, the error is logged and the restore stops before any
            // confirmation is shown.
            string dest; try { dest = pbs.TargetPath(e, srv); } catch (Exception ex) { SafeLog.Write("Restore: " + ex.Message); return; }
            if (!Confirm($"Restore {e.Kind} '{PlayerBackupService.NameFor(e, pdData)}' (level {e.Level?.ToString() ?? "?"})\n" +
                $"backup from {e.Server} {e.Time:yyyy-MM-dd HH:mm:ss} ({e.Size / 1024.0:0.0} KB)\n\n" +
                $"OVER the live file on {srv.Id}:\n{dest}\n\n" +
                "The current file is backed up first (tag 'pre-restore'). The player must be offline (checked via RCON ListPlayers). Continue?")) return;
            // The ok flag decides the title and icon of the message box; the grid is reloaded
            // afterwards to show the current index.
            var (ok, msg) = await pbs.Restore(e, srv);
            SafeLog.Write(msg);
            MessageBox.Show(msg, ok ? "Restore done" : "Restore blocked", MessageBoxButtons.OK, ok ? MessageBoxIcon.Information : MessageBoxIcon.Warning);
            PbReload();
        }).Anchor = AnchorStyles.Left | AnchorStyles.Bottom;
        PbReload();
    }

    void DirReload()
    {
        // Returns early until BuildDirectory has created the grid.
        if (dirGrid == null) return;
        pdData = pdir.Load();
        dirGrid.Rows.Clear();
        // Counts profile backups per file id, ignoring case; for profiles the file id is used as
        // the EOS key, so each row looks up its count by EosId.
        var byEos = pbIdx.Where(x => x.Kind == "profile").GroupBy(x => x.FileId, StringComparer.OrdinalIgnoreCase)
            .ToDictionary(g => g.Key, g => g.Count(), StringComparer.OrdinalIgnoreCase);
        // Players are sorted by last seen, newest first, with never-seen records last via
        // DateTime.MinValue, and at most 3000 rows are shown.
        foreach (var r in PlayerDirectory.Search(pdData, dirSearch.Text).OrderByDescending(x => x.LastSeen ?? DateTime.MinValue).Take(3000))
            dirGrid.Rows[dirGrid.Rows.Add(r.PlatformName, string.Join(", ", r.CharacterNames), r.Level?.ToString() ?? "",
                r.TribeName.Length > 0 ? r.TribeName : r.TribeId, string.Join(", ", r.Servers),
                r.FirstSeen?.ToString("yyyy-MM-dd HH:mm") ?? "", r.LastSeen?.ToString("yyyy-MM-dd HH:mm") ?? "",
                r.LastServer, r.EosId, string.Join(", ", r.PlayerDataIds),
                byEos.TryGetValue(r.EosId, out var n) ? n : 0)].Tag = r;
        dirStatus.Text = $"{pdData.Players.Count} players  |  last log scan {pdData.LastLogScan:yyyy-MM-dd HH:mm}  " +
            $"|  last RCON poll {pdData.LastPoll:yyyy-MM-dd HH:mm}  |  {pdir.PathJson}";
    }

    void BuildDirectory(Control p)
    {
        L(p, "Search (name / character / tribe / EOS / player ID):", 12, 14);
        dirSearch = T(p, 320, 12, 260, "");
        dirSearch.TextChanged += (_, _) => DirReload();
        B(p, "Refresh", 590, 10, 90, async () => DirReload());
        B(p, "Scan logs now", 688, 10, 130, async () =>
        {
            // One flag covers both the log scan and the RCON poll, so only one of them runs at a
            // time.
            if (dirBusy) return; dirBusy = true;
            // Profiles from a freshly loaded backup index are merged into the directory before the
            // log scan, and both run off the UI thread.
            try { var s = await Task.Run(() => { pdir.MergeProfiles(pbs.LoadIndex()); return pdir.ScanLogs(); }); SafeLog.Write($"Log scan: {s.Files} files, {s.JoinEvents} logins, {s.NewPlayers} new players."); DirReload(); }
            finally { dirBusy = false; }
        });
        B(p, "Poll RCON now", 826, 10, 130, async () =>
        {
            if (dirBusy) return; dirBusy = true;
            try { var (answered, online) = await pdir.Poll(); SafeLog.Write($"RCON poll: {answered} server(s) answered, {online} online."); DirReload(); }
            finally { dirBusy = false; }
        });
        B(p, "Show backups", 964, 10, 120, () => {
            // Setting pbSearch.Text fires PbReload, which filters backups to this EOS ID.
            if (dirGrid.SelectedRows.Count > 0 && dirGrid.SelectedRows[0].Tag is PlayerRecord r) { pbSearch.Text = r.EosId; SelectToolsTab("Player Backups"); }
            return Task.CompletedTask;
        });
        dirStatus = new Label { Left = 12, Top = 44, Width = 1100, Height = 20, ForeColor = Color.Khaki };
        p.Controls.Add(dirStatus);
        dirGrid = new DataGridView { Left = 12, Top = 70, Width = 1100, Height = 400, ReadOnly = true, AllowUserToAddRows = false, RowHeadersVisible = false, AutoSizeColumnsMode = DataGridViewAutoSizeColumnsMode.Fill, SelectionMode = DataGridViewSelectionMode.FullRowSelect, MultiSelect = false, Anchor = AnchorStyles.Top | AnchorStyles.Left | AnchorStyles.Right | AnchorStyles.Bottom, BackgroundColor = Panel2, ForeColor = Color.Black };
        foreach (var (k, h) in new[] { ("pn", "Player (platform)"), ("cn", "Character(s)"), ("l", "Level"), ("t", "Tribe"), ("s", "Servers"), ("f", "First seen"), ("ls", "Last seen"), ("lsv", "Last server"), ("e", "EOS ID"), ("pid", "ASA player ID"), ("b", "Backups") }) dirGrid.Columns.Add(k, h);
        dirGrid.CellDoubleClick += (_, ev) => {
            // A header double-click gives row index -1 and is ignored; otherwise it does the same
            // as the Show backups button.
            if (ev.RowIndex < 0) return;
            if (dirGrid.Rows[ev.RowIndex].Tag is PlayerRecord r) { pbSearch.Text = r.EosId; SelectToolsTab("Player Backups"); }
        };
        p.Controls.Add(dirGrid);
        DirReload();
    }

    /// <summary>
    /// Shows a modal one-line input; returns the text when OK is pressed and null when the dialog
    /// is closed any other way. A non-empty title is put before the question.
    /// </summary>
    static string? Prompt(string q, string title = "")
    {
        using var f = new Form { Width = 520, Height = 150, Text = title.Length > 0 ? title + ": " + q : q, StartPosition = FormStartPosition.CenterParent };
        var t = new TextBox { Left = 10, Top = 10, Width = 480 };
        var ok = new Button { Text = "OK", Left = 410, Top = 45, DialogResult = DialogResult.OK };
        f.Controls.Add(t); f.Controls.Add(ok); f.AcceptButton = ok;
        return f.ShowDialog() == DialogResult.OK ? t.Text : null;
    }

    void BuildPlugins(Control p)
    {
        L(p, "Package (.zip or .dll):", 12, 14); tPkg = T(p, 170, 12, 700, "");
        B(p, "Browse…", 880, 10, 90, OnBrowsePkg);
        L(p, "Plugin folder name:", 12, 50); tPlug = T(p, 170, 48, 240, "PluginName");
        L(p, "Expected SHA256:", 12, 86); tSha = T(p, 170, 84, 700, ""); Hint(tSha, "paste hash (or put <file>.sha256 beside the package)");
        L(p, "Server must be stopped. Existing plugin folder is backed up to backups\\plugins; locked DLLs are retried; failure auto-rolls back.", 12, 122);
        B(p, "Install", 12, 150, 120, OnInstall);
        B(p, "Stop → Install → Start", 140, 150, 200, OnInstallReload);
        // Hashes whatever path is in the package box and shows the result in both the log and a
        // message box.
        B(p, "Show SHA256 of package", 556, 150, 200, async () => { var h = PluginInstaller.Sha256File(tPkg.Text.Trim()); SafeLog.Write(h); MessageBox.Show(h); });
        B(p, "Open Plugins folder", 764, 150, 180, OnOpenPlugins);
        pl = new DataGridView { Left = 12, Top = 196, Width = 540, Height = 260, ReadOnly = true, AllowUserToAddRows = false,
            RowHeadersVisible = false, AutoSizeColumnsMode = DataGridViewAutoSizeColumnsMode.Fill, SelectionMode = DataGridViewSelectionMode.FullRowSelect, MultiSelect = false,
            BackgroundColor = Panel2, ForeColor = Color.Black, Anchor = AnchorStyles.Top | AnchorStyles.Bottom | AnchorStyles.Left };
        pl.Columns.Add("n", "Installed plugin"); pl.Columns.Add("f", "Files"); pl.Columns.Add("m", "Modified"); pl.Columns.Add("h", "DLL SHA256");
        p.Controls.Add(pl);
        bk = new DataGridView { Left = 560, Top = 196, Width = 552, Height = 260, ReadOnly = true, AllowUserToAddRows = false,
            RowHeadersVisible = false, AutoSizeColumnsMode = DataGridViewAutoSizeColumnsMode.Fill, SelectionMode = DataGridViewSelectionMode.FullRowSelect,
            MultiSelect = false, BackgroundColor = Panel2, ForeColor = Color.Black, Anchor = AnchorStyles.Top | AnchorStyles.Left | AnchorStyles.Right | AnchorStyles.Bottom };
        bk.Columns.Add("t", "Backup time"); bk.Columns.Add("p", "Path");
        p.Controls.Add(bk);
        // Passes null instead of a backup directory; the per-row button below passes the chosen
        // path. The list is refreshed even when the user cancels.
        B(p, "Rollback to last backup", 348, 150, 200, async () => { if (Confirm("Roll back the newest plugin backup?")) await PluginInstaller.Rollback(sup, tPlug.Text.Trim(), x => SafeLog.Write("[plugin] " + x), null); RefreshPlugins(); });
        // The chosen plugin's name goes into the folder box, which install and the plugin config
        // path both use, and its backups are listed.
        WirePlugins();
        B(p, "Refresh list", 12, 464, 120, OnRefreshPlugins).Anchor = AnchorStyles.Left | AnchorStyles.Bottom;
        B(p, "Roll back to selected backup", 560, 464, 230, async () =>
        {
            if (bk.SelectedRows.Count <= 0) return;
            // Cell 1 is the Path column of the backups grid.
            var dir = bk.SelectedRows[0].Cells[1].Value?.ToString();
            if (dir != null && Confirm("Roll back to " + dir + "?")) await PluginInstaller.Rollback(sup, tPlug.Text.Trim(), x => SafeLog.Write("[plugin] " + x), dir);
            RefreshPlugins();
        }).Anchor = AnchorStyles.Left | AnchorStyles.Bottom;
        RefreshPlugins();

        // Fills the installed-plugins grid from the Plugins folder and the backups grid for the
        // plugin named in the folder box.
        void LoadPlugins()
        {
            pl.Rows.Clear();
            if (Directory.Exists(P.PluginsDir))
                foreach (var d in Directory.GetDirectories(P.PluginsDir).OrderBy(x => x, StringComparer.OrdinalIgnoreCase))
                {
                    var n = Path.GetFileName(d);
                    var di = new DirectoryInfo(d); var dll = di.GetFiles("*.dll").Select(x => x.FullName).ToList();
                    // Files counts every file in all subfolders; the hash is taken only from the
                    // first top-level DLL, and "-" means the folder has none.
                    pl.Rows.Add(new object[] { n, di.GetFiles("*", SearchOption.AllDirectories).Length, di.LastWriteTime.ToString("yyyy-MM-dd HH:mm"),
                        dll.Count == 0 ? "-" : (File.Exists(dll[0]) ? PluginInstaller.Sha256File(dll[0]) : "") });
                }
            bk.Rows.Clear();
            // Only the backups of the plugin named in the folder box are listed.
            foreach (var b in PluginInstaller.Backups(P, tPlug.Text.Trim()))
                bk.Rows.Add(b.Time.ToString("yyyy-MM-dd HH:mm:ss"), b.Path);
        }
    }

    void BuildIni(Control p)
    {
        cIniFile = new ComboBox { Left = 12, Top = 12, Width = 300, DropDownStyle = ComboBoxStyle.DropDownList };
        p.Controls.Add(cIniFile);
        cIniFile.Items.AddRange(new object[] { "GameUserSettings.ini", "Game.ini", "Plugin config.json" });
        lIni = new Label { Left = 320, Top = 15, Width = 790, Height = 20 };
        p.Controls.Add(lIni);
        iniText = new TextBox { Left = 12, Top = 84, Width = 1100, Height = 380, Multiline = true, ScrollBars = ScrollBars.Both, WordWrap = false,
                                BackColor = Color.Black, ForeColor = Color.White, Font = new Font("Consolas", 9.5f),
                                Anchor = AnchorStyles.Top | AnchorStyles.Left | AnchorStyles.Right | AnchorStyles.Bottom };
        p.Controls.Add(iniText);
        cIniFile.SelectedIndexChanged += (_, _) => LoadIni();
        B(p, "Reload", 12, 46, 100, async () => LoadIni());
        B(p, "Save (with backup)", 120, 46, 160, async () =>
        {
            // A non-null Pid means the server is running, so the user must confirm before saving.
            if ((await sup.Status()).Pid is not null)
            { if (!Confirm("Server is running; ASA may overwrite ini changes on shutdown. Save anyway?")) return; }
            // Both texts are normalised to "\n" so line-ending differences do not affect Unmask;
            // if the original used "\r\n", the result is converted back, so a CRLF file stays
            // CRLF.
            var edited = Ini.Unmask(iniText.Text.Replace("\r\n", "\n"), iniOriginal.Replace("\r\n", "\n"));
            if (iniOriginal.Contains("\r\n")) edited = edited.Replace("\n", "\r\n");
            // cfg.BackupKeep is passed with the save; a null backup path is logged as "none".
            var bak = Ini.SaveWithBackup(IniPath(), edited, cfg.BackupKeep);
            SafeLog.Write($"Saved {IniPath()} (backup: {bak ?? "none"})");
            // The editor is reloaded from the file that was just written.
            LoadIni();
        });
        L(p, "Passwords/secrets show as ******** — leave them as-is to keep the current value.", 290, 50);
        // The SelectedIndexChanged handler is attached above, so setting the index here runs
        // LoadIni and loads GameUserSettings.ini when the tab is built.
        cIniFile.SelectedIndex = 0;
    }
}
