/*
 * Builds the main window's tab pages (server control, multi-server dashboard, automation and world
 * backups, mods, RCON console, players and logs) and the status tick that fills the server tab's
 * status line. Most buttons call into the form's Supervisor `sup` for the current profile `P`, the
 * shared Scheduler `sch`, the world-backup service `wbs` and the automation `host`. Dashboard
 * actions go through SupFor, which hands back `sup` for `P` and one cached Supervisor for each
 * other configured server. Update buttons run through HoldingUpdBusy, so only one update started
 * from this window runs at a time. BuildDashboard must run before the Dash* methods, because it
 * assigns the DoStart, DoStop, DoKill and DoUpdate delegates they call.
 */
using BradaBex.Core;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using System.Windows.Forms;
using Panel = System.Windows.Forms.Panel;
using Label = System.Windows.Forms.Label;
using TextBox = System.Windows.Forms.TextBox;
using Button = System.Windows.Forms.Button;
using NumericUpDown = System.Windows.Forms.NumericUpDown;
using ComboBox = System.Windows.Forms.ComboBox;
using CheckBox = System.Windows.Forms.CheckBox;
using DataGridView = System.Windows.Forms.DataGridView;
using FlowLayoutPanel = System.Windows.Forms.FlowLayoutPanel;
using PropertyGrid = System.Windows.Forms.PropertyGrid;
using Timer = System.Windows.Forms.Timer;

namespace BradaBex.UI
{
    public partial class MainForm : Form
    {
        /// <summary>
        /// Refreshes the status label from the supervisor and, when the watchdog is on, runs one
        /// watchdog step. Overlapping calls are dropped, and errors are shown in the label instead
        /// of being thrown.
        /// </summary>
        async Task Tick()
        {
            // The flag is set before the first await, so a call that arrives while an earlier one
            // is still awaiting returns at once.
            if (ticking) return;
            ticking = true;
            try
            {
                var s = await sup.Status(true);
                // Missing values print "-". RCON shows OK when it answers, "listening" when it
                // does not answer but RconListening is set, and "down" otherwise. Uptime and RAM
                // are rounded to whole numbers, so 12.6 minutes shows as "13".
                lStatus.Text = $"{P.Id}: {s.State}   PID {s.Pid?.ToString() ?? "-"}   RCON {(s.RconOk ? "OK" : (s.RconListening ? "listening" : "down"))}   players {s.Players?.ToString() ?? "-"}   uptime {s.UptimeMin?.ToString("0") ?? "-"} min   RAM {s.RamMB?.ToString("0") ?? "-"} MB   auto-restart {(P.AutoRestart ? "ON" : "OFF")}";
                // Running is green, Crashed is red and Stopped is silver. Any other state falls to
                // khaki.
                lStatus.ForeColor = s.State switch { SrvState.Running => Color.LightGreen, SrvState.Crashed => Color.IndianRed, SrvState.Stopped => Color.Silver, _ => Color.Khaki };
                // The watchdog step runs only after the label is updated, so a slow or failing
                // WatchTick never holds back the status display.
                if (watching) await sup.WatchTick();
            }
            catch (Exception ex) { lStatus.Text = "Status error: " + SafeLog.Redact(ex.Message); }
            finally { ticking = false; }
        }

