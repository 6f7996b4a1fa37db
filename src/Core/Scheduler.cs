using System.Collections.Concurrent;

namespace BradaBex.Core;

/// <summary>
/// Scheduled restarts (RestartCron / DailyRestartTimes while ScheduleEnabled) and the in-game
/// warning countdowns shared by restarts, stops, updates and mod restarts.
/// </summary>
public class Scheduler
{
    private readonly Supervisor sup;
    private ServerProfile P => sup.P;
    private int running;

    /// <summary>Time source of every countdown and schedule decision.</summary>
    public static Func<DateTime> Clock = () => DateTime.Now;
    /// <summary>Per-server cancellation of a running StopWithWarnings countdown.</summary>
    static readonly ConcurrentDictionary<string, CancellationTokenSource> stops = new(StringComparer.OrdinalIgnoreCase);

    public Scheduler(Supervisor sup) { this.sup = sup; }

    /// <summary>True while a countdown or restart started by this instance runs.</summary>
    public bool InProgress => Volatile.Read(ref running) == 1;
    /// <summary>The next scheduled restart, whether or not the schedule is enabled.</summary>
    public DateTime? Next => NextFor(P, Clock());

    static void Log(string m) => SafeLog.Write(m);

    /// <summary>"15,5,1" -> 15, 5, 1: distinct values above 0, descending; invalid tokens dropped.</summary>
    public static IEnumerable<int> ParseWarn(string? minutes) =>
        (minutes ?? "").Split(',')
            .Select(x => int.TryParse(x.Trim(), out var v) ? v : 0)
            .Where(v => v > 0).Distinct().OrderByDescending(v => v).ToList();

    /// <summary>Earliest restart strictly after `after` from RestartCron and DailyRestartTimes
    /// (comma list of HH:mm). Null when neither yields a time.</summary>
    public static DateTime? NextFor(ServerProfile p, DateTime after)
    {
        var cands = new List<DateTime>();
        if (!string.IsNullOrWhiteSpace(p.RestartCron) && Cron.TryParse(p.RestartCron, out var c, out _)
            && c.Next(after) is { } cn) cands.Add(cn);
        foreach (var t in (p.DailyRestartTimes ?? "").Split(','))
        {
            if (!TimeSpan.TryParse(t.Trim(), out var ts) || ts < TimeSpan.Zero || ts >= TimeSpan.FromDays(1)) continue;
            var d = after.Date + ts;
            if (d <= after) d = d.AddDays(1);
            cands.Add(d);
        }
        return cands.Count == 0 ? null : cands.Min();
    }

    /// <summary>
    /// Warns players over warnMinutes towards `at`: before each warning minute m (descending) it
    /// waits until at - m, asks check(m) (false stops and returns m) and sends
    /// "{WarnCommand} {Name}: {what} in {m} min". At `at` it asks check(0) and returns -1 (0 when
    /// check(0) says no). Skipped (returns at once) when SkipCountdownWhenEmpty and nobody is online.
    /// </summary>
    public static Task<int> Countdown(Supervisor sup, string warnMinutes, DateTime at, string what, Func<int, Task<bool>>? check) =>
        Countdown(sup, warnMinutes, at, what, check, CancellationToken.None);

    static async Task<int> Countdown(Supervisor sup, string warnMinutes, DateTime at, string what, Func<int, Task<bool>>? check, CancellationToken ct)
    {
        var p = sup.P;
        check ??= _ => Task.FromResult(true);
        bool skip = false;
        if (p.SkipCountdownWhenEmpty)
        {
            // An RCON failure leaves the countdown in place: players may be online.
            try { skip = Rcon.ParsePlayers(await sup.Rcon("ListPlayers", 5000)).Count == 0; }
            catch { }
            if (skip) Log($"[{p.Id}] {what}: nobody online - countdown skipped.");
        }
        if (!skip)
        {
            foreach (var m in ParseWarn(warnMinutes))
            {
                var when = at.AddMinutes(-m);
                // A warning whose time is already well past (late start) is not sent.
                if (when < Clock().AddSeconds(-30)) continue;
                if (!await WaitUntil(when, ct) || !await check(m)) return m;
                try { await sup.Rcon($"{p.WarnCommand} {p.Name}: {what} in {m} min", 8000); }
                catch (Exception e) { Log($"[{p.Id}] warning ({m} min) not sent: " + SafeLog.Redact(e.Message)); }
            }
            if (!await WaitUntil(at, ct)) return 0;
        }
        return await check(0) ? -1 : 0;
    }

