using System.Diagnostics;

namespace BradaBex.Core;

public class Supervisor
{
    public ServerProfile P { get; }
    public bool Busy { get; private set; }
    private readonly Func<string, Task> notify;

    public Supervisor(ServerProfile p, Func<string, Task>? notify = null)
    {
        P = p;
        this.notify = notify ?? (_ => Task.CompletedTask);
    }

    private void Log(string m) => SafeLog.Write($"[{P.Id}] {m}");
    /// <summary>
    /// Notify failures are swallowed after the line is logged, so a broken notify channel can never
    /// abort a start, stop or kill that is already under way.
    /// </summary>
    private async Task Note(string m) { Log(m); try { await notify(m); } catch { /* best-effort */ } }
    /// <summary>Log a line and push it to the configured notify channel.</summary>
    public Task NoteAsync(string m) => Note(m);

    /// <summary>External lifecycle hooks for stop orchestration.
    /// AfterSave(P, reason): called during Stop right after SaveWorld and its settle wait.
    /// BeforeStop(P): called after AfterSave and before DoExit.
    /// Both null -> the graceful stop flow runs without them.</summary>
    public static Func<ServerProfile, Task>? BeforeStop;
    public static Func<ServerProfile, string, Task>? AfterSave;
    /// <summary>Optional override for reading a process's creation time.</summary>
    public static Func<int, DateTime?>? ProcessStartTime;


    /// <summary>Find the actual server process: the owner of this server's RCON port, else of its
    /// game port. A pid that is also live on another server's port is ignored.</summary>
    public int? FindPid()
    {
        var tcp = PortProbe.TcpListenPid(P.RconPort);
        int? pid = tcp ?? PortProbe.UdpPid(P.GamePort);
        // Rejects both "no owner found" (null) and pids of 4 or below. A real server process is
        // never treated as having such a pid.
        if (pid is not > 4) return null;
        if (PortProbe.LivePids(P).Contains(pid.Value)) { Log($"PID {pid} also owns a LIVE port - ignoring."); return null; }
        return pid;
    }

    private static bool Alive(int pid) => ProcTree.Alive(pid);

    /// <summary>PIDs that are really one of our servers RIGHT NOW, keyed on our own launch
    /// records. Unlike FindPid this never looks at ports, so a stuck startup - alive but not
    /// listening yet - is still found.</summary>
    public List<int> TrackedPids(ServerState? st = null, bool save = true)
    {
        st ??= ServerState.Load(P.Id);
        var snap = ProcTree.Snapshot();
        var pids = new List<int>();
        var changed = false;
        // The list is copied, so the folded legacy record only reaches st.Launches if something
        // changed and is saved. The records themselves are shared, so a ChildPid adopted below
        // also updates the records in st.
        var launches = st.Launches.ToList();
        // Legacy single-launch state: fold the recorded pid into the list once.
        if (st.Pid is int sp && st.StartedAt is DateTime sAt && !launches.Any(r => r.Pid == sp))
            launches.Add(new LaunchRec { Pid = sp, ChildPid = st.ChildPid, At = sAt, Vanilla = st.LaunchedVanilla });
        foreach (var rec in launches)
        {
            var cands = new List<int> { rec.Pid };
            if (rec.ChildPid is int ccp) cands.Add(ccp);
            // The wrapper spawns the server as its child; if we never recorded it, adopt a child
            // that is the server exe.
            foreach (var c in ProcTree.ChildrenOf(rec.Pid, snap))
                if (ProcTree.IsServerExe(c.Exe, P) && !cands.Contains(c.Pid))
                {
                    cands.Add(c.Pid);
                    // Only a child that was never recorded is adopted. An existing ChildPid is
                    // never overwritten, and the legacy single-launch fields follow only when they
                    // describe this same launch.
                    if (rec.ChildPid == null) { rec.ChildPid = c.Pid; changed = true;
                        if (st.Pid == rec.Pid) st.ChildPid = c.Pid; }
                }
            foreach (var c in cands)
                if (!pids.Contains(c) && IsOurs(c, rec.At, snap)) pids.Add(c);
        }
        // Persists at most MaxLaunches records (10 by default), keeping the newest. With
        // save=false the adopted child stays only in memory for this call.
        if (changed && save) { st.Launches = launches.TakeLast(MaxLaunches).ToList(); st.Save(P.Id); }
        return pids;
    }

    private bool IsOurs(int pid, DateTime launchedAt, List<ProcTree.Entry> snap)
    {
        if (pid <= 4 || !Alive(pid)) return false;
        // A process we can SEE has a name, and it must be this server's exe.
        var name = ProcTree.NameOf(pid, snap);
        // An unnamed process (not in the snapshot) is not rejected here. It must still pass the
        // start-time check below.
        if (name != null && !ProcTree.IsServerExe(name, P)) return false;
        var st = ProcTree.StartTimeOf(pid);
        if (st == null) return false;
        // Worked example with PidMatchSec=180: a launch recorded at 12:00:00 accepts a process
        // created between 11:57:00 and 12:03:00. A reused pid from a later boot falls outside this
        // window.
        return Math.Abs((st.Value - launchedAt).TotalSeconds) <= PidMatchSec;
    }

