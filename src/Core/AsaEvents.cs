/*
 * Reads, changes and reports the event settings in an ARK server's launch argument string. Most
 * events are turned on by adding their mod id to the comma list after -mods=, and the anniversary
 * event by a separate -ActiveEvent= token. Set finds a managed server, passes its LaunchArgs
 * through Apply, backs up the config file and saves it. RunningSummary reads a live process's
 * command line through CommandLineOf and passes it to Detect.
 */
using System.Diagnostics;
using System.Text.RegularExpressions;

namespace BradaBex.Core;

/// <summary>
/// Events for ASA: most are activated by an event mod in -mods=, the anniversary event by -ActiveEvent=.
/// Apply strips any existing -ActiveEvent= token and other event mods, then adds the chosen event.
/// </summary>
public record AsaEvent(string Key, string Name, string? ModId, string? ActiveEvent, bool Verified, string Source);

public static class AsaEvents
{
    /// <summary>
    /// Catalog of selectable events. "None" has neither a mod id nor an ActiveEvent value, so
    /// applying it only strips event settings.
    /// </summary>
    public static readonly List<AsaEvent> All = new()
    {
        new("None", "None (no event)", null, null, true, ""),

        new("FearAscended", "Fear Ascended (Halloween)", "877752", null, true,
            "ark.wiki.gg/wiki/ARK:_Fear_Ascended_2025"),
        new("TurkeyTrial", "Turkey Trial (Thanksgiving)", "927083", null, true,
            "curseforge.com/ark-survival-ascended/mods/turkey-trial (Project ID)"),
        new("WinterWonderland", "Winter Wonderland (Christmas)", "927090", null, true,
            "ark.wiki.gg/wiki/ARK:_Winter_Wonderland_2025"),
        new("LoveAscended", "Love Ascended (Valentine's)", "927084", null, true,
            "ark.wiki.gg/wiki/ARK:_Love_Ascended_2026"),
        new("EggcellentAdventure", "Eggcellent Adventure (Easter)", "877745", null, true,
            "curseforge eggcellentadventure"),
        new("SummerBash", "Summer Bash (Summer)", "927091", null, true,
            "ark.wiki.gg/wiki/ARK:_Summer_Bash_2026"),

        new("Birthday", "Anniversary (Birthday)", null, "Birthday", true,
            "ark.wiki.gg/wiki/Anniversary_Event_2025 (-ActiveEvent=Birthday)"),
    };

    /// <summary>
    /// Ids of every event mod in All, used to drop event mods from -mods= while keeping all other
    /// mods.
    /// </summary>
    private static readonly HashSet<string> EventMods =
        new(All.Where(e => e.ModId != null).Select(e => e.ModId!));
    /// <summary>
    /// The lookbehind requires start or whitespace before -mods=, so "x-mods=" does not match;
    /// group 1 may be empty.
    /// </summary>
    private static readonly Regex ModsRx = new(@"(?<=^|\s)-mods=(\S*)", RegexOptions.IgnoreCase);
    /// <summary>
    /// The leading \s* removes the space before the token along with it: "a -ActiveEvent=Birthday
    /// b" becomes "a b".
    /// </summary>
    private static readonly Regex AeRx = new(@"\s*(?<=^|\s)-ActiveEvent=\S*", RegexOptions.IgnoreCase);

    /// <summary>
    /// Queries the process's command line through PowerShell and CIM, returning the trimmed output,
    /// or null if starting or reading the process throws.
    /// </summary>
    public static Func<int, string?> CommandLineOf = (pid) =>
    {
        try
        {
            var psi = new ProcessStartInfo("powershell.exe",
                $"-NoProfile -NonInteractive -Command \"(Get-CimInstance Win32_Process -Filter 'ProcessId={pid}').CommandLine\"")
            { RedirectStandardOutput = true, UseShellExecute = false, CreateNoWindow = true };
            using var p = Process.Start(psi)!;
            var o = p.StandardOutput.ReadToEnd();
            p.WaitForExit(10000);
            return o.Trim();
        }
        catch { return null; }
    };

    /// <summary>
    /// Mod ids are compared exactly; keys, names and ActiveEvent values ignore case. A null key
    /// matches nothing.
    /// </summary>
    public static AsaEvent? Find(string? key) =>
        All.FirstOrDefault(e =>
            e.Key.Equals(key, StringComparison.OrdinalIgnoreCase) ||
            e.Name.Equals(key, StringComparison.OrdinalIgnoreCase) ||
            (e.ModId != null && e.ModId == key) ||
            (e.ActiveEvent != null && e.ActiveEvent.Equals(key, StringComparison.OrdinalIgnoreCase)));

    public static List<string> Mods(string? args)
    {
        var m = ModsRx.Match(args ?? "");
        // Only the first -mods= token is read, and empty entries are dropped: "-mods=1,,2" gives
        // [1, 2].
        return m.Success ? m.Groups[1].Value.Split(',', StringSplitOptions.RemoveEmptyEntries).ToList() : new();
    }

