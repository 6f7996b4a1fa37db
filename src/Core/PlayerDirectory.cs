using System.Globalization;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Text.RegularExpressions;

namespace BradaBex.Core;

/// <summary>
/// The cross-server player directory: who played where, under which names, in which tribe. Built
/// from the player-backup index (.arkprofile data), the game logs (join/leave and tribe kill lines)
/// and RCON ListPlayers polls; saved as JSON beside the backup index.
/// </summary>
public class PlayerDirectory
{
    public PlayerBackupConfig C { get; }
    public PlayerDirectory(PlayerBackupConfig c) { C = c; }
    public string PathJson => Path.Combine(C.StoreDir, "directory.json");

    static readonly JsonSerializerOptions JO = new() { WriteIndented = true };
    static readonly Regex Hex32 = new("^[0-9a-fA-F]{32}$");
    static readonly Regex Stamp = new(@"^\[(\d{4}\.\d{2}\.\d{2}-\d{2}\.\d{2}\.\d{2}:\d{3})\]");
    // "...: Alice [UniqueNetId:0002abc... Platform:None] joined this ARK!" (or "left this ARK!")
    static readonly Regex JoinRx = new(@"(?:^|:\s)([^:\[\]]+?) \[UniqueNetId:([0-9a-fA-F]{32}) Platform:([^\]]*)\] (joined|left) this ARK!");
    // "Tribe Raptors, ID 123: Day 5, 10:11:12: Tribemember Bob - Lvl 42 was killed by ..."
    static readonly Regex KillRx = new(@"Tribe (.+?), ID (\d+): Day \d+, [\d:]+: Tribemember (.+?) - Lvl (\d+) was killed");

    public PlayerDirectoryData Load()
    {
        try { return JsonSerializer.Deserialize<PlayerDirectoryData>(File.ReadAllText(PathJson)) ?? new(); }
        catch { return new(); }
    }

    void Save(PlayerDirectoryData d)
    {
        Directory.CreateDirectory(C.StoreDir);
        var tmp = PathJson + ".tmp";
        File.WriteAllText(tmp, JsonSerializer.Serialize(d, JO));
        File.Move(tmp, PathJson, true);
    }

    static PlayerRecord Rec(PlayerDirectoryData d, string eos)
    {
        var k = eos.ToLowerInvariant();
        if (!d.Players.TryGetValue(k, out var r)) d.Players[k] = r = new PlayerRecord { EosId = k };
        return r;
    }

    static void Add(List<string> l, string? v) { if (!string.IsNullOrWhiteSpace(v) && !l.Contains(v!, StringComparer.OrdinalIgnoreCase)) l.Add(v!); }

    static void Seen(PlayerRecord r, DateTime t, string server)
    {
        if (r.FirstSeen == null || t < r.FirstSeen) r.FirstSeen = t;
        if (r.LastSeen == null || t >= r.LastSeen) { r.LastSeen = t; if (server.Length > 0) r.LastServer = server; }
        Add(r.Servers, server);
    }

    /// <summary>Upserts one record per profile entry of the index (tribe entries name the tribes).
    /// Returns the number of records added or changed.</summary>
    public int MergeProfiles(IEnumerable<PbEntry> idx)
    {
        var d = Load();
        var before = d.Players.ToDictionary(kv => kv.Key, kv => JsonSerializer.Serialize(kv.Value));
        var list = idx.ToList();
        foreach (var e in list.Where(e => e.Kind == "profile").OrderBy(e => e.SourceMTime))
        {
            var eos = e.EosId.Length > 0 ? e.EosId : Hex32.IsMatch(e.FileId) ? e.FileId : null;
            if (eos == null) continue;
            var r = Rec(d, eos);
            if (e.CharacterName.Length > 0) { r.CharacterName = e.CharacterName; Add(r.CharacterNames, e.CharacterName); }
            if (e.PlayerName.Length > 0) { r.PlatformName = e.PlayerName; Add(r.PlatformNames, e.PlayerName); }
            Add(r.PlayerDataIds, e.PlayerDataId);
            if (e.Level != null) r.Level = e.Level;
            if (e.TribeId.Length > 0) r.TribeId = e.TribeId;
            Seen(r, e.SourceMTime, e.Server);
            Add(r.Sources, "arkprofile");
        }
        var tribes = list.Where(e => e.Kind == "tribe" && e.TribeId.Length > 0 && e.PlayerName.Length > 0)
            .GroupBy(e => e.TribeId).ToDictionary(g => g.Key, g => g.OrderBy(e => e.SourceMTime).Last().PlayerName);
        foreach (var r in d.Players.Values)
            if (r.TribeId.Length > 0 && tribes.TryGetValue(r.TribeId, out var tn)) r.TribeName = tn;
        int n = d.Players.Count(kv => !before.TryGetValue(kv.Key, out var b) || b != JsonSerializer.Serialize(kv.Value));
        Save(d);
        return n;
    }