    /// <summary>Every live port owner that belongs elsewhere: pids live on other ports plus the
    /// owners of the other configured servers' RCON and game ports.</summary>
    public HashSet<int> ForeignPids()
    {
        var foreign = PortProbe.LivePids(P);
        try
        {
            var cfg = ManagerConfig.Load();
            foreach (var o in cfg.Servers.Where(o => !o.Id.Equals(P.Id, StringComparison.OrdinalIgnoreCase)))
            {
                foreach (var pp in new[]
                {
                    PortProbe.TcpListenPid(o.RconPort),
                    PortProbe.UdpPid(o.GamePort),
                })
                    if (pp is > 4) foreign.Add(pp.Value);
            }
        }
        catch { /* config unreadable -> only the live pids considered foreign */ }
        return foreign;
    }

    public async Task<string> Rcon(string cmd, int timeoutMs = 8000)
    {
        Guard.Check(P);
        return await BradaBex.Core.Rcon.Exec(P.RconHost, P.RconPort, Ini.RconPassword(P), cmd, timeoutMs);
    }

    public async Task<StatusInfo> Status(bool queryPlayers = true)
    {
        Guard.Check(P);
        var st = ServerState.Load(P.Id);
        var si = new StatusInfo
        {
            Id = P.Id, WantRunning = st.WantRunning, AutoRestart = P.AutoRestart,
        };
        si.RconListening = PortProbe.TcpListenPid(P.RconPort) != null;
        si.Pid = FindPid();
        if (si.Pid is null)
        {
            // A stuck startup hangs off the wrapper but never listens - still one of ours.
            var tracked = TrackedPids(st);
            if (tracked.Count > 0)
                // Prefer the recorded server child when it is among them.
                si.Pid = tracked.Contains(st.ChildPid ?? -1) ? st.ChildPid : tracked.Last();
        }
        si.Vanilla = st.LaunchedVanilla;
        if (si.Pid is int xp && IsExternal(xp, st)) si.ExternalStart = true;
        if (si.Pid is int pidv)
        {
            try
            {
                using var pr = Process.GetProcessById(pidv);
                si.RamMB = Math.Round(pr.WorkingSet64 / 1048576.0);
                si.UptimeMin = Math.Round((DateTime.Now - pr.StartTime).TotalMinutes, 1);
                si.CpuPct = Cpu.Sample(pidv, pr.TotalProcessorTime);
            }
            catch { /* gone */ }
        }
        if (si.RconListening && queryPlayers)
        {
            try
            {
                var x = await Rcon("ListPlayers", 5000);
                si.RconOk = true; si.Players = BradaBex.Core.Rcon.ParsePlayers(x).Count;
            }
            catch (Exception ex)
            {
                si.Message = "RCON: " + SafeLog.Redact(ex.Message);
                si.RconAuthFailed = ex.Message.Contains("auth failed");
            }
        }
        // Within StartupGraceSec of the recorded start, a missing process reads as Loading rather
        // than Crashed.
        var grace = st.StartedAt != null && (DateTime.Now - st.StartedAt.Value).TotalSeconds < P.StartupGraceSec;
        DateTime? startedAt = si.Pid is int gpid ? LiveProcessStart(gpid) : null;
        // The live creation time is compared with the recorded start; a pid the OS has reused
        // for another boot shows up as a mismatch.
        var mismatch = st.StartedAt == null || (startedAt != null && Math.Abs((startedAt.Value - st.StartedAt.Value).TotalSeconds) > PidMatchSec);
        DateTime? started = null;
        if (si.Pid is not null)
        {
            if (startedAt != null && st.StartedAt != null && !mismatch)
                started = startedAt.Value > st.StartedAt.Value ? startedAt.Value : st.StartedAt.Value;
            else started = startedAt ?? st.StartedAt;
        }
        // Advertising for join means THIS process - and only since this boot started.
        var joinableNow = si.Pid is int && started is not null && Joinable.HasAdvertisingSince(P, started);
        // Cache: once learned for this process (or this boot), keep it.
        bool cacheValid = st.JoinableAt != null && si.Pid is int cp
            && (st.JoinableForPid == cp || (st.JoinableForPid == null && st.JoinableForStart == st.StartedAt && !mismatch));
        // The cached readiness belongs to a pid. With no pid, or a different one, the cache is
        // dropped, both on disk and in this call's copy.
        if (si.Pid is not int cp2 || (st.JoinableForPid is int jfp && jfp != cp2))
        {
            if (st.JoinableAt != null || st.JoinableForStart != null || st.JoinableForPid != null)
            {
                // A fresh load is used so that only the three cache fields are cleared, leaving
                // any other fields that were saved since st was read.
                var sClear = ServerState.Load(P.Id);
                sClear.JoinableAt = null; sClear.JoinableForStart = null; sClear.JoinableForPid = null; sClear.Save(P.Id);
                st.JoinableAt = null; st.JoinableForStart = null; st.JoinableForPid = null;
            }
            cacheValid = false;
        }
        var rconJoin = si.Pid is not null && (si.RconOk || si.RconAuthFailed);
        si.Joinable = joinableNow || rconJoin || cacheValid;
        si.JoinableSource = si.Joinable
            ? (joinableNow ? "log" : rconJoin ? "rcon" : cacheValid ? "cache" : null)
            : null;
        // This is written only when readiness was observed now and the stored cache doesn't
        // already describe this pid and this boot. That keeps Status from saving on every call.
        if (si.Joinable && (joinableNow || rconJoin) && si.Pid is int jp
            && !(st.JoinableForPid == jp && st.JoinableAt != null && (st.StartedAt == null || st.JoinableForStart == st.StartedAt)))
        {
            // Durable first so the timestamp survives either way; kept in st too for the rest
            // of this call.
            var su = ServerState.Load(P.Id);
            su.JoinableAt = Now();
            su.JoinableForStart = st.StartedAt; su.JoinableForPid = jp; su.Save(P.Id);
            st.JoinableAt = su.JoinableAt; st.JoinableForStart = su.JoinableForStart; st.JoinableForPid = jp;
        }
        // The order matters: an operation in progress with WantRunning off reads as Stopping
        // before anything else. Then joinability decides Running. A live pid the manager doesn't
        // want is External.
        if (Busy && !st.WantRunning && (si.Pid is not null || si.RconListening)) si.State = SrvState.Stopping;
        else if (si.Joinable && si.Pid is not null) si.State = SrvState.Running;
        else if (si.Pid is not null) si.State = st.WantRunning ? (si.RconListening ? SrvState.Loading : SrvState.Starting) : SrvState.External;
        else si.State = st.WantRunning ? (grace ? SrvState.Loading : SrvState.Crashed) : SrvState.Stopped;
        // Not listening on RCON with a live pid is the stuck-startup branch. StartingMin counts
        // from the recorded start, not from the process creation time.
        if (!si.RconListening && si.Pid is not null && st.StartedAt is DateTime sa2)
        {
            si.StartingMin = Math.Round((Now() - sa2).TotalMinutes, 1);
            // Loud + reportable - never silent, and never killed automatically. StuckStartupMin=0
            // disables this.
            if (st.WantRunning && P.StuckStartupMin > 0 && si.StartingMin >= P.StuckStartupMin)
            {
                si.StartupStuck = true;
                si.Message = $"STUCK AT STARTUP: PID {si.Pid} alive {si.StartingMin:0} min, game port {P.GamePort}/RCON {P.RconPort} not listening" + (st.LaunchedVanilla ? " (vanilla)" : " (AsaApi)");
            }
            else if (si.Message.Length == 0) si.Message = $"starting {si.StartingMin:0} min" + (st.LaunchedVanilla ? " (vanilla, no plugins)" : "");
        }
        // Alive and listening on RCON, but not yet advertising for join.
        else if (si.State == SrvState.Loading && st.StartedAt is DateTime sa3)
        {
            si.StartingMin = Math.Round((Now() - sa3).TotalMinutes, 1);
            if (si.Message.Length == 0) si.Message = $"loading {si.StartingMin:0} min (not yet advertising for join)" + (st.LaunchedVanilla ? " (vanilla, no plugins)" : "");
        }
        if (si.Message.Length == 0 && st.LaunchedVanilla && si.Pid is not null) si.Message = "VANILLA (no AsaApi/plugins)";
        if (si.ExternalStart && si.Message.Length == 0) si.Message = ExternalMessage(si.Pid!.Value);
        return si;
    }