        void BuildServer(Control p)
        {
            lStatus = new Label { Left = 12, Top = 10, Width = 1100, Height = 26, Font = new Font("Segoe UI", 11, FontStyle.Bold) };
            p.Controls.Add(lStatus);
            lSched = new Label { Left = 12, Top = 40, Width = 470, Height = 22, ForeColor = Color.Khaki };
            p.Controls.Add(lSched);
            // Start, Stop and Restart report the message returned by the supervisor. Stop passes
            // allowKill: true.
            B(p, "▶ Start", 12, 68, 110, async () => { var r = await sup.Start("manual"); L(p, r.msg); });
            B(p, "■ Stop (SaveWorld → DoExit)", 130, 68, 220, async () => { var r = await sup.Stop("manual", allowKill: true); L(p, r.msg); });
            B(p, "⟳ Restart", 358, 68, 110, async () => { var r = await sup.Restart("manual"); L(p, r.msg); });
            // The warned restart is scheduled the largest warning interval out, so every warning
            // gets sent; the shared scheduler shows it in the countdown label.
            B(p, "Restart with warnings", 476, 68, 180, async () => await sch.Run("Admin menu restart", DateTime.Now.AddMinutes(Scheduler.ParseWarn(P.WarnMinutes).DefaultIfEmpty(1).Max())));
            // The PropertyGrid below edits P in place, so saving writes whatever the grid changed.
            // Tick runs afterwards so the status line shows settings such as auto-restart at once.
            B(p, "Save settings", 664, 68, 120, async () => { BackupAndSaveProfile(P); L(p, "Profile saved to " + ManagerConfig.CfgPath); await Tick(); });
            // Discord.Post returns whether the message went out. False is reported as disabled or
            // failed without telling the two apart.
            B(p, "Test Discord", 792, 68, 120, async () => L(p, "Discord test: " + (await Discord.Post(P, "✅ BradaBex UI test from " + P.Name) ? "sent" : "not sent (disabled/failed)")));
            // Check is a dry run. The button below runs the full warn → stop → steamcmd → start
            // sequence.
            B(p, "Check for update (dry run)", 12, 104, 210, async () => { var c = await new Updater(sup, cfg).Check(); L(p, $"[update-check] installed {c.Installed ?? "?"}, latest {c.Latest ?? "?"} ({c.LatestSource}), update {(c.UpdateAvailable ? "AVAILABLE" : "no")}, steamcmd {c.SteamCmd ?? "not found"}{(c.Problems.Count > 0 ? "; " + string.Join("; ", c.Problems) : "")}"); });
            B(p, "Update now (warn → stop → steamcmd → start)", 230, 104, 330, async () =>
            {
                // The || chain short-circuits. When the scheduler or the supervisor is already
                // busy, the update lambda is never built or run, and the same message is shown as
                // when HoldingUpdBusy refuses.
                if (sch.InProgress || sup.Busy || !await HoldingUpdBusy(async () => { var r = await new Updater(sup, cfg).Apply("manual", false, true); L(p, r.Message); }))
                    L(p, "Another restart/update is in progress - try again later.");
            });
            // A null zip path means world backups are off for this server.
            B(p, "World backup now", 568, 104, 160, async () => { var z = await Task.Run(() => wbs.Backup(P.Id, "manual")); L(p, z != null ? "ZIP: " + z : "World backup skipped (disabled)"); });
            // The folder is created first so Explorer has something to open. Any failure is
            // swallowed, and the lambda returns a completed task because it does no async work.
            B(p, "Open world backups", 736, 104, 160, () => { try { Directory.CreateDirectory(cfg.WorldBackups.StoreDir); Process.Start(new ProcessStartInfo("explorer.exe", cfg.WorldBackups.StoreDir)); } catch { } return Task.CompletedTask; });
            var lAsa = new Label { Left = 12, Top = 144, Width = 560, Height = 22, ForeColor = Color.Khaki };
            p.Controls.Add(lAsa);
            // The AsaApi label is filled only once, at build time. A missing AsaApi section counts
            // as AutoCheck OFF, and any exception leaves the label empty.
            try { var inst = new AsaApiUpdater(sup).Installed(); lAsa.Text = "AsaApi: " + (inst.version != null ? "installed " + inst.version : "not installed") + "   |   AutoCheck: " + ((P.AsaApi?.Enabled ?? false) ? "ON" : "OFF"); } catch { }
            B(p, "Check AsaApi", 580, 140, 120, async () => { var r = await new AsaApiUpdater(sup).Check(true); L(p, $"[asaapi-check] installed {r.installed ?? "?"} ({r.detail}), latest {r.rel?.Tag ?? "?"}, downloaded, hash verified: {(r.hashOk ? "yes" : "no")}{(r.problem != null ? "; " + r.problem : "")}"); });
            B(p, "Update AsaApi now (warn → stop → install → start)", 708, 140, 360, async () =>
            {
                // Gated exactly like the game update above, so the two updates and a scheduled
                // restart cannot overlap.
                if (sch.InProgress || sup.Busy || !await HoldingUpdBusy(async () => { var r = await new AsaApiUpdater(sup).UpdateNow(whenStopped: false, force: false); L(p, r.msg); }))
                    L(p, "Another restart/update is in progress - try again later.");
            });
            L(p, "Settings (ExePath / LaunchArgs: copy from ArkASM). Secrets are masked; RCON password is read from GameUserSettings.ini. RestartCron e.g. \"0 5 * * *\".", 12, 176);
            // The grid's SelectedObject is the live profile object. Edits change P immediately but
            // reach disk only through "Save settings".
            var pg = new PropertyGrid { Left = 12, Top = 200, Width = 1100, Height = 300, SelectedObject = P, Anchor = AnchorStyles.Top | AnchorStyles.Left | AnchorStyles.Right | AnchorStyles.Bottom, HelpVisible = false, ToolbarVisible = false };
            p.Controls.Add(pg);
        }

        /// <summary>Runs an update started from this window while holding guiUpdBusy, which keeps it apart from
        /// the other updates and the timer's automatic update. False, without running it, while one already runs.</summary>
        private async Task<bool> HoldingUpdBusy(Func<Task> update)
        {
            // The check and the set happen with no await between them. Two clicks handled on the
            // UI thread therefore cannot both pass.
            if (guiUpdBusy) return false;
            guiUpdBusy = true;
            // The finally block clears the flag even when the update throws. The exception still
            // reaches the caller.
            try { await update(); return true; }
            finally { guiUpdBusy = false; }
        }

