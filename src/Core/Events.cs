using System.Text.Json;

namespace BradaBex.Core;

/// <summary>One scheduled event run (server restart, per-map message, arbitrary RCON).</summary>
public class EventDef
{
    public string Name { get; set; } = "";
    public bool Enabled { get; set; } = true;
    /// <summary>RCON command lines sent to each selected server, in order.</summary>
    public List<string> Commands { get; set; } = new();
    /// <summary>Announce template sent before the commands run; "" uses the default.</summary>
    public string Announce { get; set; } = "";
    /// <summary>Per-event player minimum: -1 uses the global EventConfig.MinPlayers.</summary>
    public int MinPlayers { get; set; } = -1;
    /// <summary>Switch the selected servers onto this Dynamic Config profile while the event runs.</summary>
    public string DynamicProfile { get; set; } = "";
    /// <summary>How long the event profile holds before the server reverts on its own.</summary>
    public int DynamicProfileMinutes { get; set; } = 60;
}

/// <summary>
/// Scheduled in-game events: a rotation of RCON actions fired on a timer or schedule, each
/// preceded by warning messages.
/// </summary>
public class EventConfig
{
    /// <summary>
    /// Events are off until enabled in config.
    /// </summary>
    public bool Enabled { get; set; } = false;
    /// <summary>Optional clock schedule for runs; empty uses IntervalMinutes.</summary>
    public string Cron { get; set; } = "";
    /// <summary>Target server ids (from Targets).</summary>
    public List<string> ServerIds { get; set; } = new();
    /// <summary>Minutes between runs; the next event in the list runs each time.</summary>
    public int IntervalMinutes { get; set; } = 180;
    /// <summary>Players that must be online for a run to go ahead. 0 = run regardless.</summary>
    public int MinPlayers { get; set; } = 1;
    /// <summary>Minutes to wait before trying again when a run is skipped by MinPlayers.</summary>
    public int RetryMinutes { get; set; } = 15;
    /// <summary>RCON command prefixes allowed for event commands.</summary>
    public List<string> AllowedPrefixes { get; set; } = new() { "Broadcast ", "ServerChat " };

    /// <summary>Warning minutes before a run, comma separated.</summary>
    public string AnnounceMinutes { get; set; } = "10,5,1";
    /// <summary>RCON command the warnings are sent with.</summary>
    public string AnnounceCommand { get; set; } = "ServerChat";
    /// <summary>Skip a run on a server that reports itself busy.</summary>
    public bool SkipIfBusy { get; set; } = true;
    /// <summary>RCON command whose response tells whether a server is busy. Leave blank to run regardless.</summary>
    public string BusyCommand { get; set; } = "";
    /// <summary>Substring in the busy command's response that means idle.</summary>
    public string IdleMarker { get; set; } = "inactive";
    /// <summary>
    /// Events start empty; Defaults supplies no built-in events.
    /// </summary>
    public List<EventDef> Events { get; set; } = Defaults();
    public static List<EventDef> Defaults() => new();
}

/// <summary>Persistent rotation cursor; the next event to run survives restarts.</summary>
public class EventState
{
    /// <summary>
    /// Index into EventConfig.Events for the next run.
    /// </summary>
    public int NextIndex { get; set; }
    public DateTime? LastRun { get; set; }
    public List<string> History { get; set; } = new();
    /// <summary>When the next run may go ahead after a MinPlayers skip.</summary>
    public DateTime? RetryAt { get; set; }

    private static string P => Path.Combine(ManagerConfig.StateDir, "events.json");

    public static EventState Load()
    {
        // A missing, unreadable or malformed file gives fresh state, with the rotation starting
        // from index 0.
        try { return JsonSerializer.Deserialize<EventState>(File.ReadAllText(P)) ?? new EventState(); }
        catch { return new EventState(); }
    }

    public void Save()
    {
        Directory.CreateDirectory(ManagerConfig.StateDir);
        // History is capped at the newest 200 entries on save.
        if (History.Count > 200) History = History.TakeLast(200).ToList();
        File.WriteAllText(P, JsonSerializer.Serialize(this));
    }
}

/// <summary>
/// Runs the event rotation: when a run falls due (Cron, else IntervalMinutes after LastRun; never
/// before RetryAt) it announces the next enabled event at AnnounceMinutes, then sends its allowed
/// commands to the target servers that have enough players and are not busy. State-driven: each
/// Tick does what is due now and returns.
/// </summary>
public class EventScheduler
{
    private readonly ManagerConfig cfg;
    private readonly Func<List<RconTarget>> targets;
    private readonly Func<string, Task>? notify;
    private EventConfig C => cfg.Events;
    /// <summary>Announcements already sent for the run due at a given time.</summary>
    private readonly HashSet<int> announced = new();
    private DateTime? announcedFor;

