/*
 * Checks whether a Steam-installed dedicated server is behind the latest build and, on request,
 * updates it through steamcmd. Check compares the buildid in the local appmanifest with the latest
 * one, taken from steamcmd's app_info_print or else the steamcmd.net web API, and records problems
 * and a readable plan instead of throwing. Apply reruns Check, then warns and stops a running
 * server through the supervisor, backs up the ArkApi folder and the AsaApi files, and runs
 * app_update up to twice. It then puts back any backed-up file the patch removed and restarts only
 * a server that had been running.
 */
using System.Diagnostics;
using System.IO.Compression;
using System.Net.Http;
using System.Text;
using System.Text.Json;
using System.Text.RegularExpressions;
using System.Threading;

namespace BradaBex.Core;

/// <summary>
/// Result of Check: Problems gathers non-fatal issues, and UpdateAvailable is true only when both
/// builds are known and differ.
/// </summary>
public class UpdateCheck
{
    public string ServerId { get; set; }
    public string Installed { get; set; }
    public string Latest { get; set; }
    /// <summary>
    /// One of "steamcmd", "api.steamcmd.net" or "none", as returned by Latest.
    /// </summary>
    public string LatestSource { get; set; }
    public bool UpdateAvailable { get; set; }
    public string SteamCmd { get; set; }
    public string InstallDir { get; set; }
    public string Manifest { get; set; }
    /// <summary>
    /// Descriptive text of the steps Apply takes; its steamcmd line repeats the arguments Apply
    /// builds, so the two must be changed together.
    /// </summary>
    public List<string> Plan { get; set; } = new();
    public List<string> Problems { get; set; } = new();
}

public class Updater
{
    readonly Supervisor sup;
    readonly ManagerConfig cfg;
    /// <summary>
    /// Read through the supervisor on every use rather than cached here.
    /// </summary>
    ServerProfile P => sup.P;

    public Updater(Supervisor s, ManagerConfig c) { sup = s; cfg = c; }
    void Log(string m) => SafeLog.Write($"[{P.Id}] [update] {m}");

    /// <summary>
    /// With SteamAppId 123 this is Root\steamapps\appmanifest_123.acf.
    /// </summary>
    public string ManifestPath => Path.Combine(P.Root, "steamapps", $"appmanifest_{P.SteamAppId}.acf");

    public string Installed()
    {
        // A missing or unreadable manifest gives null, which Check and Apply treat as an unknown
        // installed build.
        try { return File.Exists(ManifestPath) ? ParseAcfBuild(File.ReadAllText(ManifestPath)) : null; }
        catch { return null; }
    }

    public static string ParseAcfBuild(string acf)
    {
        // Takes the first quoted-digits buildid in the text, so a manifest line "buildid" "4567"
        // yields "4567"; null input is searched as empty and gives null.
        var m = Regex.Match(acf ?? "", "\"buildid\"\\s+\"(\\d+)\"", RegexOptions.IgnoreCase);
        return m.Success ? m.Groups[1].Value : null;
    }

    /// Reads the given branch's buildid from an app_info_print AppInfo VDF dump (searched
    /// from the "branches" section on). Returns null when the branch has no buildid, so
    /// callers can fall back to another source.
    public static string ParseAppInfoBuild(string txt, string branch = "public")
    {
        // Searching from "branches" on skips any buildid printed earlier in the dump; null text
        // returns here, before it is sliced.
        int bi = (txt ?? "").IndexOf("\"branches\"", StringComparison.OrdinalIgnoreCase);
        if (bi < 0) return null;
        // The [^{}]*? part keeps the match inside the named branch's own block, so a branch with
        // no buildid cannot take the next branch's value.
        var bm = Regex.Match(txt[bi..], "\"" + Regex.Escape(branch) + "\"\\s*\\{[^{}]*?\"buildid\"\\s+\"(\\d+)\"", RegexOptions.IgnoreCase);
        return bm.Success ? bm.Groups[1].Value : null;
    }