    public static string? ActiveEventArg(string? args)
    {
        var m = Regex.Match(args ?? "", @"(?<=^|\s)-ActiveEvent=(\S+)", RegexOptions.IgnoreCase);
        return m.Success ? m.Groups[1].Value : null;
    }

    public static List<string> Detect(string? args)
    {
        var found = new List<string>();
        foreach (var id in Mods(args))
            if (EventMods.Contains(id))
                found.Add(All.First(e => e.ModId == id).Name + " [mod " + id + "]");
        // An -ActiveEvent value that is not in the catalog is still reported, labelled as legacy.
        var ae = ActiveEventArg(args);
        if (ae != null)
        {
            var known = All.FirstOrDefault(x => x.ActiveEvent != null &&
                x.ActiveEvent.Equals(ae, StringComparison.OrdinalIgnoreCase));
            found.Add(known != null
                ? known.Name + " [-ActiveEvent=" + ae + "]"
                : "-ActiveEvent=" + ae + " (legacy ASE value; no effect in ASA)");
        }
        return found;
    }

    public static string Apply(string? args, AsaEvent ev)
    {
        args ??= "";
        // Always strip any existing -ActiveEvent token first so that a None revert leaves none behind.
        args = AeRx.Replace(args, "");

        var m = ModsRx.Match(args);
        // Example: "-mods=111,877752 -servergamelog" with WinterWonderland keeps [111] and appends
        // 927090, giving "-mods=111,927090 -servergamelog".
        var existing = m.Success
            ? m.Groups[1].Value.Split(',', StringSplitOptions.RemoveEmptyEntries).Where(x => !EventMods.Contains(x)).ToList()
            : new List<string>();
        if (ev.ModId != null) existing.Add(ev.ModId);

        if (m.Success)
        {
            // If no mods remain, the whole -mods= token is removed and the doubled spaces it
            // leaves are collapsed.
            args = existing.Count > 0
                ? args[..m.Index] + "-mods=" + string.Join(",", existing) + args[(m.Index + m.Length)..]
                : Regex.Replace(args.Remove(m.Index, m.Length), @"\s{2,}", " ");
        }
        else if (existing.Count > 0)
        {
            args = InsertBeforeLog(args, "-mods=" + string.Join(",", existing));
        }

        if (ev.ActiveEvent != null) args = InsertBeforeLog(args, "-ActiveEvent=" + ev.ActiveEvent);

        return args.Trim();
    }

    /// <summary>
    /// New tokens go just before " -servergamelog" when that token is present; otherwise they are
    /// appended at the end.
    /// </summary>
    private static string InsertBeforeLog(string args, string token)
    {
        var i = args.IndexOf(" -servergamelog", StringComparison.OrdinalIgnoreCase);
        return i < 0 ? args.TrimEnd() + " " + token : args.Insert(i, " " + token);
    }

    public static (bool ok, string message) Set(ManagerConfig cfg, string serverId, string key)
    {
        var sp = cfg.Servers.FirstOrDefault(s => s.Id.Equals(serverId, StringComparison.OrdinalIgnoreCase));
        if (sp == null) return (false, $"'{serverId}' is not a server managed by BradaBex (live ArkASM servers are blocked).");
        // Guard.Check blocks the change by throwing, and its message is returned to the caller.
        try { Guard.Check(sp); } catch (Exception e) { return (false, "Blocked: " + e.Message); }
        var ev = Find(key);
        if (ev == null) return (false, $"Unknown event '{key}'. Valid: {string.Join(", ", All.Select(e => e.Key))}");
        var before = sp.LaunchArgs;
        var after = Apply(before, ev);
        // Returning here when nothing changed skips both the backup and the save.
        if (after == before) return (true, $"{sp.Id}: already set to {ev.Name} - no change.");
        // The timestamped backup is taken before LaunchArgs is modified, so a failed backup leaves
        // the config untouched.
        try { if (File.Exists(ManagerConfig.CfgPath)) File.Copy(ManagerConfig.CfgPath, ManagerConfig.CfgPath + ".bak-event-" + DateTime.Now.ToString("yyyyMMdd-HHmmss"), true); }
        catch (Exception e) { return (false, "Config backup failed: " + e.Message); }
        sp.LaunchArgs = after;
        cfg.Save();
        SafeLog.Write($"[{sp.Id}] event set to {ev.Name} (applies after restart).");
        return (true, $"{sp.Id}: event set to {ev.Name}. Restart the server to apply.");
    }

    public static string RunningSummary(int? pid)
    {
        if (pid is not int p) return "server not running";
        // An empty or null command line is treated as unreadable rather than as "no event".
        var cl = CommandLineOf(p);
        if (string.IsNullOrEmpty(cl)) return "could not read command line";
        var found = Detect(cl);
        return found.Count == 0 ? "no event running" : string.Join(", ", found);
    }
}
