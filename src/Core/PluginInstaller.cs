using System.IO.Compression;
using System.Security.Cryptography;

namespace BradaBex.Core;

/// <summary>
/// Install, back up, list and roll back ARK:SA C# server plugins (addons running on top of the dedi
/// via AsaApi). Fixes the class of mistakes we keep making by hand:
///  - stage extraction OUTSIDE Plugins\ (no _extract\ junk for the loader)
///  - SHA256 verify against the sidecar / expected value BEFORE touching anything
///  - back up the current version and do a true rollback (copy back + delete files the old version lacked)
///  - retry copies while a DLL is file-locked by a running server
/// </summary>
public static class PluginInstaller
{
    /// <summary>Copy retry tuning - retries `Retries` times, `RetryDelayMs` apart; tests lower these.</summary>
    public static int Retries = 10;
    /// <summary>
    /// Worst case per file is about Retries x RetryDelayMs, 10 x 3000 ms = 30 s, before the last
    /// error is rethrown.
    /// </summary>
    public static int RetryDelayMs = 3000;

    public record PluginInfo(string Name, string Dir, int Files, long Bytes, DateTime Modified, string DllSha256);
    public record PluginBackup(string Plugin, string Path, DateTime Time);

    /// <summary>SHA256 (lowercase hex) of a file.</summary>
    public static string Sha256File(string path)
    {
        using var s = File.OpenRead(path);
        // Lowercase so it compares and logs the same way as sidecar files; Verify still compares
        // case-insensitively.
        return Convert.ToHexString(SHA256.HashData(s)).ToLowerInvariant();
    }

    /// <summary>Verify `package` (.zip or .dll) against an expected SHA256. Reads `package.sha256`
    /// sidecar if no expected given. Returns the actual hash; throws on mismatch or missing expectation.</summary>
    public static string Verify(string package, string expected)
    {
        // A folder path has no hash, so only an existing file passes this point.
        string? actual = File.Exists(package) ? Sha256File(package) : null;
        if (actual == null) throw new Exception("SHA256 check needs a file (.zip or .dll); for folders hash the zip you got it from.");
        if (string.IsNullOrWhiteSpace(expected) && File.Exists(package + ".sha256"))
            expected = File.ReadAllText(package + ".sha256").Trim().Split(new[] { ' ', '\t' })[0];
        if (string.IsNullOrWhiteSpace(expected)) throw new Exception("No expected SHA256 given (actual " + actual + ").");
        if (!actual.Equals(expected.Trim(), StringComparison.OrdinalIgnoreCase))
            throw new Exception($"SHA256 MISMATCH: expected {expected.Trim()}, got {actual}");
        return actual;
    }

    /// <summary>Verified, stage-safe install: verify sha256, extract OUTSIDE Plugins\, back up any existing
    /// plugin dir, copy with retry on locked files; roll back automatically if the copy fails.
    /// Requires the server to be stopped (the loader caches plugin DLLs). Returns the backup path.</summary>
    public static async Task<string?> Install(Supervisor sup, string package, string pluginName, string expectedSha, Action<string> log)
    {
        var p = sup.P;
        Guard.Check(p);
        if (string.IsNullOrWhiteSpace(pluginName) || pluginName.IndexOfAny(Path.GetInvalidFileNameChars()) >= 0)
            throw new Exception("Bad plugin name");

        // The hash is checked before the running-server test and before anything on disk is
        // touched, so a bad package changes nothing.
        string sha = Verify(package, expectedSha);
        log($"SHA256 OK {sha}");
        if (sup.FindPid() != null) throw new Exception("Server is running - stop it first (graceful stop releases the DLLs).");

        string staging = Path.Combine(Path.GetTempPath(), "lorveto-stage-" + Guid.NewGuid().ToString("N"));
        string stagingRoot = staging;
        Directory.CreateDirectory(staging);
        // Staging lives in the temp folder, so the loader never sees half-extracted files inside
        // Plugins.
        if (package.EndsWith(".zip", StringComparison.OrdinalIgnoreCase)) ZipFile.ExtractToDirectory(package, staging);
        else File.Copy(package, Path.Combine(staging, Path.GetFileName(package)));

        // zip with one top folder -> copy that folder's contents
        var subs = Directory.GetDirectories(staging);
        // Only when the staging root has no files and exactly one folder is that folder treated as
        // the wrapper; anything else is copied as is.
        if (Directory.GetFiles(staging).Length == 0 && subs.Length == 1) staging = subs[0];

        string target = Path.Combine(p.PluginsDir, pluginName);
        string? backup = null;
        if (Directory.Exists(target))
        {
            // The second-resolution timestamp in the name is what Backups parses back for
            // ordering.
            backup = Path.Combine(BackupRoot(p), $"{pluginName}-{DateTime.Now:yyyyMMdd-HHmmss}");
            CopyDir(target, backup);
            log("Backup: " + backup);
        }
        try
        {
            await CopyWithRetry(staging, target, log);
            log($"Installed {pluginName} -> {target}");
        }
        catch (Exception ex)
        {
            log("Install failed: " + ex.Message + (backup != null ? " - rolling back" : ""));
            // Files the new package added, absent from the backup, are deleted before the backup
            // is copied back, so the folder is the old version again.
            if (backup != null)
            {
                foreach (var f in Directory.GetFiles(target, "*", SearchOption.AllDirectories))
                    if (!File.Exists(Path.Combine(backup, Path.GetRelativePath(target, f)))) File.Delete(f);
                await CopyWithRetry(backup, target, log);
            }
            throw;
        }
        finally { try { Directory.Delete(stagingRoot, true); } catch { } }
        return backup;
    }

