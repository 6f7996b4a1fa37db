/*
 * Runs the dashboard tab of the main form. Each refresh takes a snapshot of every server and
 * rebuilds the grid with colour-coded rows plus a totals row. Row buttons and bottom-bar buttons
 * send Start, Stop, Kill and Update through one wrapper, which rejects a second action on a server
 * id still listed in dashOps and refreshes the grid before and after the action. The dashBusy flag
 * drops a refresh that arrives while another is running. Rows that are not managed get blank
 * button captions, and clicking them only shows a message.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using System.Threading.Tasks;
using System.Windows.Forms;
using BradaBex.Core;

namespace BradaBex.UI;

public partial class MainForm : Form
{
    private async Task DashTickAsync()
    {
        // A tick that arrives during a slow snapshot is dropped, not queued.
        if (dashBusy) return;
        dashBusy = true;
        try
        {
            var rows = await Dashboard.Snapshot(cfg);
            // No row is updated in place: all rows are discarded and re-added on every refresh.
            dash.Rows.Clear();
            foreach (var r in rows)
            {
                // While a shutdown countdown runs, the Stop caption reads Cancel; DashStopAsync
                // checks the same condition to decide what a click does.
                bool counting = r.Managed && Scheduler.StopCountdownRunning(r.Id);
                bool op = r.Managed && dashOps.Contains(r.Id);
                string map = string.IsNullOrWhiteSpace(r.Map) ? "-" : r.Map;
                // Cell order must follow the column order. Uptime is in minutes, so 135 gives "2h
                // 15m". At most 8 player names are joined.
                int i = dash.Rows.Add(r.Id, r.Name, r.Managed ? "yes" : "ArkASM", r.State,
                    r.Players?.ToString() ?? "-", map,
                    r.UptimeMin is double um ? $"{(int)(um / 60)}h {(int)(um % 60)}m" : "-",
                    r.CpuPct is double c ? c.ToString("0.0") : "-",
                    r.RamMB is double m ? m.ToString("0") : "-",
                    r.Pid?.ToString() ?? "-",
                    string.Join(", ", r.PlayerNames.Take(8)),
                    Btn("Start", r), Btn(counting ? "Cancel" : "Stop", r), Btn("Kill", r), Btn("Update", r));
                var rowShown = dash.Rows[i];
                // The order of checks sets precedence: Running is green even if its Note starts
                // with STUCK, Crashed or Down is red, STUCK is orange, and anything else is pale
                // yellow.
                rowShown.DefaultCellStyle.BackColor = r.State == "Running" ? Color.FromArgb(200, 240, 200)
                    : (r.State == "Crashed" || r.State == "Down") ? Color.FromArgb(245, 200, 200)
                    : (r.Note ?? "").StartsWith("STUCK") ? Color.FromArgb(250, 210, 160)
                    : Color.FromArgb(240, 235, 200);
            }

            // Grand total — what your servers are costing in RAM/CPU and who is on.
            double totalRam = rows.Where(r => r.RamMB.HasValue).Sum(r => r.RamMB!.Value);
            // Servers with no reading are skipped rather than counted as zero; a total of 0 prints
            // "-".
            double totalCpu = rows.Where(r => r.CpuPct.HasValue).Sum(r => r.CpuPct!.Value);
            int totalPlayers = rows.Sum(r => r.Players ?? 0);
            // The "Σ" in the first cell is what Dash_CellClick uses to ignore clicks on this row.
            int ti = dash.Rows.Add("Σ", "TOTALS", "-", "-", totalPlayers.ToString(), "-", "-",
                totalCpu > 0 ? totalCpu.ToString("0.0") : "-",
                totalRam > 0 ? totalRam.ToString("0") : "-", "-",
                $"{rows.Count} servers", "-", "-", "-", "-");
            dash.Rows[ti].DefaultCellStyle.BackColor = Color.FromArgb(220, 230, 250);
            // One bold font serves every refresh.
            dash.Rows[ti].DefaultCellStyle.Font = dashBold ??= new Font(dash.Font, FontStyle.Bold);
            dashStatus.Text = $"Updated {DateTime.Now:HH:mm:ss} - {rows.Count} servers, {totalPlayers} players, CPUΣ {totalCpu:0.0}%, RAMΣ {totalRam:0} MB.";
        }
        catch (Exception ex) { dashStatus.Text = "Dashboard error: " + SafeLog.Redact(ex.Message); }
        finally { dashBusy = false; }
    }

    /// <summary>
    /// DashTickAsync catches its own exceptions, so this async void handler should not throw into
    /// the message loop.
    /// </summary>
    private async void Dash_Tick(object? s, EventArgs e) => await DashTickAsync();
    /// <summary>A row button's caption; ArkASM rows are read-only and get none.</summary>
    private static string Btn(string caption, DashRow r) => r.Managed ? caption : "";

    /// <summary>
    /// A null supervisor means nothing is done. A GuardException's message is logged and shown to
    /// the user; any other exception is only logged, with its message redacted.
    /// </summary>
    private async Task DashLifecycleAsync(Supervisor? s2, string what, Func<Task> f)
    {
        if (s2 == null) return;
        // Add returns false while the same id already has an action running, so a second click is
        // refused.
        if (!dashOps.Add(s2.P.Id))
        {
            MessageBox.Show($"{s2.P.Id}: another dashboard action is still running.");
            return;
        }
        try
        {
            // The refresh in finally runs after the id is released, whether the action succeeded
            // or threw.
            await DashTickAsync();
            await f();
        }
        catch (GuardException gx) { SafeLog.Write($"[{s2.P.Id}] {what}: {gx.Message}"); MessageBox.Show(gx.Message); }
        catch (Exception ex) { SafeLog.Write($"[{s2.P.Id}] {what} error: {SafeLog.Redact(ex.Message)}"); }
        finally
        {
            dashOps.Remove(s2.P.Id);
            await DashTickAsync();
            await RefreshStripStatus();
        }
    }
    private Task DashStartAsync(Supervisor? s2) => DashLifecycleAsync(s2, "start", async () =>
        { var r = await s2!.Start("dashboard"); SafeLog.Write($"[{s2.P.Id}] dashboard start: {r.msg}"); });
    private async Task DashStopAsync(Supervisor? s2)
    {
        if (s2 == null) return;
        // During a countdown Stop becomes a confirmed cancel: no stop is issued, and the method
        // returns without entering the wrapper.
        if (Scheduler.StopCountdownRunning(s2.P.Id))
        {
            if (Confirm($"Cancel the shutdown countdown on {s2.P.Name}?"))
            { Scheduler.AbortStopCountdown(s2.P.Id); SafeLog.Write($"[{s2.P.Id}] stop countdown: cancel requested."); }
            return;
        }
        await DashLifecycleAsync(s2, "stop", async () =>
        { var r = await s2.Stop("dashboard", allowKill: true); SafeLog.Write($"[{s2.P.Id}] dashboard stop: {r.msg}"); });
    }
    private Task DashKillAsync(Supervisor? s2) => DashLifecycleAsync(s2, "kill", async () =>
    {
        // Primary: the PID holding this server's ports. Extra: any remembered PID that
        // still looks like a live LorveTo process for this server (catches a hung instance).
        var pids = new List<int>();
        // The port-holding PID comes first; remembered PIDs are appended only if not already
        // listed, so no PID appears twice.
        if (s2!.FindPid() is int mp) pids.Add(mp);
        pids.AddRange(s2.TrackedPids().Where(x => !pids.Contains(x)));
        if (pids.Count == 0)
        { MessageBox.Show(s2.P.Name + ": no process found on its ports or from its own launches - nothing to kill."); return; }
        // Button2 makes No the default, so pressing Enter does not kill.
        if (MessageBox.Show($"KILL {s2.P.Name} now?\n\nPID {string.Join(", ", pids)} will be terminated immediately.\nNO SaveWorld - anything since the last save is lost.\nPlayers are NOT warned. Auto-restart is turned off for this server.\n\nUse Stop for a normal shutdown. Kill only for a hung/stuck server.",
            "BradaBex - confirm KILL", MessageBoxButtons.YesNo, MessageBoxIcon.Warning, MessageBoxDefaultButton.Button2) != DialogResult.Yes) return;
        var r = await s2.Kill("dashboard");
        SafeLog.Write($"[{s2.P.Id}] {r.msg}");
    });
    private Task DashUpdate(Supervisor? s2) => DashLifecycleAsync(s2, "update", async () =>
    {
        // HoldingUpdBusy returning false means another update holds the slot; the update is not
        // attempted.
        if (!await HoldingUpdBusy(async () => { var r = await new Updater(s2!, cfg).Apply("dashboard", false, true); SafeLog.Write($"[{s2.P.Id}] update: {r.Message}"); }))
            MessageBox.Show("Another update is in progress - try again later.");
    });

    private async void Dash_CellClick(object? s, DataGridViewCellEventArgs e)
    {
        // Header clicks have index -1, and only button columns act.
        if (e.RowIndex < 0 || e.ColumnIndex < 0 || dash.Columns[e.ColumnIndex] is not DataGridViewButtonColumn) return;
        // Buttons act on exactly the clicked row.
        var id = dash.Rows[e.RowIndex].Cells[0].Value?.ToString();
        // Skips the totals row.
        if (id == "Σ" || id == "TOTALS") return;
        var s2 = SupFor(id);
        // Any id without a supervisor is treated as an ArkASM server.
        if (s2 == null) { MessageBox.Show(id + " is an ArkASM server - read-only here (use ArkASM)."); return; }
        switch (dash.Columns[e.ColumnIndex].Name)
        {
            case "bStart": await DashStartAsync(s2); break;
            case "bStop": await DashStopAsync(s2); break;
            case "bKill": await DashKillAsync(s2); break;
            case "bUpd": await DashUpdate(s2); break;
        }
    }

    private Supervisor? DashSelected()
    {
        // Only the first selected row counts; with none selected, id is null and the user is
        // prompted.
        var id = dash.SelectedRows.Count > 0 ? dash.SelectedRows[0].Cells[0].Value?.ToString() : null;
        var s = SupFor(id);
        if (s == null) MessageBox.Show("Select an BradaBex-managed server (live servers stay on ArkASM).");
        return s;
    }

    /// <summary>
    /// Refreshes only when the dashboard tab is selected or the strip shows "all".
    /// </summary>
    private async void Dash_TabEnter(object? s, EventArgs e) { if (pbTabs?.SelectedTab == dashTab || strip?.SelectedId == "all") await DashTickAsync(); }
    private async void DashRefreshBtn_Click(object? s, EventArgs e) => await DashTickAsync();

    // Bottom action buttons for the Dashboard tab; they act on the dashboard's selected server.
    private void DashBtn(string t, Func<Task> h)
    {
        var b = new Button { Text = t, AutoSize = true, FlatStyle = FlatStyle.Flat, BackColor = Panel2, ForeColor = Fg, Margin = new Padding(2) };
        // The button stays disabled until the handler finishes, even if it throws, so one button
        // cannot start its action twice.
        b.Click += async (s, e) => { b.Enabled = false; try { await h(); } finally { b.Enabled = true; } };
        bar.Controls.Add(b);
    }
    private Task DashStartSel() => DashStartAsync(DashSelected());
    private Task DashStopSel() => DashStopAsync(DashSelected());
    private Task DashKillSel() => DashKillAsync(DashSelected());
    private Task DashUpdateSel() => DashUpdate(DashSelected());
    private async Task DashRestartSel()
    {
        var s = DashSelected();
        if (s == null) return;
        // Restart runs outside DashLifecycleAsync, so it refreshes the grid itself afterwards.
        await DashRestart(s.P.Id);
        await DashTickAsync();
    }
    private async Task DashRestartNowSel()
    {
        var s = DashSelected();
        // A declined confirmation skips the restart, but the grid is still refreshed.
        if (s != null && Confirm($"Restart {s.P.Name} now without warning?"))
        { var r = await s.Restart("dashboard"); SafeLog.Write(r.msg); }
        await DashTickAsync();
    }
}
