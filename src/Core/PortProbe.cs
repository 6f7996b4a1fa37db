using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Runtime.InteropServices;
using System.Text.Json;

namespace BradaBex.Core;

/// <summary>
/// Each lookup returns the first matching row's owner PID, trying IPv4 before IPv6. When a port is
/// bound in both families, the IPv4 owner wins.
/// </summary>
public static class PortProbe
{
    /// <summary>
    /// When set, these replace the table lookups entirely, including on non-Windows systems.
    /// </summary>
    public static Func<int, int?>? TcpListenOverride;
    public static Func<int, int?>? UdpOverride;

    // ------------------------------------------------------------------
    // Port-in-use detection: owner PID straight from the system's TCP/UDP tables.
    // ------------------------------------------------------------------
    [DllImport("iphlpapi.dll", SetLastError = true)]
    private static extern uint GetExtendedTcpTable(nint t, ref int size, bool sort, int af, int cls, uint reserved);

    [DllImport("iphlpapi.dll", SetLastError = true)]
    private static extern uint GetExtendedUdpTable(nint t, ref int size, bool sort, int af, int cls, uint reserved);

    const int AF_INET = 2, AF_INET6 = 23;
    const int TCP_TABLE_OWNER_PID_LISTENER = 3;   // TCP_TABLE_CLASS — listeners only (what we want)
    const int UDP_TABLE_OWNER_PID = 1;            // UDP_TABLE_CLASS

    /// <summary>
    /// The port sits in network byte order in the low 16 bits, so the two low bytes are swapped:
    /// raw 0x611E gives 0x1E61 = 7777. The high 16 bits are ignored.
    /// </summary>
    static int Port(uint raw) => (int)(((raw & 0xFF) << 8) | ((raw >> 8) & 0xFF));   // dwLocalPort is big-endian in the low 16 bits

    /// <summary>Owner PID of any TCP LISTENER on <paramref name="port"/> (v4 or v6 wildcard/loopback/specific), or null when nothing is bound..</summary>
    public static int? TcpListenPid(int port)
    {
        if (TcpListenOverride != null) return TcpListenOverride(port);
        if (!OperatingSystem.IsWindows()) return null;
        // MIB_TCP_ROW_OWNER_PID / MIB_TCP6_ROW_OWNER_PID
        foreach (var (af, rowSize, portOff, pidOff) in new[] { (AF_INET, 24, 8, 20), (AF_INET6, 56, 20, 52) })
        {
            int? pid = Scan(tcp: true, af, TCP_TABLE_OWNER_PID_LISTENER, rowSize, portOff, pidOff, port);
            if (pid != null) return pid;
        }
        return null;
    }

    /// <summary>Owner PID of any UDP endpoint on <paramref name="port"/> (v4 or v6), or null when not UDP-bound.</summary>
    public static int? UdpPid(int port)
    {
        if (UdpOverride != null) return UdpOverride(port);
        if (!OperatingSystem.IsWindows()) return null;
        // These are the byte sizes and offsets of MIB_UDPROW_OWNER_PID (12) and
        // MIB_UDP6ROW_OWNER_PID (28).
        foreach (var (af, rowSize, portOff, pidOff) in new[] { (AF_INET, 12, 4, 8), (AF_INET6, 28, 20, 24) })
        {
            int? pid = Scan(tcp: false, af, UDP_TABLE_OWNER_PID, rowSize, portOff, pidOff, port);
            if (pid != null) return pid;
        }
        return null;
    }

    /// <summary>
    /// Reads one table and returns the owner PID of the first row whose local port equals the port,
    /// or null. Row layout is given by rowSize, portOff and pidOff, counted from the start of each
    /// row.
    /// </summary>
    private static int? Scan(bool tcp, int af, int cls, int rowSize, int portOff, int pidOff, int port)
    {
        // The first call passes no buffer only to learn the required size in bytes. Its return
        // code is ignored, and a size of zero means nothing can be read.
        int size = 0;
        _ = tcp ? GetExtendedTcpTable(IntPtr.Zero, ref size, false, af, cls, 0)
                : GetExtendedUdpTable(IntPtr.Zero, ref size, false, af, cls, 0);
        if (size <= 0) return null;
        // The extra 1024 bytes are allocated here and added to size on the next line. The two must
        // stay equal, or the second call could be told the buffer is larger than it is.
        nint buf = Marshal.AllocHGlobal(size + 1024);
        try
        {
            size += 1024;                                             // another row may have appeared between the two calls
            uint rc = tcp ? GetExtendedTcpTable(buf, ref size, false, af, cls, 0)
                          : GetExtendedUdpTable(buf, ref size, false, af, cls, 0);
            // Any nonzero code, including a buffer that is still too small, reports "not bound"
            // rather than throwing.
            if (rc != 0) return null;                                 // ERROR_INSUFFICIENT_BUFFER with sub-ms racing rows — retried implicitly on next call
            int count = Marshal.ReadInt32(buf);
            for (int i = 0; i < count; i++)
            {
                // Rows start right after the leading 4-byte row count, at a fixed stride of
                // rowSize.
                nint row = buf + sizeof(int) + (i * rowSize);
                if (Port((uint)Marshal.ReadInt32(row + portOff)) == port)
                    return Marshal.ReadInt32(row + pidOff);
            }
            return null;
        }
        finally { Marshal.FreeHGlobal(buf); }
    }

