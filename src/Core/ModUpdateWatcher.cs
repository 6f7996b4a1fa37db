using System.Net.Http.Headers;
using System.Text.Json;
using System.Text.RegularExpressions;

namespace BradaBex.Core;


/// <summary>watches the CurseForge mod ids wanted by each server and restarts it to apply updates. reads the newest fileDate of each needed mod; on change it persists the mod as pending and restarts at the next safe idle moment. if the server is busy (another operation, scheduled restart countdown, running event) the restart is postponed to a later check. secrets (the api key) never go into logs.</summary>
public class ModUpdateWatcher
{
    readonly Supervisor sup; readonly ManagerConfig cfg;
    ModUpdateConfig C => cfg.ModUpdates;
    public bool InProgress { get; private set; } // a restart/update operation for this server is ongoing (don't touch it)
    public ModUpdateWatcher(Supervisor s, ManagerConfig c) { sup = s; cfg = c; }
    static void Log(string m) => SafeLog.Write($"[mods] {m}");

    /// <summary>the live api key: literal key> "file:<path>" (first line) > "env:<var>" > empty -> env CURSEFORGE_API_KEY. always trims and registers it as a secret.</summary>
    public static string? ResolveKey(ModUpdateConfig c)
    {
        // The setting picks the source by prefix: "file:" reads a file, "env:" names a variable,
        // empty uses CURSEFORGE_API_KEY, anything else is the key itself.
        string? k = null; var v = (c.CurseForgeApiKey ?? "").Trim();
        try
        {
            if (v.StartsWith("file:", StringComparison.OrdinalIgnoreCase)) k = ReadKeyFile(v[5..].Trim());
            else if (v.StartsWith("env:", StringComparison.OrdinalIgnoreCase)) k = GetEnv(v[4..].Trim());
            else if (v.Length == 0) k = GetEnv("CURSEFORGE_API_KEY");
            else k = v; // plain key from JSON
        }
        catch { k = null; }
        k = k?.Trim();
        if (string.IsNullOrEmpty(k)) return null;
        // The key is registered with the log redactor before it is returned, so later exception
        // messages carrying it are masked.
        SafeLog.AddSecret(k); return k;
    }

