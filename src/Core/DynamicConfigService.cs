using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Text.RegularExpressions;

namespace BradaBex.Core;

/// <summary>Dynamic Config over HTTP. GET /{serverId}/dynamicconfig.ini returns the settings of that
/// server's active profile. Profiles switch on a schedule, for an event (with a timed revert) or by
/// hand; an optional RCON command asks the server to re-read the file at once.</summary>
public class DynamicConfigService : IDisposable
{
    /// <summary>
    /// Replaceable time source so schedule, revert and history timing can be driven from a fixed
    /// time.
    /// </summary>
    public static Func<DateTime> Clock = () => DateTime.Now;
    private readonly ManagerConfig cfg;
    private readonly Func<List<RconTarget>> targets;
    private DynamicConfigConfig C => cfg.DynamicConfig;
    private TcpListener? listener;
    private CancellationTokenSource? cts;

    /// <summary>
    /// Without a target provider the RCON targets come from QuickActions.Targets over the same
    /// config.
    /// </summary>
    public DynamicConfigService(ManagerConfig c, Func<List<RconTarget>>? t = null) { cfg = c; targets = t ?? (() => QuickActions.Targets(c)); }

    static void Log(string m) => SafeLog.Write("[dyncfg] " + m);
    readonly object gate = new();

    static readonly Regex KeyRx = new(@"^[A-Za-z0-9_]{1,80}$");
    public bool Served(string id) => C.ServerIds.Any(x => x.Equals(id, StringComparison.OrdinalIgnoreCase));
    public string Url(string id) => $"http://{(C.BindAddress == "0.0.0.0" ? "127.0.0.1" : C.BindAddress)}:{DynamicConfigConfig.EffectivePort(C)}/{id}/dynamicconfig.ini";
    public string ActiveProfile(string id)
    {
        // The profile recorded as active for this server, falling back to the default.
        return DynamicConfigState.Load().Active.TryGetValue(id, out var a) && C.Profiles.ContainsKey(a) ? a : C.DefaultProfile;
    }

    public string Render(string id)
    {
        var active = ActiveProfile(id);
        // An active name with no profile yields an empty body, still sent with 200 by Handle.
        if (!C.Profiles.TryGetValue(active, out var settings)) return "";
        var sb = new StringBuilder();
        foreach (var kv in settings)
        {
            // Reject anything that could break the INI or smuggle a forced section. Keys must look
            // like settings; values cannot embed newlines.
            if (!KeyRx.IsMatch(kv.Key)) continue;
            // A null value is written as an empty setting, "Key=".
            var v = (kv.Value ?? "").Replace("\r", "").Replace("\n", "");
            sb.Append(kv.Key).Append('=').Append(v).Append("\r\n");
        }
        return sb.ToString();
    }

    /// <summary>
    /// Returns the first problem found as a message, or null when the config is usable. Only
    /// enabled schedule entries are checked.
    /// </summary>
    public static string? Validate(DynamicConfigConfig c)
    {
        foreach (var (name, settings) in c.Profiles)
        {
            foreach (var kv in settings)
            {
                if (!KeyRx.IsMatch(kv.Key) || (kv.Value ?? "").IndexOfAny(new[] { '\r', '\n' }) >= 0)
                    return $"profile '{name}': bad entry '{kv.Key}'";
            }
        }
        if (!c.Profiles.ContainsKey(c.DefaultProfile)) return $"DefaultProfile '{c.DefaultProfile}' missing";
        foreach (var s in c.Schedule.Where(s => s.Enabled))
        {
            if (!Cron.TryParse(s.Cron, out _, out var e)) return $"schedule '{s.Name}': {e}";
            if (!c.Profiles.ContainsKey(s.Profile)) return $"schedule '{s.Name}': unknown profile {s.Profile}";
        }
        return null;
    }

    public async Task<(bool ok, string msg)> Switch(string id, string profile, string reason, int revertAfterMin = 0)
    {
        if (!C.Enabled) return (false, "DynamicConfig is disabled (DynamicConfig.Enabled).");
        if (!Served(id)) return (false, id + " is not in DynamicConfig.ServerIds.");
        if (!C.Profiles.ContainsKey(profile)) return (false, "Unknown profile " + profile);
        var st = DynamicConfigState.Load();
        // A server with no recorded profile counts as being on the default profile.
        var old = st.Active.TryGetValue(id, out var o) ? o : C.DefaultProfile;
        st.Active[id] = profile;
        // Reverting to the profile just switched to would do nothing, so that case reverts to the
        // default instead. A zero or negative duration clears any pending revert, so a manual
        // switch cancels an event's timed revert.
        if (revertAfterMin > 0) { st.RevertAt[id] = Clock().AddMinutes(revertAfterMin); st.RevertTo[id] = old == profile ? C.DefaultProfile : old; }
        else { st.RevertAt.Remove(id); st.RevertTo.Remove(id); }
        st.History.Add($"{Clock():yyyy-MM-dd HH:mm} {id}: {old} -> {profile} ({reason})");
        st.Save();
        Log($"{id}: profile {old} -> {profile} ({reason})");
        // The state is saved before the RCON call, so a failed or slow force still leaves the new
        // profile served over HTTP.
        var force = await Force(id);
        return (true, $"{id}: profile {profile} active; {force}");
    }

