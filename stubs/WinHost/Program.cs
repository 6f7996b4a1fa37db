// STAND-IN for the Windows host the manager was written for. Linux has no iphlpapi port-owner
// tables, so this answers PortProbe's "which pid owns this TCP listener / UDP port" from /proc/net
// (tcp, tcp6 LISTEN rows; udp, udp6) through socket inodes to /proc/<pid>/fd, and Windows' process
// command-line query (AsaEvents.CommandLineOf) from /proc/<pid>/cmdline. When STANDIN_WEB is
// set (e.g. http://127.0.0.1:8790) it points the outside addresses (SteamCMD download and app info,
// AsaApi releases) at the web stand-in. Then it runs the manager's own entry point with the same
// arguments. Nothing else is set.
using System.Reflection;
using BradaBex.Core;

namespace WinHost;

public static class Program
{
    [STAThread]
    static int Main(string[] args)
    {
        Install();
        var entry = typeof(Cli).Assembly.EntryPoint!;
        return (int)entry.Invoke(null, new object[] { args })!;
    }

    /// <summary>Sets what Windows would answer, and the stand-in addresses (tests call this too).</summary>
    public static void Install()
    {
        PortProbe.TcpListenOverride = port => Owner(port, new[] { "/proc/net/tcp", "/proc/net/tcp6" }, listenOnly: true);
        PortProbe.UdpOverride = port => Owner(port, new[] { "/proc/net/udp", "/proc/net/udp6" }, listenOnly: false);
        AsaEvents.CommandLineOf = pid =>
        {
            try { return File.ReadAllText($"/proc/{pid}/cmdline").TrimEnd('\0').Replace('\0', ' '); }
            catch { return null; }
        };
        var web = Environment.GetEnvironmentVariable("STANDIN_WEB")?.TrimEnd('/');
        if (!string.IsNullOrEmpty(web))
        {
            Updater.SteamCmdZipUrl = web + "/steamcmd.zip";
            var get = Updater.HttpGet;
            Updater.HttpGet = url => get(url.Replace("https://api.steamcmd.net", web));
            AsaApiUpdater.ApiBase = web;
        }
    }

    /// <summary>Pid owning a local port in the given /proc/net tables, or null.</summary>
    static int? Owner(int port, string[] tables, bool listenOnly)
    {
        var inodes = new HashSet<string>();
        foreach (var t in tables)
        {
            if (!File.Exists(t)) continue;
            foreach (var line in File.ReadAllLines(t).Skip(1))
            {
                // sl local_address rem_address st tx:rx tr:when retrnsmt uid timeout inode
                var f = line.Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries);
                if (f.Length < 10) continue;
                var local = f[1].Split(':');
                if (Convert.ToInt32(local[1], 16) != port || (listenOnly && f[3] != "0A")) continue;
                if (f[9] != "0") inodes.Add(f[9]);
            }
        }
        if (inodes.Count == 0) return null;
        foreach (var d in Directory.GetDirectories("/proc"))
        {
            if (!int.TryParse(Path.GetFileName(d), out var pid)) continue;
            try
            {
                foreach (var fd in Directory.GetFiles(Path.Combine(d, "fd")))
                {
                    var target = ReadLink(fd);
                    if (target != null && target.StartsWith("socket:[") && inodes.Contains(target[8..^1])) return pid;
                }
            }
            catch { }
        }
        return null;
    }

    [System.Runtime.InteropServices.DllImport("libc", SetLastError = true)]
    static extern long readlink(string path, byte[] buf, long size);

    static string? ReadLink(string path)
    {
        var b = new byte[256];
        var n = readlink(path, b, b.Length);
        return n > 0 ? System.Text.Encoding.ASCII.GetString(b, 0, (int)n) : null;
    }
}