    private static DateTime? LiveProcessStart(int pid)
    {
        // The hook, when set, fully replaces the OS lookup, including returning null.
        if (ProcessStartTime is { } hook) return hook(pid);
        try { using var pr = Process.GetProcessById(pid); return pr.StartTime; } catch { }
        return ProcTree.StartTimeOf(pid);
    }

    /// <summary>The server is alive but not one of our recorded launches, and the OS will not
    /// even give its start time - it was started outside this manager.</summary>
    public bool IsExternal(int pid, ServerState st)
    {
        if (pid <= 4) return false;
        if (st.Pid == pid || st.ChildPid == pid || st.Launches.Any(r => r.Pid == pid || r.ChildPid == pid)) return false;
        // Only a pid absent from every launch record counts. It must also be alive with an
        // unreadable start time.
        return ProcTree.StartTimeOf(pid) == null && ProcTree.Alive(pid);
    }

    public string ExternalMessage(int pid)
    {
        var hasLog = false;
        try { hasLog = File.Exists(Path.Combine(P.Win64Dir, "logs", $"ArkApi_{pid}.log")); } catch { /* bad path -> treat as absent */ }
        return $"server started outside BradaBex (possibly ArkASM) - plugins may not be loaded (PID {pid} not readable, "
            + (hasLog ? "AsaApi log for this PID found)" : "no AsaApi log for this PID)");
    }

