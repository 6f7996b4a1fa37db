using System.Globalization;
using System.IO.Compression;
using System.Text.RegularExpressions;

namespace BradaBex.Core;

/// <summary>
/// World backups: scheduled / manual / pre-stop capture of each managed
/// server's whole SavedArks world folder into a zip store, with time-tiered
/// retention pruning.
///
/// Writes to a separate store (not the world dir), never deletes old worlds in place,
/// and can also zip a server on demand right before it is stopped, so a stop
/// leaves a recovery point that a restore can roll back to.
/// </summary>
public class WorldBackupService
{
    public WorldBackupConfig C { get; }
    public DateTime LastRun { get; private set; } = DateTime.MinValue;

    /// <summary>Returns null when the server is stopped, otherwise a reason it is not.</summary>
    public static Func<string, Task<string?>>? StoppedCheck;

    private readonly PlayerBackupConfig pbc;

    public WorldBackupService(WorldBackupConfig c, PlayerBackupConfig pb) { C = c; pbc = pb; }

    /// <summary>Newest world backup timestamp across allowed servers (filename-derived, not file mtime).</summary>
    public DateTime NewestZip()
    {
        DateTime newest = DateTime.MinValue;
        try
        {
            foreach (var sid in C.ServerIds)
            {
                var s = Find(sid);
                var dir = Path.Combine(C.StoreDir, s?.Id ?? sid);
                if (!Directory.Exists(dir)) continue;
                foreach (var f in Directory.EnumerateFiles(dir, "*.zip"))
                {
                    var m = Name.Match(Path.GetFileName(f));
                    // A null provider means the current culture is used; the pattern is all
                    // digits, so the parse only fails on impossible dates.
                    if (m.Success && DateTime.TryParseExact(m.Groups[1].Value, "yyyyMMdd-HHmmss",
                            null, DateTimeStyles.None, out var t) && t > newest) newest = t;
                }
            }
        }
        catch { /* best-effort */ }
        return newest;
    }

    /// <summary>True once WorldBackups are enabled and (LastRun or newest on-disk zip) is older than the interval.</summary>
    public bool Due(DateTime now)
    {
        // A zero or negative interval turns scheduling off entirely.
        if (!C.Enabled || C.IntervalMinutes <= 0) return false;
        // NewestZip is read twice; taking the later of LastRun and the newest zip lets a restart
        // pick up the schedule from backups already on disk.
        var last = LastRun > NewestZip() ? LastRun : NewestZip();
        return (now - last).TotalMinutes >= C.IntervalMinutes;
    }

    /// <summary>Resolve a configured server by Id or ManagedId (case-insensitive).</summary>
    public PbServer? Find(string id) => pbc.Servers.FirstOrDefault(s =>
        s.Id.Equals(id, StringComparison.OrdinalIgnoreCase) ||
        s.ManagedId.Equals(id, StringComparison.OrdinalIgnoreCase));

    /// <summary>Servers may list Id or ManagedId; restore/manage must match the same server.</summary>
    public bool Allowed(string id)
    {
        // A direct match on the listed id is enough; otherwise the id is resolved and its
        // canonical Id must be listed, so a ManagedId passes when the Id is configured.
        if (C.ServerIds.Any(x => x.Equals(id, StringComparison.OrdinalIgnoreCase))) return true;
        var s = Find(id);
        return s != null && C.ServerIds.Any(x => x.Equals(s.Id, StringComparison.OrdinalIgnoreCase));
    }

    // Rolling backups are named BaseName_DD.MM.YYYY_HH.MM.SS.ark (the
    // current world is BaseName.ark). They are optional in zips and
    // excluded unless IncludeRollingArkBackups is set.
    private static readonly Regex Rolling = new(@"_\d{2}\.\d{2}\.\d{4}_\d{2}\.\d{2}\.\d{2}\.ark$", RegexOptions.IgnoreCase);

    // Store zip names: yyyyMMdd-HHmmss[-tag].zip
    private static readonly Regex Name = new(@"^(\d{8}-\d{6})(?:-(.+))?\.zip$");

    /// <summary>Whether a file belongs in a zip: skip .tmp always, rolling .ark optional.</summary>
    public static bool Include(string rel, bool rolling)
    {
        var fn = Path.GetFileName(rel);
        if (fn.EndsWith(".tmp", StringComparison.OrdinalIgnoreCase)) return false;
        if (!rolling && Rolling.IsMatch(fn)) return false;
        return true;
    }

