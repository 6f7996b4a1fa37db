/*
 * Keeps the manager's settings and per-server runtime state as JSON files under BaseDir, and
 * checks a server profile's ports. Load reads the whole settings file into typed sections.
 * SaveMerged, AddSectionIfMissing and SetSectionValue instead edit the file as a raw JSON tree, so
 * keys and sections they do not touch stay as they are on disk. These three write a temporary file
 * and move it over the original, and the last two first keep a timestamped copy. ServerState keeps
 * one file per server id in StateDir, and Guard rejects profiles whose ports are unset, out of
 * range or shared.
 */
using System.Collections.Concurrent;
using System.Text.Json;
using System.Text.Json.Nodes;

namespace BradaBex.Core;

public class ManagerConfig
{
    /// <summary>
    /// Every path below is recomputed from BaseDir on each access, so setting BaseDir before the
    /// first Load or Save moves the settings, state and backup locations together.
    /// </summary>
    public static string BaseDir { get; set; } = Product.DefaultDataDir;
    public static string CfgPath => Path.Combine(BaseDir, Product.ConfigFileName);
    public static string StateDir => Path.Combine(BaseDir, "state");
    public static string BackupDir => Path.Combine(BaseDir, "backups");

    public List<ServerProfile> Servers { get; set; } = new();
    public int BackupKeep { get; set; } = 20;
    public PlayerBackupConfig PlayerBackups { get; set; } = new();
    public WorldBackupConfig WorldBackups { get; set; } = new();
    public LiveActionsConfig LiveActions { get; set; } = new();
    public EventConfig Events { get; set; } = new();
    public ScheduledMessagesConfig ScheduledMessages { get; set; } = new();
    public ModUpdateConfig ModUpdates { get; set; } = new();
    public DynamicConfigConfig DynamicConfig { get; set; } = new();
    public VpnWatchConfig VpnWatch { get; set; } = new();
    public PerfLogConfig PerfLog { get; set; } = new();
    public bool StartMinimized { get; set; } = true;

    public static ManagerConfig Load()
    {
        try
        {
            if (File.Exists(CfgPath))
            {
                var json = File.ReadAllText(CfgPath);
                // The ?? new() covers a file whose whole content is the JSON literal null.
                var c = JsonSerializer.Deserialize<ManagerConfig>(json) ?? new();
                // existing configs may predate a section - materialise them in the file so
                // the user has something to edit
                c.PlayerBackups ??= new();
                c.WorldBackups ??= new();
                c.LiveActions ??= new();
                c.Events ??= new();
                c.ScheduledMessages ??= new();
                c.ModUpdates ??= new();
                c.DynamicConfig ??= new();
                c.VpnWatch ??= new();
                c.PerfLog ??= new();
                // Saves only when a listed section name is absent from the raw text, so an
                // up-to-date file is not rewritten on every start. A failed write-back still
                // returns the config just loaded.
                if (!json.Contains("\"ScheduledMessages\"") || !json.Contains("\"ModUpdates\"")
                    || !json.Contains("\"DynamicConfig\"") || !json.Contains("\"PlayerBackups\"")
                    || !json.Contains("\"WorldBackups\"") || !json.Contains("\"LiveActions\"")
                    || !json.Contains("\"Events\""))
                    try { c.Save(); } catch (Exception ex) { SafeLog.Write("Config write-back failed: " + ex.Message); }
                return c;
            }
        }
        catch (Exception ex) { SafeLog.Write("Config load failed: " + ex.Message); }
        // Reached both when the file is absent and after a failed load.
        return new ManagerConfig();
    }

    static readonly JsonSerializerOptions JO = new() { WriteIndented = true };

    /// <summary>
    /// Writes the whole object straight over the file, so any section on disk that this instance
    /// lacks or holds differently is replaced; the merging methods below keep the rest of the file
    /// instead.
    /// </summary>
    public void Save()
    {
        Directory.CreateDirectory(BaseDir);
        File.WriteAllText(CfgPath, JsonSerializer.Serialize(this, JO));
    }

