/*
 * Backs three tabs of the main form: console actions, log viewing and plugin management. Each
 * console handler passes RunAsync a lambda that builds the command string, so an ArgumentException
 * from building is shown to the user before any confirmation or send. The logs tab lists recent
 * log files and shows a filtered, redacted tail of the selected one. The plugins tab lists
 * installed plugins and the backups of the selected one, and sends install and rollback through
 * PluginInstaller, writing progress to SafeLog.
 */
using BradaBex.Core;
using System.Diagnostics;

namespace BradaBex.UI;

public partial class MainForm : Form
{
    async Task RunAsync(ActionKind k, Func<string> build)
    {
        string cmd;
        // Building is deferred to this point so that an ArgumentException thrown while resolving a
        // player or building the command ends the action with a message box.
        try { cmd = build(); } catch (ArgumentException x) { MessageBox.Show(x.Message); return; }
        // With nothing selected in tgt, the action goes to this profile's own Id.
        var target = tgt.SelectedItem?.ToString() ?? P.Id;
        // Only Broadcast may be sent to "all"; every other kind needs a single server.
        if (k != ActionKind.Broadcast && target == "all") { MessageBox.Show("Pick one server for this action."); return; }
        if (!Confirm($"Run on {target}:\n{cmd}")) return;
        var results = await QuickActions.Run(cfg, target, k, cmd);
        // Every returned tuple adds one line to conOut, e.g. "[s1] FAILED: reason".
        foreach (var (id, ok, msg) in results) conOut.AppendText($"[{id}] {(ok ? "ok" : "FAILED")}: {msg}\r\n");
    }

    // ───── Console tab wiring
    async Task OnBroadcast() => await RunAsync(ActionKind.Broadcast, () => QuickActions.Build(cfg.LiveActions, ActionKind.Broadcast, msg: msg.Text));
    async Task OnKick() => await RunAsync(ActionKind.Kick, () => QuickActions.Build(cfg.LiveActions, ActionKind.Kick, eos: QuickActions.Resolve(pdir.Load(), who.Text).EosId));
    async Task OnBan() => await RunAsync(ActionKind.Ban, () => QuickActions.Build(cfg.LiveActions, ActionKind.Ban, eos: QuickActions.Resolve(pdir.Load(), who.Text).EosId));
    /// <summary>
    /// Quantity falls back to 1 and quality to 0 when their boxes do not parse, so "abc" in qty
    /// sends 1.
    /// </summary>
    async Task OnGive() => await RunAsync(ActionKind.GiveItem, () => QuickActions.Build(cfg.LiveActions, ActionKind.GiveItem, pid: QuickActions.Resolve(pdir.Load(), who.Text).PlayerDataId,
        bp: bp.Text, qty: int.TryParse(qty.Text, out var q) ? q : 1, quality: int.TryParse(qual.Text, out var ql) ? ql : 0));
    /// <summary>
    /// Each of the two players is resolved against its own fresh pdir.Load().
    /// </summary>
    async Task OnTeleport() => await RunAsync(ActionKind.Teleport, () => QuickActions.Build(cfg.LiveActions, ActionKind.Teleport,
        pid: QuickActions.Resolve(pdir.Load(), who.Text).PlayerDataId, pid2: QuickActions.Resolve(pdir.Load(), who2.Text).PlayerDataId));
    Task RunRaw(string cmd) => RunAsync(ActionKind.Raw, () => cmd);
    async Task OnQuickCommand(string cmd)
    {
        // Wiping wild dinos asks twice: once here and again in RunAsync.
        if (cmd == "DestroyWildDinos" && !Confirm("Wipe wild dinos?")) return;
        await RunRaw(cmd);
    }