    public async Task<(bool ok, string msg)> Start(string reason = "manual")
    {
        Guard.Check(P);
        if (Busy) return (false, "Another operation is in progress");
        var existing = FindPid();
        // FindPid only sees port owners. The TrackedPids check below covers a launch that is alive
        // but not yet listening.
        if (existing != null) return (false, $"Already running (PID {existing}). Not starting a second copy.");
        // A previous launch's process can still be ALIVE when nothing is listening on its
        // ports - a wedged startup. Starting anyway births a second server fighting over the
        // same map files.
        var stragglers = TrackedPids();
        if (stragglers.Count > 0)
            return (false, $"A previous launch is still alive (PID {string.Join(",", stragglers)}) but not listening on game port {P.GamePort}/RCON {P.RconPort} - stuck at startup? Not starting a second copy. Use Kill first.");
        var exe = P.LaunchExe;
        if (!File.Exists(exe)) return (false, "Exe not found: " + exe + (P.LaunchVanilla ? " (LaunchVanilla=true; set VanillaExePath)" : " (set ExePath in settings)"));
        // Never try to start a server with placeholder launch args.
        if ((P.LaunchArgs ?? "").Contains("TODO")) return (false, "Launch args still contain TODO - copy them from ArkASM first.");
        Busy = true;
        try
        {
            var hide = WindowMin.Enabled(P, true);
            var psi = new ProcessStartInfo(exe, P.LaunchArgs)
            {
                WorkingDirectory = Path.GetDirectoryName(exe)!,
                UseShellExecute = false,
                WindowStyle = hide ? ProcessWindowStyle.Minimized : ProcessWindowStyle.Normal,
            };
            using var pr = ServerLauncher.Launch(psi);
            // Falls back to the local clock if the process is null or its StartTime can't be read.
            var startedAt = DateTime.Now;
            try { if (pr != null) startedAt = pr.StartTime; } catch { }
            var st = ServerState.Load(P.Id);
            st.WantRunning = true; // only an explicit start arms the watchdog
            st.Pid = pr?.Id; st.ChildPid = null; st.StartedAt = startedAt; st.LastAction = $"start:{reason}"; st.LaunchedVanilla = P.LaunchVanilla;
            // A new start gets a fresh stuck-startup report.
            st.StuckReportedFor = null; st.StuckLastAlert = null;
            st.JoinableAt = null; st.JoinableForStart = null; st.JoinableForPid = null; // new start - reset readiness cache
            try { Joinable.Reset(Joinable.LogPath(P)); } catch { }
            if (pr != null)
            {
                // Records whose wrapper and child are both dead are pruned before the new launch
                // is appended. The list is then capped at MaxLaunches.
                st.Launches.RemoveAll(r => !Alive(r.Pid) && !(r.ChildPid is int cp2 && Alive(cp2)));
                st.Launches.Add(new LaunchRec { Pid = pr.Id, At = startedAt, Vanilla = P.LaunchVanilla });
                st.Launches = st.Launches.TakeLast(MaxLaunches).ToList();
            }
            st.Save(P.Id);
            if (P.LaunchVanilla)
                Log($"VANILLA launch: {Path.GetFileName(exe)} directly - AsaApi and ALL plugins are NOT loaded. Set LaunchVanilla=false once AsaApi supports this ARK build.");
            else if (pr != null && Path.GetFileNameWithoutExtension(exe).Equals("AsaApiLoader", StringComparison.OrdinalIgnoreCase))
            {
                // The loader spawns the real server as its child a moment later - wait a bounded
                // time for it and record it as ChildPid.
                for (var i = 0; i < ChildWaitSteps && st.ChildPid == null; i++)
                {
                    await Task.Delay(500);
                    var ch = ProcTree.ChildrenOf(pr.Id)
                        .FirstOrDefault(e => ProcTree.IsServerExe(e.Exe, P));
                    if (ch != null) st.ChildPid = ch.Pid;
                }
                if (st.ChildPid != null)
                {
                    // The child pid is written into a fresh load, so state saved by others since
                    // st.Save is kept. Only the matching launch record gets the ChildPid.
                    var st2 = ServerState.Load(P.Id);
                    st2.ChildPid = st.ChildPid;
                    var lrec = st2.Launches.LastOrDefault(r => r.Pid == pr.Id);
                    if (lrec != null) lrec.ChildPid = st.ChildPid;
                    st2.Save(P.Id);
                }
            }
            // Priority goes to the real server process: the loader's child, or the launched exe
            // itself for vanilla. When a loader child wasn't found, nothing is changed.
            int? prioPid = st.ChildPid ?? (P.LaunchVanilla ? pr?.Id : null);
            if (prioPid != null)
            {
                var prio = ProcPriority.Apply(P, prioPid, "after launch: " + reason, true);
                if (prio.StartsWith("error")) Log("priority after launch: " + prio);
            }
            if (hide && pr != null)
            {
                var launchPid = pr.Id;
                try
                {
                    // The lambda is re-evaluated by AfterLaunch, so a child recorded on disk after
                    // this point is still picked up.
                    var wres = await WindowMin.AfterLaunch(() => new[] { launchPid, st.ChildPid ?? 0, ServerState.Load(P.Id).ChildPid ?? 0 });
                    if (wres != "unsupported") Log("window: " + wres);
                }
                catch (Exception wex) { Log("window minimize: " + SafeLog.Redact(wex.Message)); }
            }
            await Note($"▶️ {P.Name} starting ({reason}){(P.LaunchVanilla ? " - VANILLA, no plugins" : "")}.");
            return (true, $"Launched PID {pr?.Id}{(st.ChildPid is int cpx ? $" (server PID {cpx})" : "")}{(P.LaunchVanilla ? " VANILLA (no AsaApi/plugins)" : "")}. Status stays Starting/Loading until the server is advertising for join (RCON {P.RconPort} answering is the fallback).");
        }
        catch (Exception ex) { return (false, "Start failed: " + SafeLog.Redact(ex.Message)); }
        finally { Busy = false; }
    }

