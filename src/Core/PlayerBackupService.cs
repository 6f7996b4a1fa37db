/*
 * Copies each enabled server's .arkprofile and .arktribe files into a store folder, records every
 * copy with its SHA-256 hash and parsed player or tribe details in a JSON index, prunes old copies
 * through Retention, and writes a chosen copy back to a server. Snapshot and Restore both load,
 * change and save the index inside WithLock, so concurrent runs sharing the named mutex take
 * turns. Store does the per-file work for both: a shared read, a hash, a skip when unchanged
 * unless forced, ArkProfileParser for metadata, and a temp-file write. Restore checks the stored
 * hash and asks RCON whether the player is online before anything is replaced.
 */
using System.IO;
using System.Security.Cryptography;
using System.Text.Json;

namespace BradaBex.Core;

public class PlayerBackupService
{
    /// <summary>
    /// The Local\ prefix scopes this mutex to the current session; every index update in this class
    /// waits on it.
    /// </summary>
    const string MutexName = "Local\\BradaBex_playerbackups";
    public PlayerBackupConfig C { get; }
    /// <summary>
    /// Starting at MinValue makes Due true on its first call when backups are enabled and the
    /// interval is positive.
    /// </summary>
    public DateTime LastRun { get; private set; } = DateTime.MinValue;

    public PlayerBackupService(PlayerBackupConfig c) { C = c; }

    public string IndexPath => Path.Combine(C.StoreDir, "index.json");
    public string RestoreLog => Path.Combine(C.StoreDir, "restores.log");

    static void Log(string m) => SafeLog.Write($"[player-backups] {m}");

    /// <summary>An unreadable index reads as empty, except for a caller that saves it again
    /// (forWrite), which gets the error, so the saved history is never replaced by an empty one.</summary>
    public List<PbEntry> LoadIndex(bool forWrite = false)
    {
        // A missing file, or JSON that reads as null, yields an empty list.
        try { if (File.Exists(IndexPath)) return JsonSerializer.Deserialize<List<PbEntry>>(File.ReadAllText(IndexPath)) ?? new List<PbEntry>(); }
        catch (Exception ex) when (!forWrite) { Log($"index load failed: {ex.Message}"); }
        return new();
    }
    void SaveIndex(List<PbEntry> idx)
    {
        Directory.CreateDirectory(C.StoreDir);
        // The index is written beside itself and then moved over the old one, so a failed write
        // leaves the previous index intact.
        var tmp = IndexPath + ".tmp";
        File.WriteAllText(tmp, JsonSerializer.Serialize(idx, JO));
        File.Move(tmp, IndexPath, true);
    }
    static readonly JsonSerializerOptions JO = new() { WriteIndented = false };

    static T WithLock<T>(Func<T> f)
    {
        using var mtx = new Mutex(false, MutexName);
        bool own;
        try { own = mtx.WaitOne(TimeSpan.FromMinutes(2)); }
        catch (AbandonedMutexException) { own = true; }
        if (!own) throw new Exception("player-backup store busy");
        // f runs synchronously on the thread that acquired the mutex, which ReleaseMutex requires.
        try { return f(); } finally { if (own) mtx.ReleaseMutex(); }
    }