    public static string ParseApiBuild(string json, int app, string branch = "public")
    {
        try
        {
            // Any missing property, non-string buildid, malformed or null JSON throws and ends as
            // null.
            using var doc = JsonDocument.Parse(json);
            return doc.RootElement.GetProperty("data").GetProperty(app.ToString())
                .GetProperty("depots").GetProperty("branches").GetProperty(branch).GetProperty("buildid").GetString();
        }
        catch { return null; }
    }

    // ---- steamcmd locating / auto-install --------------------------------------------------
    public IEnumerable<string> SteamCmdCandidates()
    {
        // Order of preference: the profile's configured path, then the copy under BaseDir, then a
        // fixed drive path.
        if (!string.IsNullOrWhiteSpace(P.SteamCmdPath)) yield return P.SteamCmdPath;
        yield return Path.Combine(ManagerConfig.BaseDir, "steamcmd", "steamcmd.exe");
        yield return @"C:\steamcmd\steamcmd.exe";
    }
    /// <summary>
    /// Null when none of the candidates exists.
    /// </summary>
    public string FindSteamCmd() => SteamCmdCandidates().FirstOrDefault(File.Exists);

    public async Task<string> EnsureSteamCmd()
    {
        var existing = FindSteamCmd();
        if (existing != null) return existing;
        var dir = Path.Combine(ManagerConfig.BaseDir, "steamcmd");
        Directory.CreateDirectory(dir);
        // Network or extraction failures throw; Apply does not catch them, so the update stops
        // before the server is touched.
        Log("steamcmd not found - downloading " + SteamCmdZipUrl);
        using var http = new HttpClient { Timeout = TimeSpan.FromMinutes(2) };
        var zip = await http.GetByteArrayAsync(SteamCmdZipUrl);
        var zipPath = Path.Combine(dir, "steamcmd.zip");
        await File.WriteAllBytesAsync(zipPath, zip);
        await ZipFile.ExtractToDirectoryAsync(zipPath, dir, overwriteFiles: true);
        File.Delete(zipPath);
        var exe = Path.Combine(dir, "steamcmd.exe");
        if (!File.Exists(exe)) throw new Exception("steamcmd download did not produce steamcmd.exe");
        // Saving the path makes it the first candidate in later FindSteamCmd calls.
        P.SteamCmdPath = exe;
        cfg.Save();
        Log("steamcmd installed at " + exe);
        return exe;
    }

    public static string SteamCmdZipUrl = "https://steamcdn-a.akamaihd.net/client/installer/steamcmd.zip";
    /// <summary>
    /// Profile-free variant: looks only at the BaseDir location and stores nothing in the config.
    /// </summary>
    public static async Task<string> EnsureSteamCmdStatic()
    {
        var dir = Path.Combine(ManagerConfig.BaseDir, "steamcmd");
        var exe0 = Path.Combine(dir, "steamcmd.exe");
        if (File.Exists(exe0)) return exe0;
        Directory.CreateDirectory(dir);
        using var http = new HttpClient { Timeout = TimeSpan.FromMinutes(2) };
        var zip = await http.GetByteArrayAsync(SteamCmdZipUrl);
        var zp = Path.Combine(dir, "steamcmd.zip");
        await File.WriteAllBytesAsync(zp, zip);
        await ZipFile.ExtractToDirectoryAsync(zp, dir, overwriteFiles: true);
        File.Delete(zp);
        if (!File.Exists(exe0)) throw new Exception("steamcmd download did not produce steamcmd.exe");
        return exe0;
    }

