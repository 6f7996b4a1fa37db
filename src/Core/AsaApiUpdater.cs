using System.Diagnostics;
using System.IO.Compression;
using System.Text.Json;

namespace BradaBex.Core;

/// <summary>
/// Keeps the AsaApi loader current: finds the release for the configured channel (GitHub REST
/// shape), downloads and SHA-256-checks its zip, installs it over Win64 in a restart gap without
/// touching ArkApi/Plugins, verifies from the new AsaApi log that it loaded, and rolls back
/// otherwise.
/// </summary>
public class AsaApiUpdater
{
    /// <summary>Base address of the release API.</summary>
    public static string ApiBase = "https://api.github.com";
    /// <summary>Asked before a running server is stopped for an update; non-null = busy, defer.</summary>
    public static Func<Supervisor, Task<string?>>? BusyCheck;
    /// <summary>Poll interval while verifying a fresh install.</summary>
    public static int VerifyPollMs = 10_000;

    private readonly Supervisor sup;
    private ServerProfile P => sup.P;
    private AsaApiSettings S => P.AsaApi ?? new AsaApiSettings();

    public AsaApiUpdater(Supervisor sup) { this.sup = sup; }

    void Log(string m) => SafeLog.Write($"[{P.Id}] [asaapi] {m}");

    /// <summary>Installed version and where it was read from.</summary>
    public (string? version, string source) Installed()
    {
        var st = AsaApiState.Load(P.Id);
        if (!string.IsNullOrEmpty(st.Installed)) return (st.Installed, st.InstalledSource.Length > 0 ? st.InstalledSource : "state");
        var loader = Path.Combine(P.Win64Dir, "AsaApiLoader.exe");
        if (!File.Exists(loader)) return (null, "not installed");
        try { return (FileVersionInfo.GetVersionInfo(loader).FileVersion, "file version"); }
        catch { return (null, "loader present, version unreadable"); }
    }

    /// <summary>Tags compare as versions where both parse ("v1.19" &lt; "1.20"), else as text.</summary>
    static int Compare(string a, string? b)
    {
        if (b == null) return 1;
        if (Version.TryParse(a.TrimStart('v', 'V'), out var va) && Version.TryParse(b.TrimStart('v', 'V'), out var vb)) return va.CompareTo(vb);
        return string.Equals(a, b, StringComparison.OrdinalIgnoreCase) ? 0 : 1;
    }

    static async Task<List<AsaApiRelease>> Releases(string repo)
    {
        using var http = new HttpClient { Timeout = TimeSpan.FromSeconds(30) };
        http.DefaultRequestHeaders.UserAgent.ParseAdd(Product.ShortName);
        using var doc = JsonDocument.Parse(await http.GetStringAsync($"{ApiBase.TrimEnd('/')}/repos/{repo}/releases"));
        var list = new List<AsaApiRelease>();
        foreach (var r in doc.RootElement.EnumerateArray())
        {
            var zip = r.GetProperty("assets").EnumerateArray()
                .FirstOrDefault(x => (x.GetProperty("name").GetString() ?? "").EndsWith(".zip", StringComparison.OrdinalIgnoreCase));
            if (zip.ValueKind != JsonValueKind.Object) continue;
            string? digest = zip.TryGetProperty("digest", out var d) && d.ValueKind == JsonValueKind.String ? d.GetString() : null;
            list.Add(new AsaApiRelease(r.GetProperty("tag_name").GetString() ?? "",
                r.TryGetProperty("prerelease", out var pre) && pre.ValueKind == JsonValueKind.True,
                r.TryGetProperty("published_at", out var pa) && pa.ValueKind == JsonValueKind.String ? pa.GetDateTime() : DateTime.MinValue,
                zip.GetProperty("name").GetString() ?? "", zip.GetProperty("browser_download_url").GetString() ?? "",
                zip.TryGetProperty("size", out var sz) ? sz.GetInt64() : 0,
                digest != null && digest.StartsWith("sha256:", StringComparison.OrdinalIgnoreCase) ? digest[7..].ToLowerInvariant() : null));
        }
        return list;
    }

    /// <summary>The release of the configured channel: newest stable, newest of all ("pre") or
    /// the tag equal to PinVersion ("pinned").</summary>
    static AsaApiRelease? Pick(IEnumerable<AsaApiRelease> rels, AsaApiSettings s) =>
        (s.Channel ?? "stable").ToLowerInvariant() switch
        {
            "pinned" => rels.FirstOrDefault(r => r.Tag.Equals(s.PinVersion, StringComparison.OrdinalIgnoreCase)),
            "pre" => rels.OrderByDescending(r => r.Published).FirstOrDefault(),
            _ => rels.Where(r => !r.Prerelease).OrderByDescending(r => r.Published).FirstOrDefault(),
        };