        /// <summary>Dashboard/automation helpers share one Supervisor per server (lazy, reused).</summary>
        public Supervisor SupFor(string? id)
        {
            // A null id or an id with no configured profile gives null. Every Dash* action treats
            // that as "do nothing".
            var prof = id == null ? null : cfg.Get(id);
            if (prof == null) return null;
            // The form's own profile reuses `sup`, so the dashboard and the server tab see the
            // same Busy state and process for that server.
            if (ReferenceEquals(prof, P)) return sup;
            // Each other server gets one Supervisor on first use, keyed by profile Id and built
            // with Cli.NotifierFor(prof). Later calls return the same instance.
            if (!dashSups.TryGetValue(prof.Id, out var s)) dashSups[prof.Id] = s = new Supervisor(prof, Cli.NotifierFor(prof));
            return s;
        }

        /// <summary>Timestamped backup of the on-disk merged config (tool-managed copy only — never a real AsaApi config).</summary>
        public void BackupAndSaveProfile(ServerProfile p)
        {
            // The backup step is best effort. A failure is only logged, and the profile is still
            // checked and saved below.
            try
            {
                Directory.CreateDirectory(ManagerConfig.BackupDir);
                // The name carries a timestamp down to the second, and the copy overwrites. Two
                // saves within the same second keep only the later backup.
                if (File.Exists(ManagerConfig.CfgPath))
                    File.Copy(ManagerConfig.CfgPath, Path.Combine(ManagerConfig.BackupDir, "bradabex.bak-ui-" + DateTime.Now.ToString("yyyyMMdd-HHmmss") + ".json"), true);
            }
            catch (Exception e) { SafeLog.Write("Config backup warning: " + SafeLog.Redact(e.Message)); }
            // Ports are written into LaunchArgs first, so Guard.Check and SaveMerged both see the
            // final launch arguments.
            p.ApplyPortsToLaunchArgs();
            Guard.Check(p);
            ManagerConfig.SaveMerged(p);
        }

        /// <summary>
        /// Each action resolves the server through SupFor. An unknown id returns a completed task
        /// and does nothing.
        /// </summary>
        public Task DashStart(string id) => SupFor(id) is { } s ? DoStart(s) : Task.CompletedTask;
        public Task DashStop(string id) => SupFor(id) is { } s ? DoStop(s) : Task.CompletedTask;
        public Task DashKill(string id) => SupFor(id) is { } s ? DoKill(s) : Task.CompletedTask;
        public Task DashUpdate(string id) => SupFor(id) is { } s ? DoUpdate(s) : Task.CompletedTask;

        /// <summary>
        /// Asks for confirmation, then counts down to a warned restart on a new Scheduler for that
        /// server, separate from the form's shared `sch`.
        /// </summary>
        public async Task DashRestart(string id)
        {
            var s = SupFor(id);
            if (s == null) return;
            // If ParseWarn returns {10, 5, 1}, the restart is 10 minutes out, so every warning
            // fits. If it returns nothing, DefaultIfEmpty makes it 1 minute, because Max would
            // throw on an empty sequence.
            var w = Scheduler.ParseWarn(s.P.WarnMinutes).DefaultIfEmpty(1).Max();
            if (!Confirm($"Warn players and restart {s.P.Name} in {w} min?")) return;
            await new Scheduler(s).Run("dashboard countdown", DateTime.Now.AddMinutes(w));
        }