    public static async Task<(int Code, string Output)> RunProc(string exe, string args, int timeoutMin)
    {
        var psi = new ProcessStartInfo(exe, args)
        {
            UseShellExecute = false, RedirectStandardOutput = true, RedirectStandardError = true, CreateNoWindow = true,
            WorkingDirectory = Path.GetDirectoryName(exe)
        };
        using var pr = Process.Start(psi);
        var sb = new StringBuilder();
        // Async pumping so stdout AND stderr can't deadlock on a full pipe (steamcmd floods
        // progress lines - a synchronous ReadToEnd on one stream while the other fills would
        // hang until the timeout).
        pr.OutputDataReceived += (_, e) => { if (e.Data != null) lock (sb) sb.AppendLine(e.Data); };
        pr.ErrorDataReceived += (_, e) => { if (e.Data != null) lock (sb) sb.AppendLine(e.Data); };
        pr.BeginOutputReadLine(); pr.BeginErrorReadLine();
        // The blocking wait runs on a pool thread so the caller's thread stays free; the timeout
        // is in minutes, e.g. 5 becomes 300000 ms.
        bool exited = await Task.Run(() => pr.WaitForExit(timeoutMin * 60_000));
        // On timeout the whole process tree is killed and the code is -1; the lock is taken
        // because the handlers may still be appending.
        if (!exited) { try { pr.Kill(entireProcessTree: true); } catch { } lock (sb) return (-1, sb + "\n[timeout]"); }
        // The parameterless wait also lets the redirected output handlers finish before the text
        // is read.
        pr.WaitForExit();
        return (pr.ExitCode, sb.ToString());
    }

    /// Latest build id: steamcmd app_info_print first (app_info_update 1 refreshes the app
    /// info beforehand), steamcmd.net API fallback. Second element is the source for
    /// diagnostics.
    public async Task<(string Id, string Source)> Latest()
    {
        var cmd = FindSteamCmd();
        if (cmd != null)
        {
            try
            {
                var (code, o) = await RunProc(cmd, $"+login anonymous +app_info_update 1 +app_info_print {P.SteamAppId} +quit", timeoutMin: 5);
                var id = ParseAppInfoBuild(o, P.SteamBranch);
                if (id != null) return (id, "steamcmd");
                Log($"steamcmd app_info_print gave no buildid (exit {code})");
            }
            catch (Exception ex) { Log("steamcmd query failed: " + ex.Message); }
        }
        try
        {
            var j = await HttpGet($"https://api.steamcmd.net/v1/info/{P.SteamAppId}");
            var id = ParseApiBuild(j, P.SteamAppId, P.SteamBranch);
            if (id != null) return (id, "api.steamcmd.net");
        }
        catch (Exception ex) { Log("api.steamcmd.net failed: " + ex.Message); }
        return (null, "none");
    }
    /// <summary>
    /// A settable field that Latest calls through; a 20-second timeout, and errors surface as
    /// exceptions that Latest catches.
    /// </summary>
    public static Func<string, Task<string>> HttpGet = async url =>
    {
        using var http = new HttpClient { Timeout = TimeSpan.FromSeconds(20) };
        return await http.GetStringAsync(url);
    };

    public void GuardInstallDir()
    {
        Guard.Check(P);
        // Trailing separators are trimmed so that D:\ark\ and D:\ark compare as one directory.
        var dir = Path.GetFullPath(P.Root).TrimEnd('\\', '/');
        foreach (var other in cfg.PlayerBackups.Servers)
        {
            if (string.Equals(other.ManagedId, P.Id, StringComparison.OrdinalIgnoreCase)) continue;
            if (string.IsNullOrWhiteSpace(other.Root)) continue;
            var od = Path.GetFullPath(other.Root).TrimEnd('\\', '/');
            // Refuses when the install dir equals, or lies under, another entry's root; with Root
            // D:\ark\s1 and another root D:\ark it throws, and the appended separator keeps
            // D:\ark2 from matching D:\ark.
            if (dir.StartsWith(od + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase) || dir.Equals(od, StringComparison.OrdinalIgnoreCase))
                throw new GuardException($"Refused: install dir {dir} belongs to {other.Id} (not managed by BradaBex).");
        }
    }