    /// <summary>mod ids from the server's launch args (`-mods=123,456`).</summary>
    static readonly Regex ModsArgRx = new(@"(?i)(?:^|[\s""'?])-?mods(?:=|\s+)[""']?([0-9][0-9,;\s""']*)");
    public static List<string> ParseLaunchMods(string? args)
    {
        var all = new List<string>();
        if (string.IsNullOrWhiteSpace(args)) return all;
        foreach (Match m in ModsArgRx.Matches(args)) all.AddRange(SplitIds(m.Groups[1].Value));
        // Several -mods arguments are merged and duplicates dropped, keeping first-seen order.
        return all.Distinct().ToList();
    }
    /// <summary>ActiveMods=… from the server's GameUserSettings.ini. takes the ServerSettings section first, falls back to a key outside any section.</summary>
    public static List<string> ParseActiveMods(string? gusText)
    {
        if (string.IsNullOrEmpty(gusText)) return new List<string>();
        // A leading BOM is stripped so it does not end up inside the first section name or key.
        var t = gusText.TrimStart('\uFEFF');
        var v = Ini.Get(t, "ServerSettings", "ActiveMods") ?? Ini.Get(t, null, "ActiveMods");
        return SplitIds(v);
    }
    static List<string> SplitIds(string? v)
    {
        // Only all-digit tokens are kept, so names or stray text next to the ids are dropped
        // silently.
        return (v ?? "").Split(new[] { ',', ';', ' ', '\t', '"', '\'' }, StringSplitOptions.RemoveEmptyEntries)
            .Select(x => x.Trim()).Where(x => x.Length > 0 && x.All(char.IsDigit)).ToList();
    }
    /// <summary>which mod ids we watch: explicit ModIds from config > mod ids from the server's -mods (merged with ActiveMods from the GUS ini). minus IgnoreModIds.</summary>
    public static List<string> ModIds(ServerProfile p, ModUpdateConfig c) => ModIdsWithSource(p, c).ids;
    /// <summary>as ModIds + where from (for the status/log).</summary>
    public static (List<string> ids, string source) ModIdsWithSource(ServerProfile p, ModUpdateConfig c, Supervisor? running = null)
    {
        var raw = new List<string>(); var src = new List<string>();
        // Explicit ModIds replace every detected source; they are not merged with them.
        if ((c.ModIds ?? new()).Count > 0) { raw.AddRange(SplitIds(string.Join(",", c.ModIds))); src.Add("ModUpdates.ModIds"); }
        else
        {
            // 1) -mods in the launch args 2) ActiveMods in the GUS ini
            // 3) the running process' command line (when neither of the others declares any mods)
            var args = ParseLaunchMods(p.LaunchArgs);
            if (args.Count > 0) { raw.AddRange(args); src.Add("-mods in LaunchArgs"); }
            try { if (File.Exists(p.GusIni)) { var am = ParseActiveMods(File.ReadAllText(p.GusIni)); if (am.Count > 0) { raw.AddRange(am); src.Add("GUS ActiveMods"); } } }
            catch { /* ini unreadable -> other sources */ }
            // The running command line is asked only when neither launch args nor the ini gave any
            // ids.
            if (raw.Count == 0 && running != null)
            {
                var rc = ParseLaunchMods(RunningCommandLine(running));
                if (rc.Count > 0) { raw.AddRange(rc); src.Add("running process command line"); }
            }
        }
        // Ignore entries are trimmed but compared case-sensitively; ids are digits only, so case
        // does not matter.
        var ign = (c.IgnoreModIds ?? new()).Select(x => x.Trim()).ToHashSet();
        return (raw.Where(x => !ign.Contains(x)).Distinct().ToList(),
            src.Count > 0 ? string.Join(" + ", src) : $"none found (checked -mods in LaunchArgs, ActiveMods in {p.GusIni}{(running != null ? ", running command line" : "")})");
    }
    static readonly HttpClient Http = new() { Timeout = TimeSpan.FromSeconds(20) };
    /// <summary>newest `fileDate` of a mod via the CurseForge api (`x-api-key` header there, NOT a query parameter - never put the key in a url).</summary>
    static async Task<DateTime?> DefaultFetch(string baseUrl, string key, string modId)
    {
        using var rq = new HttpRequestMessage(HttpMethod.Get, baseUrl.TrimEnd('/') + "/v1/mods/" + modId);
        rq.Headers.Add("x-api-key", key); rq.Headers.Add("Accept", "application/json");
        using var r = await Http.SendAsync(rq);
        // The status code goes into the exception message; the key travels only in the header and
        // never appears in it.
        if (!r.IsSuccessStatusCode) throw new Exception($"CurseForge HTTP {(int)r.StatusCode} for mod {modId}");
        return ParseLatest(await r.Content.ReadAsStringAsync());
    }
    /// <summary>newest `fileDate` from the CurseForge mod response (newest from `latestFiles`, otherwise `dateReleased`). UTC.</summary>
    public static DateTime? ParseLatest(string json)
    {
        using var doc = JsonDocument.Parse(json); var root = doc.RootElement;
        if (!root.TryGetProperty("data", out var d)) return null;
        DateTime? best = null;
        if (d.TryGetProperty("latestFiles", out var lf) && lf.ValueKind == JsonValueKind.Array)
            foreach (var f in lf.EnumerateArray())
                if (f.TryGetProperty("fileDate", out var fd) && fd.TryGetDateTime(out var t)) { t = t.ToUniversalTime(); if (best == null || t > best) best = t; }
        // dateReleased is used only when no file date at all could be read.
        if (best == null && d.TryGetProperty("dateReleased", out var dr) && dr.TryGetDateTime(out var dd)) best = dd.ToUniversalTime();
        return best;
    }
    public string ModsDir => Path.Combine(sup.P.Win64Dir, "ShooterGame", "Mods");
    /// <summary>checks the server's mods. allowRestart=false: only update state, no restart. returns a result text (also persisted).</summary>
    public async Task<string> Check(bool allowRestart = true)
    {
        // The server id is compared case-insensitively against the configured list; unlisted
        // servers return "off" and their state is left untouched.
        if (!C.Enabled || !C.ServerIds.Any(x => x.Equals(sup.P.Id, StringComparison.OrdinalIgnoreCase)))
            return "off";
        var st = ModUpdateState.Load(sup.P.Id);
        st.LastCheck = DateTime.Now;
        var (ids, source) = ModIdsWithSource(sup.P, C, sup);
        st.ModIds = ids; st.ModSource = source;
        try
        {
            if (ids.Count == 0) { Log($"{sup.P.Id}: no mod ids - {source}"); return st.LastResult = "no-mods"; }
            var key = ResolveKey(C);
            if (key == null)
            {
                // no key -> fallback: folder timestamps (if steam already rewrote the mod, the mtime will tell you)
                if (!C.FallbackFolderTimestamps) return st.LastResult = "no-key";
                var changed = new List<string>();
                if (Directory.Exists(ModsDir))
                    foreach (var d in Directory.EnumerateDirectories(ModsDir, "*", SearchOption.AllDirectories))
                    {
                        var name = Path.GetFileName(d);
                        // Folder names match either the bare id or "<id>_..."; the first id that
                        // matches wins, so one folder is credited to a single mod.
                        var match = ids.FirstOrDefault(i => name.StartsWith(i + "_") || name == i);
                        if (match == null) continue;
                        var t = Directory.GetLastWriteTime(d);
                        // A folder counts as changed only if an earlier time was stored for it, so
                        // the first run after enabling the fallback reports nothing.
                        if (st.FolderTimes.TryGetValue(match, out var prev) && t > prev) changed.Add(match);
                        st.FolderTimes[match] = t;
                    }
                return st.LastResult = changed.Count > 0 ? "no-key; mod folders changed (already updated at last start): " + string.Join(",", changed) : "no-key (folder-timestamp fallback, no auto restart)";
            }
            var upd = new List<string>(); bool baseline = false;
            int okFetch = 0; string? lastErr = null;
            foreach (var id in ids)
            {
                DateTime? date;
                try { date = await FetchLatest(C.CurseForgeBaseUrl, key, id); }
                catch (Exception ex) { lastErr = SafeLog.Redact(ex.Message); Log($"{sup.P.Id}: mod {id}: {lastErr}"); continue; }
                if (date == null) { lastErr = $"mod {id}: no fileDate in response"; continue; }
                okFetch++;
                // The first date seen for a mod only records a baseline and never triggers a
                // restart; a restart needs a later date than the stored one.
                if (!st.KnownFileDate.TryGetValue(id, out var known)) { st.KnownFileDate[id] = date.Value; baseline = true; }
                else if (date.Value > known) { upd.Add(id); st.KnownFileDate[id] = date.Value; }
            }
            // never wipe the known dates on an all-fail fetch -> otherwise the first success after a key/rate limit problem would only create a baseline
            if (okFetch == 0) return st.LastResult = $"error: no mod could be fetched ({lastErr})";
            // Pending is a set kept across checks, so a mod found updated while the server was
            // busy stays queued until a restart succeeds.
            foreach (var id in upd) if (!st.Pending.Contains(id)) st.Pending.Add(id);
            if (st.Pending.Count == 0) return st.LastResult = baseline ? "baseline" : "none";
            if (!allowRestart) return st.LastResult = "updates:" + string.Join(",", st.Pending);

            var busy = await BusyReason(st);
            if (busy != null) { Log($"{sup.P.Id}: mod update(s) {string.Join(",", st.Pending)} pending - deferred ({busy})"); return st.LastResult = "deferred:" + busy; }
            var mods = st.Pending.ToList();
            // The state is saved before the countdown so the pending list and the "restarting"
            // result survive if the process dies mid-restart.
            st.LastResult = "restarting for " + string.Join(",", mods); st.Save(sup.P.Id);
            var (ok, msg) = await RestartForMods(mods, st);
            // keep the fail counter across the reload - otherwise an operational warning can't ever accumulate
            int keepFail = st.StatusFailures;
            // The state is reloaded because the restart path may have saved its own copy
            // meanwhile; only the failure counter from this run is carried over.
            st = ModUpdateState.Load(sup.P.Id); st.StatusFailures = keepFail;
            // Pending mods are cleared only when the restart reports success; a postponed or
            // failed restart keeps them for the next check.
            if (ok) st.Pending.Clear();
            return st.LastResult = "restart:" + msg;
        }
        finally { st.Save(sup.P.Id); }
    }
    /// <summary>can this server be restarted right now? null = yes, otherwise the reason. countdown mode: busy check before the countdown + shortly before each warning.</summary>
    async Task<string?> BusyReason(ModUpdateState st, bool inCountdown = false)
    {
        // During our own countdown InProgress is already true, so inCountdown skips that flag;
        // otherwise every recheck would abort itself.
        if (sup.Busy || (InProgress && !inCountdown)) return "another operation in progress";
        if (SchedulerBusy(sup.P)) return "scheduled restart countdown running";
        if (!await ServerRunning(sup)) return "server not running";
        if (C.DeferFor(sup.P.Id))
        {
            var probe = await ProbeEvent();
            // Only a clear Idle or Busy reply resets the failure counter; Unknown replies keep
            // adding to it.
            if (probe == BusyProbe.Idle) { st.StatusFailures = 0; return null; }
            if (probe == BusyProbe.Busy) { st.StatusFailures = 0; return "event busy (" + cfg.Events.BusyCommand + ")"; }
            // Unknown (plugin/rcon down, timeout, empty reply) -> do NOT restart blindly + count it (operational warning)
            st.StatusFailures++;
            // Max(1, ...) makes a zero or negative limit warn after the first unknown reply
            // instead of never.
            if (st.StatusFailures >= Math.Max(1, C.MaxStatusFailures))
            {
                LastWarning = $"{sup.P.Id}: WARNING {cfg.Events.BusyCommand} failed/unknown {st.StatusFailures} times in a row while the server is running - mod restart stays deferred (not restarting blindly). Check the plugin / RCON.";
                Log(LastWarning);
            }
            // An unknown event status defers the restart the same way a busy one does.
            return $"event status unknown ({cfg.Events.BusyCommand}, {st.StatusFailures} consecutive)";
        }
        return null;
    }
    /// <summary>current busy status (persists the status failure counter).</summary>
    public async Task<string?> BusyReasonNow()
    {
        var st = ModUpdateState.Load(sup.P.Id);
        try { return await BusyReason(st); }
        finally { st.Save(sup.P.Id); }
    }
    /// <summary>operational warning text after repeated unknown event status (null = none).</summary>
    public string? LastWarning { get; private set; }
    /// <summary>announce restart + warning countdown, then restart only if no event/count starts in between. if aborted: pending stay, retry at next check, players get a postpone note.</summary>
    async Task<(bool ok, string msg)> RestartForMods(List<string> mods, ModUpdateState st)
    {
        // InProgress is reset in finally so an exception in the countdown or restart does not
        // leave the watcher blocked.
        InProgress = true;
        try
        {
            // The lead time is the largest warning minute, e.g. WarnMinutes giving 10,5,1
            // announces "restarting in 10 min"; with no warnings it is 0.
            var lead = Scheduler.ParseWarn(C.WarnMinutes).DefaultIfEmpty(0).Max();
            await sup.NoteAsync($"🧩 {sup.P.Name}: mod update(s) {string.Join(", ", mods)} - restarting in {lead} min.");
            string? abort = null;
            // shared countdown; busy recheck before each warning and at zero
            var done = await Scheduler.Countdown(sup, C.WarnMinutes, Scheduler.Clock().AddMinutes(lead), "restart (mod update)", async m =>
            {
                // The callback receives the minutes left; 0 is the final tick, and returning false
                // stops the countdown.
                if (m != 0 && !RecheckBeforeEachWarning) return true;
                if (m == 0 && !DeferWhileBusyAfterCountdown) return true;
                var b = await BusyReason(st, inCountdown: true);
                if (b == null) return true;
                abort = b; return false;
            });
            // -1 is taken as the countdown reaching its end; only then does this extra check at
            // zero run.
            if (done == -1 && DeferWhileBusyAfterCountdown)
            {
                // countdown finished -> last busy check (an event may have started at the last moment)
                var b = await BusyReason(st, inCountdown: true);
                if (b != null) abort = b;
            }
            if (abort != null)
            {
                Log($"{sup.P.Id}: mod restart postponed ({abort}) - pending kept, retry next check");
                // A failed postpone notice is only logged so it cannot hide the postponed result.
                try { await SendChat(sup, sup.P.WarnCommand + " " + C.PostponedMessage); } catch (Exception ex) { Log("postponed message failed: " + SafeLog.Redact(ex.Message)); }
                return (false, "postponed: " + abort);
            }
            return await DoRestart(sup, "mod update " + string.Join(",", mods));
        }
        finally { InProgress = false; }
    }
    /// <summary>fetches the newest fileDate of a mod (replaceable hook, default: CurseForge api).</summary>
    public static Func<string, string, string, Task<DateTime?>> FetchLatest = DefaultFetch;
    /// <summary>
    /// The key file is read whole; ResolveKey trims it, so a trailing newline does no harm.
    /// </summary>
    public static Func<string, string> ReadKeyFile = p => File.ReadAllText(p);
    public static Func<string, string?> GetEnv = Environment.GetEnvironmentVariable;
    /// <summary>custom busy detector (overrides rcon probe), test hook.</summary>
    public static Func<Supervisor, Task<bool>>? EventBusy = null;
    /// <summary>custom probe with 3-value result (overrides legacy bool), test hook.</summary>
    public static Func<Supervisor, Task<BusyProbe>>? EventProbe = null;
    public static Func<Supervisor, Task<bool>> ServerRunning = async s => (await s.Status(false)).State == SrvState.Running;
    public static Func<Supervisor, string, Task<(bool ok, string msg)>> DoRestart = (s, why) => s.Restart(why);
    public static Func<Supervisor, string, Task> SendChat = async (s, m) => await s.Rcon(m, 5000);
    /// <summary>command line of the running server (for mod-id detection when its GUS ini doesn't declare it).</summary>
    public static Func<Supervisor, string?> RunningCommandLine = s =>
    {
        try { var pid = s.FindPid(); return pid == null ? null : AsaEvents.CommandLineOf((int)pid); }
        catch { return null; }
    };
    /// <summary>is a scheduled restart countdown running for this server?</summary>
    public static Func<ServerProfile, bool> SchedulerBusy = _ => false; // defaults to not busy; the host can hook up the scheduler
    public static bool DeferWhileBusyAfterCountdown = true; // last busy check when the countdown reaches zero
    public static bool RecheckBeforeEachWarning = true;
    async Task<BusyProbe> ProbeEvent()
    {
        if (EventProbe != null) { try { return await EventProbe(sup); } catch { return BusyProbe.Unknown; } }
        if (EventBusy != null) { try { return (await EventBusy(sup)) ? BusyProbe.Busy : BusyProbe.Idle; } catch { return BusyProbe.Unknown; } }
        var ec = cfg.Events;
        // With no busy command configured the server always counts as idle, so restarts go ahead
        // after the warnings.
        if (string.IsNullOrWhiteSpace(ec.BusyCommand)) return BusyProbe.Idle; // no event detection -> no event -> restart with warning (compatibility)
        try { return ClassifyBusyReply(await sup.Rcon(ec.BusyCommand!, 5_000), ec.IdleMarker); }
        catch { return BusyProbe.Unknown; } // plugin/rcon down -> do not restart blindly
    }
    /// <summary>classifies a busy-command reply (plain rcon fallback): empty/unknown -> Unknown (do not restart blindly), Idle-marker in reply -> idle, otherwise busy.</summary>
    public static BusyProbe ClassifyBusyReply(string? reply, string? idleMarker)
    {
        var b = reply ?? "";
        // An empty reply or one containing "no response" counts as unknown, not idle, so the
        // restart is deferred.
        if (string.IsNullOrWhiteSpace(b) || b.Contains("no response", StringComparison.OrdinalIgnoreCase)) return BusyProbe.Unknown;
        // The idle marker is checked before falling back to busy; with no marker every non-empty
        // reply counts as busy.
        if (!string.IsNullOrEmpty(idleMarker) && b.Contains(idleMarker, StringComparison.OrdinalIgnoreCase)) return BusyProbe.Idle;
        return BusyProbe.Busy;
    }
    /// <summary>result text of a plain busy command -> busy? anything but idle (also empty/unknown) counts as busy (do not restart blindly).</summary>
    public static bool IsBusyReply(string? reply, string? idleMarker) => ClassifyBusyReply(reply, idleMarker) != BusyProbe.Idle;
}
