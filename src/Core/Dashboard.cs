/*
 * Builds the rows of a server dashboard from two sources: managed profiles, each queried through a
 * Supervisor, and PerfectBackup ArkASM GameServer entries that no managed profile covers.
 * CoveredByManaged decides coverage through a chain of checks, from an explicit link down to
 * shared ports, and VisibleArkAsm filters the entries with it. For an unmanaged server, the RCON
 * port taken from the entry or from the ini file named by GusIni locates the listening process.
 * That process supplies the PID, memory, uptime and CPU figures. An ArkASM row whose PID matches a
 * managed row is dropped. Map and display name come from save folders, launch arguments or the
 * process command line.
 */
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;

namespace BradaBex.Core
{
    /// <summary>
    /// One dashboard line. Managed tells a profile row from an ArkASM row. State starts as "?", and
    /// the nullable figures stay null when they could not be measured.
    /// </summary>
    public class DashRow
    {
        public string Id { get; set; }
        public string Name { get; set; }
        public bool Managed { get; set; }
        public string State { get; set; } = "?";
        public int? Pid { get; set; }
        public int? Players { get; set; }
        public System.Collections.Generic.List<string> PlayerNames { get; set; } = new System.Collections.Generic.List<string>();
        public double? UptimeMin { get; set; }
        public double? CpuPct { get; set; }
        public double? RamMB { get; set; }
        public string Note { get; set; } = "";
        public string Map { get; set; } = "";
    }

    public static class Dashboard
    {
        // A PerfectBackup GameServer is covered by a managed profile when it is linked
        // to it, shares its id, ArkASM server number, install root, RCON port or game port.
        public static bool CoveredByManaged(ManagerConfig cfg, PbServer s)
        {
            if (s == null || cfg == null)
            {
                return false;
            }

            // The link counts only when cfg.Get finds a profile for it, so a ManagedId that
            // matches no profile falls through to the weaker checks.
            if (!string.IsNullOrEmpty(s.ManagedId) && cfg.Get(s.ManagedId) != null)
            {
                return true; // explicit link — authoritative and unambiguous
            }

            if (!string.IsNullOrEmpty(s.Id) && cfg.Get(s.Id) != null)
            {
                return true; // a BradaBex entry already claims this exact id
            }

            // PerfectBackup autodetects the ArkASM number but not the managed id;
            // whole-word match avoids Server 1 also covering Server 10.
            int? asmNo = ArkAsmNumber(s);
            if (asmNo.HasValue)
            {
                // Worked example with n = 4: the id pattern accepts "Server04" or "server4" but
                // not "Server40". The name pattern accepts "My Server 4" and rejects "Server 41"
                // and "Server 4 2" through the lookahead.
                int n = asmNo.Value;
                foreach (ServerProfile p in cfg.Servers)
                {
                    if (Regex.IsMatch(p.Id ?? "", $@"(?i)^server0*{n}$"))
                    {
                        return true;
                    }
                    // A managed profile named after the ArkASM server number covers it too.
                    if (Regex.IsMatch(
                        p.Name ?? "", $@"(?i)\bServer\s*0*{n}\b(?!\s*[0-9])"))
                    {
                        return true;
                    }
                }
            }

            // Same install root as a managed profile.
            if (SameDir(s.Root, cfg.Servers.Select(p => { try { return p.Root; } catch { return null; } })))
            {
                return true;
            }

            // Ports are only a last-resort shared-settings signal.
            int rcon = s.RconPort;
            // With no RCON port on the entry, the port is read from ServerSettings/RCONPort in the
            // ini file. Any read or parse failure leaves rcon at 0, which skips the RCON
            // comparison.
            if (rcon <= 0)
            {
                try
                {
                    string gus = s.GusIni();
                    if (gus != null && File.Exists(gus)
                        && int.TryParse(Ini.Get(File.ReadAllText(gus), "ServerSettings", "RCONPort"), out int r))
                    {
                        rcon = r;
                    }
                }
                catch { }
            }

            if (rcon > 0)
            {
                foreach (ServerProfile p in cfg.Servers)
                {
                    if (p.RconPort == rcon)
                    {
                        return true;
                    }
                }
            }

            try
            {
                // The game port comes only from the ini file. A missing file, or a value that is
                // unparsable or not positive, means no port match, and the method returns false.
                string gus = s.GusIni();
                if (gus != null && File.Exists(gus)
                    && int.TryParse(Ini.Get(File.ReadAllText(gus), "ServerSettings", "Port"), out int gp) && gp > 0)
                {
                    foreach (ServerProfile p in cfg.Servers)
                    {
                        if (p.GamePort == gp)
                        {
                            return true;
                        }
                    }
                }
            }
            catch { }
            return false;
        }