    /// <summary>Waits until the clock reaches t; false when cancelled.</summary>
    static async Task<bool> WaitUntil(DateTime t, CancellationToken ct)
    {
        while (Clock() < t)
        {
            if (ct.IsCancellationRequested) return false;
            var left = t - Clock();
            await Task.Delay(left > TimeSpan.FromSeconds(1) ? TimeSpan.FromSeconds(1) : left < TimeSpan.Zero ? TimeSpan.Zero : left);
        }
        return !ct.IsCancellationRequested;
    }

    /// <summary>Counts down over StopWarnMinutes, then stops. AbortStopCountdown cancels it.</summary>
    public static async Task<(bool ok, string msg)> StopWithWarnings(Supervisor sup, string reason, Func<int, Task<bool>>? check = null)
    {
        var id = sup.P.Id;
        var cts = new CancellationTokenSource();
        if (!stops.TryAdd(id, cts)) return (false, "A stop countdown is already running.");
        try
        {
            var lead = ParseWarn(sup.P.StopWarnMinutes).DefaultIfEmpty(0).Max();
            var r = await Countdown(sup, sup.P.StopWarnMinutes, Clock().AddMinutes(lead), "stop", check, cts.Token);
            if (r != -1)
            {
                Log($"[{id}] stop countdown cancelled ({r} min left).");
                try { await sup.Rcon($"{sup.P.WarnCommand} {sup.P.Name}: stop cancelled", 8000); } catch { }
                return (false, $"Stop cancelled ({r} min left).");
            }
            return await sup.Stop(reason);
        }
        finally { stops.TryRemove(id, out _); }
    }

    public static bool StopCountdownRunning(string id) => stops.ContainsKey(id);
    public static void AbortStopCountdown(string id) { if (stops.TryGetValue(id, out var c)) c.Cancel(); }

    /// <summary>Counts down over WarnMinutes, then restarts.</summary>
    public static async Task<(bool ok, string msg)> RestartWithWarnings(Supervisor sup, string reason)
    {
        var lead = ParseWarn(sup.P.WarnMinutes).DefaultIfEmpty(0).Max();
        await Countdown(sup, sup.P.WarnMinutes, Clock().AddMinutes(lead), "restart", null);
        return await sup.Restart(reason);
    }

    /// <summary>Restart towards `at` with the WarnMinutes countdown; InProgress meanwhile.</summary>
    public Task Run(string reason, DateTime at) =>
        Interlocked.Exchange(ref running, 1) == 1 ? Task.CompletedTask : RunTaken(reason, at);

    async Task RunTaken(string reason, DateTime at)
    {
        try
        {
            await Countdown(sup, P.WarnMinutes, at, "restart", null);
            var (ok, msg) = await sup.Restart(reason);
            Log($"[{P.Id}] {reason}: {msg}");
        }
        catch (Exception e) { Log($"[{P.Id}] {reason} failed: " + SafeLog.Redact(e.Message)); }
        finally { Volatile.Write(ref running, 0); }
    }

    /// <summary>Once a second: when the schedule is on and the next restart is within the longest
    /// warning, starts its countdown and restart in the background and returns.</summary>
    public void Tick()
    {
        if (!P.ScheduleEnabled || InProgress || sup.Busy) return;
        var now = Clock();
        if (NextFor(P, now) is not { } next) return;
        // At least a minute ahead, since `next` always lies after now.
        var lead = Math.Max(1, ParseWarn(P.WarnMinutes).DefaultIfEmpty(0).Max());
        if (now < next.AddMinutes(-lead) || Interlocked.Exchange(ref running, 1) == 1) return;
        Log($"[{P.Id}] scheduled restart at {next:HH:mm} - countdown started.");
        _ = Task.Run(() => RunTaken("scheduled", next));
    }
}