    /// <summary>Merges one server profile (and optionally the dynamic-config port) into the
    /// file on disk, leaving every other section as it currently is there.</summary>
    public static void SaveMerged(ServerProfile p, int? dynPort = null)
    {
        JsonObject? root = null;
        try
        {
            if (File.Exists(CfgPath))
                root = JsonNode.Parse(File.ReadAllText(CfgPath)) as JsonObject;
        }
        catch (Exception ex)
        {
            SafeLog.Write("SaveMerged: could not parse existing config (" + ex.Message + ") - NOT saving.");
            // Rethrowing stops the method before the defaults below could overwrite a file that
            // exists but cannot be parsed.
            throw;
        }
        // Reached when the file is missing or its root is not a JSON object; in that case the tree
        // starts from a default configuration.
        root ??= JsonNode.Parse(JsonSerializer.Serialize(new ManagerConfig()))!.AsObject();
        if (p != null)
        {
            var servers = root["Servers"] as JsonArray;
            if (servers == null) { servers = new JsonArray(); root["Servers"] = servers; }
            var incoming = JsonNode.Parse(JsonSerializer.Serialize(p))!.AsObject();
            // Profiles are matched by Id ignoring case, so "Main" and "main" update the same
            // entry.
            var existing = servers.OfType<JsonObject>()
                .FirstOrDefault(o => string.Equals((string?)o["Id"], p.Id, StringComparison.OrdinalIgnoreCase));
            if (existing == null) servers.Add(incoming);
            else
            {
                // Each incoming property overwrites the stored one, while properties found only in
                // the stored entry are kept. ToList snapshots the pairs so incoming can change
                // during the loop. Each value is detached from incoming first because a JSON node
                // can belong to only one parent.
                foreach (var kv in incoming.ToList())
                {
                    incoming.Remove(kv.Key);
                    existing[kv.Key] = kv.Value;
                }
            }
        }
        if (dynPort.HasValue)
        {
            var dyn = root["DynamicConfig"] as JsonObject;
            if (dyn == null) { dyn = new JsonObject(); root["DynamicConfig"] = dyn; }
            // Only Port is set; other DynamicConfig keys in the file stay unchanged.
            dyn["Port"] = dynPort.Value;
        }
        Directory.CreateDirectory(BaseDir);
        // The text is written to a .tmp file and then moved over the original, so a failed write
        // leaves the previous file in place.
        var tmp = CfgPath + ".tmp";
        File.WriteAllText(tmp, root.ToJsonString(JO));
        File.Move(tmp, CfgPath, true);
    }

    /// <summary>
    /// Adds a whole top-level section only when the file exists and lacks that key, and returns
    /// true only when it wrote; an unreadable file or a non-object root throws instead.
    /// </summary>
    public static bool AddSectionIfMissing(string name, object value)
    {
        if (!File.Exists(CfgPath)) return false;
        var root = JsonNode.Parse(File.ReadAllText(CfgPath)) as JsonObject
            ?? throw new InvalidDataException("servermanager.json is not a JSON object");
        if (root.ContainsKey(name)) return false;
        // The backup is the config path plus .bak-<name>-yyyyMMdd-HHmmss. Because overwrite is
        // false, an existing backup with that name makes File.Copy throw before the config is
        // changed.
        File.Copy(CfgPath, CfgPath + ".bak-" + name + "-" + DateTime.Now.ToString("yyyyMMdd-HHmmss"), false);
        // Serializing and reparsing turns any object into a JSON node keyed by its property names.
        root[name] = JsonNode.Parse(JsonSerializer.Serialize(value));
        var tmp = CfgPath + ".tmp";
        File.WriteAllText(tmp, root.ToJsonString(JO));
        File.Move(tmp, CfgPath, true);
        return true;
    }

    /// <summary>Sets one key inside an existing section; returns the previous value as JSON.</summary>
    public static string SetSectionValue(string section, string key, object value)
    {
        if (!File.Exists(CfgPath)) throw new FileNotFoundException("servermanager.json not found", CfgPath);
        var root = JsonNode.Parse(File.ReadAllText(CfgPath)) as JsonObject
            ?? throw new InvalidDataException("servermanager.json is not a JSON object");
        var sec = root[section] as JsonObject;
        if (sec == null) throw new InvalidDataException("section " + section + " is missing - run --vpn-config-init first");
        // A key holding 25 gives "25", a key set to JSON null gives "null", and an absent key
        // gives "(missing)".
        string old = !sec.ContainsKey(key) ? "(missing)" : sec[key]?.ToJsonString() ?? "null";
        File.Copy(CfgPath, CfgPath + ".bak-" + section + "-" + key + "-" + DateTime.Now.ToString("yyyyMMdd-HHmmss"), false);
        sec[key] = JsonNode.Parse(JsonSerializer.Serialize(value));
        var tmp = CfgPath + ".tmp";
        File.WriteAllText(tmp, root.ToJsonString(JO));
        File.Move(tmp, CfgPath, true);
        return old;
    }