    // ───── Logs tab
    void WireFiles()
    {
        cLogFile.SelectedIndexChanged += (_, _) => ShowLog();
    }
    void RefreshLogList()
    {
        cLogFile.Items.Clear();
        // Where(Directory.Exists) drops missing folders so that GetFiles is never called on them.
        var dirs = P.LogDirs.Append(Path.Combine(ManagerConfig.BaseDir, "logs")).Append(Path.Combine(ManagerConfig.BaseDir, "crashes")).Where(Directory.Exists);
        // Each folder is searched recursively and keeps its own 40 newest .log or .txt files,
        // matched case-sensitively, so the whole list can hold 40 entries per folder.
        foreach (var d in dirs)
            foreach (var f in Directory.GetFiles(d, "*.*", SearchOption.AllDirectories).Where(f => f.EndsWith(".log") || f.EndsWith(".txt")).OrderByDescending(File.GetLastWriteTime).Take(40))
                cLogFile.Items.Add(f);
        // Selecting the first entry raises SelectedIndexChanged, which WireFiles routes to
        // ShowLog.
        if (cLogFile.Items.Count > 0) cLogFile.SelectedIndex = 0;
    }
    // tail + filter, redacted
    void ShowLog()
    {
        if (cLogFile.SelectedItem is not string path) return;
        try
        {
            // Sharing ReadWrite and Delete lets the file be read while the server still writes to
            // it.
            using var fs = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite | FileShare.Delete);
            // Only the last 400,000 bytes are read: for a 1,000,000-byte file reading starts at
            // byte 600,000, so the first line shown can be cut off.
            var start = Math.Max(0, fs.Length - 400_000);
            fs.Seek(start, SeekOrigin.Begin);
            var text = new StreamReader(fs).ReadToEnd();
            var lines = text.Split('\n');
            // The filter keeps lines that contain its text anywhere, ignoring case.
            if (filter.Text.Length > 0) lines = lines.Where(l => l.Contains(filter.Text, StringComparison.OrdinalIgnoreCase)).ToArray();
            // Splitting on '\n' leaves '\r' on CRLF lines; it is trimmed, and redaction runs on
            // the joined text.
            logView.Text = SafeLog.Redact(string.Join("\r\n", lines.Select(l => l.TrimEnd('\r'))));
            logView.SelectionStart = logView.TextLength; logView.ScrollToCaret();
        }
        catch (Exception ex) { logView.Text = ex.Message; }
    }
    Task OnRefreshLogs() { RefreshLogList(); return Task.CompletedTask; }
    Task OnShowLog() { ShowLog(); return Task.CompletedTask; }

    // ───── Plugins tab
    void WirePlugins()
    {
        pl.SelectionChanged += (_, _) => RefreshBackups();
    }
    void RefreshPlugins()
    {
        pl.Rows.Clear();
        // The hash is cut to 16 characters plus an ellipsis so the grid stays narrow.
        foreach (var pi in PluginInstaller.List(P))
            pl.Rows.Add(pi.Name, pi.Files, pi.Modified.ToString("yyyy-MM-dd HH:mm"), pi.DllSha256.Length > 16 ? pi.DllSha256[..16] + "…" : pi.DllSha256);
        RefreshBackups();
    }
    void RefreshBackups()
    {
        bk.Rows.Clear();
        // The plugin name is read from the first cell of the first selected row.
        var sel = pl.SelectedRows.Count > 0 ? pl.SelectedRows[0].Cells[0].Value?.ToString() : null;
        if (sel == null) return;
        // tPlug takes the selected name, so install and rollback act on that plugin.
        tPlug.Text = sel;
        foreach (var b in PluginInstaller.Backups(P, sel))
            bk.Rows.Add(b.Time.ToString("yyyy-MM-dd HH:mm:ss"), b.Path);
    }
    Task OnRefreshPlugins() { RefreshPlugins(); return Task.CompletedTask; }
    async Task OnInstall()
    {
        if (!Confirm($"Install {tPlug.Text} into\n{P.PluginsDir}?")) return;
        await PluginInstaller.Install(sup, tPkg.Text, tPlug.Text.Trim(), tSha.Text, m => SafeLog.Write("[plugin] " + m));
        Discord.Post(P, $"🔌 Plugin {tPlug.Text} installed on {P.Name}.");
    }
    async Task OnInstallReload()
    {
        if (!Confirm($"Gracefully stop {P.Name}, install {tPlug.Text}, then start?")) return;
        // The install runs only after a successful stop; on failure the stop message is logged and
        // nothing else happens.
        var (ok, m) = await sup.Stop("plugin install", true);
        SafeLog.Write(m);
        if (!ok) return;
        await PluginInstaller.Install(sup, tPkg.Text, tPlug.Text.Trim(), tSha.Text, x => SafeLog.Write("[plugin] " + x));
        (ok, m) = await sup.Start("after plugin install"); SafeLog.Write(m);
    }
    async Task OnRollbackLast()
    {
        if (!Confirm($"Restore last backup of {tPlug.Text}?")) return;
        // Passes null where OnRollback passes the folder of the selected backup.
        await PluginInstaller.Rollback(sup, tPlug.Text.Trim(), x => SafeLog.Write("[plugin] " + x), null);
    }
    async Task OnVerifySha() { SafeLog.Write("SHA256 " + PluginInstaller.Sha256File(tPkg.Text)); await Task.CompletedTask; }
    async Task OnRollback()
    {
        // The backup folder path is in the second column of the backups grid.
        var dir = bk.SelectedRows.Count > 0 ? bk.SelectedRows[0].Cells[1].Value?.ToString() : null;
        if (dir == null) return;
        if (!Confirm($"Server must be stopped. Restore {tPlug.Text} from\n{dir}?\n(The current version is backed up first.)")) return;
        await PluginInstaller.Rollback(sup, tPlug.Text.Trim(), x => SafeLog.Write("[plugin] " + x), dir);
        RefreshPlugins();
    }
    async Task OnOpenPlugins() { Process.Start("explorer.exe", P.PluginsDir); await Task.CompletedTask; }
    async Task OnBrowsePkg()
    {
        using var d = new OpenFileDialog { Filter = "Plugin|*.zip;*.dll|All|*.*" };
        // The plugin name is filled from the package file name only when it is empty, so "Foo.zip"
        // gives "Foo".
        if (d.ShowDialog() == DialogResult.OK) { tPkg.Text = d.FileName; if (tPlug.Text.Length == 0) tPlug.Text = Path.GetFileNameWithoutExtension(d.FileName); }
        await Task.CompletedTask;
    }
}
