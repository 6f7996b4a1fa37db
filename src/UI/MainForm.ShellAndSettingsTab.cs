/*
 * Builds the shell wiring, the server INI view and the settings tab of the main form. LoadIni
 * reads the server INI file and shows a masked copy, while keeping the raw text in iniOriginal.
 * WireShell keeps the button strip row sized to its wrapped buttons. It also hooks the shared UI
 * timer, which runs the periodic server-update and AsaApi checks when this instance is primary and
 * watching. BuildSettingsTab turns a table of labelled async actions into buttons. The guiUpdBusy
 * flag is shared between the timer and the update buttons, so only one update runs at a time.
 */
using System.Diagnostics;
using System.Text.Json;
using BradaBex.Core;

namespace BradaBex.UI;

public partial class MainForm : Form
{
    private void LoadIni()
    {
        string path = IniPath();
        lIni.Text = path;
        // A missing file leaves iniOriginal empty rather than null, and the path label gets a
        // "(not found)" suffix.
        if (!File.Exists(path))
        {
            iniOriginal = "";
            iniText.Text = "";
            lIni.Text += "  (not found)";
            return;
        }
        iniOriginal = File.ReadAllText(path);
        Ini.RconPassword(P);
        // Line endings are first collapsed to "\n" and then expanded to "\r\n", so mixed input
        // ends up all CRLF. For example, "a\nb\r\nc" becomes "a\r\nb\r\nc". Skipping the first
        // Replace would turn each existing "\r\n" into "\r\r\n".
        iniText.Text = Ini.MaskSecrets(iniOriginal).Replace("\r\n", "\n").Replace("\n", "\r\n");
    }

    private void WireShell(TableLayoutPanel shell)
    {
        // These locals are captured by the closures below, so they keep their values across timer
        // ticks. The MinValue start times make the first eligible tick run at once.
        bool updBusy = false;
        DateTime lastUpd = DateTime.MinValue;
        bool asaBusy = false;
        DateTime lastAsa = DateTime.MinValue;

        // Keeps the button strip row tall enough for its wrapped buttons.
        void FitStrip()
        {
            // A zero client width falls back to the strip's current width, so HeightForWidth never
            // gets 0.
            int w = shell.ClientSize.Width > 0 ? shell.ClientSize.Width : strip.Width;
            int h = Math.Max(UiMetrics.StripMinHeight(Font?.Height ?? 15), strip.HeightForWidth(w));
            // Returning when nothing changed avoids rewriting the row style on every resize.
            if (shell.RowStyles[1].Height == h && strip.Height == h)
            {
                return;
            }
            // The height is clamped to at least 34 only after the no-change test.
            h = Math.Max(h, 34);
            strip.MinimumSize = new Size(0, h);
            strip.Height = h;
            shell.RowStyles[1].SizeType = SizeType.Absolute;
            shell.RowStyles[1].Height = h;
        }

        shell.Resize += (_, _) => FitStrip();

        uiTimer.Tick += async (_, _) =>
        {
            if (watching && host.IsPrimary)
            {
                // The check is skipped while a scheduled restart is running, an earlier update is
                // still awaited, or an update started from this form (guiUpdBusy) runs. Because the
                // handler is async, a tick can fire mid-await, and updBusy stops the overlap.
                if (P.UpdateEnabled && !updBusy && !guiUpdBusy && !sch.InProgress)
                {
                    // The interval has a 10-minute floor, so an UpdateCheckMinutes of 5 still
                    // waits 10 minutes between attempts.
                    if ((DateTime.Now - lastUpd).TotalMinutes >= Math.Max(10, P.UpdateCheckMinutes))
                    {
                        // The timestamp is set before the await, so a failed or slow attempt still
                        // waits a full interval before the next one.
                        lastUpd = DateTime.Now;
                        updBusy = guiUpdBusy = true;
                        try
                        {
                            var a = await new Updater(sup, cfg).Apply("auto", false, true);
                            SafeLog.Write("[update] " + a.Message);
                        }
                        catch (Exception x)
                        {
                            SafeLog.Write("update error: " + SafeLog.Redact(x.Message));
                        }
                        finally
                        {
                            // Both flags are cleared in finally, so an exception cannot leave
                            // later ticks and the update buttons blocked.
                            updBusy = guiUpdBusy = false;
                        }
                    }
                }
                if ((P.AsaApi?.Enabled ?? false) && !asaBusy)
                {
                    // The AsaApi check has its own 15-minute floor and its own busy flag, separate
                    // from the server update.
                    if ((DateTime.Now - lastAsa).TotalMinutes >= Math.Max(15, P.AsaApi.CheckMinutes))
                    {
                        lastAsa = DateTime.Now;
                        asaBusy = true;
                        try
                        {
                            await new AsaApiUpdater(sup).Check(true);
                            // The result is logged from the saved AsaApiState for this server, not
                            // from the return value of Check.
                            SafeLog.Write("[asaapi] " + AsaApiState.Load(P.Id).LastResult);
                        }
                        catch (Exception x)
                        {
                            SafeLog.Write("asaapi check error: " + SafeLog.Redact(x.Message));
                        }
                        finally
                        {
                            asaBusy = false;
                        }
                    }
                }
            }
        };
    }

