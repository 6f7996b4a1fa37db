using System.Text.Json;

namespace BradaBex.Core;

// One entry = one schedule.
public class ScheduledEntry
{
    public string Name { get; set; } = "";
    public bool Enabled { get; set; } = true;
    public string Text { get; set; } = "";            // in-game message to broadcast
    /// <summary>
    /// Used instead of Text when set; it runs only when it starts with one of
    /// AllowedCommandPrefixes.
    /// </summary>
    public string Command { get; set; } = "";         // or a literal RCON command
    /// <summary>
    /// Cron, when set, is used in place of the interval.
    /// </summary>
    public int IntervalMinutes { get; set; } = 60;
    public string Cron { get; set; } = "";            // 5-field cron
    /// <summary>
    /// 0 lets the entry run on an empty server, as with the SaveWorld default.
    /// </summary>
    public int MinPlayers { get; set; } = 1;
}

public class ScheduledMessagesConfig
{
    public bool Enabled { get; set; } = false;         // master switch
    public List<string> ServerIds { get; set; } = new();
    public string ChatCommand { get; set; } = "ServerChat";
    public List<string> AllowedCommandPrefixes { get; set; } = new()
        { "SaveWorld", "ServerChat ", "Broadcast ", "ForceUpdateDynamicConfig" };
    /// <summary>
    /// All defaults are disabled, so enabling the master switch alone sends nothing.
    /// </summary>
    public List<ScheduledEntry> Entries { get; set; } = new()
    {
        new() { Name = "Rules reminder", Enabled = false, Text = "Reminder: read the server rules on Discord. Be nice!", IntervalMinutes = 60, MinPlayers = 1 },
        new() { Name = "MOTD", Enabled = false, Text = "Welcome to the server!", Cron = "0 */3 * * *", MinPlayers = 1 },
        new() { Name = "SaveWorld", Enabled = false, Command = "SaveWorld", IntervalMinutes = 30, MinPlayers = 0 },
    };
}

// Last-run timestamps persisted across app restarts.
public class ScheduledMessagesState
{
    private static string P => Path.Combine(ManagerConfig.StateDir, "scheduled-messages.json");
    /// <summary>
    /// Keyed by entry, so runs resume on schedule after a restart instead of all firing at once.
    /// </summary>
    public Dictionary<string, DateTime> LastRun { get; set; } = new();

    public static ScheduledMessagesState Load()
    {
        try { return JsonSerializer.Deserialize<ScheduledMessagesState>(File.ReadAllText(P)) ?? new(); }
        catch { return new(); }
    }
    public void Save()
    {
        Directory.CreateDirectory(ManagerConfig.StateDir);
        File.WriteAllText(P, JsonSerializer.Serialize(this));
    }
}

/// <summary>
/// Sends the due scheduled entries to the selected servers: the chat text (cleaned) or an allowed
/// literal command, only where at least MinPlayers are online. Live (ArkASM) servers get them only
/// as LiveActions allows (AllowBroadcast for chat, AllowRawConsole for commands).
/// </summary>
public class ScheduledMessenger
{
    private readonly ManagerConfig cfg;
    private readonly Func<List<RconTarget>> targets;
    private ScheduledMessagesConfig C => cfg.ScheduledMessages;

    public ScheduledMessenger(ManagerConfig cfg, Func<List<RconTarget>>? targets = null)
    {
        this.cfg = cfg;
        this.targets = targets ?? (() => QuickActions.Targets(cfg));
    }

    static void Log(string m) => SafeLog.Write("[sched-msg] " + m);

    /// <summary>One pass: returns the names of the entries that were sent.</summary>
    public async Task<List<string>> Tick()
    {
        var fired = new List<string>();
        if (!C.Enabled) return fired;
        var st = ScheduledMessagesState.Load();
        var now = DateTime.Now;
        bool changed = false;
        List<RconTarget>? sel = null;
        var players = new Dictionary<string, int>();
        foreach (var e in C.Entries.Where(e => e.Enabled && e.Name.Length > 0))
        {
            // A new entry starts its schedule now instead of firing at once.
            if (!st.LastRun.TryGetValue(e.Name, out var last)) { st.LastRun[e.Name] = now; changed = true; continue; }
            bool due = !string.IsNullOrWhiteSpace(e.Cron)
                ? Cron.TryParse(e.Cron, out var c, out _) && c.Next(last) is { } n && n <= now
                : e.IntervalMinutes > 0 && (now - last).TotalMinutes >= e.IntervalMinutes;
            if (!due) continue;
            bool raw = !string.IsNullOrWhiteSpace(e.Command);
            string cmd;
            if (raw)
            {
                cmd = e.Command.Trim();
                if (!C.AllowedCommandPrefixes.Any(pf => cmd.StartsWith(pf, StringComparison.OrdinalIgnoreCase)))
                { Log($"{e.Name}: command not in AllowedCommandPrefixes - skipped"); continue; }
            }
            else
            {
                var text = QuickActions.CleanMsg(e.Text);
                if (text.Length == 0) continue;
                cmd = C.ChatCommand + " " + text;
            }
            sel ??= targets().Where(t => C.ServerIds.Contains(t.Id, StringComparer.OrdinalIgnoreCase)).ToList();
            int sent = 0;
            foreach (var t in sel)
            {
                if (t.Live && !(raw ? cfg.LiveActions.AllowRawConsole : cfg.LiveActions.AllowBroadcast)) continue;
                try
                {
                    if (e.MinPlayers > 0)
                    {
                        if (!players.TryGetValue(t.Id, out var count))
                            players[t.Id] = count = Rcon.ParsePlayers(await t.Exec("ListPlayers", 5000)).Count;
                        if (count < e.MinPlayers) continue;
                    }
                    await t.Exec(cmd, 10000);
                    sent++;
                }
                catch (Exception ex) { Log($"{e.Name} on {t.Id}: " + SafeLog.Redact(ex.Message)); }
            }
            // Held back (no server with enough players): stays due and goes out on a later tick.
            if (sent == 0) continue;
            st.LastRun[e.Name] = now; changed = true;
            fired.Add(e.Name);
            Log($"{e.Name} -> {sent} server(s)");
        }
        if (changed) st.Save();
        return fired;
    }
}