        /// <summary>Multi-server dashboard: all servers in one grid with per-row actions,
        /// plus a quick-action strip for the selected server.</summary>
        void BuildDashboard(Control p)
        {
            // Three rows: a 28 px header with the note and Refresh, the grid filling the rest, and
            // a 40 px quick-action bar.
            var outer = new TableLayoutPanel { Dock = DockStyle.Fill, ColumnCount = 1, RowCount = 3, Padding = new Padding(8) };
            outer.RowStyles.Add(new RowStyle(SizeType.Absolute, 28));
            outer.RowStyles.Add(new RowStyle(SizeType.Percent, 100));
            outer.RowStyles.Add(new RowStyle(SizeType.Absolute, 40));
            p.Controls.Add(outer);

            var top = new Panel { Dock = DockStyle.Fill };
            dashStatus = new Label { Dock = DockStyle.Fill, ForeColor = Color.Khaki, Text = "Live ArkASM servers are read-only. Start/Stop/Kill/Update act only on BradaBex-managed servers." };
            top.Controls.Add(dashStatus);
            var refresh = new Button { Text = "Refresh", Width = 90, Dock = DockStyle.Right, FlatStyle = FlatStyle.Flat, BackColor = Panel2, ForeColor = Fg };
            top.Controls.Add(refresh);
            outer.Controls.Add(top, 0, 0);

            dash = new DataGridView { Dock = DockStyle.Fill, ReadOnly = true, AllowUserToAddRows = false, RowHeadersVisible = false, AutoSizeColumnsMode = DataGridViewAutoSizeColumnsMode.Fill, SelectionMode = DataGridViewSelectionMode.FullRowSelect, MultiSelect = false, BackgroundColor = Panel2, ForeColor = Color.Black, ScrollBars = ScrollBars.Both };
            // Only "Server" and "Online" stretch, with FillWeight 120. The other text columns keep
            // their fixed Width, because their AutoSizeMode is None.
            foreach (var (nm, hdr, fill, w) in new[] { ("id", "Id", false, 70), ("name", "Server", true, 140), ("m", "Managed", false, 70), ("st", "State", false, 80), ("pl", "Players", false, 55), ("map", "Map", false, 90), ("up", "Uptime", false, 70), ("cpu", "CPU%", false, 55), ("ram", "RAM MB", false, 70), ("pid", "PID", false, 60), ("who", "Online", true, 120) })
                dash.Columns.Add(new DataGridViewTextBoxColumn { Name = nm, HeaderText = hdr, FillWeight = fill ? 120 : 40, Width = w, AutoSizeMode = fill ? DataGridViewAutoSizeColumnMode.Fill : DataGridViewAutoSizeColumnMode.None });
            // UseColumnTextForButtonValue is false, so each button shows its own cell value rather
            // than the header text. This lets a single row's button read differently.
            foreach (var (nm, hdr) in new[] { ("bStart", "Start"), ("bStop", "Stop"), ("bKill", "Kill"), ("bUpd", "Update") })
                dash.Columns.Add(new DataGridViewButtonColumn { Name = nm, HeaderText = hdr, Text = hdr, UseColumnTextForButtonValue = false, FlatStyle = FlatStyle.Flat, AutoSizeMode = DataGridViewAutoSizeColumnMode.None, Width = 70, FillWeight = 1 });
            outer.Controls.Add(dash, 0, 1);

            // Refresh uses the same DashTickAsync as the timer and Shown, so its overlap rule
            // applies here too.
            refresh.Click += async (_, __) => await DashTickAsync();
            // per-server actions shared by the grid buttons and the quick-action strip
            DoStart = async s => { var r = await s.Start("dashboard"); L(p, r.msg); };
            // Stop counts down over StopWarnMinutes in the background, then stops; the row's Stop
            // button turns into Cancel meanwhile. Cancelling the prompt does nothing.
            DoStop = async s => { var w = Scheduler.ParseWarn(s.P.StopWarnMinutes).DefaultIfEmpty(1).Max(); if (!Confirm($"Warn players and stop {s.P.Name} in {w} minutes?")) return; _ = Task.Run(async () => L(p, (await Scheduler.StopWithWarnings(s, "dashboard")).msg)); L(p, $"Stopping {s.P.Id} in {w} minutes (warnings)."); await Task.CompletedTask; };
            // Kill runs only after confirmation. Declining does nothing.
            DoKill = async s => { if (Confirm($"Force kill {s.P.Name}? Save first if possible.")) { var r = await s.Kill("dashboard"); L(p, r.msg); } };
            // "Update (stopped)": the update only runs while the server is stopped; otherwise the
            // reason is shown and the server is left as it was.
            DoUpdate = async s =>
            {
                // HoldingUpdBusy is shared with the server tab's update buttons, so a dashboard
                // update is refused while one of those runs, and the other way round.
                if (!await HoldingUpdBusy(async () => { var r = await ServerOps.UpdateIfStopped(s, cfg, "dashboard", false); L(p, r.msg); }))
                    L(p, "Another update is in progress - try again later.");
            };
            // Dash_CellClick is subscribed before the dispatching lambda below, so on every
            // content click it runs first.
            dash.CellContentClick += Dash_CellClick;
            dashTab.Enter += Dash_TabEnter;
            dash.CellContentClick += async (_, e) =>
            {
                // RowIndex is -1 for a header click. Rows whose Tag is not a string id are
                // ignored.
                if (e.RowIndex < 0 || dash.Rows[e.RowIndex].Tag is not string id) return;
                // Clicks in text columns match no case and fall through.
                switch (dash.Columns[e.ColumnIndex].Name)
                {
                    case "bStart": await DashStart(id); break;
                    case "bStop": await DashStop(id); break;
                    case "bKill": await DashKill(id); break;
                    case "bUpd": await DashUpdate(id); break;
                }
            };

            // Quick actions for the selected server
            bar = new FlowLayoutPanel { Dock = DockStyle.Fill, WrapContents = false };
            // Local helper for the bottom strip. Buttons autosize and are added left to right in
            // call order.
            void DashBtn(string text, Func<Task> act)
            {
                var b = new Button { Text = text, AutoSize = true, FlatStyle = FlatStyle.Flat, BackColor = Panel2, ForeColor = Fg };
                b.Click += async (_, __) => await act();
                bar.Controls.Add(b);
            }
            // The strip acts on P.Id, the form's current profile, and goes through the same Dash*
            // methods as the grid buttons.
            DashBtn("Start", () => DashStart(P.Id)); DashBtn("Stop (warn)", () => DashStop(P.Id)); DashBtn("Kill", () => DashKill(P.Id)); DashBtn("Update (stopped)", () => DashUpdate(P.Id));
            // "Restart now" restarts straight away with no warnings and no confirmation. It is
            // skipped when SupFor finds no server.
            DashBtn("Restart (warnings)", () => DashRestart(P.Id)); DashBtn("Restart now", async () => { var s = SupFor(P.Id); if (s != null) { var r = await s.Restart("dashboard"); L(p, r.msg); } });
            outer.Controls.Add(bar, 0, 2);

            // The dashboard refreshes every 15 s and once when the form is first shown.
            // DashTickAsync drops a call from Refresh, the timer or Shown that overlaps one still
            // running.
            var dashTimer = new Timer { Interval = 15000 }; dashTimer.Tick += async (_, __) => await DashTickAsync(); dashTimer.Start();
            Shown += async (_, __) => await DashTickAsync();
        }

