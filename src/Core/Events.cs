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
