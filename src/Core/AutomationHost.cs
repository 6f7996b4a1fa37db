namespace BradaBex.Core;

/// <summary>
/// Turns the watchdog's automation services on for a running server and keeps them honest.
/// One instance per watchdog process. Global services (HTTP API, scheduled messages, perf log)
/// run in exactly one process across ALL instances, enforced by <see cref="GlobalAutomationLock"/>;
/// mod update checks stay per-server because -mods= is server-specific.
/// </summary>
public sealed class AutomationHost : IDisposable
{
    private readonly ManagerConfig cfg;
    private readonly Supervisor sup;
    private GlobalAutomationLock? gl;
    private bool dynStarted;

    /// <summary>
    /// Both are assignable so the lock and the time source can be replaced.
    /// </summary>
    public static Func<GlobalAutomationLock> LockFactory = () => new GlobalAutomationLock(null);
    public static Func<DateTime> Clock = () => DateTime.Now;

    public DynamicConfigService Dyn { get; }
    public ScheduledMessenger Messages { get; }
    public ModUpdateWatcher Mods { get; }
    public VpnWatcher Vpn { get; }
    public PerfLogger Perf { get; }
    /// <summary>True while the services are started and this instance is the VPN-watch leader.</summary>
    public bool VpnLeader => Started && VpnWatcher.IsLeader(cfg.VpnWatch, sup.P.Id, IsPrimary);
    public bool Started { get; private set; }
    /// <summary>False in a secondary instance: the global automation lock belongs to another instance.</summary>
    public bool IsPrimary => gl?.Owned ?? false;
    public string DynStatus { get; private set; } = "not started";
    public DateTime? LastMessageAt { get; private set; }
    public string LastMessage { get; private set; } = "-";
    public DateTime? LastModAt { get; private set; }
    public string LastModResult { get; private set; } = "-";
    /// <summary>True while this server is busy elsewhere (e.g. restarting); mod checks and VPN heals defer meanwhile.</summary>
    public Func<bool> OtherBusy { get; set; } = () => false;

    public AutomationHost(ManagerConfig c, Supervisor s, Func<List<RconTarget>>? targets = null)
    {
        cfg = c; sup = s;
        Dyn = new DynamicConfigService(c, targets);
        Messages = new ScheduledMessenger(c, targets);
        Mods = new ModUpdateWatcher(s, c);
        Vpn = new VpnWatcher(c, s);
        Perf = new PerfLogger(c);
        // Seeds the last mod check from persisted state, so the summary survives a process
        // restart.
        var mu = ModUpdateState.Load(s.P.Id);
        if (mu.LastCheck != null) { LastModAt = mu.LastCheck; LastModResult = mu.LastResult; }
    }

    /// <summary>
    /// Hooks the dynamic config service into the event scheduler: after each run the scheduler
    /// hands the event to <see cref="DynamicConfigService.OnEvent"/>.
    /// </summary>
    public void Attach(EventScheduler? evs)
    {
        // Replaces any existing AfterRun handler rather than adding to it.
        if (evs != null) evs.AfterRun = Dyn.OnEvent;
    }

    public void Start()
    {
        if (Started) return;
        // Set before the lock is taken, so a second Start call returns early even if starting the
        // global services throws.
        Started = true;
        // ??= keeps one lock for the lifetime of this instance. A fresh lock is created only after
        // Dispose sets it back to null.
        gl ??= LockFactory();
        SafeLog.Write($"[automation] services started for {sup.P.Id} ({(IsPrimary ? "PRIMARY: global services here" : "secondary: own-server mod checks only; global services run in the primary instance")}; " +
            $"dyncfg {(cfg.DynamicConfig.Enabled ? "ON" : "off")}, messages {(cfg.ScheduledMessages.Enabled ? "ON" : "off")}, mod checks {(cfg.ModUpdates.Enabled ? "ON" : "off")}).");
        StartGlobal();
    }