    /// <summary>Zip a server's SavedArks dir into the store. Copies via FileShare.ReadWrite so
    /// files the server still has open don't block the backup; racy/open files are skipped and logged,
    /// not fatal. Atomic: writes the zip as .zip.part then renames. Returns the path, or null if disabled.</summary>
    public string? Backup(string serverId, string tag, DateTime? at = null, string? keep = null)
    {
        if (!C.Enabled) return null;
        var s = Find(serverId) ?? throw new Exception("Unknown server " + serverId);
        if (!Allowed(serverId)) throw new Exception("World backups are not enabled for " + s.Id + " (add it to WorldBackups.ServerIds).");
        var saved = s.FindSavedArks() ?? throw new Exception("SavedArks not found for " + s.Id);
        var now = at ?? DateTime.Now;
        var dir = Path.Combine(C.StoreDir, s.Id); Directory.CreateDirectory(dir);
        // Characters outside letters, digits, '_' and '-' become '_' so the tag cannot break the
        // name pattern; "pre-stop!" becomes "pre-stop".
        var safe = Regex.Replace(tag ?? "", "[^A-Za-z0-9_-]+", "_").Trim('_');
        // Two backups of one server in the same second with the same tag get the same name, and
        // the later one replaces the earlier one through the overwriting move.
        var name = now.ToString("yyyyMMdd-HHmmss") + (safe.Length > 0 ? "-" + safe : "") + ".zip";
        var dest = Path.Combine(dir, name);
        var part = dest + ".part";
        int files = 0; long bytes = 0;
        var copy = part + ".copy";
        using (var fs = new FileStream(part, FileMode.Create))
        using (var za = new ZipArchive(fs, ZipArchiveMode.Create))
            foreach (var f in Directory.EnumerateFiles(saved, "*", SearchOption.AllDirectories))
            {
                var rel = Path.GetRelativePath(saved, f);
                if (!Include(rel, C.IncludeRollingArkBackups)) continue;
                try
                {
                    // FileShare.ReadWrite | Delete lets the copy open files the running server
                    // still holds open or is replacing. The file is copied whole to a side file
                    // first, so a read that fails partway adds no cut-short entry to the zip.
                    using (var src = new FileStream(f, FileMode.Open, FileAccess.Read, FileShare.ReadWrite | FileShare.Delete))
                    using (var dst = File.Create(copy)) src.CopyTo(dst);
                    File.SetLastWriteTime(copy, File.GetLastWriteTime(f));
                    za.CreateEntryFromFile(copy, rel.Replace('\\', '/'), CompressionLevel.Fastest);
                    files++; bytes += new FileInfo(copy).Length;
                }
                catch (IOException ex) { SafeLog.Write($"[world-backup] {s.Id}: skipped {rel}: {ex.Message}"); }
            }
        File.Delete(copy);
        // The zip only gets its final .zip name after the archive is disposed and complete; List
        // and NewestZip match only ".zip", so a leftover .part is never listed or pruned.
        File.Move(part, dest, overwrite: true);
        SafeLog.Write($"[world-backup] {s.Id} ({tag}): {files} files, {bytes/1048576.0:0.0} MB -> {Path.GetFileName(dest)} ({new FileInfo(dest).Length/1048576.0:0.0} MB zipped)");
        // Pruning runs after every backup, so the zip just made is the newest and is never
        // deleted; nor is keep, the zip a restore is about to open.
        Prune(s.Id, now, keep);
        return dest;
    }

    /// <summary>List world zips, optionally for one server (Id or ManagedId), newest first.</summary>
    public List<WorldZip> List(string? serverId = null)
    {
        var root = C.StoreDir; var list = new List<WorldZip>();
        if (!Directory.Exists(root)) return list;
        foreach (var srv in Directory.GetDirectories(root))
        {
            var key = Path.GetFileName(srv);
            // A folder matches when it is the resolved server's Id or when its name equals the
            // given id itself, so a store folder for an unconfigured id can still be listed.
            if (serverId != null && Find(serverId)?.Id != key && !key.Equals(serverId, StringComparison.OrdinalIgnoreCase)) continue;
            foreach (var f in Directory.GetFiles(srv, "*.zip"))
            {
                var m = Name.Match(Path.GetFileName(f));
                if (!m.Success) continue;
                list.Add(new(key, DateTime.ParseExact(m.Groups[1].Value, "yyyyMMdd-HHmmss", CultureInfo.InvariantCulture), m.Groups[2].Value, f, new FileInfo(f).Length));
            }
        }
        return list.OrderByDescending(x => x.Time).ToList();
    }