        // ArkASM's own server number for a row ("Server04"/"Server 04" -> 4), from the
        // GameServer id/name or its install folder name (Server04 -> 4). Null when
        // it can't be established.
        public static int? ArkAsmNumber(PbServer s)
        {
            // The id is tried before the name. The pattern must start at "server", so "Server04
            // Island" gives 4, but "The Server 4" gives nothing from that field.
            foreach (string c in new[] { s?.Id, s?.Name })
            {
                Match m = Regex.Match(c ?? "", @"(?i)^\s*server\s*(\d+)\b");
                if (m.Success && int.TryParse(m.Groups[1].Value, out int n))
                {
                    return n;
                }
            }
            try
            {
                // Trailing separators are trimmed first, because Path.GetFileName returns an empty
                // string for a path that ends in one. The folder name must be exactly "server"
                // plus digits: "Server04" gives 4, and "Server04_old" gives no match.
                Match m = Regex.Match(Path.GetFileName((s?.Root ?? "").TrimEnd('\\', '/')),
                    @"(?i)^server\s*(\d+)$");
                if (m.Success)
                {
                    // A digit run too large for int makes int.Parse throw, and the catch turns
                    // that into null.
                    return int.Parse(m.Groups[1].Value);
                }
            }
            catch { }
            return null;
        }

        // Normalised path for comparison: full path, no trailing separator, lower case;
        // null when blank or invalid.
        private static string Norm(string d)
        {
            try
            {
                if (string.IsNullOrWhiteSpace(d))
                {
                    return null;
                }
                // Case, surrounding spaces and a trailing separator therefore don't affect
                // comparison, and relative paths are resolved against the current directory.
                return Path.GetFullPath(d.Trim()).TrimEnd('\\', '/').ToLowerInvariant();
            }
            catch { return null; }
        }

        private static bool SameDir(string a, System.Collections.Generic.IEnumerable<string> bs)
        {
            string na = Norm(a);
            // A blank or invalid root never matches, not even another blank root, because Norm
            // returns null for both and only a non-null na is compared.
            if (na == null)
            {
                return false;
            }

            foreach (string b in bs)
            {
                if (Norm(b) == na)
                {
                    return true;
                }
            }
            return false;
        }

        public static System.Collections.Generic.IEnumerable<PbServer> VisibleArkAsm(ManagerConfig cfg)
        {
            // A null cfg or missing PlayerBackups yields an empty sequence. Entries linked by
            // ManagedId are dropped before the costlier coverage check. The sequence is lazy, so
            // coverage checks, which may read ini files, run again each time it is enumerated.
            return (cfg?.PlayerBackups?.Servers
                ?? new System.Collections.Generic.List<PbServer>()).Where(
                s => s.Enabled && string.IsNullOrEmpty(s.ManagedId) && !CoveredByManaged(cfg, s));
        }