    /// <summary>PIDs bound (UDP) to any of the protected ports. Empty when none is bound.</summary>
    public static HashSet<int> LivePids(ServerProfile? self = null)
    {
        var pids = new HashSet<int>();
        foreach (int p in Guard.ProtectedPorts(self))
        {
            int? pid = UdpPid(p);
            // Null and non-positive PIDs are dropped, and the set removes duplicates when one
            // process holds several ports.
            if (pid is > 0) pids.Add(pid.Value);
        }
        return pids;
    }
}

/// <summary>
/// Writes the configured OS process priority to the ArkAscendedServer PROCESS.
///
/// Only Idle, BelowNormal, Normal and AboveNormal are accepted; High and RealTime are refused.
/// </summary>
public static class ProcPriority
{
    public static readonly string[] Allowed = { "Idle", "BelowNormal", "Normal", "AboveNormal" };
    static readonly object gate = new();
    static string? cachePath;
    static Dictionary<string, string>? cache;
    static DateTime cacheMtime = DateTime.MinValue;
    // Remembered per key so a failure is warned about once, not on every tick.
    static readonly HashSet<string> failedOnce = new();

    // Injection points so the unit tests can run without touching a real server's class.
    public static Func<int, ProcessPriorityClass?> GetPriority = pid => {
        try { using var p = Process.GetProcessById(pid); return p.PriorityClass; } catch { return null; }
    };
    /// <summary>
    /// This setter throws on failure. Apply catches the exception and turns it into a once-only
    /// warning.
    /// </summary>
    public static Action<int, ProcessPriorityClass> SetPriority = (pid, c) => {
        using var p = Process.GetProcessById(pid); p.PriorityClass = c;
    };
    /// <summary>Test seam for the configured value. Default reads servermanager.json itself (see ReadFromConfigFile) so
    /// a value just saved is picked up on the next call.</summary>
    public static Func<string, string?> ReadConfigured = ReadFromConfigFile;

    /// <summary>
    /// Returns true with a null class for empty, whitespace, "off" or "none", meaning leave the
    /// priority alone. Matching is case-insensitive and ignores surrounding spaces. High and
    /// RealTime get their own error text.
    /// </summary>
    public static bool TryParse(string? s, out ProcessPriorityClass? cls, out string? err)
    {
        cls = null; err = null;
        if (string.IsNullOrWhiteSpace(s) || s.Trim().Equals("off", StringComparison.OrdinalIgnoreCase)
            || s.Trim().Equals("none", StringComparison.OrdinalIgnoreCase)) return true;    // unset = "leave it alone"
        string v = s.Trim();
        foreach (string a in Allowed)
            if (a.Equals(v, StringComparison.OrdinalIgnoreCase)) { cls = Enum.Parse<ProcessPriorityClass>(a); return true; }
        bool block = v.Equals("High", StringComparison.OrdinalIgnoreCase) || v.Equals("RealTime", StringComparison.OrdinalIgnoreCase);
        err = block ? $"ProcessPriority '{v}' is not allowed (use Idle, BelowNormal, Normal or AboveNormal)"
                    : $"ProcessPriority '{v}' is not valid (use Idle, BelowNormal, Normal, AboveNormal or off)";
        return false;
    }

    /// <summary>Normalised value for cfg persistence; empty = off = let Windows schedule it.</summary>
    public static string Normalize(string? s)
    {
        // Gives the canonical casing, for example " belownormal " becomes "BelowNormal", and "off"
        // becomes "". Invalid input throws instead of being stored.
        return TryParse(s, out var cls, out var err) ? cls?.ToString() ?? "" : throw new ArgumentException(err!);
    }