    /// <summary>Which zips a tiered policy deletes (pure, testable). Walk newest->oldest
    /// per server: in the keepAll window keep all; the first survivor in each day
    /// (keepDaily) or hour (keepHourly) survives. keepHourly defaults to off so
    /// existing callers keep the pure-daily behavior. The newest zip is never deleted.</summary>
    public static List<WorldZip> ToDelete(IEnumerable<WorldZip> zips, DateTime now, int keepAll, int keepDaily, int keepHourly = 0)
    {
        var del = new List<WorldZip>();
        foreach (var srv in zips.GroupBy(z => z.Server))
        {
            var desc = srv.OrderByDescending(z => z.Time).ToList();
            var survivedDays = new HashSet<DateTime>();
            var survivedHours = new HashSet<(DateTime, int)>();
            // A zip inside the keepAll window, or the newest one, is kept and claims its day and
            // hour, so older zips in that same day or hour are not kept by the hourly or daily
            // tiers.
            for (int i = 0; i < desc.Count; i++)
            {
                var age = now - desc[i].Time;
                var hour = (desc[i].Time.Date, desc[i].Time.Hour);
                // Ages are in days for every tier, so keepHourly is a day count too: with
                // keepHourly = 2, one zip per clock hour survives for the last 48 hours.
                if (i == 0 || age.TotalDays < keepAll)
                {
                    // Kept outright; also marks its day and hour as already having a survivor.
                    survivedDays.Add(desc[i].Time.Date);
                    survivedHours.Add(hour);
                }
                else if (keepHourly > 0 && age.TotalDays < keepHourly && survivedHours.Add(hour))
                    survivedDays.Add(desc[i].Time.Date);
                else if (age.TotalDays < keepDaily && survivedDays.Add(desc[i].Time.Date))
                    continue;
                else del.Add(desc[i]);
            }
        }
        return del;
    }

    /// <summary>Apply the tiered policy to one server's zips and delete the rest. Returns count removed.</summary>
    public int Prune(string serverId, DateTime now, string? keep = null)
    {
        var del = ToDeleteAll(List(serverId), now, C).Where(z => keep == null || Path.GetFullPath(z.Path) != Path.GetFullPath(keep)).ToList();
        foreach (var d in del)
            try { File.Delete(d.Path); } catch (Exception ex) { SafeLog.Write("[world-backup] prune failed: " + ex.Message); }
        if (del.Count > 0) SafeLog.Write($"[world-backup] pruned {del.Count} old zip(s) for {serverId}");
        return del.Count;
    }

    /// <summary>Run one scheduled pass over all enabled servers. Returns the zips created.</summary>
    public List<string> RunScheduled()
    {
        // LastRun is set before the pass, so a pass where every server fails still waits a full
        // interval before the next attempt.
        LastRun = DateTime.Now;
        var made = new List<string>();
        foreach (var sid in C.ServerIds)
            try { var z = Backup(sid, "scheduled"); if (z != null) made.Add(z); }
            catch (Exception ex) { SafeLog.Write("[world-backup] " + sid + ": " + SafeLog.Redact(ex.Message)); }
        return made;
    }

    /// <summary>Zip the world right before a server is stopped, so the durable copy matches the last
    /// minutes of play. No-op when disabled, when BeforeRestart is off, or when the server isn't allowed.</summary>
    public Task AfterSave(ServerProfile p, string reason)
    {
        if (!C.Enabled || !C.BeforeRestart || !Allowed(p.Id)) return Task.CompletedTask;
        // The backup runs on a worker thread and the caller gets the task; errors surface only
        // through that task.
        return Task.Run(() => Backup(p.Id, "pre-" + (reason ?? "stop"))); // .part -> atomic rename, safe to leave running
    }

    // -------- additional tier rules (keep-last / max-age) --------

    /// <summary>Combined tiered policy incl. hourly + retention-last. Composes with the
    /// base ToDelete by taking the union (base tiered set + this tiered set). With all
    /// extra config at defaults this is identical to the base ToDelete.</summary>
    public static List<WorldZip> ToDeleteAll(IEnumerable<WorldZip> zips, DateTime now, WorldBackupConfig c)
    {
        // The result is a union: a zip is deleted if the tiered policy, the keep-last count or the
        // max age marks it. A HashSet stops a zip marked by more than one rule from being listed
        // twice.
        var del = new HashSet<WorldZip>(ToDelete(zips, now, c.KeepAllDays, c.KeepDailyDays, c.KeepHourlyDays));
        foreach (var srv in zips.GroupBy(z => z.Server))
        {
            var desc = srv.OrderByDescending(z => z.Time).ToList();
            for (int i = 1; i < desc.Count; i++) // newest (i==0) never deleted
            {
                // With RetentionKeepLast = 3, indexes 0..2 are kept and index 3 onward is deleted,
                // whatever the tiers say.
                if (c.RetentionKeepLast > 0 && i >= c.RetentionKeepLast) del.Add(desc[i]);
                if (c.RetentionMaxAgeDays > 0 && (now - desc[i].Time).TotalDays > c.RetentionMaxAgeDays)
                    del.Add(desc[i]);
            }
        }
        // Sorted oldest first, so Prune deletes the oldest zips first.
        return del.OrderBy(z => z.Time).ToList();
    }