    /// <summary>Finds the channel's release; with download, fetches its zip and checks the hash.
    /// hashOk = the downloaded zip matches the published SHA-256. problem = the first failure.</summary>
    public async Task<(AsaApiRelease? rel, string? installed, string detail, bool hashOk, string? problem)> Check(bool download)
    {
        var st = AsaApiState.Load(P.Id);
        var (inst, src) = Installed();
        AsaApiRelease? rel = null; bool hashOk = false; string? problem = null;
        try
        {
            if (!S.Enabled) problem = "AsaApi updater disabled (AsaApi.Enabled=false)";
            else if ((rel = Pick(await Releases(S.Repo), S)) == null) problem = $"no {S.Channel} release found in {S.Repo}";
            else if (download)
            {
                var zip = Path.Combine(ManagerConfig.BaseDir, "asaapi", P.Id, rel.Tag, rel.AssetName);
                Directory.CreateDirectory(Path.GetDirectoryName(zip)!);
                using (var http = new HttpClient { Timeout = TimeSpan.FromMinutes(5) })
                {
                    http.DefaultRequestHeaders.UserAgent.ParseAdd(Product.ShortName);
                    File.WriteAllBytes(zip, await http.GetByteArrayAsync(rel.Url));
                }
                var actual = PluginInstaller.Sha256File(zip);
                hashOk = rel.Sha256 != null && actual.Equals(rel.Sha256, StringComparison.OrdinalIgnoreCase);
                if (!hashOk)
                {
                    problem = rel.Sha256 == null ? "release publishes no sha256 digest - not installable" : $"hash mismatch: expected {rel.Sha256}, got {actual}";
                    File.Delete(zip);
                }
                else if (Compare(rel.Tag, inst) > 0) { st.PendingZip = zip; st.PendingVersion = rel.Tag; }
            }
        }
        catch (Exception e) { problem ??= (download && rel != null ? "download failed: " : "release check failed: ") + SafeLog.Redact(e.Message); }
        var detail = $"installed {inst ?? "none"} ({src}), {S.Channel} release {rel?.Tag ?? "?"}";
        st.LastCheck = DateTime.Now;
        if (rel != null) st.Latest = rel.Tag;
        st.LastResult = problem ?? detail + (st.PendingVersion != null ? $", pending {st.PendingVersion}" : ", up to date");
        st.Save(P.Id);
        return (rel, inst, detail, hashOk, problem);
    }

    /// <summary>Restart-gap hook: installs a verified pending zip when Enabled and AutoInstall.
    /// Returns the backup path, or null when nothing was installed.</summary>
    public static async Task<string?> OnRestartGap(Supervisor sup, string reason)
    {
        var p = sup.P;
        var st = AsaApiState.Load(p.Id);
        if (!(p.AsaApi?.Enabled ?? false) || !p.AsaApi.AutoInstall || st.PendingZip == null || !File.Exists(st.PendingZip)) return null;
        return await new AsaApiUpdater(sup).Install(st, reason);
    }

    /// <summary>Backs up ArkApi/ and the AsaApi* files, then extracts the pending zip over Win64
    /// without ArkApi/Plugins. Returns the backup path.</summary>
    async Task<string> Install(AsaApiState st, string reason)
    {
        var bak = new Updater(sup, new ManagerConfig()).BackupAsaApi("asaapi");
        var stage = Path.Combine(Path.GetTempPath(), "asaapi-" + Guid.NewGuid().ToString("N"));
        try
        {
            ZipFile.ExtractToDirectory(st.PendingZip!, stage);
            var plugins = Path.Combine(stage, "ArkApi", "Plugins");
            if (Directory.Exists(plugins)) Directory.Delete(plugins, true);
            await PluginInstaller.CopyWithRetry(stage, P.Win64Dir, Log);
        }
        finally { try { Directory.Delete(stage, true); } catch { } }
        st.LastBackup = bak; st.LastInstalledVersion = st.PendingVersion; st.LastInstallAt = DateTime.Now;
        st.Installed = st.PendingVersion; st.InstalledSource = "installed " + DateTime.Now.ToString("yyyy-MM-dd HH:mm");
        st.LastResult = $"installed {st.PendingVersion} ({reason}); backup {bak}";
        st.PendingZip = null; st.PendingVersion = null;
        st.Save(P.Id);
        Log(st.LastResult);
        return bak;
    }

