/*
 * Minimizes the visible, unowned top-level windows of given process IDs without activating them,
 * and decides whether to do so from a JSON config file, falling back to the server profile.
 * AfterLaunch polls up to WaitSteps times; each round calls Pass, which minimizes handles not seen
 * before, and stops early once every window of those processes is minimized. A lock guards the set
 * of seen handles and a parsed-config cache keyed by file path and last write time. The Win32
 * calls sit behind public delegate fields that can be reassigned, and ResetState clears the handle
 * set and the cache.
 */
using System.Text.Json;

namespace BradaBex.Core;

public static class WindowMin
{
    public const int SW_SHOWMINNOACTIVE = 7;

    static readonly object gate = new();
    /// <summary>
    /// Handles Pass has already seen, whether or not it minimized them; once the set passes 4096
    /// entries it is cleared, so an old handle can count as fresh again.
    /// </summary>
    static readonly HashSet<IntPtr> handled = new();
    static string? cachePath;
    /// <summary>
    /// UTC write time of the config file when the cache was built; a different time forces a
    /// reparse.
    /// </summary>
    static DateTime cacheMtime = DateTime.MinValue;
    static Dictionary<string, bool?>? cache;
    /// <summary>
    /// Top-level StartMinimized value, used when a server entry gives none.
    /// </summary>
    static bool? cacheGlobal;

    /// <summary>
    /// With the defaults, AfterLaunch polls for at most 20 × 500 ms = 10 seconds.
    /// </summary>
    public static int WaitSteps = 20;
    public static int StepMs = 500;
    public static double WatchWindowMin = 3;
    public static Func<bool> Supported = () => OperatingSystem.IsWindows();
    public static Func<int, List<IntPtr>> WindowsOf = DefaultWindowsOf;
    public static Func<IntPtr, bool> IsMinimized = h => OperatingSystem.IsWindows() && IsIconic(h);
    public static Func<IntPtr, bool> MinimizeNoActivate = h => OperatingSystem.IsWindows() && ShowWindowAsync(h, SW_SHOWMINNOACTIVE);
    public static Func<string, bool?> ReadConfigured = ReadFromConfigFile;

    delegate bool EnumWindowsProc(IntPtr hWnd, IntPtr lParam);
    [System.Runtime.InteropServices.DllImport("user32.dll")] static extern bool EnumWindows(EnumWindowsProc cb, IntPtr lParam);
    [System.Runtime.InteropServices.DllImport("user32.dll")] static extern uint GetWindowThreadProcessId(IntPtr hWnd, out uint pid);
    [System.Runtime.InteropServices.DllImport("user32.dll")] static extern bool IsWindowVisible(IntPtr hWnd);
    [System.Runtime.InteropServices.DllImport("user32.dll")] static extern bool IsIconic(IntPtr hWnd);
    [System.Runtime.InteropServices.DllImport("user32.dll")] static extern IntPtr GetWindow(IntPtr hWnd, uint cmd);
    [System.Runtime.InteropServices.DllImport("user32.dll")] static extern bool ShowWindowAsync(IntPtr hWnd, int nCmdShow);
    const uint GW_OWNER = 4;

    public static void ResetState()
    {
        lock (gate) { handled.Clear(); cache = null; cacheMtime = DateTime.MinValue; cacheGlobal = null; }
    }

    /// <summary>
    /// A config value wins when fresh is true; otherwise the profile's StartMinimized applies, and
    /// true when that is null too.
    /// </summary>
    public static bool Enabled(ServerProfile p, bool fresh = true)
    {
        if (p == null) return false;
        bool? cfg = fresh ? ReadConfigured(p.Id) : null;
        return cfg ?? (p.StartMinimized ?? true);
    }