    private Control BuildSettingsTab()
    {
        FlowLayoutPanel page = new()
        {
            Dock = DockStyle.Fill,
            AutoScroll = true,
            FlowDirection = FlowDirection.TopDown,
            WrapContents = false
        };

        Label lAsa = new()
        {
            AutoSize = true,
            AccessibleName = "AsaApi state"
        };

        // This reads the saved AsaApi state and the installed version each time it is called. The
        // label then shows installed and latest versions, whether the updater is on, and any
        // pending version.
        void RefreshAsa()
        {
            AsaApiState a = AsaApiState.Load(P.Id);
            (string? ai, string src) = new AsaApiUpdater(sup).Installed();
            lAsa.Text = $"AsaApi: installed {ai ?? "?"} ({src}) | latest {a.Latest ?? "not checked"} | {(P.AsaApi?.Enabled ?? false ? "updater ON" + (P.AsaApi.AutoInstall ? ", auto-install at restarts" : "") : "updater OFF")}{(a.PendingVersion != null ? " | pending " + a.PendingVersion : "")}";
        }

        foreach ((string name, Func<Task> act) in new (string, Func<Task>)[]
                 {
                     ("Start now", async () => SafeLog.Write((await sup.Start("manual")).msg)),
                     ("Stop now (with warning)", async () =>
                     {
                         if (!Confirm($"Gracefully stop {P.Name}? Players online get warnings at {P.StopWarnMinutes} min."))
                         {
                             return;
                         }
                         var r = await Scheduler.StopWithWarnings(sup, "manual");
                         SafeLog.Write(r.msg);
                     }),
                     ("Restart now (no warning)", async () =>
                     {
                         if (Confirm($"Restart {P.Name} now (no warning)?"))
                         {
                             SafeLog.Write((await sup.Restart("manual")).msg);
                         }
                     }),
                     ("Restart now (with warning)", async () =>
                     {
                         // The countdown uses the longest warning that ParseWarn yields, or 1
                         // minute when it yields none. For example, if it yields 15, 5 and 1, wm
                         // is 15.
                         int wm = Scheduler.ParseWarn(P.WarnMinutes).DefaultIfEmpty(1).Max();
                         if (Confirm($"Warn players and restart in {wm} min?"))
                         {
                             await sch.Run("manual countdown", DateTime.Now.AddMinutes(wm));
                         }
                     }),
                     ("Settings: Save", () =>
                     {
                         // Ports are applied to the launch arguments first, so Guard.Check and the
                         // save both see the updated arguments.
                         P.ApplyPortsToLaunchArgs();
                         Guard.Check(P);
                         ManagerConfig.SaveMerged(P);
                         SafeLog.Write($"Settings for {P.Id} saved (merged into {ManagerConfig.CfgPath}; other server entries/sections kept from disk).");
                         return Task.CompletedTask;
                     }),
                     ("Test Discord", async () =>
                     {
                         bool ok = await Discord.Post(P, "✅ BradaBex test from " + P.Name);
                         SafeLog.Write("Discord test: " + (ok ? "sent" : "not sent (disabled/failed)"));
                     }),
                     ("Check for server update now", async () =>
                     {
                         UpdateCheck c = await new Updater(sup, cfg).Check();
                         SafeLog.Write($"[update-check] installed {c.Installed ?? "?"}, latest {c.Latest ?? "?"} ({c.LatestSource}), update {(c.UpdateAvailable ? "AVAILABLE" : "no")}, steamcmd {c.SteamCmd ?? "not found"}{(c.Problems.Count > 0 ? "; " + string.Join("; ", c.Problems) : "")}");
                     }),
                     ("Update now via SteamCMD", async () =>
                     {
                         // The same busy checks as "Update AsaApi now"; guiUpdBusy then holds that
                         // button and the timer's automatic update off while this one runs.
                         if (sch.InProgress || guiUpdBusy || sup.Busy)
                         {
                             MessageBox.Show("Another restart/update is in progress - try again later.");
                             return;
                         }
                         // The && short-circuits, so a declined prompt does nothing. The busy
                         // message appears only when the user confirmed and HoldingUpdBusy
                         // returned false.
                         if (Confirm($"Update {P.Name} through SteamCMD now? Players get {P.UpdateWarnMinutes} min warnings.")
                             && !await HoldingUpdBusy(async () => SafeLog.Write("[update] " + (await new Updater(sup, cfg).Apply("manual", false, true)).Message)))
                             MessageBox.Show("Another restart/update is in progress - try again later.");
                     }),
                     ("Backup world now", async () =>
                     {
                         // The backup runs on the thread pool so the UI thread is not blocked. A
                         // null result is logged as skipped.
                         string bk = await Task.Run(() => wbs.Backup(P.Id, "manual"));
                         SafeLog.Write("[world-backup] " + (bk ?? "skipped (disabled)"));
                     }),
                     ("Open backups folder", () =>
                     {
                         Process.Start("explorer.exe", cfg.WorldBackups.StoreDir);
                         return Task.CompletedTask;
                     }),
                     ("Check for AsaApi update now", async () =>
                     {
                         var r = await new AsaApiUpdater(sup).Check(true);
                         SafeLog.Write($"[asaapi-check] installed {r.installed ?? "?"} ({r.detail}), latest {r.rel?.Tag ?? "?"}, downloaded, hash verified: {(r.hashOk ? "yes" : "no")}{(r.problem != null ? "; " + r.problem : "")}");
                         RefreshAsa();
                     }),
                     ("Update AsaApi now", async () =>
                     {
                         if (sch.InProgress || guiUpdBusy || sup.Busy)
                         {
                             MessageBox.Show("Another restart/update is in progress - try again later.");
                             return;
                         }
                         if (!Confirm($"Update AsaApi on {P.Name}? Players get {P.WarnMinutes} min warnings (same busy checks as mod restarts). Plugins and plugin configs are not touched; a backup is made and restored if AsaApi fails to load."))
                         {
                             return;
                         }
                         // The static BusyCheck hook is set before UpdateNow runs, so the updater
                         // can ask a ModUpdateWatcher for a busy reason.
                         AsaApiUpdater.BusyCheck = s0 => new ModUpdateWatcher(s0, cfg).BusyReasonNow();
                         // Setting guiUpdBusy makes the timer's automatic update and "Update now
                         // via SteamCMD" back off until the finally block clears it.
                         guiUpdBusy = true;
                         try
                         {
                             var r = await new AsaApiUpdater(sup).UpdateNow(whenStopped: false, force: false);
                             SafeLog.Write("[asaapi] " + r.msg);
                         }
                         catch (Exception x)
                         {
                             SafeLog.Write("[asaapi] " + SafeLog.Redact(x.Message));
                         }
                         finally
                         {
                             guiUpdBusy = false;
                             // The label is refreshed even after a failure, so it shows any
                             // pending version the attempt recorded.
                             RefreshAsa();
                         }
                     })
                 })
        {
            // The "&" prefix makes the first character of each button text its Alt-key mnemonic.
            Button b = new() { Text = "&" + name, Width = 420 };
            // Each button awaits its own action from the click handler. Only some actions catch
            // their own exceptions.
            b.Click += async (_, _) => await act();
            page.Controls.Add(b);
        }

        page.Controls.Add(lAsa);
        // The label is filled once at build time, so it shows the current state before any button
        // is pressed.
        RefreshAsa();
        return page;
    }
}