    // Game files may be locked by the server process; open allowing sharing, retry on transient lock
    static byte[] ReadShared(string path)
    {
        // IOException is retried on attempts 0, 1 and 2 with a 500 ms pause; the fourth failure
        // propagates, so at most four tries and about 1.5 s of waiting.
        for (int attempt = 0; ; attempt++)
        {
            try
            {
                // ReadWrite and Delete sharing let the open succeed while the game server still
                // holds the file.
                using var fs = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite | FileShare.Delete);
                using var ms = new MemoryStream();
                fs.CopyTo(ms);
                return ms.ToArray();
            }
            catch (IOException) when (attempt < 3) { System.Threading.Thread.Sleep(500); }
        }
    }

    /// <summary>
    /// Any character other than a word character, dot or hyphen becomes an underscore: "a/b c"
    /// gives "a_b_c"; null gives "".
    /// </summary>
    static string Safe(string s) => System.Text.RegularExpressions.Regex.Replace(s ?? "", @"[^\w.\-]", "_");

    PbEntry? Store(List<PbEntry> idx, PbServer s, string mapDir, string file, string tag, bool force)
    {
        var bytes = ReadShared(file);
        var hash = Convert.ToHexString(SHA256.HashData(bytes)).ToLowerInvariant();
        var kind = file.EndsWith(".arktribe", StringComparison.OrdinalIgnoreCase) ? "tribe" : "profile";
        var e = new PbEntry
        {
            Kind = kind, Server = s.Id, Map = Path.GetFileName(mapDir), FileId = Path.GetFileNameWithoutExtension(file),
            Sha256 = hash, Size = bytes.Length, Tag = tag, Time = DateTime.Now, SourceMTime = File.GetLastWriteTime(file)
        };
        // Without force, a file whose hash equals the newest index entry with the same Key is
        // skipped; null tells Snapshot nothing was copied.
        if (!force)
        {
            var last = idx.Where(x => x.Key == e.Key).OrderByDescending(x => x.Time).FirstOrDefault();
            if (last != null && last.Sha256 == hash) return null; // unchanged
        }
        var r = ArkProfileParser.Parse(bytes, file);
        // Tribe files have no player name, so the tribe name fills PlayerName.
        e.EosId = r.EosId ?? ""; e.PlayerDataId = r.PlayerDataId ?? ""; e.PlayerName = r.PlayerName ?? r.TribeName ?? "";
        // A tribe entry with no parsed TribeId uses its file name stem as the tribe id.
        e.CharacterName = r.CharacterName ?? ""; e.Level = r.Level; e.TribeId = r.TribeId ?? (kind == "tribe" ? e.FileId : "");
        e.ParseStatus = r.Status;

        var relDir = kind == "tribe" ? "tribe-" + Safe(e.FileId) : Safe(e.FileId);
        // The name is the local time to the millisecond, then "-tag" unless the tag is "interval"
        // or empty, then the source extension, e.g. a pre-stop copy ends "-pre-stop.arkprofile".
        var name = $"{e.Time:yyyyMMdd-HHmmss-fff}{(tag is "interval" or "" ? "" : "-" + Safe(tag))}{Path.GetExtension(file)}";
        // Layout is server/fileId/name, or server/tribe-fileId/name for tribes, each part passed
        // through Safe.
        var rel = Path.Combine(Safe(s.Id), relDir, name);
        var dst = Path.Combine(C.StoreDir, rel);
        Directory.CreateDirectory(Path.GetDirectoryName(dst)!);
        var tmp = dst + ".tmp";
        File.WriteAllBytes(tmp, bytes);
        File.Move(tmp, dst, true);
        // The entry is added to idx only after the copy is in place; the caller still has to save
        // idx.
        e.RelPath = rel;
        idx.Add(e);
        return e;
    }

    /// <summary>Copy new/changed files from all servers' SavedArks; prune by retention; write index. Returns (copied, scanned, errors).</summary>
    public (int copied, int scanned, List<string> errors) Snapshot(string tag, IEnumerable<string>? serverIds = null)
    {
        return WithLock(() =>
        {
            // forWrite makes an unreadable index throw here instead of being overwritten with only
            // this run's entries.
            var idx = LoadIndex(forWrite: true);
            int copied = 0, scanned = 0; var errors = new List<string>();
            // A null serverIds means every enabled server; ids are matched ignoring case.
            var ids = serverIds == null ? null : new HashSet<string>(serverIds, StringComparer.OrdinalIgnoreCase);
            foreach (var s in C.Servers.Where(x => x.Enabled && (ids == null || ids.Contains(x.Id))))
            {
                var dirs = s.MapDirs();
                if (dirs.Count == 0) { errors.Add($"{s.Id}: no SavedArks map folder found under {s.Root}"); continue; }
                foreach (var map in dirs)
                    foreach (var f in Directory.EnumerateFiles(map).Where(f =>
                        f.EndsWith(".arkprofile", StringComparison.OrdinalIgnoreCase) || f.EndsWith(".arktribe", StringComparison.OrdinalIgnoreCase)))
                    {
                        scanned++;
                        // Per-file failures are collected so one locked or unreadable file does
                        // not stop the run.
                        try { if (Store(idx, s, map, f, tag, false) != null) copied++; }
                        catch (Exception ex) { errors.Add($"{s.Id} {Path.GetFileName(f)}: {ex.Message}"); }
                    }
            }
            // Retention is applied to the whole index, including entries from servers not scanned
            // in this run.
            var toDelete = Retention.ToDelete(idx, DateTime.Now, C.KeepAllDays, C.KeepDailyDays, C.KeepHourlyDays);
            foreach (var e in toDelete)
            {
                // The entry leaves the index whether or not the file delete succeeded.
                try { File.Delete(Path.Combine(C.StoreDir, e.RelPath)); } catch { }
                idx.Remove(e);
            }
            // If saving throws, LastRun keeps its old value, the exception leaves through
            // WithLock, and the mutex is released in its finally.
            SaveIndex(idx);
            LastRun = DateTime.Now;
            // Keep name/session directory up to date from the same collection run
            try { var dir = new PlayerDirectory(C); dir.MergeProfiles(idx); dir.ScanLogs(); }
            catch (Exception ex) { Log($"player directory update failed: {ex.Message}"); }
            Log($"snapshot ({tag}): scanned {scanned}, copied {copied}, pruned {toDelete.Count}, errors {errors.Count}");
            // Only the first ten errors are logged; the full list is returned.
            foreach (var e in errors.Take(10)) Log("  " + e);
            return (copied, scanned, errors);
        });
    }

    /// <summary>
    /// With a 30-minute interval, a run 29.5 minutes ago is not due; one 30 minutes ago is.
    /// </summary>
    public bool Due(DateTime now) => C.Enabled && C.IntervalMinutes > 0 && (now - LastRun).TotalMinutes >= C.IntervalMinutes;

    public Task SnapshotBeforeStop(ServerProfile p)
    {
        if (!C.Enabled || !C.SnapshotBeforeStop) return Task.CompletedTask;
        // A backup server matches when either its ManagedId or its Id equals the profile Id,
        // ignoring case.
        var ids = C.Servers.Where(s => s.ManagedId.Equals(p.Id, StringComparison.OrdinalIgnoreCase) || s.Id.Equals(p.Id, StringComparison.OrdinalIgnoreCase)).Select(s => s.Id).ToList();
        if (ids.Count == 0) return Task.CompletedTask;
        // The snapshot runs on the thread pool, where it may wait up to two minutes for the mutex.
        return Task.Run(() => Snapshot("pre-stop", ids));
    }

    // ---------- UI helpers ----------
    public static IEnumerable<PbEntry> Search(IEnumerable<PbEntry> idx, string q, PlayerDirectoryData? dir = null)
    {
        q = (q ?? "").Trim();
        if (q.Length == 0) return idx;
        // Directory matches are turned into EOS ids, so a name known only to the directory still
        // finds entries by FileId or EosId.
        var ids = dir == null
            ? new HashSet<string>()
            : new HashSet<string>(PlayerDirectory.Search(dir, q).Select(r => r.EosId), StringComparer.OrdinalIgnoreCase);
        return idx.Where(e => ids.Contains(e.FileId) || ids.Contains(e.EosId)
            || new[] { e.FileId, e.EosId, e.PlayerDataId, e.PlayerName, e.CharacterName, e.TribeId }
               .Any(v => !string.IsNullOrEmpty(v) && v.Contains(q, StringComparison.OrdinalIgnoreCase)));
    }

    /// <summary>Best-known name for a row: embedded character name (with the directory's platform name), else the directory record, else the entry's own display.</summary>
    public static string NameFor(PbEntry e, PlayerDirectoryData? dir)
    {
        PlayerRecord? rec = null;
        // Only profile rows are looked up, keyed by EosId when present, else by FileId.
        if (dir != null && e.Kind == "profile") dir.Players.TryGetValue(e.EosId.Length > 0 ? e.EosId : e.FileId, out rec);
        // Character "Rex" with platform name "RexPC" gives "Rex (RexPC)"; equal names give just
        // "Rex".
        if (!string.IsNullOrEmpty(e.CharacterName))
            return e.CharacterName + (rec is { PlatformName.Length: > 0 } && rec.PlatformName != e.CharacterName ? " (" + rec.PlatformName + ")" : "");
        if (rec != null && (rec.CharacterName.Length > 0 || rec.PlatformName.Length > 0)) return rec.Display;
        return e.Display;
    }

    // ---------- Restore (online-blocked) ----------
    public static async Task<(OnlineState state, string message)> CheckOnline(PbServer s, PbEntry e, Func<string, int, string, string, Task<string>>? rcon = null)
    {
        // Callers may pass their own RCON function; otherwise Rcon.Exec is used.
        rcon ??= (h, p, pw, c) => Rcon.Exec(h, p, pw, c, 6000);
        int port = s.RconPort;
        string? gus = null;
        var gp = s.GusIni();
        try { if (gp != null && File.Exists(gp)) gus = File.ReadAllText(gp); } catch { }
        // A non-positive RconPort falls back to RCONPort in GameUserSettings.ini; a missing or
        // unparsable value leaves 0 and the check returns Unknown.
        if (port <= 0) port = int.TryParse(gus == null ? null : Ini.Get(gus, "ServerSettings", "RCONPort"), out int rp) ? rp : 0;
        if (port <= 0) return (OnlineState.Unknown, $"No RCON port for {s.Id} (set RconPort or RCONPort in GameUserSettings.ini).");
        var pass = gus == null ? null : Ini.Get(gus, "ServerSettings", "ServerAdminPassword");
        SafeLog.AddSecret(pass);
        string listed;
        // A refused connection is read as ServerOffline, which Restore allows; any other failure
        // is Unknown, which Restore blocks.
        try { listed = await rcon(s.RconHost, port, pass ?? "", "ListPlayers"); }
        catch (System.Net.Sockets.SocketException se) when (se.SocketErrorCode == System.Net.Sockets.SocketError.ConnectionRefused)
        { return (OnlineState.ServerOffline, $"{s.Id} RCON {port} refused: server appears to be offline."); }
        catch (Exception ex) { return (OnlineState.Unknown, "RCON check failed: " + SafeLog.Redact(ex.Message)); }
        finally { pass = null; }
        // A listed player counts as this entry's player by FileId or EosId, or failing that by
        // PlayerName.
        var keys = new[] { e.FileId, e.EosId }.Where(x => !string.IsNullOrEmpty(x)).ToList();
        foreach (var p in Rcon.ParsePlayers(listed))
            if ((!string.IsNullOrEmpty(p.Id) && keys.Any(i => i.Equals(p.Id, StringComparison.OrdinalIgnoreCase)))
                || (!string.IsNullOrEmpty(e.PlayerName) && p.Name.Equals(e.PlayerName, StringComparison.OrdinalIgnoreCase)))
                return (OnlineState.Online, $"{p.Name} is ONLINE on {s.Id}.");
        return (OnlineState.NotOnline, "Player not online.");
    }

    public string TargetPath(PbEntry e, PbServer target)
    {
        var map = target.MapDirs();
        // Prefer the map folder matching the source map name; else SavedArks\<map> if it exists; else the only map folder
        var saved = target.FindSavedArks();
        if (saved == null) throw new Exception(target.Id + ": SavedArks not found.");
        // A map folder named like the entry's map wins; next SavedArks/<map> if it exists and the
        // map name is non-empty; next the single map folder; otherwise nothing.
        var dir = map.FirstOrDefault(m => Path.GetFileName(m).Equals(e.Map, StringComparison.OrdinalIgnoreCase))
                  ?? (Directory.Exists(Path.Combine(saved, e.Map)) && e.Map.Length > 0 ? Path.Combine(saved, e.Map) : (map.Count == 1 ? map[0] : null));
        if (dir == null) throw new Exception($"{target.Id}: can't pick a map folder for '{e.Map}' (found {map.Count}).");
        var ext = e.Kind == "tribe" ? ".arktribe" : ".arkprofile";
        if (e.FileId.IndexOfAny(Path.GetInvalidFileNameChars()) >= 0 || e.FileId.Contains("..")) throw new Exception("bad file id");
        var path = Path.GetFullPath(Path.Combine(dir, e.FileId + ext));
        // Together with the file id check above, this keeps the written path inside the chosen map
        // folder.
        if (!path.StartsWith(Path.GetFullPath(dir), StringComparison.OrdinalIgnoreCase)) throw new Exception("path escapes map folder");
        return path;
    }

    public async Task<(bool ok, string message)> Restore(PbEntry e, PbServer target, Func<string, int, string, string, Task<string>>? rcon = null)
    {
        var src = Path.Combine(C.StoreDir, e.RelPath);
        if (!File.Exists(src)) return (false, "Backup file missing: " + src);
        // The whole backup is re-read and re-hashed so a changed or damaged copy is never
        // restored.
        if (Convert.ToHexString(SHA256.HashData(File.ReadAllBytes(src))).ToLowerInvariant() != e.Sha256)
            return (false, "Backup file hash mismatch (corrupt?) - refusing.");
        var (state, msg) = await CheckOnline(target, e, rcon);
        // Only NotOnline and ServerOffline let the restore continue.
        if (state == OnlineState.Online || state == OnlineState.Unknown)
        {
            RLog($"BLOCKED restore {e.Display} ({e.FileId}) -> {target.Id}: {msg}");
            return (false, "Restore blocked: " + msg);
        }
        string dst;
        try { dst = TargetPath(e, target); }
        catch (Exception ex) { return (false, ex.Message); }
        return WithLock(() =>
        {
            var idx = LoadIndex(forWrite: true);
            string preRel = "none (no live file)";
            // The live file is stored with force so a pre-restore copy is always kept, even if
            // identical; force means Store never returns null here, and the index is saved before
            // the live file changes.
            if (File.Exists(dst)) { preRel = Store(idx, target, Path.GetDirectoryName(dst)!, dst, "pre-restore", true)!.RelPath; SaveIndex(idx); }
            // Copying to a temporary name in the target folder and then moving means the live file
            // is replaced in one step, not written partially.
            var tmp = dst + ".arkxrestore";
            File.Copy(src, tmp, true);
            File.Move(tmp, dst, true);
            var line = $"RESTORED {e.Kind} {e.Display} ({e.FileId}) from {e.Server}/{e.Map} {e.Time:yyyy-MM-dd HH:mm:ss} [{e.Sha256[..12]}] -> " +
                       $"{target.Id}: {dst} ; pre-restore copy: {preRel} ; online check: {msg}";
            RLog(line);
            return (true, line);
        });
    }

    void RLog(string m)
    {
        Log(m);
        // Each restore line is also appended, redacted and prefixed with time and user name, to
        // restores.log; a failed append is ignored.
        try { Directory.CreateDirectory(C.StoreDir); File.AppendAllText(RestoreLog, $"{DateTime.Now:yyyy-MM-dd HH:mm:ss} {Environment.UserName} {SafeLog.Redact(m)}{Environment.NewLine}"); }
        catch { }
    }
}