    /// <summary>Ask the running server to re-read DynamicConfig now, over RCON. Off unless
    /// DynamicConfig.SendForceUpdate is set; otherwise the profile applies at the next world save.</summary>
    public async Task<string> Force(string id)
    {
        if (!C.SendForceUpdate || string.IsNullOrWhiteSpace(C.ForceCommand)) return "force update off (applies at next world save)";
        var t = targets().FirstOrDefault(x => x.Id.Equals(id, StringComparison.OrdinalIgnoreCase));
        if (t == null) return "no RCON target (applies at next world save)";
        if (t.Live && !cfg.LiveActions.AllowDynamicConfig) return "live server: RCON force-update off (LiveActions.AllowDynamicConfig); applies at next world save";
        try { var resp = await t.Exec(C.ForceCommand, 10000); Log($"{id}: {C.ForceCommand} -> {SafeLog.Redact((resp ?? "").Trim())}"); return C.ForceCommand + " sent"; }
        catch (Exception e) { Log($"{id}: {C.ForceCommand} failed {SafeLog.Redact(e.Message)}"); return "force update failed (applies at next world save)"; }
    }

    /// <summary>Run reverts and scheduled profile switches; called once a minute. Returns what it changed.</summary>
    public async Task<List<string>> Tick()
    {
        var outp = new List<string>();
        if (!C.Enabled) return outp;
        var st = DynamicConfigState.Load();
        var now = Clock();
        // Last minute actually examined, so a missed tick (timer jitter, a server restart) cannot
        // skip a switch.
        var last = st.LastScheduleCheck ?? now.AddMinutes(-1);
        // If the clock moves back, the check window shrinks to the last minute.
        if (last > now) last = now.AddMinutes(-1);              // clock moved back
        if ((now - last).TotalHours > 24) last = now.AddMinutes(-1);  // first run ever / long outage: do not replay a day of switches
        // The checkpoint is saved before any switch runs, so an exception part way through does
        // not replay the same minute on the next tick.
        st.LastScheduleCheck = now;
        st.Save();

        // Expired event reverts.
        foreach (var id in st.RevertAt.Where(kv => kv.Value <= now).Select(kv => kv.Key).ToList())
        {
            // State is reloaded because each Switch in this loop saves its own copy, and the
            // snapshot in st goes stale.
            var to = DynamicConfigState.Load().RevertTo.TryGetValue(id, out var r) ? r : C.DefaultProfile;
            // Switch with no revert minutes clears RevertAt, so this entry does not fire again.
            outp.Add((await Switch(id, to, "event revert")).msg);
        }
        // Scheduled switches that came due since the last check.
        foreach (var s in C.Schedule.Where(s => s.Enabled))
        {
            if (!Cron.TryParse(s.Cron, out var cron, out _)) continue;
            // Only the first firing after the checkpoint is looked at. Several firings in one gap
            // cause a single switch, and later schedules in the list override earlier ones for the
            // same minute.
            var next = cron.Next(last);
            if (next == null || next > now) continue;
            // An entry with no ServerIds applies to every served server.
            foreach (var id in s.ServerIds.Count > 0 ? s.ServerIds : C.ServerIds)
                outp.Add((await Switch(id, s.Profile, "schedule " + s.Name)).msg);
        }
        return outp;
    }

    /// <summary>What profile a server should be on at the given time from its schedule alone, ignoring
    /// any reverts in flight and any manual switch since.</summary>
    public string? ScheduledProfileAt(string id, DateTime now)
    {
        DateTime best = DateTime.MinValue;
        string? bestProf = null;
        // Among matching entries the latest firing wins. With equal times the first in list order
        // is kept, because the comparison is strict.
        foreach (var s in C.Schedule.Where(s => s.Enabled && (s.ServerIds.Count == 0 || s.ServerIds.Contains(id, StringComparer.OrdinalIgnoreCase))))
        {
            if (!Cron.TryParse(s.Cron, out var cron, out _)) continue;
            // most recent firing at or before now, within the past eight days
            DateTime from = now.AddDays(-8);
            DateTime? last = null;
            while (true)
            {
                // Steps forward one firing at a time. This relies on Next returning a time
                // strictly after its argument, or the loop would not end.
                var n = cron.Next(from);
                if (n == null || n > now) break;
                last = n;
                from = n.Value;
            }
            if (last == null) continue;
            if (last.Value > best) { best = last.Value; bestProf = s.Profile; }
        }
        return bestProf;
    }

