using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;

namespace BradaBex.Core;

/// <summary>
/// A live process table, as data.
///
/// One snapshot, with parent links, lets several questions about the tree be answered consistently.
/// </summary>
public static class ProcTree
{
    /// <summary>Test seam: a canned snapshot instead of the live process table.</summary>
    public static Func<List<Entry>>? Override;

    /// <summary>Test seam for "is this pid alive?".</summary>
    public static Func<int, bool>? AliveOverride;

    public static bool Alive(int pid)
    {
        if (AliveOverride != null) return AliveOverride(pid);
        try { using var p = Process.GetProcessById(pid); return !p.HasExited; }
        catch { return false; }   // gone
    }

    /// <summary>One process in a snapshot. ParentPid is the PARENT AT SNAPSHOT TIME.</summary>
    public record Entry(int Pid, int ParentPid, string Exe);

    /// <summary>The whole process table, parent links included. Prefer this over the narrower methods when more
    /// than one question will be asked of the "same" tree, so they all agree.</summary>
    public static List<Entry> Snapshot()
    {
        if (Override != null) return Override();
        // Any failure while enumerating gives an empty list, so callers see no processes rather
        // than an exception.
        try { return OperatingSystem.IsWindows() ? Win() : Proc(); } catch { return new(); }
    }

    /// <summary>
    /// A process listed as its own parent is left out, so walking the tree cannot loop on itself.
    /// </summary>
    public static IEnumerable<Entry> ChildrenOf(int pid, List<Entry>? snap = null)
        => (snap ?? Snapshot()).Where(e => e.ParentPid == pid && e.Pid != pid);

    /// <summary>Name at snapshot time, or null when the pid was already gone. The caller decides what
    /// "already gone" means — it is the normal answer, not an error.</summary>
    public static string? NameOf(int pid, List<Entry>? snap = null)
        => (snap ?? Snapshot()).FirstOrDefault(e => e.Pid == pid)?.Exe;

    /// <summary>Is this image-name the *game* (ArkAscendedServer or AsaApiLoader), or the profile's own
    /// ExePath / VanillaExe?</summary>
    public static bool IsServerExe(string? exe, ServerProfile? p)
    {
        // The comparison uses the lowercased file name with no extension, so paths, ".exe" and
        // case do not matter. An empty or null name never matches.
        string stem = Stem(exe);
        if (stem.Length == 0) return false;
        if (stem == "arkascendedserver" || stem == "asaapiloader") return true;
        // With no profile, only the two fixed game image names count.
        return p != null && (stem == Stem(p.ExePath) || stem == Stem(p.VanillaExe));
    }

    static string Stem(string? exe) => Path.GetFileNameWithoutExtension(exe ?? "").ToLowerInvariant();

    static List<Entry> Proc()
    {
        var l = new List<Entry>();
        foreach (var d in Directory.EnumerateDirectories("/proc"))
        {
            if (!int.TryParse(Path.GetFileName(d), out int pid)) continue;
            try
            {
                // .../<pid>/stat is "<pid> (<comm, may itself hold spaces/parens>) <state> <ppid> ...". The
                // comm is the one field a process name can put spaces AND closing parens into,
                // so it is bracketed first and only then split.
                string s = File.ReadAllText(Path.Combine(d, "stat"));
                // The first '(' and the last ')' bound the comm field, so a comm that contains ')'
                // stays whole. The fields after ") " start with the state, so f[1] is ppid.
                int a = s.IndexOf('('), b = s.LastIndexOf(')');
                string comm = s.Substring(a + 1, b - a - 1);
                // The kernel cuts comm to 15 characters, so a cut name is completed from the file
                // name of the command line's first word, which may be a Windows path.
                if (comm.Length == 15)
                {
                    string a0 = File.ReadAllText(Path.Combine(d, "cmdline")).Split('\0')[0];
                    a0 = a0.Substring(a0.LastIndexOfAny(new[] { '/', '\\' }) + 1);
                    if (a0.StartsWith(comm, StringComparison.Ordinal)) comm = a0;
                }
                var f = s[(b + 2)..].Split(' ');
                l.Add(new Entry(pid, int.Parse(f[1]), comm));
            }
            catch { }   // racing an exit, or not readable
        }
        return l;
    }

    static List<Entry> Win()
    {
        var l = new List<Entry>();
        nint h = CreateToolhelp32Snapshot(SnapProcess, 0);
        // CreateToolhelp32Snapshot returns INVALID_HANDLE_VALUE (-1) on failure, so both -1 and
        // zero are treated as no snapshot.
        if (h == IntPtr.Zero || h == (nint)(-1)) return l;
        try
        {
            // dwSize has to hold the struct's own size before the first call, or the enumeration
            // fails.
            var e = new PROCESSENTRY32W { dwSize = (uint)Marshal.SizeOf<PROCESSENTRY32W>() };
            if (Process32FirstW(h, ref e))
                do { l.Add(new Entry((int)e.th32ProcessID, (int)e.th32ParentProcessID, e.szExeFile)); }
                while (Process32NextW(h, ref e));
        }
        finally { CloseHandle(h); }
        return l;
    }

    /// <summary>StartTime of a pid, or null when the pid is already gone/unreadable.</summary>
    public static Func<int, DateTime?> StartTimeOf = pid => {
        try { using var p = Process.GetProcessById(pid); return p.HasExited ? null : p.StartTime; }
        catch { return null; }
    };

    [DllImport("kernel32.dll", SetLastError = true)] static extern nint CreateToolhelp32Snapshot(uint flags, uint pid);
    [DllImport("kernel32.dll", CharSet = CharSet.Unicode)] static extern bool Process32FirstW(nint h, ref PROCESSENTRY32W e);
    [DllImport("kernel32.dll", CharSet = CharSet.Unicode)] static extern bool Process32NextW(nint h, ref PROCESSENTRY32W e);
    [DllImport("kernel32.dll")] static extern bool CloseHandle(nint h);

    // TH32CS_SNAPPROCESS: the table's szExeFile is already the image name.
    const uint SnapProcess = 0x00000002;

    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
    struct PROCESSENTRY32W
    {
        public uint dwSize, cntUsage, th32ProcessID;
        public nint th32DefaultHeapID;
        public uint th32ModuleID, cntThreads, th32ParentProcessID;
        public int pcPriClassBase;
        public uint dwFlags;
        /// <summary>
        /// MAX_PATH is 260 characters. This struct layout has to match PROCESSENTRY32W exactly.
        /// </summary>
        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 260)] public string szExeFile;
    }
}
