namespace BradaBex.Core;

/// <summary>Per-server configuration for Discord OMEGA-style mod auto-updates (OPT-IN).</summary>
public class ModUpdateConfig
{
    /// <summary>Master switch. When false, no mod checking, staging, or update occurs (default).</summary>
    public bool Enabled { get; set; }

    /// <summary>Effective defer flag: a PerServer override wins when present, otherwise the global value.</summary>
    public bool DeferFor(string? id)
    {
        // The override lookup compares keys case-insensitively itself, so it still works when a
        // deserialized dictionary lost its comparer; a null override value falls through to the
        // global setting.
        if (PerServer != null && id != null)
            foreach (var kv in PerServer)
                if (kv.Key.Equals(id, StringComparison.OrdinalIgnoreCase) && kv.Value?.DeferWhileEventBusy is { } o)
                    return o;
        return DeferWhileEventBusy;
    }

    // The ONLY servers this is allowed to touch. Empty = nothing can be updated (safety).
    public List<string> ServerIds { get; set; } = new();
    // Mod / workshop / project IDs to watch.
    public List<string> ModIds { get; set; } = new();
    // Watched IDs to ignore for triggering updates.
    public List<string> IgnoreModIds { get; set; } = new();
    // Provider key for CurseForge mods (sent as "x-api-key"). Leave empty for Steam-only setups.
    public string CurseForgeApiKey { get; set; } = "";
    /// <summary>
    /// Requests for CurseForge mods go to this base address.
    /// </summary>
    public string CurseForgeBaseUrl { get; set; } = "https://api.curseforge.com";
    /// <summary>
    /// Interval between mod checks, in minutes.
    /// </summary>
    public int CheckMinutes { get; set; } = 30;
    /// <summary>
    /// Comma-separated minutes before a restart at which players are warned.
    /// </summary>
    public string WarnMinutes { get; set; } = "15,5,1";
    /// <summary>Postpone the server's single scheduled restart while the boss/events bot reports an active fight (OMEGA mod-restart semantics — a defer REPLACES the restart, it never adds one). Default ON.</summary>
    public bool DeferWhileEventBusy { get; set; } = true;
    /// <summary>Per-server boss-busy override keyed by server profile Id (case-insensitive).</summary>
    public Dictionary<string, ModUpdateServerOverride>? PerServer { get; set; } = new(StringComparer.OrdinalIgnoreCase);
    // After this many failed mod checks for one server, raise one owner-level alert.
    public int MaxStatusFailures { get; set; } = 6;
    // The reason broadcast to players (wording matters).
    public string PostponedMessage { get; set; } = "Mod restart postponed, boss fight in progress";
    /// <summary>
    /// When set, mod folder write times stand in as a change signal.
    /// </summary>
    public bool FallbackFolderTimestamps { get; set; } = true;
}

/// <summary>Per-server override for the boss-busy defer behaviour.</summary>
public class ModUpdateServerOverride
{
    /// <summary>null = inherit the global setting; true/false = override for this server only.</summary>
    public bool? DeferWhileEventBusy { get; set; }
}

/// <summary>Last-check timestamp + pending update flags, per server (the "internal memory").</summary>
public class ModUpdateState
{
    public DateTime? LastCheck { get; set; }
    public Dictionary<string, DateTime> KnownFileDate { get; set; } = new();   // modId -> last seen version date
    public Dictionary<string, DateTime> FolderTimes { get; set; } = new();     // modDir -> last write (fallback)
    public int StatusFailures { get; set; }                                     // consecutive failed mod checks (alert path)
    public string LastResult { get; set; } = "";                                // "no updates" / "N pending" / "error ..."
    public List<string> ModIds { get; set; } = new();
    public string ModSource { get; set; } = "";
    public List<string> Pending { get; set; } = new();

    /// <summary>
    /// Each server's state lives in its own file named after the id inside the shared state
    /// directory.
    /// </summary>
    static string P(string id) => Path.Combine(ManagerConfig.StateDir, $"{id}.mods.json");

    public static ModUpdateState Load(string id)
    {
        // A missing, unreadable or malformed state file yields a fresh empty state rather than an
        // error.
        try { return System.Text.Json.JsonSerializer.Deserialize<ModUpdateState>(File.ReadAllText(P(id))) ?? new ModUpdateState(); }
        catch { return new ModUpdateState(); }
    }
    public void Save(string id)
    {
        // The state directory is created on first save, so Save works before any state exists.
        Directory.CreateDirectory(ManagerConfig.StateDir);
        File.WriteAllText(P(id), System.Text.Json.JsonSerializer.Serialize(this));
    }
}
