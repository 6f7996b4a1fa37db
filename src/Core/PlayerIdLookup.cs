using System.Text.Json.Nodes;

namespace BradaBex.Core;

/// <summary>EOS id or name -> PlayerDataID. Offline: parse the server's arkprofile files (they carry
/// UniqueNetIdRepl = EOS, PlayerDataID, character name). Fallback: the captured player directory.
/// One data source per answer - a cross-server directory guess is flagged, never silent (ids can
/// differ between servers).</summary>
public static class PlayerIdLookup
{
    /// <summary>Map save folders (holding arkprofile files) of one backed-up ARK server. Used to restore a player without running that server.</summary>
    public static List<string> MapDirsFor(ManagerConfig cfg, string id)
    {
        // Match on the backup's own Id first, then on the managed server id it is linked to; both
        // comparisons ignore case.
        var b = cfg.PlayerBackups.Servers.FirstOrDefault(s => s.Id.Equals(id, StringComparison.OrdinalIgnoreCase))
             ?? cfg.PlayerBackups.Servers.FirstOrDefault(s => string.Equals(s.ManagedId, id, StringComparison.OrdinalIgnoreCase));
        // A backup entry with no map folders falls through to the managed server's root instead of
        // returning an empty list.
        if (b != null) { var d = b.MapDirs(); if (d.Count > 0) return d; }
        var managed = cfg.Get(id);
        // Unknown id on both sides gives an empty list, so Lookup simply skips the arkprofile
        // pass.
        return managed == null ? new() : new PbServer { Id = managed.Id, Root = managed.Root }.MapDirs();
    }

    /// <summary>
    /// Splits "a=1 b=2" into {a:1, b:2}; tokens without '=' or starting with '=' are dropped, and a
    /// repeated key keeps its last value.
    /// </summary>
    private static Dictionary<string, string> Kv(string line)
    {
        var d = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        foreach (var t in (line ?? "").Split(' ', StringSplitOptions.RemoveEmptyEntries))
        { int i = t.IndexOf('='); if (i > 0) d[t[..i]] = t[(i + 1)..]; }
        return d;
    }

    /// <summary>Newest arkprofile on any map of the given ARK server, so a player whose id you only know
    /// from their name (and who is not online right now) can still be restored.</summary>
    public static async Task<Result> Lookup(ManagerConfig cfg, string server, string q, bool useRcon = true)
    {
        // Null and whitespace-only queries both end up empty and return early with ok=false.
        q = (q ?? "").Trim();
        var r = new Result { server = server, query = q };
        if (q.Length == 0) { r.note = "no EOS id or name given"; return r; }

        // The EOS check decides between opening a few named files and scanning the whole folder by
        // name.
        bool isEos = QuickActions.IsEos(q);
        r.tried.Add("arkprofile");
        foreach (var dir in MapDirsFor(cfg, server))
        {
            try
            {
                IEnumerable<string> files;
                // Up to three casings are probed because the file name casing is not fixed;
                // Distinct drops duplicates when the id is already all lower or upper case.
                if (isEos)
                    // EOS files are named by the EOS id - no scan needed.
                    files = new[] { Path.Combine(dir, q.ToLowerInvariant() + ".arkprofile"),
                                    Path.Combine(dir, q + ".arkprofile"),
                                    Path.Combine(dir, q.ToUpperInvariant() + ".arkprofile") }.Distinct().Where(File.Exists);
                else
                    //allow: bounded memory - an ARK install can hold tens of thousands of profiles
                    files = Directory.EnumerateFiles(dir, "*.arkprofile").Take(5000);

                var hits = new List<(ArkProfileParser.Result R, string Path)>();
                foreach (var f in files)
                {
                    byte[] data;
                    // ReadWrite|Delete sharing lets the read succeed while the running server
                    // holds the profile open or replaces it.
                    try { using var fs = new FileStream(f, FileMode.Open, FileAccess.Read, FileShare.ReadWrite | FileShare.Delete); data = new byte[fs.Length]; fs.ReadExactly(data); }
                    catch (Exception) { continue; }   // profile being written right now
                    var pr = ArkProfileParser.Parse(data, Path.GetFileName(f));
                    // A name query matches the character name or the player name,
                    // case-insensitively; an EOS query accepts whatever profile the file name
                    // picked.
                    if (isEos || string.Equals(pr.CharacterName, q, StringComparison.OrdinalIgnoreCase)
                              || string.Equals(pr.PlayerName, q, StringComparison.OrdinalIgnoreCase))
                    {
                        // A profile that matched but has no PlayerDataID is not counted as a hit.
                        if (pr.PlayerDataId != null) hits.Add((pr, f));
                        // For EOS one readable file is enough; the other casings name the same
                        // player.
                        if (isEos) break;
                    }
                }
                if (hits.Count > 0)
                {
                    // Several profiles sharing one name: the most recently written file wins, and
                    // the note tells the caller to use the EOS id.
                    var best = hits.OrderByDescending(x => File.GetLastWriteTime(x.Path)).First();
                    r.ok = true; r.playerId = best.R.PlayerDataId; r.eos = best.R.EosId;
                    r.name = best.R.CharacterName ?? best.R.PlayerName;
                    // The source names the map folder, so the caller knows which map the id came
                    // from.
                    r.source = "arkprofile:" + Path.GetFileName(dir);
                    if (hits.Count > 1) r.note = $"{hits.Count} profiles named {q} - newest shown; use the EOS id";
                    return r;
                }
            }
            catch (Exception) { /* map not present - try the next */ }
        }

        // Fall back to the captured player directory - cached identity, may belong to another server.
        r.tried.Add("directory");
        PlayerDirectoryData dirFile;
        try
        {
            dirFile = new PlayerDirectory(cfg.PlayerBackups).Load();
            // Only ArgumentException is caught here; any other failure while loading or resolving
            // the directory propagates to the caller.
            var (e2, id2, n2) = QuickActions.Resolve(dirFile, q);
            if (id2 != null)
            {
                r.ok = true; r.playerId = id2; r.eos = e2; r.name = n2; r.source = "directory";
                r.note = "from the player directory - may belong to another server (ids can differ per server); verify before use";
                return r;
            }
        }
        catch (ArgumentException ae) { r.note = (r.note == null ? "" : r.note + "; ") + ae.Message; }

        // Keeps an earlier note (such as the duplicate-name or directory error text) rather than
        // overwriting it.
        r.note ??= "not found";
        return r;             // ok=false, reason in note
    }

    /// <summary>Runs an RCON command on one server and returns the raw answer.</summary>
    public static Func<ManagerConfig, string, string, Task<string>> RconFor = async (cfg, id, cmd) =>
    {
        // Targets are matched case-insensitively; an unknown id throws instead of returning an
        // empty answer.
        var t = QuickActions.Targets(cfg).FirstOrDefault(x => x.Id.Equals(id, StringComparison.OrdinalIgnoreCase))
                ?? throw new ArgumentException("Unknown server " + id);
        // The command is given 8000 as its limit.
        return await t.Exec(cmd, 8000);
    };

    public class Result
    {
        public bool ok { get; set; }
        public string? server { get; set; }
        public string? query { get; set; }
        public string? eos { get; set; }
        public string? playerId { get; set; }
        public string? name { get; set; }
        public string? source { get; set; }
        public bool online { get; set; }
        public string? note { get; set; }
        public List<string> tried { get; set; } = new();
    }
}