    public async Task<(bool ok, string msg)> Stop(string reason = "manual", bool allowKill = true)
    {
        Guard.Check(P);
        if (Busy) return (false, "Another operation is in progress");
        Busy = true;
        try
        {
            var st = ServerState.Load(P.Id);
            // WantRunning is saved before any RCON or kill step, so a watch tick during the slow
            // stop sees the server as unwanted rather than crashed.
            st.WantRunning = false; // disarm the watchdog FIRST
            st.LastAction = "stop:" + reason; st.Save(P.Id);

            var pid = FindPid();
            // A stuck startup hangs off the wrapper but never listens - still one of ours.
            if (pid is null)
            {
                // A not-yet-listening process can't be stopped gracefully. The method returns
                // failure but leaves WantRunning off.
                var tracked = TrackedPids(st);
                if (tracked.Count > 0)
                {
                    Log($"Stop: PID {string.Join(",", tracked)} alive but not listening - graceful stop needs RCON.");
                    return (false, $"Not listening yet (PID {string.Join(",", tracked)} alive, stuck at startup?). A graceful stop needs RCON - use Kill. Watchdog auto-restart is now off for this server (WantRunning=false).");
                }
                st.Pid = null; st.ChildPid = null; st.Save(P.Id);
                return (true, "Already stopped.");
            }

            Log($"Stopping PID {pid} ({reason}): SaveWorld");
            try { Log("SaveWorld -> " + (await Rcon("SaveWorld", 30000)).Trim()); }
            catch (Exception ex) { Log("SaveWorld failed: " + SafeLog.Redact(ex.Message)); }

            // The SaveWorld settle wait runs even when SaveWorld failed.
            await Task.Delay(TimeSpan.FromSeconds(P.SaveWaitSec));

            if (AfterSave is { } afterSave)
                try { await afterSave(P, reason); }
                catch (Exception ex) { Log("Pre-stop world backup failed: " + SafeLog.Redact(ex.Message)); }

            if (BeforeStop is { } beforeStop)
                try { await beforeStop(P); }
                catch (Exception ex) { Log("Pre-stop player backup failed: " + SafeLog.Redact(ex.Message)); }

            try { Log("DoExit -> " + (await Rcon("DoExit", 15000)).Trim()); }
            catch (Exception ex) { Log("DoExit: " + SafeLog.Redact(ex.Message)); }

            // Polls once a second for up to StopTimeoutSec. The kill below happens only if the
            // process outlives this window.
            var until = DateTime.Now.AddSeconds(P.StopTimeoutSec);
            while (DateTime.Now < until && Alive(pid.Value)) await Task.Delay(1000);
            if (Alive(pid.Value))
            {
                if (!allowKill) return (false, $"PID {pid} still alive after {P.StopTimeoutSec}s (kill not allowed).");
                // This is the same guard as FindPid, checked again because port ownership may have
                // changed during the stop.
                if (PortProbe.LivePids(P).Contains(pid.Value))
                    return (false, $"REFUSED to kill PID {pid}: owns a live port.");
                Log($"PID {pid} did not exit after {P.StopTimeoutSec}s - killing by PID.");
                try
                {
                    using var pw = Process.GetProcessById(pid.Value);
                    pw.Kill();
                    pw.WaitForExit(30000);
                }
                catch (Exception ex) { return (false, $"Kill failed: {ex.Message}"); }
                await Note($"⚠️ {P.Name} had to be force-killed after DoExit timeout.");
            }

            // Reloaded so hooks or Status writes during the stop are kept. Only launch records
            // with no live process are removed.
            st = ServerState.Load(P.Id);
            st.Pid = null; st.ChildPid = null; st.StartedAt = null; st.JoinableAt = null; st.JoinableForStart = null; st.JoinableForPid = null;
            st.Launches.RemoveAll(r => !Alive(r.Pid) && !(r.ChildPid is int cp3 && Alive(cp3)));
            st.Save(P.Id);
            await Note($"⏹️ {P.Name} stopped ({reason}).");
            return (true, "Stopped.");
        }
        finally { Busy = false; }
    }