    /// <summary>Copies the whole backup back over Win64 (overwriting the installed files).</summary>
    public async Task RestoreBackup(string backupPath)
    {
        await PluginInstaller.CopyWithRetry(backupPath, P.Win64Dir, Log);
        var st = AsaApiState.Load(P.Id);
        st.Installed = null; st.InstalledSource = "";
        st.LastResult = "restored backup " + backupPath;
        st.Save(P.Id);
    }

    /// <summary>Within LoadVerifyMinutes of `since` the server must be up and its
    /// logs/ArkApi_&lt;pid&gt;.log must show a load with no fatal error; otherwise the backup is
    /// restored and the server restarted.</summary>
    public async Task<(bool ok, string msg)> VerifyOrRollback(string backupPath, DateTime since)
    {
        var until = since.AddMinutes(Math.Max(1, S.LoadVerifyMinutes));
        string why = "server not up";
        while (true)
        {
            var si = await sup.Status(queryPlayers: false);
            if (si.Pid is int pid && (si.State == SrvState.Running || si.Joinable))
            {
                var log = Path.Combine(P.Win64Dir, "logs", $"ArkApi_{pid}.log");
                string text = "";
                try
                {
                    using var fs = new FileStream(log, FileMode.Open, FileAccess.Read, FileShare.ReadWrite | FileShare.Delete);
                    text = new StreamReader(fs).ReadToEnd();
                }
                catch { }
                if (text.IndexOf("fatal", StringComparison.OrdinalIgnoreCase) >= 0) { why = "fatal error in " + Path.GetFileName(log); break; }
                if (text.IndexOf("loaded", StringComparison.OrdinalIgnoreCase) >= 0)
                {
                    var st = AsaApiState.Load(P.Id);
                    st.LastResult = $"verified: {st.Installed} loaded (PID {pid})"; st.Save(P.Id);
                    return (true, st.LastResult);
                }
                why = "no load line in " + Path.GetFileName(log);
            }
            if (DateTime.Now >= until) break;
            await Task.Delay(VerifyPollMs);
        }
        Log("verify failed: " + why + " - rolling back");
        await RestoreBackup(backupPath);
        var (ok, msg) = await sup.Restart("asaapi rollback");
        var s2 = AsaApiState.Load(P.Id); s2.LastResult = $"rolled back: {why}"; s2.Save(P.Id);
        return (false, $"rolled back: {why}; restart: {msg}");
    }

    /// <summary>Installs the pending (or newly found) release now. whenStopped: only while the
    /// server is stopped. Otherwise a running server is warned (WarnMinutes), stopped, updated,
    /// started and verified; unless force, a busy server defers it.</summary>
    public async Task<(bool ok, string msg)> UpdateNow(bool whenStopped, bool force)
    {
        var st = AsaApiState.Load(P.Id);
        if (st.PendingZip == null || !File.Exists(st.PendingZip))
        {
            var c = await Check(true);
            if (c.problem != null) return (false, c.problem);
            st = AsaApiState.Load(P.Id);
            if (st.PendingZip == null) return (true, $"Up to date ({c.detail}).");
        }
        var stopped = await Cli.StoppedReason(P);
        if (stopped == null)
        {
            var b = await Install(st, "update now (stopped)");
            return (true, $"Installed {st.LastInstalledVersion}; backup {b}. Applies at the next start.");
        }
        if (whenStopped) return (false, $"server running ({stopped}) - not updating AsaApi now; use --now or wait for a restart.");
        if (!force && BusyCheck != null && await BusyCheck(sup) is { } busy && busy != "server not running")
            return (false, "Deferred: " + busy + ". Add --force to update anyway.");
        var lead = Scheduler.ParseWarn(P.WarnMinutes).DefaultIfEmpty(0).Max();
        await Scheduler.Countdown(sup, P.WarnMinutes, Scheduler.Clock().AddMinutes(lead), "AsaApi update", null);
        var stop = await sup.Stop("asaapi update");
        if (!stop.ok) return (false, "Stop failed - AsaApi update aborted: " + stop.msg);
        var bak = await Install(AsaApiState.Load(P.Id), "update now");
        var since = DateTime.Now;
        var start = await sup.Start("after asaapi update");
        if (!start.ok)
        {
            await RestoreBackup(bak);
            var again = await sup.Start("after asaapi rollback");
            return (false, "Start failed after AsaApi update - rolled back: " + start.msg + "; " + again.msg);
        }
        return await VerifyOrRollback(bak, since);
    }
}