    /// <summary>Called after a run with the event and the servers it ran on.</summary>
    public Func<EventDef, List<string>, Task>? AfterRun { get; set; }

    public EventScheduler(ManagerConfig cfg, Func<List<RconTarget>>? targets, Func<string, Task>? notify)
    {
        this.cfg = cfg;
        this.targets = targets ?? (() => QuickActions.Targets(cfg));
        this.notify = notify;
    }

    static void Log(string m) => SafeLog.Write("[events] " + m);

    /// <summary>When the next run is due; null = not scheduled (no cron time, no interval).</summary>
    DateTime? DueAt(EventState st, DateTime now)
    {
        var last = st.LastRun ?? now;
        DateTime? at = !string.IsNullOrWhiteSpace(C.Cron)
            ? (Cron.TryParse(C.Cron, out var c, out _) ? c.Next(last) : null)
            : C.IntervalMinutes > 0 ? last.AddMinutes(C.IntervalMinutes) : null;
        if (at != null && st.RetryAt is { } r && r > at) at = r;
        return at;
    }

    public async Task Tick(bool force)
    {
        if (!C.Enabled) return;
        var events = C.Events.Where(e => e.Enabled).ToList();
        if (events.Count == 0) return;
        var st = EventState.Load();
        var now = DateTime.Now;
        // The first look starts the clock: nothing runs the moment events are switched on.
        if (st.LastRun == null && !force) { st.LastRun = now; st.Save(); return; }
        var ev = events[st.NextIndex % events.Count];
        var sel = targets().Where(t => C.ServerIds.Contains(t.Id, StringComparer.OrdinalIgnoreCase)).ToList();
        if (!force)
        {
            if (DueAt(st, now) is not { } at) return;
            if (announcedFor != at) { announced.Clear(); announcedFor = at; }
            foreach (var m in Scheduler.ParseWarn(C.AnnounceMinutes))
            {
                if (now < at.AddMinutes(-m) || now >= at || !announced.Add(m)) continue;
                var text = (ev.Announce.Length > 0 ? ev.Announce : "Event {name} starts in {min} min")
                    .Replace("{name}", ev.Name).Replace("{min}", m.ToString());
                foreach (var t in sel)
                    try { await t.Exec(C.AnnounceCommand + " " + QuickActions.CleanMsg(text), 10000); }
                    catch (Exception e) { Log($"announce on {t.Id}: " + SafeLog.Redact(e.Message)); }
            }
            if (now < at) return;
        }
        var min = ev.MinPlayers >= 0 ? ev.MinPlayers : C.MinPlayers;
        var servers = new List<RconTarget>();
        foreach (var t in sel)
        {
            try
            {
                if (min > 0 && Rcon.ParsePlayers(await t.Exec("ListPlayers", 5000)).Count < min) continue;
                if (C.SkipIfBusy && !string.IsNullOrWhiteSpace(C.BusyCommand)
                    && ModUpdateWatcher.ClassifyBusyReply(await t.Exec(C.BusyCommand, 5000), C.IdleMarker) == BusyProbe.Busy)
                { Log($"{ev.Name}: {t.Id} busy - skipped"); continue; }
                servers.Add(t);
            }
            catch (Exception e) { Log($"{ev.Name} on {t.Id}: " + SafeLog.Redact(e.Message)); }
        }
        if (servers.Count == 0)
        {
            st.RetryAt = now.AddMinutes(Math.Max(1, C.RetryMinutes)); st.Save();
            Log($"{ev.Name}: fewer than {min} player(s) online - retry at {st.RetryAt:HH:mm}");
            return;
        }
        foreach (var t in servers)
            foreach (var cmd in ev.Commands.Where(c => C.AllowedPrefixes.Any(pf => c.StartsWith(pf, StringComparison.OrdinalIgnoreCase))))
                try { await t.Exec(cmd, 10000); }
                catch (Exception e) { Log($"{ev.Name} on {t.Id}: {cmd} -> " + SafeLog.Redact(e.Message)); }
        var ids = servers.Select(t => t.Id).ToList();
        if (AfterRun != null)
            try { await AfterRun(ev, ids); }
            catch (Exception e) { Log($"{ev.Name} after-run: " + SafeLog.Redact(e.Message)); }
        st = EventState.Load();
        st.NextIndex = (st.NextIndex + 1) % events.Count; st.LastRun = now; st.RetryAt = null;
        st.History.Add($"{now:yyyy-MM-dd HH:mm} {ev.Name} on {string.Join(",", ids)}");
        st.Save();
        announced.Clear();
        Log($"{ev.Name} ran on {string.Join(",", ids)}");
        if (notify != null) try { await notify($"🎉 Event {ev.Name} ran on {string.Join(", ", ids)}."); } catch { }
    }
}