    /// <summary>Reads the game logs of every enabled backup server (Saved/Logs beside SavedArks), and
    /// with UseArkasmLogs the ArkASM logs folder under the server root: joins and leaves update
    /// names, servers and last seen; tribe kill lines give tribe, character and level.</summary>
    public (int Files, int JoinEvents, int KillLines, int AsmEvents, int NewPlayers) ScanLogs()
    {
        var d = Load();
        int files = 0, joins = 0, kills = 0, asm = 0, before = d.Players.Count;
        foreach (var s in C.Servers.Where(s => s.Enabled))
        {
            var dirs = new List<(string dir, bool asm)>();
            if (s.FindSavedArks() is { } sa) dirs.Add((Path.GetFullPath(Path.Combine(sa, "..", "Logs")), false));
            if (C.UseArkasmLogs && s.Root.Length > 0) dirs.Add((Path.Combine(s.Root, "Logs"), true));
            foreach (var (dir, isAsm) in dirs)
            {
                if (!Directory.Exists(dir)) continue;
                foreach (var f in Directory.GetFiles(dir, "*.log"))
                {
                    string text;
                    try
                    {
                        using var fs = new FileStream(f, FileMode.Open, FileAccess.Read, FileShare.ReadWrite | FileShare.Delete);
                        text = new StreamReader(fs).ReadToEnd();
                    }
                    catch { continue; }
                    files++;
                    var mtime = File.GetLastWriteTime(f);
                    foreach (var line in text.Split('\n'))
                    {
                        var m = JoinRx.Match(line);
                        if (m.Success)
                        {
                            var r = Rec(d, m.Groups[2].Value);
                            var name = m.Groups[1].Value.Trim();
                            if (r.PlatformName.Length == 0 || m.Groups[4].Value == "joined") r.PlatformName = name;
                            Add(r.PlatformNames, name);
                            d.Sids[name.ToLowerInvariant()] = r.EosId;
                            Seen(r, LineTime(line) ?? mtime, s.Id);
                            Add(r.Sources, isAsm ? "arkasm" : "log");
                            if (isAsm) asm++; else joins++;
                            continue;
                        }
                        var k = KillRx.Match(line);
                        if (!k.Success) continue;
                        kills++;
                        var who = d.Players.Values.Where(p => p.CharacterName.Equals(k.Groups[3].Value, StringComparison.OrdinalIgnoreCase)
                            || p.CharacterNames.Contains(k.Groups[3].Value, StringComparer.OrdinalIgnoreCase)).ToList();
                        // A character name shared by several players is not guessed at.
                        if (who.Count != 1) continue;
                        who[0].TribeName = k.Groups[1].Value; who[0].TribeId = k.Groups[2].Value;
                        who[0].Level = int.Parse(k.Groups[4].Value);
                        Add(who[0].Sources, "log");
                    }
                }
            }
        }
        d.LastLogScan = DateTime.Now;
        Save(d);
        return (files, joins, kills, asm, d.Players.Count - before);
    }