        // Live map of an ArkASM GameServer: its first map save folder, falling back to
        // the map in the command line of whatever process is on its port.
        public static string ArkAsmMap(PbServer s, int? pid)
        {
            try
            {
                // The first save folder that PrettyMap turns into something other than "" or "?"
                // wins, and SavedArks is skipped. An exception from MapDirs abandons the folder
                // search and moves on to the command-line fallback.
                foreach (string d in s.MapDirs())
                {
                    string dn = Path.GetFileName(d);
                    if (string.Equals(dn, "SavedArks", System.StringComparison.OrdinalIgnoreCase))
                    {
                        continue;
                    }
                    string m = LaunchArgsUtil.PrettyMap(dn);
                    if (!string.IsNullOrEmpty(m) && m != "?")
                    {
                        return m;
                    }
                }
            }
            catch { }
            // The command-line fallback runs only when a PID was found; without one the result is
            // "".
            if (pid is int p)
            {
                try
                {
                    string m = LaunchArgsUtil.MapFromCommandLine(AsaEvents.CommandLineOf(p));
                    if (!string.IsNullOrEmpty(m) && m != "?")
                    {
                        return m;
                    }
                }
                catch { }
            }
            return "";
        }

        // Map of a managed profile: from its launch args, else its first map save folder.
        public static string ManagedMap(ServerProfile p)
        {
            string m = LaunchArgsUtil.Map(p?.LaunchArgs);
            if (!string.IsNullOrEmpty(m) && m != "?")
            {
                return m;
            }
            try
            {
                // A temporary PbServer built from the profile's id and root reuses MapDirs to find
                // that profile's save folders.
                var tmp = new PbServer { Id = p.Id, Root = p.Root };
                foreach (string d in tmp.MapDirs())
                {
                    string n = LaunchArgsUtil.PrettyMap(Path.GetFileName(d));
                    if (!string.IsNullOrEmpty(n) && n != "?"
                        && !n.Equals("SavedArks", System.StringComparison.OrdinalIgnoreCase))
                    {
                        return n;
                    }
                }
            }
            catch { }
            return "";
        }

        // Display name for an ArkASM GameServer: its stripped label unless that still
        // starts with "server", else the map, else its name or id.
        public static string ArkAsmDisplayName(PbServer s, string map)
        {
            string cleaned = LaunchArgsUtil.StripLabel(s?.Name, s?.Id, map);
            // When the cleaned label equals the map ignoring case, the map's own spelling is
            // returned.
            if (!string.IsNullOrEmpty(map) && map != "?"
                && string.Equals(cleaned, map, System.StringComparison.OrdinalIgnoreCase))
            {
                return map;
            }
            // A label that still begins with "server" is treated as a bare server number and is
            // replaced by the map when one is known.
            if (!string.IsNullOrEmpty(cleaned) && !cleaned.StartsWith("server", System.StringComparison.OrdinalIgnoreCase))
            {
                return cleaned;
            }
            // Fallback order is the map, then the raw name, then the id, then "?".
            return (!string.IsNullOrEmpty(map) && map != "?") ? map : (s?.Name ?? s?.Id ?? "?");
        }