        void BuildAutomation(Control p)
        {
            // Read-only box showing host.Summary(). It is refreshed by the buttons, by the 15 s
            // timer and once when the form is shown.
            var st = new TextBox { Left = 12, Top = 12, Width = 1100, Height = 78, Multiline = true, ReadOnly = true, BackColor = Color.Black, ForeColor = Color.Khaki, Font = new Font("Consolas", 9), Anchor = AnchorStyles.Top | AnchorStyles.Left | AnchorStyles.Right };
            p.Controls.Add(st);
            L(p, "DynamicConfig port:", 12, 100);
            // The saved port is clamped into 1..65535 before being assigned, because NumericUpDown
            // throws when Value is outside Minimum..Maximum.
            var port = new NumericUpDown { Left = 140, Top = 98, Width = 80, Minimum = 1, Maximum = 65535, Value = Math.Clamp(cfg.DynamicConfig.Port, 1, 65535) };
            p.Controls.Add(port);
            // Only the config value is changed and saved. The running listener keeps its old port
            // until the app restarts.
            B(p, "Save port (restart app to apply)", 230, 94, 240, () => { cfg.DynamicConfig.Port = (int)port.Value; cfg.Save(); L(p, "Port saved - restart UI to rebind."); return Task.CompletedTask; });
            B(p, "Run mod check now", 480, 94, 170, async () => { L(p, "[mods] " + await host.RunModCheck()); st.Text = host.Summary(); });
            // Runs one messages tick by hand and shows the refreshed summary both in the log and
            // in the box.
            B(p, "Messages tick now", 660, 94, 150, async () => { await host.Tick(); L(p, host.Summary()); st.Text = host.Summary(); });
            // World backups: restore selected
            var g = new DataGridView { Left = 12, Top = 134, Width = 1100, Height = 300, ReadOnly = true, AllowUserToAddRows = false, RowHeadersVisible = false, AutoSizeColumnsMode = DataGridViewAutoSizeColumnsMode.Fill, SelectionMode = DataGridViewSelectionMode.FullRowSelect, MultiSelect = false, BackgroundColor = Panel2, ForeColor = Color.Black, Anchor = AnchorStyles.Top | AnchorStyles.Left | AnchorStyles.Right | AnchorStyles.Bottom };
            // Column order matches the values ReloadBackups adds per row. The Server column comes
            // first, which the restore button reads back.
            g.Columns.Add("s", "Server"); g.Columns.Add("t", "Time"); g.Columns.Add("g", "Tag"); g.Columns.Add("f", "File"); g.Columns.Add("z", "Size MB");
            p.Controls.Add(g);
            B(p, "Refresh", 12, 442, 100, async () => await ReloadBackups(g)).Anchor = AnchorStyles.Bottom | AnchorStyles.Left;
            B(p, "Restore selected zip…", 120, 442, 190, async () =>
            {
                // With no current row, or a row without a zip path in its Tag, nothing happens.
                if (g.CurrentRow?.Tag is not string zip) return;
                // The server id comes from the row's first cell. A null value becomes an empty
                // string.
                var sid = g.CurrentRow.Cells[0].Value?.ToString() ?? "";
                // A configured server is restored as managed: StoppedCheck must find it stopped.
                var (ok, rmsg) = await wbs.Restore(sid, zip, isManaged: cfg.Get(sid) != null);
                // The status line is refreshed only after a successful restore.
                L(p, rmsg); if (ok) await Tick();
            }).Anchor = AnchorStyles.Bottom | AnchorStyles.Left;
            // Prunes every server of the world-backup selection by its retention rules.
            B(p, "Prune now", 318, 442, 110, async () => { var n = cfg.WorldBackups.ServerIds.Sum(id => wbs.Prune(id, DateTime.Now)); L(p, $"pruned {n} zip(s)"); await ReloadBackups(g); }).Anchor = AnchorStyles.Bottom | AnchorStyles.Left;
            // Every 15 s this refreshes both the summary and the backup list.
            var t = new Timer { Interval = 15000 }; t.Tick += async (_, __) => { st.Text = host.Summary(); await ReloadBackups(g); }; t.Start();
            st.Text = host.Summary();
            // The constructor starts the host after the tabs are built: show its state once the window is up.
            Shown += (_, __) => st.Text = host.Summary();
            // ReloadBackups is not async, so an exception from wbs.List is thrown directly from
            // this call, and the try/catch can log it.
            try { ReloadBackups(g); } catch (Exception ex) { SafeLog.Write("world list: " + SafeLog.Redact(ex.Message)); }
        }