    /// <summary>The emergency brake: kill the server's processes, no SaveWorld, no graceful exit.
    /// WantRunning is cleared FIRST so the watchdog can never restart what was just killed.
    /// A pid that owns another server's port is never killed.</summary>
    public async Task<(bool ok, string msg)> Kill(string reason = "manual")
    {
        Guard.Check(P);
        var st = ServerState.Load(P.Id);
        // NextRestartAt is cleared too, so a restart already scheduled in back-off can't fire
        // after the kill.
        st.WantRunning = false; st.NextRestartAt = null; // watchdog off BEFORE the kill
        st.LastAction = "kill:" + reason; st.Save(P.Id);

        var pids = new List<int>();
        if (FindPid() is int fp) pids.Add(fp);
        foreach (var t in TrackedPids(st)) if (!pids.Contains(t)) pids.Add(t);
        if (pids.Count == 0)
        {
            st.Pid = null; st.ChildPid = null; st.StartedAt = null; st.JoinableAt = null; st.JoinableForStart = null; st.JoinableForPid = null; st.Launches.Clear(); st.Save(P.Id);
            return (true, "Nothing to kill (no process found on its ports or from its own launches). WantRunning=false.");
        }
        var foreign = ForeignPids();
        var killed = new List<int>();
        var errs = new List<string>();
        // The bool key sorts true first in descending order, so recorded server children are
        // killed before their wrappers.
        foreach (var pid in pids.OrderByDescending(x => x == st.ChildPid || st.Launches.Any(r => r.ChildPid == x)))
        {
            if (foreign.Contains(pid)) { errs.Add($"REFUSED PID {pid}: owns another server's port"); continue; }
            try
            {
                using var pr = Process.GetProcessById(pid);
                pr.Kill();
                pr.WaitForExit(30000);
                killed.Add(pid);
                Log($"Killed PID {pid} ({reason}).");
            }
            catch (Exception) when (!Alive(pid)) { killed.Add(pid); }
            catch (Exception ex) { errs.Add($"PID {pid}: {SafeLog.Redact(ex.Message)}"); }
        }
        // Re-read before writing the final state.
        st = ServerState.Load(P.Id);
        st.WantRunning = false;
        st.Launches.RemoveAll(r => !Alive(r.Pid) && !(r.ChildPid is int cp5 && Alive(cp5)));
        // The current launch fields are cleared only when both the wrapper and its child are dead.
        if (st.Pid is int kp && !Alive(kp) &&
            (!(st.ChildPid is int kc) || !Alive(kc)))
        { st.Pid = null; st.ChildPid = null; st.StartedAt = null; st.JoinableAt = null; st.JoinableForStart = null; st.JoinableForPid = null; }
        st.Save(P.Id);
        var msg = (killed.Count > 0 ? "Killed PID " + string.Join(",", killed) : "Killed nothing")
            + (errs.Count > 0 ? "; " + string.Join("; ", errs) : "")
            + ". No world save was made.";
        await Note($"🔪 {P.Name} killed ({reason}): {msg}");
        // Success means no pid was refused or failed. "Killed nothing" with no errors is still
        // success.
        return (errs.Count == 0, msg);
    }

    /// <summary>Called between the old server's confirmed exit and its relaunch. Returns the
    /// backup path for the verify-and-rollback that follows the next startup.</summary>
    public static Func<Supervisor, string, Task<string?>> BetweenStopAndStart = AsaApiUpdater.OnRestartGap;
    public static int RestartGapMs = 5000;
    public static int ChildWaitSteps = 16; // bounded wait for the loader's server child
    public static Func<DateTime> Now = () => DateTime.Now;

    /// <summary>Process creation must match the recorded start time within this - anything
    /// looser admits reused PIDs.</summary>
    public static int PidMatchSec = 180;
    public static int MaxLaunches = 10;

    public async Task<(bool ok, string msg)> Restart(string reason = "manual")
    {
        var (ok, msg) = await Stop(reason, allowKill: true);
        if (!ok) return (false, msg);
        // Waits RestartGapMs (5000 ms by default) between the confirmed stop and the gap hook or
        // the relaunch.
        await Task.Delay(RestartGapMs);
        string? asaBak = null;
        if (BetweenStopAndStart is { } gap)
            try { asaBak = await gap(this, reason); }
            catch (Exception ex) { Log("restart-gap hook failed: " + SafeLog.Redact(ex.Message)); }
        // Taken before Start, so verification only considers output from the new launch onward.
        var since = DateTime.Now;
        var res = await Start(reason);
        if (asaBak is not null)
        {
            // The rollback and the second start happen only when the gap hook returned a backup
            // path. Without one, a failed start is returned as is.
            if (!res.ok)
            {
                try
                {
                    var u0 = new AsaApiUpdater(this);
                    await u0.RestoreBackup(asaBak);
                    Log("AsaApi rolled back (start failed)");
                    res = await Start(reason + " (after AsaApi rollback)");
                }
                catch (Exception ex) { Log("AsaApi rollback failed: " + SafeLog.Redact(ex.Message)); }
            }
            else
            {
                var u = new AsaApiUpdater(this);
                // Fire-and-forget. Restart returns at once, and verify errors only reach the log.
                _ = Task.Run(async () => // off the restart path
                {
                    try { var (_, vmsg) = await u.VerifyOrRollback(asaBak, since); Log("AsaApi post-update: " + vmsg); }
                    catch (Exception ex) { Log("AsaApi verify error: " + SafeLog.Redact(ex.Message)); }
                });
            }
        }
        return res;
    }

    /// <summary>Comma-separated RestartBackoffSec, e.g. "30,120,300" - last value repeats.
    /// An empty/invalid string means no delay.</summary>
    public static int[] ParseBackoff(string? s)
    {
        // Worked example: "30, x,-5,120" gives [30,120]. Non-numbers and negatives are dropped,
        // and 0 is kept.
        var parts = (s ?? "").Split(',')
            .Select(x => int.TryParse(x.Trim(), out var v) ? v : -1)
            .Where(v => v >= 0).ToArray();
        // Always returns at least one element, which BackoffFor depends on.
        return parts.Length == 0 ? new[] { 0 } : parts;
    }