    /// <summary>
    /// Bring up the server-singleton services once THIS instance is the primary. Called right away
    /// when the lock is free, or from Tick the first time the lock is later acquired - so a second
    /// BradaBex instance can take over global automation when the primary goes away, without
    /// ever having two instances binding the HTTP API or double-firing RCON warnings.
    /// </summary>
    private void StartGlobal()
    {
        if (dynStarted || !IsPrimary)
        {
            if (!IsPrimary) DynStatus = "standby (another BradaBex instance holds the global automation lock)";
            return;
        }
        // Set before the HTTP bind, so a failed bind does not cause StartGlobal to run again. Bind
        // retries go through TryBind from Tick instead.
        dynStarted = true;
        // Perf starts even when DynamicConfig is disabled or invalid, because those checks come
        // after it.
        try { Perf.Start(); } catch (Exception e) { SafeLog.Write("[perflog] start: " + SafeLog.Redact(e.Message)); }
        if (!cfg.DynamicConfig.Enabled) { DynStatus = "disabled (DynamicConfig.Enabled=false)"; return; }
        var err = DynamicConfigService.Validate(cfg.DynamicConfig);
        if (err != null) { DynStatus = "config error: " + err; SafeLog.Write("[dyncfg] config error: " + err); return; }
        TryBind(retry: false);
    }

    private void TryBind(bool retry)
    {
        try { Dyn.Start(); DynStatus = $"listening on {cfg.DynamicConfig.BindAddress}:{Dyn.BoundPort}"; }
        catch (Exception e)
        {
            DynStatus = $"HTTP bind {cfg.DynamicConfig.BindAddress}:{cfg.DynamicConfig.Port} failed{(retry ? " (retrying)" : "")}: {SafeLog.Redact(e.Message)}";
            // Only the first bind failure is logged. Each retry updates DynStatus without adding
            // to the log every tick.
            if (!retry) SafeLog.Write("[dyncfg] " + DynStatus);
        }
    }

    private int modBusy, ticking;
    public bool ModBusy => modBusy == 1;

    /// <summary>Called by the watchdog loop. Never throws.</summary>
    public async Task Tick()
    {
        if (!Started) return;
        // Re-entrancy guard: the watchdog loop and any manual trigger can both call Tick.
        // Without this, two concurrent ticks at a message's fire minute each run the global
        // messenger and the message delivers twice.
        if (Interlocked.Exchange(ref ticking, 1) == 1) return;
        try { await TickInner(); }
        finally { Volatile.Write(ref ticking, 0); }
    }

    private async Task TickInner()
    {
        // Promote this instance to primary if the other one let go while we were running standby;
        // global services start only once we actually hold the lock.
        if (!dynStarted && IsPrimary) { SafeLog.Write($"[automation] {sup.P.Id}: global automation lock acquired - this instance is now PRIMARY."); StartGlobal(); }
        if (IsPrimary)
        {
            // Retry if the first bind failed (e.g. port taken by another instance that has since exited).
            if (cfg.DynamicConfig.Enabled && !Dyn.Running && DynStatus.StartsWith("HTTP bind")) TryBind(retry: true);
            try { var fired = await Messages.Tick(); if (fired.Count > 0) { LastMessage = fired.Last(); LastMessageAt = Clock(); } }
            catch (Exception e) { SafeLog.Write("sched-msg error: " + SafeLog.Redact(e.Message)); }
            try { await Dyn.Tick(); }
            catch (Exception e) { SafeLog.Write("dyncfg error: " + SafeLog.Redact(e.Message)); }
        }
        // Mod update checks are per-server (-mods= is server-specific) and, unlike the global
        // services above, still run from a NON-primary instance - but while the server is busy
        // elsewhere (e.g. restarting), skip the tick so a download does not collide with it.
        if (cfg.ModUpdates.Enabled &&
            cfg.ModUpdates.ServerIds.Any(x => x.Equals(sup.P.Id, StringComparison.OrdinalIgnoreCase)) &&
            !OtherBusy() &&
            (Clock() - lastMod).TotalMinutes >= Math.Max(5, cfg.ModUpdates.CheckMinutes) &&
            Interlocked.CompareExchange(ref modBusy, 1, 0) == 0)
        {
            // Set before the background check starts, so later ticks within the interval skip.
            // This holds even if the check fails.
            lastMod = Clock();
            // Fire-and-forget keeps a slow download from blocking Tick. RunModCheckInner clears
            // modBusy when it finishes.
            _ = Task.Run(async () => await RunModCheckInner());
        }
        // VPN watch. The background probe runs only in the leader instance; the own-server part
        // runs in every instance, deferring while the server is busy or a mod update is in progress.
        if (cfg.VpnWatch?.Enabled == true)
        {
            if (VpnLeader) Vpn.LeaderTickBackground();
            try { await Vpn.OwnerTick(() => OtherBusy() || Mods.InProgress); }
            catch (Exception e) { SafeLog.Write("[vpnwatch] owner error: " + SafeLog.Redact(e.Message)); }
        }
    }
    /// <summary>
    /// MinValue makes the first eligible tick run a check right away.
    /// </summary>
    private DateTime lastMod = DateTime.MinValue;