    /// <summary>Local time of a line's engine stamp ([yyyy.MM.dd-HH.mm.ss:fff], UTC).</summary>
    static DateTime? LineTime(string line) =>
        Stamp.Match(line.Trim()) is { Success: true } m && DateTime.TryParseExact(m.Groups[1].Value, "yyyy.MM.dd-HH.mm.ss:fff",
            CultureInfo.InvariantCulture, DateTimeStyles.AssumeUniversal, out var t) ? t : null;

    public bool PollDue(DateTime now) =>
        C.PollPlayersSeconds > 0 && (now - (Load().LastPoll ?? DateTime.MinValue)).TotalSeconds >= C.PollPlayersSeconds;

    /// <summary>ListPlayers on every enabled backup server; each online player is upserted with
    /// LastSeen and LastServer. Returns the servers that answered and the players online.</summary>
    public async Task<(int answered, int online)> Poll()
    {
        var replies = new List<(PbServer s, string reply)>();
        foreach (var s in C.Servers.Where(s => s.Enabled))
        {
            try { replies.Add((s, await QuickActions.LiveRcon(s, "ListPlayers", 5000))); }
            catch (Exception e) { SafeLog.Write($"[players] poll {s.Id}: " + SafeLog.Redact(e.Message)); }
        }
        var d = Load();
        var now = DateTime.Now;
        int online = 0;
        foreach (var (s, reply) in replies)
            foreach (var pl in Rcon.ParsePlayers(reply))
            {
                online++;
                if (!Hex32.IsMatch(pl.Id)) continue;
                var r = Rec(d, pl.Id);
                if (r.PlatformName.Length == 0) r.PlatformName = pl.Name;
                Add(r.PlatformNames, pl.Name);
                Seen(r, now, s.Id);
                Add(r.Sources, "rcon");
            }
        d.LastPoll = now;
        Save(d);
        return (replies.Count, online);
    }

    /// <summary>Trimmed, case-insensitive substring match over ids, names and tribe; "" = all.</summary>
    public static IEnumerable<PlayerRecord> Search(PlayerDirectoryData d, string q)
    {
        q = (q ?? "").Trim();
        if (q.Length == 0) return d.Players.Values;
        bool Hit(string? v) => !string.IsNullOrEmpty(v) && v!.IndexOf(q, StringComparison.OrdinalIgnoreCase) >= 0;
        return d.Players.Values.Where(r => Hit(r.EosId) || Hit(r.PlatformName) || Hit(r.CharacterName)
            || Hit(r.TribeName) || Hit(r.TribeId) || r.PlayerDataIds.Any(Hit)
            || r.PlatformNames.Any(Hit) || r.CharacterNames.Any(Hit));
    }
}

/// <summary>The saved player directory: one record per player, keyed by lower-case EOS id.</summary>
public class PlayerDirectoryData
{
    public Dictionary<string, PlayerRecord> Players { get; set; } = new();
    /// <summary>name → EOS id cache</summary>
    public Dictionary<string, string> Sids { get; set; } = new();
    public DateTime? LastLogScan { get; set; }
    public DateTime? LastPoll { get; set; }
}

/// <summary>What the directory knows of one player, gathered from profiles, logs and RCON.</summary>
public class PlayerRecord
{
    public string EosId { get; set; } = "";
    public string PlatformName { get; set; } = "";
    public string CharacterName { get; set; } = "";
    public string TribeId { get; set; } = "";
    public string TribeName { get; set; } = "";
    public string LastServer { get; set; } = "";
    public List<string> PlayerDataIds { get; set; } = new();
    public List<string> PlatformNames { get; set; } = new();
    public List<string> CharacterNames { get; set; } = new();
    public List<string> Servers { get; set; } = new();
    public List<string> Sources { get; set; } = new();
    public int? Level { get; set; }
    public DateTime? FirstSeen { get; set; }
    public DateTime? LastSeen { get; set; }
    /// <summary>UI display: CharacterName > platform name > EOS id.</summary>
    [JsonIgnore] public string Display => CharacterName.Length > 0 ? CharacterName : PlatformName.Length > 0 ? PlatformName : EosId;
}