        /// <summary>World zips, newest first: Server/Time/Tag/File/Size MB; the row Tag is the zip path.</summary>
        Task ReloadBackups(DataGridView g)
        {
            // The grid is cleared and refilled in the order wbs.List returns the zips.
            g.Rows.Clear();
            foreach (var z in wbs.List())
                g.Rows[g.Rows.Add(z.Server, z.Time.ToString("yyyy-MM-dd HH:mm"), z.Tag, Path.GetFileName(z.Path), (z.Size / 1048576.0).ToString("0.0"))].Tag = z.Path;
            // Returns a completed Task so it can be awaited from async button handlers and the
            // timer.
            return Task.CompletedTask;
        }

        void UpdateTitle()
        {
            // With no server strip, no selection or "all", the title shows P.Id.
            var id = strip?.SelectedId; var shown = id is null or "all" ? P.Id : id;
            Text = $"BradaBex v{typeof(MainForm).Assembly.GetName().Version?.ToString(3)} - {shown} | {P.Id} watchdog {(watching ? "ACTIVE" : "standby")}";
            // The tray text follows the same watchdog flag as the title.
            if (tray != null) tray.Text = watching ? "BradaBex - watchdog active" : "BradaBex - standby";
        }

        /// <summary>Restores the window from the tray.</summary>
        void ShowFromTray()
        {
            // Show, then Normal, then Activate: a window restored from minimized is made visible,
            // given its normal size and brought to the front.
            Show(); WindowState = FormWindowState.Normal; Activate();
        }

        /// <summary>Per-server Mods editor: lists the ActiveMods entries and lets the active event mod be chosen.</summary>
        void BuildMods(Control p)
        {
            p.Controls.Add(new Label { Left = 12, Top = 14, Width = 90, Text = "Server:" });
            var cbS = new ComboBox { Left = 100, Top = 10, Width = 220, DropDownStyle = ComboBoxStyle.DropDownList };
            foreach (var sp in cfg.Servers) cbS.Items.Add(sp.Id);
            // The selection is set before the SelectedIndexChanged handler is attached, so it
            // triggers no reload. The first fill comes from the Reload call at the end.
            cbS.SelectedItem = P.Id;
            p.Controls.Add(cbS);
            p.Controls.Add(new Label { Left = 340, Top = 14, Width = 100, Text = "Active event:" });
            var cbE = new ComboBox { Left = 440, Top = 10, Width = 280, DropDownStyle = ComboBoxStyle.DropDownList };
            foreach (var ev in AsaEvents.All) cbE.Items.Add(ev.Name);
            p.Controls.Add(cbE);
            var info = new Label { Left = 12, Top = 44, Width = 1100, Height = 60, ForeColor = Color.Khaki };
            p.Controls.Add(info);
            var g = new DataGridView { Left = 12, Top = 140, Width = 1100, Height = 420, ReadOnly = true, AllowUserToAddRows = false, RowHeadersVisible = false, AutoSizeColumnsMode = DataGridViewAutoSizeColumnsMode.Fill, BackgroundColor = Panel2, ForeColor = Color.Black, Anchor = AnchorStyles.Top | AnchorStyles.Left | AnchorStyles.Right | AnchorStyles.Bottom };
            g.Columns.Add("id", "Mod ID"); g.Columns.Add("n", "Name"); g.Columns.Add("e", "Event mod");
            p.Controls.Add(g);
            // True while Reload runs, so the combo handlers ignore changes Reload itself makes.
            bool loading = false;
            Task Reload()
            {
                loading = true;
                // The tab works on the server chosen here, not on the form's own profile.
                var tp = cfg.Get(cbS.SelectedItem?.ToString() ?? P.Id) ?? P;
                // The configured event is the first event mod of -mods=, else -ActiveEvent=.
                var mods = AsaEvents.Mods(tp.LaunchArgs);
                // The first mod id that Find maps to an event with a ModId wins. If no mod
                // matches, the event named by the -ActiveEvent= argument is used, and that lookup
                // may also give null.
                var eff = mods.Select(AsaEvents.Find).FirstOrDefault(e => e?.ModId != null) ?? AsaEvents.Find(AsaEvents.ActiveEventArg(tp.LaunchArgs));
                // When no event is found, the selected item becomes null and the event box shows
                // nothing.
                cbE.SelectedItem = eff?.Name;
                g.Rows.Clear();
                // Mods with no known name get an empty Name cell. The Event column is filled only
                // for ids that Find recognises.
                var names = GetModNames(tp);
                foreach (var id in mods)
                    g.Rows.Add(id, names.TryGetValue(id, out var nm) ? nm : "", AsaEvents.Find(id)?.Name ?? "");
                var evs2 = AsaEvents.Detect(tp.LaunchArgs);
                // Two or more detected event ids trigger the warning. Otherwise the standing hint
                // is shown.
                if (evs2.Count > 1) info.Text = $"WARNING: multiple event IDs in ActiveMods: {string.Join(", ", evs2)} — only one event can be active at a time. Remove entries until one remains.";
                else info.Text = "Only ASA mod ids go in ActiveMods. Changing the event here requires a Restart.";
                // When SupFor finds no server, a null PID is passed to RunningSummary.
                info.Text += "\nRunning now: " + AsaEvents.RunningSummary(SupFor(tp.Id)?.FindPid());
                loading = false;
                return Task.CompletedTask;
            }
            // Reload reads the server chosen here, so it shows the newly selected server.
            cbS.SelectedIndexChanged += (_, __) => { if (!loading) Reload(); };
            cbE.SelectionChangeCommitted += (_, __) =>
            {
                if (loading) return;
                var name = cbE.SelectedItem?.ToString();
                // The event is matched by name ignoring case. A selection with no matching event
                // does nothing.
                var ev = AsaEvents.All.FirstOrDefault(x => string.Equals(x.Name, name, StringComparison.OrdinalIgnoreCase));
                if (ev == null) return;
                // Set swaps the event mod (other mods kept), backs the config up and saves; the
                // change only takes effect after a server restart.
                var sid = cbS.SelectedItem?.ToString() ?? P.Id;
                // The change is saved to the server chosen in this tab, not to P, unless nothing
                // is selected.
                L(p, AsaEvents.Set(cfg, sid, ev.Key).message);
                // Reloads so the grid and the event box show what was actually saved.
                Reload();
            };
            // Reload already returns Task, so it can be passed as the Refresh handler directly.
            B(p, "Refresh", 12, 106, 100, Reload);
            Reload();
        }