    // -------- restore --------

    /// <summary>Accepts either a full zip path or a zip file name; resolves name against the server's store dir.</summary>
    public string? ResolveZip(string serverId, string zip)
    {
        // A full path is accepted as given, even outside the store directory.
        if (File.Exists(zip)) return Path.GetFullPath(zip);
        var s = Find(serverId);
        var id = s?.Id ?? serverId;
        // Only the file name part is kept, so a name with folders in it still resolves inside this
        // server's store directory.
        var p = Path.Combine(C.StoreDir, id, Path.GetFileName(zip ?? ""));
        return File.Exists(p) ? p : null;
    }

    /// <summary>Roll a managed server back to a world zip. Gated by RestoreEnabled; server must be stopped.
    /// Takes a pre-restore safety zip first (abort if it fails) and refuses path-escaping entries.</summary>
    public async Task<(bool ok, string msg)> Restore(string serverId, string zip, bool isManaged)
    {
        if (!C.RestoreEnabled) return (false, "World restore is disabled (WorldBackups.RestoreEnabled).");
        if (!isManaged) return (false, "Refused: " + serverId + " is not an BradaBex-managed server (live servers are read-only).");
        var s = Find(serverId); if (s == null) return (false, "Unknown server " + serverId + " (not in PlayerBackups.Servers).");
        if (!Allowed(serverId)) return (false, "World backups are not enabled for " + s.Id + ".");
        var path = ResolveZip(serverId, zip); if (path == null) return (false, "Zip not found: " + zip);
        if (StoppedCheck == null) return (false, "No stopped-check available.");
        var stopped = await StoppedCheck(serverId);
        if (stopped != null) return (false, "Server must be stopped first: " + stopped);
        var saved = s.FindSavedArks(); if (saved == null) return (false, "SavedArks not found for " + s.Id);
        // 1) Safety zip of the CURRENT world before overwriting.
        string? safety;
        // The safety zip is taken before any overwrite; if it is skipped or throws, the restore
        // returns before touching the world.
        try { safety = Backup(serverId, "pre-restore", keep: path); if (safety == null) return (false, "Safety zip skipped (world backups disabled) - restore aborted."); }
        catch (Exception ex) { return (false, "Safety zip failed - restore aborted: " + SafeLog.Redact(ex.Message)); }
        // 2) Validate every entry stays under SavedArks; refuse escapes.
        var root = Path.GetFullPath(saved).TrimEnd(Path.DirectorySeparatorChar) + Path.DirectorySeparatorChar;
        int restored = 0;
        // Every entry is checked before any file is written, so a zip with even one escaping entry
        // is refused before anything in the world folder changes.
        using (var za = ZipFile.OpenRead(path))
        {
            foreach (var e in za.Entries)
                if (!e.FullName.EndsWith("/"))
                {
                    // GetFullPath collapses ".." segments, so an entry like "../x" resolves
                    // outside root and fails the StartsWith test below.
                    var dest = Path.GetFullPath(Path.Combine(root, e.FullName.Replace('/', Path.DirectorySeparatorChar)));
                    if (!dest.StartsWith(root, StringComparison.OrdinalIgnoreCase)) return (false, "Refused: unsafe path in zip " + e.FullName);
                }
            // 3) Extract atomically: write to .restoring, then move over whatever is currently in place.
            foreach (var e in za.Entries)
                if (!e.FullName.EndsWith("/"))
                {
                    var dest = Path.GetFullPath(Path.Combine(root, e.FullName.Replace('/', Path.DirectorySeparatorChar)));
                    Directory.CreateDirectory(Path.GetDirectoryName(dest)!);
                    var tmp = dest + ".restoring";
                    // Extracting to a side file first means a failed extract leaves the existing
                    // file in place instead of a half-written one.
                    e.ExtractToFile(tmp, true);
                    File.Move(tmp, dest, overwrite: true);
                    // The timestamp is best effort; the restored content is kept even if it cannot
                    // be set.
                    try { File.SetLastWriteTime(dest, e.LastWriteTime.DateTime); } catch { }
                    restored++;
                }
        }
        var msg = $"Restored {restored} file(s) from {Path.GetFileName(path)} into {s.Id}; safety zip {Path.GetFileName(safety)}.";
        SafeLog.Write("[world-restore] " + msg);
        return (true, msg);
    }
}