    public async Task<string> RunModCheck()
    {
        // A manual check shares the same re-entrancy guard as the scheduled one, so two checks
        // never run at once. Refuse instead of stacking.
        if (Interlocked.CompareExchange(ref modBusy, 1, 0) != 0) return "busy";
        // modBusy is already claimed here, and RunModCheckInner releases it in its finally block.
        return await RunModCheckInner();
    }

    /// <summary>The check proper; the caller owns the re-entrancy flag. Never throws.</summary>
    private async Task<string> RunModCheckInner()
    {
        try
        {
            var res = await Mods.Check(allowRestart: true);
            LastModResult = res;
            LastModAt = Clock();
            SafeLog.Write("[mods] " + sup.P.Id + ": " + res);
            return res;
        }
        catch (Exception e)
        {
            LastModResult = "error: " + SafeLog.Redact(e.Message);
            LastModAt = Clock();
            SafeLog.Write("mod check error: " + SafeLog.Redact(e.Message));
            return LastModResult;
        }
        finally { Volatile.Write(ref modBusy, 0); }
    }

    public string Summary()
    {
        // Fall back to the shared state file: another instance may be the one sending messages,
        // so this instance's own LastMessageAt can be empty while the file has the truth.
        var last = LastMessageAt is DateTime t ? $"{t:ddd HH:mm} {LastMessage}" : "none yet";
        if (LastMessageAt == null)
        {
            var smst = ScheduledMessagesState.Load();
            if (smst.LastRun.Count > 0)
            {
                // The most recent entry across all messages wins.
                var kv = smst.LastRun.OrderByDescending(x => x.Value).First();
                last = $"{kv.Value:ddd HH:mm} {kv.Key}";
            }
        }
        var modIds = ModUpdateWatcher.ModIds(sup.P, cfg.ModUpdates);
        return
            $"Services: {(Started ? (IsPrimary ? "running in this process (watchdog lock + global automation lock held)" : "own-server only (watchdog lock held; global services run in another instance)") : "standby (another instance holds the watchdog lock)")}\r\n" +
            $"DynamicConfig server: {(Started ? DynStatus : "-")}   URL {Dyn.Url(sup.P.Id)}\r\n" +
            $"Scheduled messages: {(cfg.ScheduledMessages.Enabled ? "ON" : "off")}   last: {last}\r\n" +
            VpnWatchStatus.Line(cfg.VpnWatch, Clock()) + (cfg.VpnWatch?.Enabled == true ? (VpnLeader ? "   [leader here]" : "   [leader elsewhere]") : "") + "\r\n" +
            $"Perf log: {(cfg.PerfLog?.Enabled != true ? "off (PerfLog.Enabled=false)" : !IsPrimary ? "runs in the PRIMARY instance" : (Perf?.LastStatus ?? "starting"))}\r\n" +
            $"Mod checks: {(cfg.ModUpdates.Enabled ? ("ON every " + Math.Max(5, cfg.ModUpdates.CheckMinutes) + " min") : "off")}   mods [{string.Join(",", modIds)}]   last: {(LastModAt is DateTime m ? $"{m:ddd HH:mm} {LastModResult}" : "none yet")}{(ModBusy ? " (checking…)" : "")}";
    }

    /// <summary>
    /// The lock is released so another instance can become primary. dynStarted is reset so a later
    /// Start brings the global services up again.
    /// </summary>
    public void Dispose()
    {
        try { Perf?.Dispose(); } catch { }
        Dyn.Dispose();
        gl?.Dispose(); gl = null;
        dynStarted = false;
        if (Started) SafeLog.Write("[automation] services stopped.");
        Started = false;
        DynStatus = "stopped";
    }
}