        void BuildConsole(Control p)
        {
            conOut = new TextBox { Left = 12, Top = 12, Width = 1100, Height = 380, Multiline = true, ReadOnly = true, ScrollBars = ScrollBars.Vertical, BackColor = Color.Black, ForeColor = Color.White, Font = new Font("Consolas", 9.5f), Anchor = AnchorStyles.Top | AnchorStyles.Left | AnchorStyles.Right | AnchorStyles.Bottom };
            p.Controls.Add(conOut);
            // Mono's multiline TextBox takes back its first height when its handle is created (the tab's
            // first showing), undoing the anchoring; its anchored height is given back as its own.
            conOut.HandleCreated += (_, _) => conOut.Height = conOut.Height;
            // The input line and the buttons below it are anchored to the bottom, so they stay
            // under the output box as it grows.
            conIn = T(p, 12, 402, 880, "");
            conIn.Anchor = AnchorStyles.Bottom | AnchorStyles.Left;
            B(p, "Send", 900, 400, 90, async () => await Send()).Anchor = AnchorStyles.Bottom | AnchorStyles.Left;
            // Enter sends the command. SuppressKeyPress stops the key from reaching the
            // single-line box, which would otherwise beep.
            conIn.KeyDown += async (s, e) => { if (e.KeyCode == Keys.Enter) { e.SuppressKeyPress = true; await Send(); } };
            int bx = 12;
            // Buttons are 140 px wide with a 148 px step, so they start at x = 12, 160, 308 and
            // 456, and Broadcast lands at 604.
            foreach (var cmd in new[] { "ListPlayers", "SaveWorld", "GetChat", "DestroyWildDinos" })
            {
                B(p, cmd, bx, 440, 140, async () => await OnQuickCommand(cmd)).Anchor = AnchorStyles.Bottom | AnchorStyles.Left;
                bx += 148;
            }
            // A cancelled prompt returns null and sends nothing. Otherwise the text is sent as a
            // "ServerChat " command through the same path as the console line.
            B(p, "Broadcast…", bx, 440, 140, () => { var m = Prompt("Server message (no <B>; trimmed to 1000 bytes):", "Broadcast"); return m != null ? SendRcon("ServerChat " + m) : Task.CompletedTask; }).Anchor = AnchorStyles.Bottom | AnchorStyles.Left;
            // Live actions, gated per target by LiveActions: target server + player
            var gb = new GroupBox { Text = "Quick actions (live servers only if enabled in LiveActions)", Left = 12, Top = 478, Width = 1100, Height = 110, ForeColor = Fg, Anchor = AnchorStyles.Bottom | AnchorStyles.Left | AnchorStyles.Right };
            p.Controls.Add(gb);
            // "all" comes first, followed by every id from QuickActions.Targets. The form's own
            // server is preselected.
            tgt = new ComboBox { Left = 10, Top = 24, Width = 160, DropDownStyle = ComboBoxStyle.DropDownList }; tgt.Items.Add("all"); foreach (var x in QuickActions.Targets(cfg)) tgt.Items.Add(x.Id); tgt.SelectedItem = P.Id;
            gb.Controls.Add(tgt); who = T(gb, 180, 24, 200, ""); Hint(who, "player (name / EOS / player id)");
            who2 = T(gb, 390, 24, 170, ""); Hint(who2, "teleport to player"); bp = T(gb, 570, 24, 340, ""); Hint(bp, "Blueprint'/Game/...' for give");
            // Quantity defaults to 1 and quality to 0 for Give item.
            qty = T(gb, 920, 24, 50, "1"); qual = T(gb, 980, 24, 50, "0");
            msg = T(gb, 10, 64, 550, ""); Hint(msg, "broadcast message");
            // Each quick action reads the target, player, blueprint, quantity, quality and message
            // boxes created above.
            B(gb, "Broadcast", 570, 60, 100, OnBroadcast); B(gb, "Kick", 676, 60, 70, OnKick);
            B(gb, "Ban", 752, 60, 70, OnBan); B(gb, "Give item", 828, 60, 90, OnGive);
            B(gb, "Teleport", 924, 60, 90, OnTeleport);
        }