    /// <summary>
    /// Case-insensitive lookup by Id; returns null when no profile matches.
    /// </summary>
    public ServerProfile? Get(string id) =>
        Servers.FirstOrDefault(s => s.Id.Equals(id, StringComparison.OrdinalIgnoreCase));
}

/// <summary>
/// Runtime bookkeeping for one server, stored in its own file under StateDir rather than in the
/// settings file.
/// </summary>
public class ServerState
{
    public bool WantRunning { get; set; }
    public int? Pid { get; set; }
    public DateTime? StartedAt { get; set; }
    public string LastAction { get; set; } = "";
    public int RconFails { get; set; }
    public List<DateTime> Crashes { get; set; } = new();
    public DateTime? NextRestartAt { get; set; }
    public DateTime? LastUpdateCheck { get; set; }
    public string LastUpdateResult { get; set; } = "";
    public int? ChildPid { get; set; }
    public DateTime? StuckReportedFor { get; set; }
    public int? ExternalWarnedPid { get; set; }
    public DateTime? StuckLastAlert { get; set; }
    public bool LaunchedVanilla { get; set; }
    public DateTime? JoinableAt { get; set; }
    public DateTime? JoinableForStart { get; set; }
    public int? JoinableForPid { get; set; }
    public List<LaunchRec> Launches { get; set; } = new();

    /// <summary>
    /// The id goes straight into the file name, e.g. id "main" maps to StateDir/main.state.json.
    /// </summary>
    private static string P(string id) => Path.Combine(ManagerConfig.StateDir, id + ".state.json");

    public static ServerState Load(string id)
    {
        // A missing, unreadable or malformed file gives a fresh default state, because the catch
        // takes every exception.
        try { return JsonSerializer.Deserialize<ServerState>(File.ReadAllText(P(id))) ?? new(); }
        catch { return new(); }
    }

    public void Save(string id)
    {
        Directory.CreateDirectory(ManagerConfig.StateDir);
        // Uses the same temp-then-move replacement as the settings writers.
        var tmp = P(id) + ".tmp";
        File.WriteAllText(tmp, JsonSerializer.Serialize(this));
        File.Move(tmp, P(id), true);
    }
}

public class LaunchRec
{
    public int Pid { get; set; }
    public int? ChildPid { get; set; }
    public DateTime At { get; set; }
    public bool Vanilla { get; set; }
}

public static class Guard
{
    /// <summary>
    /// The array is empty, so IsLivePort returns false for every port and ProtectedPorts yields
    /// nothing.
    /// </summary>
    public static readonly int[] LiveGamePorts = new int[0];
    private static readonly ConcurrentDictionary<string, bool> logged = new();

    public static bool IsLivePort(int port) => LiveGamePorts.Contains(port);

    /// <summary>
    /// Yields each live port except the profile's own game port when that profile has LiveAllowed
    /// set; a null profile protects all of them.
    /// </summary>
    public static IEnumerable<int> ProtectedPorts(ServerProfile self) =>
        LiveGamePorts.Where(port => self == null || !self.LiveAllowed || self.GamePort != port);

    /// <summary>
    /// The checks run in order: missing profile, unset ports, ports above 65535, then shared ports.
    /// Example: game 7777, query 7777 and RCON 27020 pass the range checks and fail on the shared
    /// port.
    /// </summary>
    public static void Check(ServerProfile p)
    {
        if (p == null) throw new GuardException("Unknown server id (not in the config).");
        if (p.RconPort <= 0 || p.GamePort <= 0 || p.QueryPort <= 0)
            throw new GuardException("Ports not configured.");
        if (p.GamePort > 65535 || p.QueryPort > 65535 || p.RconPort > 65535)
            throw new GuardException("Ports must be between 1 and 65535.");
        if (p.GamePort == p.QueryPort || p.GamePort == p.RconPort || p.QueryPort == p.RconPort)
            throw new GuardException("Game, query, and RCON ports must be different.");
    }

    public static void ResetLog() => logged.Clear();
}

public class GuardException : Exception
{
    public GuardException(string m) : base(m) { }
}