    public async Task<UpdateCheck> Check()
    {
        var c = new UpdateCheck { ServerId = P.Id, InstallDir = P.Root, Manifest = ManifestPath, SteamCmd = FindSteamCmd() };
        // Here a guard failure is only recorded; Apply calls GuardInstallDir itself and lets it
        // throw.
        try { GuardInstallDir(); } catch (GuardException e) { c.Problems.Add(e.Message); }
        c.Installed = Installed();
        if (c.Installed == null) c.Problems.Add("No appmanifest/buildid at " + ManifestPath);
        (c.Latest, c.LatestSource) = await Latest();
        if (c.Latest == null) c.Problems.Add("Could not read latest buildid (steamcmd/api).");
        // An unknown build on either side means no update is reported.
        c.UpdateAvailable = c.Installed != null && c.Latest != null && c.Installed != c.Latest;
        if (c.SteamCmd == null) c.Problems.Add("steamcmd.exe not found (would download to " + Path.Combine(ManagerConfig.BaseDir, "steamcmd") + ")");
        c.Plan = new List<string>
        {
            $"warn players at {P.UpdateWarnMinutes} min ({P.WarnCommand})",
            "graceful stop (SaveWorld -> world zip -> player snapshot -> DoExit)",
            @"back up " + Path.Combine(P.Win64Dir, "ArkApi") + @" + AsaApiLoader files to backups\pre-update\<ts>",
            $"steamcmd +force_install_dir \"{P.Root}\" +login anonymous +app_update {P.SteamAppId}{(P.SteamBranch != "public" ? " -beta " + P.SteamBranch : "")}{(P.UpdateValidate ? " validate" : "")} +quit",
            "verify buildid == latest, exe exists, AsaApi files intact (restore from backup if missing)",
            "start"
        };
        // Persists the time and a one-line summary of this check.
        var st = ServerState.Load(P.Id);
        st.LastUpdateCheck = DateTime.Now;
        st.LastUpdateResult = c.UpdateAvailable ? $"update {c.Installed}->{c.Latest}" : (c.Latest == null ? "check failed" : "up to date");
        st.Save(P.Id);
        return c;
    }

    public string BackupAsaApi(string tag)
    {
        // Folder named <id>-yyyyMMdd-HHmmss-<tag>; it is created and returned even when no files
        // are found.
        var o = Path.Combine(ManagerConfig.BackupDir, "pre-update", $"{P.Id}-{DateTime.Now:yyyyMMdd-HHmmss}-{tag}");
        Directory.CreateDirectory(o);
        var api = Path.Combine(P.Win64Dir, "ArkApi");
        int n = 0;
        if (Directory.Exists(api))
            foreach (var f in Directory.GetFiles(api, "*", SearchOption.AllDirectories))
            {
                // The backup mirrors Win64Dir's layout (ArkApi\... plus top-level AsaApi* files),
                // which lets RestoreMissing map each file straight back.
                var rel = Path.GetRelativePath(api, f);
                var dest = Path.Combine(o, "ArkApi", rel);
                Directory.CreateDirectory(Path.GetDirectoryName(dest));
                File.Copy(f, dest, true); n++;
            }
        if (Directory.Exists(P.Win64Dir))
            foreach (var f in Directory.GetFiles(P.Win64Dir).Where(f => Path.GetFileName(f).StartsWith("AsaApi", StringComparison.OrdinalIgnoreCase)))
            {
                File.Copy(f, Path.Combine(o, Path.GetFileName(f)), true); n++;
            }
        Log($"AsaApi/plugins backup: {n} files -> {o}");
        return o;
    }

    /// <summary>
    /// Copies only files that are absent in Win64Dir, so anything the update wrote is never
    /// overwritten; returns how many were copied.
    /// </summary>
    public int RestoreMissing(string backup)
    {
        int n = 0;
        foreach (var f in Directory.GetFiles(backup, "*", SearchOption.AllDirectories))
        {
            var rel = Path.GetRelativePath(backup, f);
            var dest = Path.Combine(P.Win64Dir, rel);
            if (!File.Exists(dest)) { Directory.CreateDirectory(Path.GetDirectoryName(dest)); File.Copy(f, dest); n++; }
        }
        if (n > 0) Log($"restored {n} missing AsaApi file(s) from backup");
        return n;
    }