        public static async System.Threading.Tasks.Task<System.Collections.Generic.List<DashRow>> Snapshot(
            ManagerConfig cfg)
        {
            var rows = new System.Collections.Generic.List<DashRow>();
            DashRow row;
            foreach (ServerProfile p in cfg.Servers)
            {
                try
                {
                    // A profile that fails Guard.Check gets no row at all.
                    Guard.Check(p);
                }
                catch
                {
                    continue;
                }

                // Profiles are processed one at a time, and each status query is awaited before
                // the next profile is queried.
                var sup = new Supervisor(p, null);
                row = new DashRow { Id = p.Id, Name = p.Name, Managed = true, Map = ManagedMap(p) };
                try
                {
                    StatusInfo st = await sup.Status(true);
                    row.State = st.State.ToString();
                    row.Pid = st.Pid;
                    row.Players = st.Players;
                    row.UptimeMin = st.UptimeMin;
                    row.RamMB = st.RamMB;
                    row.CpuPct = st.CpuPct;
                    row.Note = st.Message;
                    // Player names are fetched only when the status reports working RCON. A
                    // failure here leaves the list empty while the player count from the status
                    // stays.
                    if (st.RconOk)
                    {
                        try
                        {
                            row.PlayerNames = Rcon.ParsePlayers(await sup.Rcon("ListPlayers", 4000))
                                .Select(x => x.Name).ToList();
                        }
                        catch { }
                    }
                }
                catch (System.Exception e)
                {
                    // A failed status query still produces a row, marked "error", instead of
                    // aborting the whole snapshot.
                    row.State = "error";
                    row.Note = SafeLog.Redact(e.Message);
                }

                rows.Add(row);
            }

            // Map each managed row's PID so an ArkASM GameServer that IS one of those
            // processes (PerfectBackup sees the same process) isn't listed twice.
            var managedPids = new System.Collections.Generic.HashSet<int>(rows.Where(x => x.Pid != null).Select(x => x.Pid.Value));

            foreach (PbServer s in VisibleArkAsm(cfg))
            {
                // The " (ArkASM)" suffix stays on the name if a later step throws; otherwise
                // ArkAsmDisplayName replaces it.
                row = new DashRow { Id = s.Id, Name = s.Name + " (ArkASM)", Managed = false };
                try
                {
                    string gus = null;
                    try
                    {
                        string p = s.GusIni();
                        if (p != null && File.Exists(p))
                        {
                            gus = File.ReadAllText(p);
                        }
                    }
                    catch { }
                    // The entry's own port wins over the ini value. With no port, pid stays null,
                    // so the row gets no process figures and shows Down if RCON also fails.
                    int rcon = s.RconPort > 0 ? s.RconPort
                        : (int.TryParse(gus == null ? null : Ini.Get(gus, "ServerSettings", "RCONPort"),
                            out int r) ? r : 0);
                    int? pid = rcon <= 0 ? null : PortProbe.TcpListenPid(rcon);
                    row.Pid = pid;
                    if (pid != null && managedPids.Contains(pid.Value))
                    {
                        // continue skips rows.Add, so the duplicate row is dropped entirely.
                        continue; // the SAME process a BradaBex supervisor already owns
                    }

                    if (pid != null)
                    {
                        try
                        {
                            // A failure reading the process, for example if it has exited, leaves
                            // RAM, uptime and CPU null. The first CPU sample for a PID blocks for
                            // about 500 ms inside Cpu.SampleBoth.
                            using var proc = System.Diagnostics.Process.GetProcessById(pid.Value);
                            // 1048576 is 1024 × 1024, so the working set is shown in whole MiB.
                            // Uptime uses local time because Process.StartTime is local.
                            row.RamMB = System.Math.Round(proc.WorkingSet64 / 1048576.0);
                            row.UptimeMin = System.Math.Round((System.DateTime.Now - proc.StartTime).TotalMinutes, 1);
                            // CPU% of the whole machine, as Task Manager shows it.
                            row.CpuPct = Cpu.Sample(pid.Value, proc.TotalProcessorTime);
                        }
                        catch { }
                    }

                    row.Map = ArkAsmMap(s, pid);
                    row.Name = ArkAsmDisplayName(s, row.Map);
                    try
                    {
                        // The state becomes "Running" only when ListPlayers gets an answer through
                        // LiveRcon.
                        System.Collections.Generic.List<Rcon.Player> players = Rcon.ParsePlayers(
                            await QuickActions.LiveRcon(s, "ListPlayers", 4000));
                        row.Players = players.Count;
                        row.PlayerNames = players.Select(x => x.Name).ToList();
                        row.State = "Running";
                    }
                    catch (System.Exception e)
                    {
                        // Worked example: a process holds the RCON port but RCON does not answer,
                        // giving "Up (RCON silent)"; nothing listens on the port, giving "Down".
                        row.State = pid != null ? "Up (RCON silent)" : "Down";
                        row.Note = SafeLog.Redact(e.Message);
                    }
                }
                catch (System.Exception e)
                {
                    // Errors outside the inner handlers still add a row, marked "error".
                    row.State = "error";
                    row.Note = SafeLog.Redact(e.Message);
                }

                rows.Add(row);
            }
            // Managed rows come first in config order, followed by the remaining ArkASM rows.
            return rows;
        }
    }
}