    /// <summary>Event hook: switch the named servers onto an event's profile for its window.</summary>
    public async Task OnEvent(EventDef ev, List<string> servers)
    {
        if (!C.Enabled || string.IsNullOrWhiteSpace(ev.DynamicProfile)) return;
        // At least one minute, so an event profile always gets a revert even when the minutes are
        // 0 or negative.
        foreach (var id in servers.Where(Served)) Log((await Switch(id, ev.DynamicProfile, "event " + ev.Name, Math.Max(1, ev.DynamicProfileMinutes))).msg);
    }

    public bool Running => listener != null;
    public void Start()
    {
        if (!C.Enabled || listener != null) return;
        // Exclusive, so two managers cannot both bind this and one serve stale or wrong files.
        var l = new TcpListener(IPAddress.Parse(C.BindAddress), DynamicConfigConfig.EffectivePort(C)) { ExclusiveAddressUse = true };
        l.Start();
        listener = l;
        cts = new CancellationTokenSource();
        Log($"HTTP server on {C.BindAddress}:{BoundPort} serving {string.Join(", ", C.ServerIds.Select(Url))}");
        _ = Task.Run(() => Loop(cts.Token));
    }
    public int BoundPort => (listener?.LocalEndpoint as IPEndPoint)?.Port ?? 0;

    async Task Loop(CancellationToken ct)
    {
        while (!ct.IsCancellationRequested)
        {
            TcpClient c;
            // Stop cancels the token and closes the listener. Either ends the accept with an
            // exception, which ends the loop.
            try { c = await listener!.AcceptTcpClientAsync(); } catch { break; }
            // Each connection is handled on its own task and always disposed. Handler errors are
            // swallowed so one bad client cannot stop the listener.
            _ = Task.Run(async () => { using (c) try { await Handle(c); } catch { } });
        }
    }

    async Task Handle(TcpClient c)
    {
        // Socket timeouts do not govern async reads, so the 5 s token below is what bounds a
        // client that never finishes sending.
        c.ReceiveTimeout = 5000; c.SendTimeout = 5000;
        var s = c.GetStream();
        var buf = new byte[4096];
        var n = 0;
        using var to = new CancellationTokenSource(5000);
        using var _ = to.Token.Register(() => c.Close());
        // Read until the end of the headers (or the buffer / a silent client stops us).
        while (n < buf.Length)
        {
            var r = await s.ReadAsync(buf.AsMemory(n), to.Token);
            if (r <= 0) break;
            n += r;
            // The whole buffer is decoded again after every read. Requests over 4096 bytes are
            // parsed from their first 4096 bytes only.
            if (Encoding.ASCII.GetString(buf, 0, n).Contains("\r\n\r\n")) break;
        }
        var req = Encoding.ASCII.GetString(buf, 0, n).Split("\r\n")[0].Split(' ');
        var code = 404; var body = "not found\n";
        if (req.Length >= 2 && (req[0] == "GET" || req[0] == "HEAD"))
        {
            // The query string and the outer slashes are dropped. Example:
            // "/srv1/dynamicconfig.ini?x=1" gives ["srv1", "dynamicconfig.ini"].
            var parts = req[1].Split('?')[0].Trim('/').Split('/');
            if (parts.Length == 2 && parts[1].Equals("dynamicconfig.ini", StringComparison.OrdinalIgnoreCase) && Served(parts[0]))
            { code = 200; body = Render(parts[0]); }
        }
        else code = 405;
        var payload = Encoding.UTF8.GetBytes(req.Length > 0 && req[0] == "HEAD" ? "" : body);
        // HEAD sends an empty payload but still reports the GET body length in Content-Length.
        var head = $"HTTP/1.1 {code} {(code == 200 ? "OK" : code == 405 ? "Method Not Allowed" : "Not Found")}\r\nContent-Type: text/plain; charset=utf-8\r\nContent-Length: {Encoding.UTF8.GetByteCount(body)}\r\nCache-Control: no-cache\r\nConnection: close\r\n\r\n";
        await s.WriteAsync(Encoding.ASCII.GetBytes(head));
        await s.WriteAsync(payload);
    }

    /// <summary>
    /// Listener is cleared even if stopping throws, so Start can bind again.
    /// </summary>
    public void Stop() { try { cts?.Cancel(); listener?.Stop(); } catch { } listener = null; }
    public void Dispose() => Stop();
}