    public static string BackupRoot(ServerProfile p) => Path.Combine(ManagerConfig.BackupDir, "plugins", p.Id);

    /// <summary>Installed plugins with file count, size, newest file date and the DLL hash.</summary>
    public static List<PluginInfo> List(ServerProfile p)
    {
        var list = new List<PluginInfo>();
        if (!Directory.Exists(p.PluginsDir)) return list;
        // Sorted so the listing order is stable between calls.
        foreach (var d in Directory.GetDirectories(p.PluginsDir).OrderBy(x => x))
        {
            var files = Directory.GetFiles(d, "*", SearchOption.AllDirectories);
            // Prefers <FolderName>.dll anywhere in the tree, else the first DLL found; no DLL
            // gives an empty hash.
            var dll = files.FirstOrDefault(f => Path.GetFileName(f)
                .Equals(Path.GetFileName(d) + ".dll", StringComparison.OrdinalIgnoreCase))
                ?? files.FirstOrDefault(f => f.EndsWith(".dll", StringComparison.OrdinalIgnoreCase));
            // An empty plugin folder reports the folder's own write time rather than failing on
            // Max of nothing.
            list.Add(new PluginInfo(Path.GetFileName(d), d, files.Length, files.Sum(f => new FileInfo(f).Length),
                files.Length == 0 ? Directory.GetLastWriteTime(d) : files.Max(File.GetLastWriteTime),
                dll == null ? "" : Sha256File(dll)));
        }
        return list;
    }

    /// <summary>Backups for one plugin, newest first. Looks in the current and the legacy backup dir.</summary>
    public static List<PluginBackup> Backups(ServerProfile p, string plugin)
    {
        var roots = new[] { BackupRoot(p), Path.Combine(ManagerConfig.BackupDir, "plugins") };
        // Folders whose suffix is not a valid timestamp parse to default and are dropped;
        // "plugin-*" can also match other plugins whose names start with this one plus a dash.
        return roots.Where(Directory.Exists).SelectMany(d => Directory.GetDirectories(d, plugin + "-*"))
            .Select(d => { DateTime.TryParseExact(Path.GetFileName(d)[(plugin.Length + 1)..], "yyyyMMdd-HHmmss",
                null, System.Globalization.DateTimeStyles.None, out var t); return new PluginBackup(plugin, d, t); })
            .Where(b => b.Time != default).OrderByDescending(b => b.Time).ToList();
    }

    /// <summary>Restore a plugin from a backup. Default = newest. Server must be stopped.
    /// Copies the backup on top, then deletes files the current version has that the backup doesn't.</summary>
    public static async Task<string?> Rollback(Supervisor sup, string pluginName, Action<string> log, string? backupPath = null)
    {
        Guard.Check(sup.P);
        if (sup.FindPid() != null) throw new Exception("Server is running - stop it first.");
        // An explicit backup path overrides the newest one found.
        string? src = backupPath ?? Backups(sup.P, pluginName).FirstOrDefault()?.Path;
        if (src == null || !Directory.Exists(src)) throw new Exception("No backup for " + pluginName);
        string target = Path.Combine(sup.P.PluginsDir, pluginName);
        if (Directory.Exists(target))
        {
            var keep = Path.Combine(BackupRoot(sup.P), $"{pluginName}-{DateTime.Now:yyyyMMdd-HHmmss}");
            // If the snapshot name equals the source (rollback within the same second), copying
            // would overwrite the backup being restored, so it is skipped.
            if (!Path.GetFullPath(keep).Equals(Path.GetFullPath(src))) { CopyDir(target, keep); log("Current version saved: " + keep); }
            // Deleting files absent from the backup makes the result an exact copy rather than a
            // merge; empty folders are left behind.
            foreach (var f in Directory.GetFiles(target, "*", SearchOption.AllDirectories))
            {
                string rel = Path.GetRelativePath(target, f);
                if (!File.Exists(Path.Combine(src, rel))) { File.Delete(f); log("Removed (not in backup): " + rel); }
            }
        }
        await CopyWithRetry(src, target, log);
        log("Rolled back from " + src);
        return src;
    }

    private static void CopyDir(string src, string dst)
    {
        foreach (var f in Directory.GetFiles(src, "*", SearchOption.AllDirectories))
        {
            var o = Path.Combine(dst, Path.GetRelativePath(src, f));
            Directory.CreateDirectory(Path.GetDirectoryName(o)!);
            File.Copy(f, o, overwrite: true);
        }
    }

    /// <summary>Overwrite-copy with retry on locked files (running server still holds the DLL).</summary>
    public static async Task CopyWithRetry(string src, string dst, Action<string> log)
    {
        foreach (var f in Directory.GetFiles(src, "*", SearchOption.AllDirectories))
        {
            var o = Path.Combine(dst, Path.GetRelativePath(src, f));
            Directory.CreateDirectory(Path.GetDirectoryName(o)!);
            // Only IO and access errors are retried; the final attempt, or any other exception,
            // escapes and stops the whole copy part-way.
            for (int tries = 1; ; tries++)
            {
                try { File.Copy(f, o, overwrite: true); break; }
                catch (Exception ex) when ((ex is IOException || ex is UnauthorizedAccessException) && tries < Retries)
                { log($"Locked: {Path.GetFileName(o)} (try {tries}/{Retries}) - retrying"); await Task.Delay(RetryDelayMs); }
            }
        }
    }
}