    static bool? ReadFromConfigFile(string id)
    {
        try
        {
            string path = ManagerConfig.CfgPath;
            if (!File.Exists(path)) return null;
            DateTime mt = File.GetLastWriteTimeUtc(path);
            lock (gate)
            {
                // Reparse when nothing is cached, the file changed, or the config path moved; a
                // parse error throws before the cache is replaced, so the old cache stays.
                if (cache == null || mt != cacheMtime || cachePath != path)
                {
                    // Ids match case-insensitively, and a later duplicate Id overwrites an earlier
                    // one.
                    var d = new Dictionary<string, bool?>(StringComparer.OrdinalIgnoreCase);
                    bool? g = null;
                    using var doc = JsonDocument.Parse(File.ReadAllText(path));
                    var r = doc.RootElement;
                    if (r.TryGetProperty("StartMinimized", out var gp)) g = AsBool(gp);
                    if (r.TryGetProperty("Servers", out var arr) && arr.ValueKind == JsonValueKind.Array)
                        foreach (var s in arr.EnumerateArray())
                        {
                            if (s.ValueKind != JsonValueKind.Object || !s.TryGetProperty("Id", out var idEl) || idEl.ValueKind != JsonValueKind.String) continue;
                            d[idEl.GetString()!] = s.TryGetProperty("StartMinimized", out var sp) ? AsBool(sp) : null;
                        }
                    cache = d; cacheGlobal = g; cacheMtime = mt; cachePath = path;
                }
                bool? v = cache.TryGetValue(id, out var f) ? f : null;
                // An unreadable server value (null) falls through to the global value.
                return v ?? cacheGlobal;
            }
        }
        catch { return null; }
    }

    /// <summary>
    /// Accepts JSON booleans, strings bool.TryParse understands, or exactly "on" or "off"; anything
    /// else gives null.
    /// </summary>
    static bool? AsBool(JsonElement e) => e.ValueKind switch
    {
        JsonValueKind.True => true,
        JsonValueKind.False => false,
        JsonValueKind.String => bool.TryParse(e.GetString(), out var b) ? b
            : (e.GetString() == "on" ? true : e.GetString() == "off" ? false : (bool?)null),
        _ => null,
    };

    /// <summary>
    /// Pass skips PIDs of 4 or less and duplicates. found counts every handle, and minimized counts
    /// only successful minimize calls. A handle is acted on only on first sight unless force is
    /// set. Delegate exceptions skip that PID or handle.
    /// </summary>
    public static (int found, int minimized) Pass(IEnumerable<int> pids, bool force = false)
    {
        int found = 0, min = 0;
        foreach (int pid in pids.Where(x => x > 4).Distinct())
        {
            List<IntPtr> handles;
            try { handles = WindowsOf(pid) ?? new(); } catch { continue; }
            foreach (IntPtr h in handles)
            {
                found++;
                bool fresh;
                lock (gate) { fresh = handled.Add(h); if (handled.Count > 4096) { handled.Clear(); handled.Add(h); } }
                if (!(fresh || force)) continue;

                bool minNow = false;
                try { minNow = IsMinimized(h); } catch { }
                if (minNow) continue;
                try { if (MinimizeNoActivate(h)) min++; } catch { }
            }
        }
        return (found, min);
    }

    public static async Task<string> AfterLaunch(Func<IEnumerable<int>> pids)
    {
        if (!Supported()) return "unsupported";
        int totalFound = 0, totalMin = 0;
        for (int i = 0; i < WaitSteps; i++)
        {
            // pids is called again each round, so processes that appear later are included.
            var (found, min) = Pass(pids());
            totalMin += min; totalFound = Math.Max(totalFound, found);
            // AllMinimized returns true when no windows exist, so found > 0 is required. Example:
            // two windows, one already minimized, one minimized now gives "fallback minimized 1".
            if (found > 0 && AllMinimized(pids())) return totalMin > 0 ? $"fallback minimized {totalMin}" : "minimized at start";
            await Task.Delay(StepMs);
        }
        return totalFound == 0 ? "no window yet (watcher keeps checking)"
             : $"fallback minimized {totalMin} (some window not minimized)";
    }

    static bool AllMinimized(IEnumerable<int> pids)
    {
        foreach (int pid in pids.Where(x => x > 4).Distinct())
        {
            List<IntPtr> handles;
            try { handles = WindowsOf(pid) ?? new(); } catch { continue; }
            // A handle whose check throws counts as minimized.
            foreach (IntPtr h in handles) { try { if (!IsMinimized(h)) return false; } catch { } }
        }
        return true;
    }

    static List<IntPtr> DefaultWindowsOf(int pid)
    {
        var list = new List<IntPtr>();
        if (!OperatingSystem.IsWindows()) return list;
        // The callback returns true so enumeration covers every top-level window.
        EnumWindows((h, _) =>
        {
            GetWindowThreadProcessId(h, out uint p);
            if ((int)p == pid && IsWindowVisible(h) && GetWindow(h, GW_OWNER) == IntPtr.Zero) list.Add(h);
            return true;
        }, IntPtr.Zero);
        return list;
    }
}