    /// <summary>
    /// Reads ProcessPriority for the profile id straight from the config file rather than trusting the in-memory
    /// profile, so a change saved since start-up is seen. Cached on the file's LastWriteTimeUtc,
    /// so the per-tick read is one lookup, not a re-parse.
    /// </summary>
    private static string? ReadFromConfigFile(string id)
    {
        try
        {
            string p = ManagerConfig.CfgPath;
            if (!File.Exists(p)) return null;
            DateTime mt = File.GetLastWriteTimeUtc(p);
            lock (gate)
            {
                // The file is re-parsed only when its write time or path changes. A save that
                // keeps the same timestamp is not seen until ResetCache runs.
                if (cache == null || mt != cacheMtime || cachePath != p)
                {
                    var m = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
                    using var doc = JsonDocument.Parse(File.ReadAllText(p));
                    if (doc.RootElement.TryGetProperty("Servers", out var arr) && arr.ValueKind == JsonValueKind.Array)
                        foreach (var el in arr.EnumerateArray())
                        {
                            if (el.ValueKind != JsonValueKind.Object) continue;
                            if (!el.TryGetProperty("Id", out var idEl) || idEl.ValueKind != JsonValueKind.String) continue;
                            // A profile without a string ProcessPriority maps to "", which reads
                            // as off, not null. Only null falls back to the in-memory value.
                            m[idEl.GetString()!] = el.TryGetProperty("ProcessPriority", out var pr) && pr.ValueKind == JsonValueKind.String ? pr.GetString()! : "";
                        }
                    cache = m; cacheMtime = mt; cachePath = p;
                }
                // An unknown id also gives "" here, so it counts as off. A read or parse failure
                // returns null instead, through the catch.
                return cache.TryGetValue(id, out var s) ? s : "";
            }
        }
        catch { return null; }
    }

    public static void ResetCache() { lock (gate) { cache = null; cacheMtime = DateTime.MinValue; failedOnce.Clear(); } }

    /// <summary>
    /// The priority to apply this tick.
    /// <paramref name="fresh"/>: reads the configured value straight from disk via ReadConfigured,
    /// falling back to the in-memory value (read at process start) only when the file is unreadable.
    /// Apply() takes the fresh path by default; a caller may pass fresh:false when the in-memory value is known current.
    /// Returns null when the configured value is off/unset or invalid (an invalid value is warned about once).
    /// </summary>
    public static ProcessPriorityClass? Desired(ServerProfile p, bool fresh)
    {
        // A fresh read falls back to the profile value only on null, that is, when the file is
        // missing or unreadable.
        string? s = fresh ? (ReadConfigured(p.Id) ?? p.ProcessPriority) : p.ProcessPriority;
        if (!TryParse(s, out var cls, out var err))
        {
            // The key includes the bad value, so each distinct bad value is warned about once per
            // profile until ResetCache.
            Warn(p.Id, "cfg:" + s, $"[{p.Id}] {err} - priority left unchanged.");
            return null;
        }
        return cls;
    }

    /// <summary>
    /// Re-assert on a running process. Returns a short result string for the log (never throws).
    /// Safe to call on every tick: a fresh process starts at Normal again and is simply set again.
    /// </summary>
    public static string Apply(ServerProfile p, int? pid, string why, bool fresh = true)
    {
        if (p == null) return "off";
        var want = Desired(p, fresh);
        if (want == null) return "off";
        // PIDs 4 and below, which include Idle and System, and null are never touched.
        if (pid is not > 4) return "no-pid";
        var cur = GetPriority(pid.Value);
        if (cur == null) return "unreadable";
        if (cur.Value == want.Value) return "ok";
        try { SetPriority(pid.Value, want.Value); SafeLog.Write($"[{p.Id}] priority PID {pid}: {cur} -> {want} ({why})"); return $"set {cur}->{want}"; }
        catch (Exception ex)
        {
            // Warnings are keyed per PID and target class, so a new process, or a new target,
            // warns again.
            string key = "pid:" + pid + ":" + want,
                    msg = $"[{p.Id}] priority PID {pid}: could not set {want} ({why}): {SafeLog.Redact(ex.Message)}";
            Warn(p.Id, key, msg); return "error " + ex.Message;
        }
    }

    static void Warn(string id, string key, string msg)
    {
        // Only the dedupe check is taken under the lock. Writing to the log happens outside it.
        lock (gate) { if (!failedOnce.Add(id + "|" + key)) return; }
        SafeLog.Write(msg);
    }
}