    public static int BackoffFor(string? s, int attempt)
    {
        var arr = ParseBackoff(s);
        // Worked example with "30,120,300": attempt 1 gives 30, attempt 2 gives 120, attempt 5
        // gives 300. Attempt 0 or below gives 30.
        return arr[Math.Clamp(attempt - 1, 0, arr.Length - 1)];
    }

    /// <summary>One watch-loop cycle - call this from a timer/service (~30s).</summary>
    public async Task<string?> WatchTick()
    {
        // Skips the whole tick while Start or Stop runs, so the watchdog never acts mid-operation.
        if (Busy) return null;
        var now = Now();

        // A restart that was scheduled into the back-off window fires here.
        var st = ServerState.Load(P.Id);
        if (st.NextRestartAt is DateTime nr)
        {
            // A pending restart is discarded once the server is no longer wanted, for example
            // after a Stop or Kill during back-off.
            if (!st.WantRunning) { st.NextRestartAt = null; st.Save(P.Id); return null; }
            if (now < nr) return "backoff";
            st.NextRestartAt = null; st.Save(P.Id);
            // The schedule is cleared before this check, so an already-running server cancels the
            // restart for good.
            if (FindPid() != null) { Log("Pending restart skipped: server is already up."); return null; }
            var q = await Start("watchdog auto-restart");
            Log(q.msg);
            if (!q.ok) await Note($"⚠️ {P.Name} auto-restart failed: {q.msg}");
            return "restarted";
        }

        // Keep the process priority at what the operator configured.
        var si0 = await Status(queryPlayers: P.RconFailMax > 0);
        if (si0.Pid is int ppid && si0.State is SrvState.Running or SrvState.Starting or SrvState.Loading)
        {
            try { ProcPriority.Apply(P, ppid, "watch drift", true); }
            catch (Exception ex) { Log("priority check: " + SafeLog.Redact(ex.Message)); }
        }
        // Shortly after a start, keep minimizing the server's windows.
        if (st.StartedAt is DateTime sat && (now - sat).TotalMinutes < WindowMin.WatchWindowMin
                && WindowMin.Supported())
        {
            try
            {
                if (WindowMin.Enabled(P, true))
                    {
                        var pass = WindowMin.Pass(new[] { si0.Pid ?? 0, st.Pid ?? 0, st.ChildPid ?? 0 }, false);
                        if (pass.minimized > 0) Log($"window: watcher minimized {pass.minimized} server window(s)");
                    }
            }
            catch (Exception ex) { Log("window minimize: " + SafeLog.Redact(ex.Message)); }
        }

        // External start: warn once per pid, keep watching, never restart it because of this.
        if (si0.ExternalStart && si0.Pid is int expid && st.ExternalWarnedPid != expid)
        {
            Log("WARNING " + ExternalMessage(expid) + ". Watching only; nothing is restarted because of this.");
            var fresh = ServerState.Load(P.Id); fresh.ExternalWarnedPid = expid; fresh.Save(P.Id);
            st.ExternalWarnedPid = expid; // keep this tick's reasoning consistent too
        }

        var grace = st.StartedAt != null && (now - st.StartedAt.Value).TotalSeconds < P.StartupGraceSec;
        // Hang detection skips the startup grace period and servers not wanted running.
        if (si0.State == SrvState.Running && st.WantRunning && P.RconFailMax > 0 && !grace)
        {
            // An answering RCON (even with failed auth) proves the process is alive.
            if (si0.RconOk || si0.RconAuthFailed)
            {
                if (st.RconFails != 0) { st.RconFails = 0; st.Save(P.Id); }
                if (si0.RconAuthFailed) Log("RCON auth failed - not counted as hung (check ServerAdminPassword).");
                return null;
            }
            // Each silent tick is saved, so the count survives restarts of the manager. Worked
            // example: with RconFailMax=3, the third consecutive silent tick acts.
            st.RconFails++; st.Save(P.Id);
            Log($"RCON not answering ({st.RconFails}/{P.RconFailMax}): {si0.Message}");
            if (st.RconFails < P.RconFailMax) return "rcon-fail";
            // The counter is reset before acting, so the next hang starts counting from zero.
            st.RconFails = 0; st.Save(P.Id);
            if (!P.AutoRestart)
            {
                // Auto-restart OFF = hands off a hung server.
                await Note($"🧊 {P.Name} looks hung (RCON silent for {P.RconFailMax} checks). Auto-restart OFF - not touching it.");
                return "hung";
            }
            await Note($"🧊 {P.Name} looks hung (RCON silent for {P.RconFailMax} checks) - killing verified PID {si0.Pid} for restart.");
            // A pid that owns a live port is never killed. In that case the tick ends as "hung"
            // without crash handling.
            if (si0.Pid is int hp && !PortProbe.LivePids(P).Contains(hp))
            {
                try { using var pr = Process.GetProcessById(hp); pr.Kill(); pr.WaitForExit(30000); }
                catch (Exception ex) { Log("Kill failed: " + ex.Message); return "hung"; }
            }
            else { Log("No safe PID to kill."); return "hung"; }
            // Reloaded after the kill. Control continues into the crash handling below, counting
            // as a crash with back-off.
            st = ServerState.Load(P.Id);
            // fall through to crash handling below
        }
        else if (si0.State == SrvState.Starting && si0.StartupStuck)
        {
            return await ReportStuck(si0, st, now);
        }
        else if (si0.State != SrvState.Crashed)
        {
            // RconFails is reset whenever the server isn't Running, so old failures never combine
            // with a later boot.
            if (st.RconFails != 0 && si0.State != SrvState.Running) { st.RconFails = 0; st.Save(P.Id); }
            return null; // external/stopped/handling - leave it alone
        }

        // Down unexpectedly.
        st.Crashes = st.Crashes.Where(c => (now - c).TotalMinutes < P.CrashLoopWindowMin).ToList();
        st.Crashes.Add(now);
        st.Pid = null; st.StartedAt = null; st.JoinableAt = null; st.JoinableForStart = null; st.JoinableForPid = null;
        CaptureCrash();
        if (!P.AutoRestart) { st.WantRunning = false; st.Save(P.Id); await Note($"💥 {P.Name} is down unexpectedly (auto-restart OFF)."); return "crash"; }
        // The check is strictly greater than. Worked example with CrashLoopMax=3: the fourth crash
        // in the window halts auto-restart.
        if (st.Crashes.Count > P.CrashLoopMax)
        {
            st.WantRunning = false; st.Save(P.Id);
            await Note($"🛑 {P.Name} went down {st.Crashes.Count}x in {P.CrashLoopWindowMin} min - auto-restart halted (max {P.CrashLoopMax}).");
            return "crashloop";
        }
        // The crash count within the window selects the back-off step, so the first crash uses the
        // first value.
        var wait = BackoffFor(P.RestartBackoffSec, st.Crashes.Count);
        if (wait > 0)
        {
            // Schedule and return: the next watch tick fires the restart when NextRestartAt arrives.
            st.NextRestartAt = now.AddSeconds(wait); st.Save(P.Id);
            await Note($"💥 {P.Name} is down - restart attempt {st.Crashes.Count}/{P.CrashLoopMax} in {wait}s.");
            return "backoff";
        }
        // With zero back-off the crash record is saved and the restart happens in this same tick.
        st.Save(P.Id);
        await Note($"💥 {P.Name} is down - auto-restarting ({st.Crashes.Count}/{P.CrashLoopMax}).");
        var r = await Start("crash auto-restart"); Log(r.msg);
        return "restarted";
    }