        /// <summary>Sends the console box's command to the chosen target, then clears the box.</summary>
        Task Send() { var c = conIn.Text.Trim(); if (c.Length == 0) return Task.CompletedTask; conIn.Clear(); return RunRaw(c); }
        /// <summary>
        /// A thin alias that sends the command through RunRaw, the same path as typed console
        /// input.
        /// </summary>
        Task SendRcon(string cmd) => RunRaw(cmd);
        /// <summary>
        /// Each call creates its own ToolTip for the one control.
        /// </summary>
        static void Hint(Control c, string text) => new ToolTip().SetToolTip(c, text);

        void BuildPlayers(Control p)
        {
            // Full-row selection lets the Kick and Ban buttons act on the row the user picked.
            players = new DataGridView { Left = 12, Top = 50, Width = 1100, Height = 400, ReadOnly = true, AllowUserToAddRows = false, RowHeadersVisible = false, AutoSizeColumnsMode = DataGridViewAutoSizeColumnsMode.Fill, SelectionMode = DataGridViewSelectionMode.FullRowSelect, Anchor = AnchorStyles.Top | AnchorStyles.Left | AnchorStyles.Right | AnchorStyles.Bottom, BackgroundColor = Panel2, ForeColor = Color.Black };
            players.Columns.Add("i", "#"); players.Columns.Add("n", "Name"); players.Columns.Add("id", "Platform ID");
            p.Controls.Add(players);
            B(p, "Refresh", 12, 10, 100, LoadPlayersGrid);
            // Nothing happens when no player is selected or the prompt is declined. The RCON reply
            // is logged, and the grid is reloaded to show who is still online.
            B(p, "Kick selected", 120, 10, 130, async () => { var pid = SelPlayerEos(); if (pid != null && Confirm("Kick " + pid + "?")) { SafeLog.Write(await sup.Rcon("KickPlayer " + pid, 8000)); await LoadPlayersGrid(); } });
            // Works like Kick, but sends BanPlayer for the selected player.
            B(p, "Ban selected", 258, 10, 130, async () => { var pid = SelPlayerEos(); if (pid != null && Confirm("BAN " + pid + "?")) { SafeLog.Write(await sup.Rcon("BanPlayer " + pid, 8000)); await LoadPlayersGrid(); } });
        }

        void BuildLogs(Control p)
        {
            // Drop-down of log files that the Rescan button and the initial scan fill.
            cLogFile = new ComboBox { Left = 12, Top = 12, Width = 760, DropDownStyle = ComboBoxStyle.DropDownList };
            p.Controls.Add(cLogFile);
            logView = new TextBox { Left = 12, Top = 48, Width = 1100, Height = 420, Multiline = true, ReadOnly = true, ScrollBars = ScrollBars.Both, WordWrap = false, BackColor = Color.Black, ForeColor = Color.Gainsboro, Font = new Font("Consolas", 9), Anchor = AnchorStyles.Top | AnchorStyles.Left | AnchorStyles.Right | AnchorStyles.Bottom };
            p.Controls.Add(logView);
            filter = T(p, 900, 12, 120, ""); Hint(filter, "filter (e.g. error)");
            // WireFiles runs before the first scan is started below.
            WireFiles();
            // Rescan lists the log files again. Reload shows the chosen file again, with the
            // filter box beside it.
            B(p, "Rescan", 780, 10, 110, OnRefreshLogs); B(p, "Reload", 1028, 10, 84, OnShowLog);
            // The first scan is started without being awaited, so building the tab does not wait
            // for the file listing.
            _ = OnRefreshLogs();
        }
    }
}