    /// Apply an update. force=false means "only if the build changed" (caller checks first).
    public async Task<(bool Ok, string Message)> Apply(string reason, bool force = false, bool warn = true)
    {
        // Throws before any check, warning or stop when the install dir is refused.
        GuardInstallDir();
        var pre = await Check();
        // An unknown installed build is not "up to date": nothing is done, and that is a failure.
        if (!force && pre.Installed == null && pre.Latest != null) return (false, "Installed build unknown (no appmanifest/buildid) - nothing done.");
        // Also returns success, with nothing done, when the latest build could not be read; force
        // skips both early exits.
        if (!force && !pre.UpdateAvailable)
            return (true, pre.Latest == null ? "Could not check latest build - nothing done." : $"Up to date (build {pre.Installed}).");
        var cmd = await EnsureSteamCmd();
        // A known process id counts as running even when the state is not Running.
        var st0 = await sup.Status(false); var wasRunning = st0.State == SrvState.Running || st0.Pid != null;
        await sup.NoteAsync($"⬆️ {P.Name}: game update {pre.Installed ?? "?"} -> {pre.Latest ?? "?"} ({reason}).");
        if (wasRunning)
        {
            // The countdown ends at now plus the largest parsed warning minute, or now when none
            // parse.
            if (warn) await Scheduler.Countdown(sup, P.UpdateWarnMinutes, DateTime.Now.AddMinutes(Scheduler.ParseWarn(P.UpdateWarnMinutes).DefaultIfEmpty(0).Max()), "update", null);
            var stop = await sup.Stop("update");
            if (!stop.ok) return (false, "Stop failed - update aborted: " + stop.msg);
        }
        else if (Supervisor.AfterSave != null)
        {
            // Already offline: still take the pre-update world backup before the patch
            // replaces game data.
            try { await Supervisor.AfterSave(P, "update"); } catch (Exception e) { Log("pre-update world backup failed: " + SafeLog.Redact(e.Message)); }
        }
        // Taken before steamcmd runs, so plugin files the patch deletes can be put back
        // afterwards.
        var bak = BackupAsaApi("asaapi");
        var args = $"+force_install_dir \"{P.Root}\" +login anonymous +app_update {P.SteamAppId}{(P.SteamBranch != "public" ? " -beta " + P.SteamBranch : "")}{(P.UpdateValidate ? " validate" : "")} +quit";
        string o = ""; int code = 0; bool okBuild = false;
        // At most two runs; the second happens only when the first is not confirmed.
        for (int attempt = 1; attempt <= 2 && !okBuild; attempt++)
        {
            Log($"steamcmd attempt {attempt}: {args}");
            (code, o) = await RunProc(cmd, args, timeoutMin: 60);
            var logPath = Path.Combine(ManagerConfig.BaseDir, "logs", $"steamcmd-{P.Id}-{DateTime.Now:yyyyMMdd-HHmmss}.log");
            Directory.CreateDirectory(Path.GetDirectoryName(logPath));
            // Each attempt's output is written, redacted, to its own timestamped log.
            File.WriteAllText(logPath, SafeLog.Redact(o));
            var installedNow = Installed();
            // Confirmed only with exit 0, a readable buildid matching the latest (when known) and
            // "Success" in the output; exit 0 with build 100 while latest is 101 causes a retry.
            okBuild = code == 0 && installedNow != null && (pre.Latest == null || installedNow == pre.Latest) && o.Contains("Success", StringComparison.OrdinalIgnoreCase);
            Log($"steamcmd exit {code}, installed build now {installedNow ?? "?"}{(okBuild ? " - OK" : "")}");
        }
        // Runs whether or not the update was confirmed.
        RestoreMissing(bak);
        // Without the exe nothing is started, even if the server was running before.
        if (!File.Exists(P.ExePath))
        {
            await sup.NoteAsync($"⚠️ {P.Name}: exe missing after update ({P.ExePath}) - not starting.");
            return (false, "Exe missing after update.");
        }
        var res = okBuild ? $"Updated to build {Installed()}." : $"steamcmd did not confirm success (exit {code}); see logs\\steamcmd-*.log.";
        // An unconfirmed update still restarts a previously running server; the returned Ok flag
        // reports only confirmation.
        if (wasRunning) { var st = await sup.Start("after update"); res += " " + st.msg; }
        await sup.NoteAsync((okBuild ? "✅ " : "⚠️ ") + P.Name + ": " + res);
        return (okBuild, res);
    }
}