    // A stuck startup is reported once per launch, then as an hourly reminder.
    public static int StuckRemindMin = 60;

    private async Task<string?> ReportStuck(StatusInfo si0, ServerState st, DateTime now)
    {
        // Worked example with StuckRemindMin=60: one alert per launch at first, then at most one
        // per hour while StartedAt is unchanged.
        if (st.StuckReportedFor == st.StartedAt
            && st.StuckLastAlert is DateTime sl && (now - sl).TotalMinutes < StuckRemindMin)
            return "stuck";
        // Re-read before writing: a concurrent Status() persists cache fields, and
        // saving the stale `st` would erase them.
        st = ServerState.Load(P.Id);
        st.StuckReportedFor = st.StartedAt;
        st.StuckLastAlert = now;
        st.Save(P.Id);
        var diag = StartupDiag.Explain(P, st.StartedAt, st.LaunchedVanilla);
        Log($"WARNING stuck at startup: PID {si0.Pid} alive {si0.StartingMin:0} min, game port {P.GamePort} / RCON {P.RconPort} not listening. {diag} NOT killing it (stuck startups are never auto-killed).");
        await Note($"⏳ {P.Name} is stuck at startup ({si0.StartingMin:0} min, no game port/RCON). {diag} Not touching it - use Kill (and LaunchVanilla=true if AsaApi lags the ARK update).");
        return "stuck";
    }

    private void CaptureCrash()
    {
        // Keep the last logs and the newest crash dump folder for investigation.
        try
        {
            var dest = Path.Combine(ManagerConfig.BaseDir, "crashes", $"{P.Id}-{DateTime.Now:yyyyMMdd-HHmmss}");
            Directory.CreateDirectory(dest);
            var logs = Path.Combine(P.Root, "ShooterGame", "Saved", "Logs");
            if (Directory.Exists(logs))
            {
                // Copies the two most recently written logs and every file of the newest crash
                // folder. Existing files in dest are overwritten.
                foreach (var f in Directory.GetFiles(logs, "*.log").OrderByDescending(File.GetLastWriteTime).Take(2))
                    File.Copy(f, Path.Combine(dest, Path.GetFileName(f)), true);
                var crashdir = Path.Combine(logs, "..", "Crashes");
                if (Directory.Exists(crashdir))
                    foreach (var d in Directory.GetDirectories(crashdir).OrderByDescending(Directory.GetLastWriteTime).Take(1))
                        foreach (var f in Directory.GetFiles(d))
                            File.Copy(f, Path.Combine(dest, Path.GetFileName(f)), true);
            }
            Log("Crash artifacts copied to " + dest);
        }
        catch (Exception ex) { Log("Crash capture failed: " + ex.Message); }
    }
}
