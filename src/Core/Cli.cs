using System.Text.Json;

namespace BradaBex.Core;

/// <summary>
/// Headless command line. It lets the server be driven without the desktop:
/// status / start / stop / restart, a raw RCON command, a watchdog loop for
/// Task Scheduler, backups, the player directory and the update check / apply.
/// Server-specific verbs go through Guard.Check first, so a protected or
/// unmanaged server is refused. Output is JSON.
/// </summary>
public static class Cli
{
    public const string Help = "DiyAsaServerManager [--data-dir <path>] --status <id> | --start <id> [--timeout <min>] [--no-wait] | --stop <id> [--warn [--force]] | --kill <id> --yes | --update-stopped <id> [--force] | --set-vanilla <id> on|off | --set-priority <id> Idle|BelowNormal|Normal|AboveNormal|off | --set-minimized <id|all> on|off | --minimize <id> | --player-id <server> <eosId|name> [--no-rcon] | --restart <id> [--warn [--force]] [--timeout <min>] [--no-wait] | --players <id> | --rcon <id> <command...> | --watch <id> | --sha256 <file> | --pb-snapshot [serverId...] | --pb-list [name or id] | --players-scan | --players-poll | --players-list [query] | --world-backup [serverId...] | --world-list [serverId] | --schedule <id> | --update-check <id> (dry run) | --update <id> [--force] [--now] | --dashboard | --broadcast <id|all> <msg> | --plugins <id> | --plugin-install <id> <pkg> <name> <sha256> | --plugin-rollback <id> <name> [backup] | --restore <server> <zip> --yes | --world-prune [serverId...] | --messages | --messages-tick | --asaapi-check <id> [--no-download] | --asaapi-update <id> [--now] [--force]";

    /// <summary>
    /// CLI mode is chosen only by the first argument. Any first argument beginning with "--" is
    /// routed here, even one that matches no verb, and such an argument ends in the "unknown
    /// command" reply.
    /// </summary>
    public static bool IsCli(string[] a) => a.Length > 0 && a[0].StartsWith("--");

    public static Func<string, Task>? NotifierFor(ServerProfile p) => m => Discord.Post(p, m);


    public static async Task<int> Run(string[] a, TextWriter o)
    {
        // The verb is the first argument with its leading dashes stripped and lower-cased, so
        // "--Status", "-status" and "status" all select the same branch. Every later branch
        // matches on this normalized form.
        var verb = a[0].TrimStart('-').ToLowerInvariant();
        if (verb is "help" or "h" or "?") { o.WriteLine(Help); return 0; }

        // Verbs that do not need a configured server.
        if (verb == "sha256")
        {
            if (a.Length < 2) { o.WriteLine(Help); return 1; }
            o.WriteLine(PluginInstaller.Sha256File(a[1]));
            return 0;
        }

        // --- Player directory: players-scan builds the directory from the
        // backup index and the logs; players-poll runs one poll; players-list
        // searches the directory.
        if (verb is "players-scan" or "players-list" or "players-poll")
        {
            var pCfg = ManagerConfig.Load();
            var pdir = new PlayerDirectory(pCfg.PlayerBackups);
            if (verb == "players-scan")
            {
                var merged = pdir.MergeProfiles(new PlayerBackupService(pCfg.PlayerBackups).LoadIndex());
                var ls = pdir.ScanLogs();
                var pdata = pdir.Load();
                o.WriteLine(JsonSerializer.Serialize(new { ok = true, merged, logFiles = ls.Files,
                    joinEvents = ls.JoinEvents, killLines = ls.KillLines, asmEvents = ls.AsmEvents,
                    players = pdata.Players.Count, named = pdata.Players.Values.Count(r => r.CharacterName.Length > 0),
                    linked = pdata.Players.Values.Count(r => r.PlatformName.Length > 0),
                    withId = pdata.Players.Values.Count(r => r.PlayerDataIds.Count > 0),
                    eosCache = pdata.Sids.Count }));
                return 0;
            }
            if (verb == "players-poll")
            {
                var (answered, online) = await pdir.Poll();
                o.WriteLine(JsonSerializer.Serialize(new { ok = true, answered, online }));
                return 0;
            }
            var query = a.Length > 1 ? string.Join(" ", a.Skip(1)) : "";
            // The results are sorted newest first before the cap, so the 200 rows kept are the
            // most recently seen.
            var hits = PlayerDirectory.Search(pdir.Load(), query)
                .OrderByDescending(r => r.LastSeen).Take(200)
                .Select(r => new { r.PlatformName, r.CharacterNames, r.Level, r.TribeId, r.TribeName,
                    r.Servers, r.FirstSeen, r.LastSeen, r.LastServer, r.EosId, r.PlayerDataIds, r.Sources });
            o.WriteLine(JsonSerializer.Serialize(hits));
            return 0;
        }

        // --- Player-ID history backups, taken independently of world backups.
        // pb-snapshot takes one (server ids optional); pb-list searches the
        // index by name or id.
        if (verb is "pb-snapshot" or "pb-list")
        {
            var ppb = new PlayerBackupService(ManagerConfig.Load().PlayerBackups);
            if (verb == "pb-snapshot")
            {
                // A snapshot that cannot start (an unreadable index, a busy store) answers as JSON too.
                (int wrote, int skipped, List<string> errs) r;
                try { r = ppb.Snapshot("manual", a.Length > 1 ? a.Skip(1) : null); } catch (Exception e) { Out(o, false, e.Message); return 1; }
                var (wrote, skipped, errs) = r;
                // The exit code is 0 even when some servers failed; failures show only as ok=false
                // and in the errors list.
                o.WriteLine(JsonSerializer.Serialize(new { ok = errs.Count == 0, wrote, skipped, errors = errs.Select(SafeLog.Redact) }));
                return 0;
            }
            var hits = PlayerBackupService.Search(ppb.LoadIndex(), a.Length > 1 ? string.Join(" ", a.Skip(1)) : "")
                .OrderByDescending(e => e.Time).Take(200)
                .Select(e => new { e.Time, e.Server, e.Map, e.Kind, e.FileId, e.EosId, e.CharacterName, e.PlayerName, e.Level, e.Size, e.Tag, e.ParseStatus, e.RelPath });
            o.WriteLine(JsonSerializer.Serialize(hits));
            return 0;
        }

        // --- Dashboard rows for every configured server.
        if (verb == "dashboard")
        {
            var rows = await Dashboard.Snapshot(ManagerConfig.Load());
            o.WriteLine(JsonSerializer.Serialize(rows.Select(r => new {
                r.Id, r.Name, r.Managed, r.State, r.Pid, r.Players,
                r.UptimeMin, r.CpuPct, r.RamMB, r.Note })));
            return 0;
        }

        // --- Player moderation and item/teleport commands are not part of
        // this edition; refuse them explicitly.
        if (verb is "kick" or "ban" or "unban" or "give" or "teleport")
        {
            Out(o, false, "That command is not included in this edition.");
            return 1;
        }

        // --- Broadcast: build the in-game message command, then send it to
        // one server or all of them and report the result per server.
        if (verb == "broadcast")
        {
            if (a.Length < 3) { Out(o, false, Help); return 1; }
            var cfgB = ManagerConfig.Load();
            // This stays null until Build succeeds. An ArgumentException from Build, such as
            // rejected message text, ends the verb before anything is sent.
            string customB = null;
            ActionKind kindB = ActionKind.Broadcast;
            try { customB = QuickActions.Build(cfgB.LiveActions, kindB, msg: string.Join(" ", a.Skip(2))); }
            catch (ArgumentException e) { Out(o, false, e.Message); return 1; }
            // a[1] may be one server id or "all". The exit code is 0 only if every target reports
            // success.
            List<(string Id, bool Ok, string Msg)> resultsB;
            try { resultsB = await QuickActions.Run(cfgB, a[1], kindB, customB); }
            catch (ArgumentException e) { Out(o, false, e.Message); return 1; }
            o.WriteLine(JsonSerializer.Serialize(new
            {
                ok = resultsB.All(r => r.Ok),
                command = customB,
                servers = resultsB.Select(r => new { server = r.Id, ok = r.Ok, message = SafeLog.Redact(r.Msg) })
            }));
            return resultsB.All(r => r.Ok) ? 0 : 1;
        }

        // restore / world-prune: restore is a dry run unless --yes is given.
        if (verb is "restore" or "world-prune")
        {
            var cfgW = ManagerConfig.Load();
            var wsW = new WorldBackupService(cfgW.WorldBackups, cfgW.PlayerBackups);
            if (verb == "world-prune")
            {
                // With no ids on the command line, the configured world-backup selection is used.
                var idsP = a.Length > 1 ? a.Skip(1).ToList() : cfgW.WorldBackups.ServerIds;
                int n = 0;
                // The given name is resolved through the backup index to its entry id when it is
                // found there. Otherwise the raw name is pruned as given.
                foreach (var sid in idsP) n += wsW.Prune(wsW.Find(sid)?.Id ?? sid, DateTime.Now);
                Out(o, true, $"pruned {n} zip(s)");
                return 0;
            }
            if (a.Length < 3) { Out(o, false, "--restore <server> <zip|fileName> [--yes]"); return 1; }
            // Without --yes nothing is touched, and the dry run exits 1 so scripts cannot mistake
            // it for a restore.
            if (!a.Contains("--yes"))
            {
                Out(o, false, $"Dry run: would restore {a[2]} into {a[1]} after a pre-restore safety zip (server must be stopped). Add --yes to do it.");
                return 1;
            }
            var (managedW, profileW) = ManagedFor(cfgW, wsW, a[1]);
            // The stopped-check is installed only when nothing has set it already, and it captures
            // profileW. If ManagedFor found no profile, the check reports "not a managed server".
            if (WorldBackupService.StoppedCheck == null)
                WorldBackupService.StoppedCheck = _ => StoppedReason(profileW);
            var (wok, wmsg) = await wsW.Restore(a[1], a[2], managedW);
            Out(o, wok, wmsg);
            return wok ? 0 : 1;
        }

        // --- In-game scheduled messages: list the entries or run one tick.
        if (verb is "messages" or "messages-tick")
        {
            var cfgM = ManagerConfig.Load();
            var engM = new ScheduledMessenger(cfgM);
            if (verb == "messages")
            {
                var stateM = ScheduledMessagesState.Load();
                o.WriteLine(JsonSerializer.Serialize(new
                {
                    ok = true,
                    enabled = cfgM.ScheduledMessages.Enabled,
                    serverIds = cfgM.ScheduledMessages.ServerIds,
                    entries = cfgM.ScheduledMessages.Entries.Select(e => new
                    {
                        name = e.Name, enabled = e.Enabled, text = e.Text, command = e.Command,
                        intervalMinutes = e.IntervalMinutes, cron = e.Cron, minPlayers = e.MinPlayers,
                        lastRun = stateM.LastRun.TryGetValue(e.Name, out var lr) ? (DateTime?)lr : null
                    })
                }));
                return 0;
            }
            var dueM = await engM.Tick();
            o.WriteLine(JsonSerializer.Serialize(new { ok = true, sent = dueM }));
            return 0;
        }

        // --- World backups: back up the given servers (default: the
        // configured selection) or list the existing zips.
        if (verb is "world-backup" or "world-list")
        {
            var cfgW = ManagerConfig.Load();
            var wsW = new WorldBackupService(cfgW.WorldBackups, cfgW.PlayerBackups);
            if (verb == "world-list")
            {
                o.WriteLine(JsonSerializer.Serialize(
                    wsW.List(a.Length > 1 ? a[1] : null).Take(200)
                       .Select(z => new { z.Server, z.Time, z.Tag, file = Path.GetFileName(z.Path), z.Size })));
                return 0;
            }
            var ids = a.Length > 1 ? a.Skip(1).ToList() : cfgW.WorldBackups.ServerIds;
            var made = new List<string>();
            var errs = new List<string>();
            foreach (var sid in ids)
            {
                // A null result means no zip was made for that server. It is left out of backups
                // without being counted as an error, and one server failing does not stop the
                // rest.
                try { var z = wsW.Backup(sid, "manual"); if (z != null) made.Add(z); }
                catch (Exception e) { errs.Add(sid + ": " + SafeLog.Redact(e.Message)); }
            }
            o.WriteLine(JsonSerializer.Serialize(new { ok = errs.Count == 0, backups = made, errors = errs }));
            return errs.Count == 0 ? 0 : 1;
        }

        // --- Player identity lookup by EOS id or name. --no-rcon skips the
        // live RCON query.
        if (verb == "player-id")
        {
            if (a.Length < 3) { Out(o, false, "--player-id <server> <eosId|name> [--no-rcon]"); return 1; }
            var cfgP = ManagerConfig.Load();
            // "--no-rcon" may appear anywhere after the server id. It is filtered out so it never
            // becomes part of the name being searched.
            var ident = string.Join(" ", a.Skip(2).Where(x => x != "--no-rcon"));
            var rp = await PlayerIdLookup.Lookup(cfgP, a[1], ident,
                useRcon: !a.Contains("--no-rcon"));
            o.WriteLine(JsonSerializer.Serialize(rp));
            return rp.ok ? 0 : 1;
        }

        // set-minimized all on|off - persist StartMinimized on every profile.
        // Takes effect for processes launched next; running windows are left alone.
        if (verb == "set-minimized" && a.Length >= 3 && a[1].Equals("all", StringComparison.OrdinalIgnoreCase))
        {
            if (a[2] != "on" && a[2] != "off") { Out(o, false, "--set-minimized <id|all> on|off"); return 1; }
            var cfgAll = ManagerConfig.Load();
            var idsAll = new List<string>();
            foreach (var sAll in cfgAll.Servers) { sAll.StartMinimized = a[2] == "on"; ManagerConfig.SaveMerged(sAll); idsAll.Add(sAll.Id); }
            SafeLog.Write($"StartMinimized={a[2]} for {string.Join(",", idsAll)} (cli)");
            Out(o, true, $"StartMinimized={(a[2] == "on" ? "true" : "false")} for {string.Join(",", idsAll)}. Takes effect at each server's next launch; running windows unchanged.");
            return 0;
        }
        // Everything from here on needs a server id in a[1]. The verbs above it run without a
        // profile and without Guard.Check. Exit codes are 0 for success, 1 for failure and 2 for a
        // guard refusal.
        if (a.Length < 2) { Out(o, false, "missing server id\n" + Help); return 1; }
        var cfg = ManagerConfig.Load();
        var p = cfg.Get(a[1]);
        // A guard refusal returns before the Supervisor is built and before the static hooks are
        // replaced, so a refused server leaves no hooks behind.
        try { Guard.Check(p); } catch (GuardException ge) { Out(o, false, ge.Message); return 2; }
        var sup = new Supervisor(p, NotifierFor(p));
        // Player-ID history snapshot before every stop this process performs.
        Supervisor.BeforeStop = new PlayerBackupService(cfg.PlayerBackups).SnapshotBeforeStop;
        // Managed world backups hook into the save paths.
        Supervisor.AfterSave = new WorldBackupService(cfg.WorldBackups, cfg.PlayerBackups).AfterSave;
        try
        {
            switch (verb)
            {
                case "status":
                {
                    var st = await sup.Status(queryPlayers: true);
                    o.WriteLine(JsonSerializer.Serialize(new
                    {
                        ok = true, id = st.Id, state = st.State.ToString(), pid = st.Pid,
                        rcon = st.RconListening, rconAnswers = st.RconOk,
                        joinable = st.Joinable, joinableSource = st.JoinableSource,
                        players = st.Players, uptimeMin = st.UptimeMin, ramMB = st.RamMB,
                        wantRunning = st.WantRunning, autoRestart = st.AutoRestart,
                        startupStuck = st.StartupStuck, startingMin = st.StartingMin,
                        vanilla = st.Vanilla, launchVanilla = p.LaunchVanilla, message = st.Message
                    }));
                    return 0;
                }
                case "start":
                {
                    var (ok, msg) = await sup.Start("cli");
                    if (!ok || a.Contains("--no-wait"))
                    { Out(o, ok, msg); return ok ? 0 : 1; }
                    return await WaitUp(o, sup, "start", msg, TimeoutMin(a));
                }

                case "stop":
                    if (a.Contains("--warn"))
                    {
                        // Announce the stop in-game first, then save and stop.
                        // Unless --force is given, refuse while the server
                        // reports a busy reason.
                        if (!a.Contains("--force") && (await sup.Status(queryPlayers: false)).RconListening)
                        {
                            var busyStop = await new ModUpdateWatcher(sup, cfg).BusyReasonNow();
                            if (busyStop != null && busyStop != "server not running")
                            { Out(o, false, "Not stopping: " + busyStop + ". Add --force to stop anyway (e.g. a vanilla server without a busy-status plugin)."); return 1; }
                        }
                        var (sok, smsg) = await Scheduler.StopWithWarnings(sup, "cli");
                        Out(o, sok, smsg);
                        return sok ? 0 : 1;
                    }
                    {
                        var (ok, msg) = await sup.Stop("cli", true);
                        Out(o, ok, msg); return ok ? 0 : 1;
                    }

                case "kill":
                    if (!a.Contains("--yes"))
                    {
                        // Dry run: show what would be killed so a wrong id can't
                        // take the wrong window down, and do nothing else.
                        var pidK = sup.FindPid();
                        var targetsK = pidK != null ? new List<int> { (int)pidK } : new List<int>();
                        targetsK.AddRange(sup.TrackedPids(null, true).Where(x => !targetsK.Contains(x)));
                        Out(o, false,
                            $"Dry run: would kill PID {(targetsK.Count > 0 ? string.Join(",", targetsK) : "none")} of {p.Id} WITHOUT saving and set WantRunning=false. Add --yes to do it.");
                        return 1;
                    }
                    {
                        var (ok, msg) = await sup.Kill("cli");
                        Out(o, ok, msg); return ok ? 0 : 1;
                    }

                case "set-vanilla":
                    if (a.Length < 3 || (a[2] != "on" && a[2] != "off"))
                    { Out(o, false, "--set-vanilla <id> on|off"); return 1; }
                    p.LaunchVanilla = a[2] == "on";
                    ManagerConfig.SaveMerged(p);
                    SafeLog.Write($"[{p.Id}] LaunchVanilla={p.LaunchVanilla} (cli) - takes effect at the next start.");
                    Out(o, true, p.Id + ": LaunchVanilla=" + (p.LaunchVanilla
                        ? "true - next start runs ArkAscendedServer.exe WITHOUT AsaApi/plugins"
                        : "false - next start uses " + Path.GetFileName(p.ExePath)) + ". Running process unchanged.");
                    return 0;

                case "set-priority":
                    // Persist the CPU priority class and apply it to the running
                    // process. 'off' leaves the priority unmanaged.
                    if (a.Length < 3)
                    { Out(o, false, "--set-priority <id> Idle|BelowNormal|Normal|AboveNormal|off"); return 1; }
                    if (!ProcPriority.TryParse(a[2], out var priority, out var priorityError))
                    { Out(o, false, priorityError); return 1; }
                    // An empty stored priority is shown as "off", the same word the command
                    // accepts for unmanaged.
                    var prevP = string.IsNullOrEmpty(p.ProcessPriority) ? "off" : p.ProcessPriority;
                    p.ProcessPriority = priority?.ToString() ?? "";
                    ManagerConfig.SaveMerged(p);
                    SafeLog.Write($"[{p.Id}] ProcessPriority={priority?.ToString() ?? "off"} (was {prevP}) (cli)");
                    string appliedP = "server not running";
                    var livePid = sup.FindPid();
                    // The new priority is applied only when a process is running and a class was
                    // given. With "off" the live process keeps whatever priority it has.
                    if (livePid is { } lp)
                        appliedP = priority != null
                            ? $"PID {lp}: {ProcPriority.Apply(p, lp, "cli --set-priority", fresh: false)} (now {ProcPriority.GetPriority(lp)?.ToString() ?? "?"})"
                            : $"PID {lp} left at {ProcPriority.GetPriority(lp)?.ToString() ?? "?"} (off = not managed)";
                    Out(o, true, $"{p.Id}: ProcessPriority={priority?.ToString() ?? "off"} (was {prevP}). {appliedP}. Running watchers pick it up within ~10 s; every launch applies it.");
                    return 0;

                case "set-minimized":
                    // Persists StartMinimized on this server's profile.
                    if (a.Length < 3 || (a[2] != "on" && a[2] != "off"))
                    { Out(o, false, "--set-minimized <id|all> on|off"); return 1; }
                    var prevM = WindowMin.Enabled(p, true);
                    p.StartMinimized = a[2] == "on";
                    ManagerConfig.SaveMerged(p);
                    SafeLog.Write($"[{p.Id}] StartMinimized={p.StartMinimized} (was {prevM}) (cli)");
                    Out(o, true, $"{p.Id}: StartMinimized={(p.StartMinimized == true ? "true" : "false")} (was {(prevM ? "true" : "false")}). Takes effect at the next launch; the running window is unchanged.");
                    return 0;

                case "minimize":
                    // Minimize the windows of this server's known processes
                    // (the found PID plus the PIDs in the state file).
                    {
                    var stM = ServerState.Load(p.Id);
                    var pidsM = new List<int>();
                    // The same PID can be added more than once here; duplicates are removed only
                    // in the printed list.
                    if (sup.FindPid() is { } fpM) pidsM.Add(fpM);
                    if (stM.ChildPid is { } cpm) pidsM.Add(cpm);
                    if (stM.Pid is { } pm) pidsM.Add(pm);
                    if (pidsM.Count == 0)
                    { Out(o, false, $"{p.Id}: server not running (no PID found)."); return 1; }
                    // The platform check comes after the PID check, so a stopped server reports
                    // "not running" on any OS.
                    if (!WindowMin.Supported()) { Out(o, false, "window control is Windows-only"); return 1; }
                    var (countM, hitsM) = WindowMin.Pass(pidsM, true);
                    Out(o, true, $"{p.Id}: PID {string.Join(",", pidsM.Distinct())}: {countM} window(s) found, {hitsM} minimized{(countM == 0 ? " (no visible window owned by these PIDs - run it in the same desktop session as the server)" : "")}.");
                    return 0;
                    }

                case "update-stopped":
                    // Update only while the server is stopped.
                    {
                    var (ok, msg) = await ServerOps.UpdateIfStopped(sup, cfg, "cli", a.Contains("--force"));
                    Out(o, ok, msg); return ok ? 0 : 1;
                    }

                case "restart":
                    if (a.Contains("--warn"))
                    {
                        // Unless --force is given, refuse while the server
                        // reports a busy reason.
                        if (!a.Contains("--force") && (await sup.Status(queryPlayers: false)).RconListening)
                        {
                            var busyRestart = await new ModUpdateWatcher(sup, cfg).BusyReasonNow();
                            if (busyRestart != null && busyRestart != "server not running")
                            { Out(o, false, "Not restarting: " + busyRestart + ". Add --force to restart anyway."); return 1; }
                        }
                        // Announce the restart in-game, then save + stop + relaunch.
                        var (wok, wmsg) = await Scheduler.RestartWithWarnings(sup, "cli");
                        if (!wok || a.Contains("--no-wait")) { Out(o, wok, wmsg); return wok ? 0 : 1; }
                        return await WaitUp(o, sup, "restart", wmsg, TimeoutMin(a));
                    }
                    {
                        var (rok, rmsg) = await sup.Restart("cli");
                        if (rok && !a.Contains("--no-wait"))
                            return await WaitUp(o, sup, "restart", rmsg, TimeoutMin(a));
                        Out(o, rok, rmsg);
                        return rok ? 0 : 1;
                    }

                case "players":
                {
                    // ListPlayers is given 8 s, while raw --rcon commands get 15 s.
                    var live = Rcon.ParsePlayers(await sup.Rcon("ListPlayers", 8000));
                    o.WriteLine(JsonSerializer.Serialize(new { ok = true, count = live.Count, players = live.Select(x => x.Name) }));
                    return 0;
                }

                case "rcon":
                {
                    var raw = string.Join(" ", a.Skip(2));
                    if (raw.Length == 0) { Out(o, false, "no command"); return 1; }
                    // Leading spaces and letter case do not get DoExit past this check. Stopping
                    // must go through --stop so the save and the before-stop snapshot run.
                    if (raw.Trim().StartsWith("DoExit", StringComparison.OrdinalIgnoreCase))
                    { Out(o, false, "Use --stop (graceful) instead of raw DoExit."); return 1; }
                    var resp = await sup.Rcon(raw, 15000);
                    Out(o, true, resp.Trim());
                    return 0;
                }

                case "watch":
                    return await Watch(sup, o);

                case "plugins":
                    o.WriteLine(JsonSerializer.Serialize(new
                    {
                        ok = true, dir = p.PluginsDir,
                        plugins = PluginInstaller.List(p).Select(x => new
                        {
                            name = x.Name, files = x.Files, bytes = x.Bytes,
                            modified = x.Modified, dllSha256 = x.DllSha256,
                            backups = PluginInstaller.Backups(p, x.Name).Take(10)
                                            .Select(b => new { time = b.Time, path = b.Path })
                        })
                    }));
                    return 0;

                case "plugin-install":
                    // --plugin-install <id> <package.zip|plugin.dll> <PluginName> <sha256|''>
                    if (a.Length < 5)
                    { Out(o, false, "--plugin-install <id> <package.zip|.dll> <PluginName> <sha256|''>"); return 1; }
                    var backup = await PluginInstaller.Install(sup, a[2], a[3], a[4],
                        log: m => SafeLog.Write("[plugin] " + m));
                    Out(o, true, "Installed " + a[3] + (backup != null ? "; backup " + backup : ""));
                    return 0;

                case "plugin-rollback":
                    if (a.Length < 3) { Out(o, false, "--plugin-rollback <id> <PluginName> [backupPath]"); return 1; }
                    var restored = await PluginInstaller.Rollback(sup, a[2],
                        log: m => SafeLog.Write("[plugin] " + m),
                        backupPath: a.Length > 3 ? a[3] : null);
                    Out(o, true, "Rolled back from " + restored);
                    return 0;

                case "update-check":
                {
                    var u = await new Updater(sup, cfg).Check();
                    o.WriteLine(JsonSerializer.Serialize(new
                    {
                        ok = u.Problems.Count == 0 || u.Latest != null, dryRun = true, serverId = u.ServerId,
                        installed = u.Installed, latest = u.Latest, latestSource = u.LatestSource,
                        updateAvailable = u.UpdateAvailable, steamCmd = u.SteamCmd,
                        installDir = u.InstallDir, plan = u.Plan,
                        problems = u.Problems.Select(SafeLog.Redact)
                    }));
                    return 0;
                }

                case "asaapi-check":
                {
                    // AsaApi Loader status: installed build vs the latest
                    // release, plus (unless --no-download) the download check.
                    var noDl = a.Contains("--no-download");
                    var (rel, installed, detail, hashOk, problem) = await new AsaApiUpdater(sup).Check(!noDl);
                    var st = AsaApiState.Load(p.Id);
                    o.WriteLine(JsonSerializer.Serialize(new
                    {
                        ok = problem == null, enabled = p.AsaApi?.Enabled ?? false,
                        repo = p.AsaApi?.Repo, installed, detail, latest = rel?.Tag, asset = rel?.AssetName,
                        size = rel?.Size, latestHash = rel?.Sha256,
                        downloaded = hashOk, pending = st.PendingZip,
                        lastResult = st.LastResult, problem
                    }));
                    return problem == null ? 0 : 1;
                }

                case "asaapi-update":
                {
                    // Without --now the update is applied only while the
                    // server is stopped; --now restarts a running server around
                    // it. --force overrides the busy check.
                    if (AsaApiUpdater.BusyCheck == null)
                        AsaApiUpdater.BusyCheck = s0 => new ModUpdateWatcher(s0, cfg).BusyReasonNow();
                    var (aok, amsg) = await new AsaApiUpdater(sup).UpdateNow(
                        whenStopped: !a.Contains("--now"),
                        force: a.Contains("--force"));
                    Out(o, aok, amsg);
                    return aok ? 0 : 1;
                }

                case "update":
                {
                    // --force applies even an unchanged build; --now skips the
                    // in-game warnings before a running server is stopped.
                    var (okU, msgU) = await new Updater(sup, cfg).Apply("cli",
                        a.Contains("--force"),
                        !a.Contains("--now"));
                    Out(o, okU, msgU);
                    return okU ? 0 : 1;
                }

                case "schedule":
                {
                    var next = Scheduler.NextFor(p, DateTime.Now);
                    string? bad = null;
                    if (!string.IsNullOrWhiteSpace(p.RestartCron))
                        Cron.TryParse(p.RestartCron, out _, out bad);
                    var list = new List<DateTime>();
                    var t = DateTime.Now;
                    // This lists up to five upcoming restarts, each found by searching after the
                    // previous one. It stops early when the schedule yields no further time.
                    for (int i = 0; i < 5 && Scheduler.NextFor(p, t) is { } d; i++) { list.Add(d); t = d; }
                    o.WriteLine(JsonSerializer.Serialize(new
                    {
                        ok = bad == null, enabled = p.ScheduleEnabled,
                        cron = p.RestartCron, dailyTimes = p.DailyRestartTimes,
                        warnMinutes = p.WarnMinutes,
                        nextRestarts = list.Select(x => x.ToString("yyyy-MM-dd HH:mm ddd")),
                        cronProblem = bad
                    }));
                    return bad == null ? 0 : 1;
                }

                default:
                    Out(o, false, "unknown command\n" + Help);
                    return 1;
            }
        }
        catch (GuardException ge) { Out(o, false, ge.Message); return 2; }
        catch (Exception e) { Out(o, false, SafeLog.Redact(e.Message)); return 1; }
    }

    private static async Task<int> Watch(Supervisor sup, TextWriter o)
    {
        // Single-instance lock: a second watchdog on the same server would
        // double-launch, double-restart and contend on every file.
        using var wl = new WatchLock(sup.P.Id);
        // The lock is released when wl is disposed, which happens only if the loop exits.
        if (!wl.TryAcquire())
        { Out(o, false, "Another DIY ASA Server Manager is already supervising " + sup.P.Id); return 1; }

        // Log lines are echoed to the output. Write errors are swallowed so a closed console
        // cannot break logging or the loop.
        SafeLog.Line += l => { try { o.WriteLine(l); } catch { } };
        SafeLog.Write($"[{sup.P.Id}] Headless watchdog started (auto-restart {(sup.P.AutoRestart ? "ON" : "OFF")}, schedule {(sup.P.ScheduleEnabled ? "ON" : "OFF")}, stuck-startup alert {(sup.P.StuckStartupMin > 0 ? sup.P.StuckStartupMin + " min" : "OFF")}, launch {(sup.P.LaunchVanilla ? "VANILLA" : "AsaApi")}).");

        var sch = new Scheduler(sup);
        // Player-ID history snapshots before every stop this process performs.
        var pbs = new PlayerBackupService(ManagerConfig.Load().PlayerBackups);
        Supervisor.BeforeStop = pbs.SnapshotBeforeStop;
        // Player directory polling on the watchdog cadence.
        var pdir = new PlayerDirectory(pbs.C);
        // Managed world backups; the scheduled zip runs on its own task.
        var wcfg = ManagerConfig.Load();
        var wb = new WorldBackupService(wcfg.WorldBackups, wcfg.PlayerBackups);
        Supervisor.AfterSave = wb.AfterSave;
        var upd = new Updater(sup, wcfg);
        // MinValue makes the first update check fall due on the first cycle. The same holds for
        // lastAsa.
        var lastUpd = DateTime.MinValue;
        bool updBusy = false;
        // The AsaApi Loader check runs on its own task so a slow download
        // does not stall the watchdog loop.
        var lastAsa = DateTime.MinValue;
        bool asaBusy = false;
        // Automation host and event scheduler; the host holds back while a
        // scheduled restart or an update is in progress.
        var evs = new EventScheduler(wcfg, null, NotifierFor(sup.P));
        using var host = new AutomationHost(wcfg, sup)
        {
            OtherBusy = () => sch.InProgress || updBusy
        };
        host.Attach(evs);
        // ModUpdateWatcher reads this flag too, so it holds back during a scheduled restart or an
        // update.
        ModUpdateWatcher.SchedulerBusy = _ => sch.InProgress || updBusy;
        host.Start();
        while (true)
        {
            // Polls, events, world backups and player snapshots run only on the primary host. Only
            // the automation tick and the watch tick below run on every host.
            if (host.IsPrimary && pdir.PollDue(DateTime.Now))
            {
                try { await pdir.Poll(); }
                catch (Exception e) { SafeLog.Write("player poll error: " + SafeLog.Redact(e.Message)); }
            }
            // Run due scheduled events unless an update or a scheduled
            // restart is in progress.
            if (host.IsPrimary && !updBusy && !sch.InProgress)
            {
                try { await evs.Tick(false); }
                catch (Exception e) { SafeLog.Write("event error: " + SafeLog.Redact(e.Message)); }
            }
            // One automation tick per watchdog cycle.
            try { await host.Tick(); }
            catch (Exception e) { SafeLog.Write("automation error: " + SafeLog.Redact(e.Message)); }
            if (host.IsPrimary && wb.Due(DateTime.Now))
            {
                // The loop awaits the zip, so no further tick runs until the backup finishes.
                try { await Task.Run(wb.RunScheduled); }
                catch (Exception e) { SafeLog.Write("world backup error: " + SafeLog.Redact(e.Message)); }
            }
            // Checks run at least 10 minutes apart. For example, UpdateCheckMinutes = 3 still
            // gives 10 minutes.
            if (sup.P.UpdateEnabled && !updBusy && !sch.InProgress
                && (DateTime.Now - lastUpd).TotalMinutes >= Math.Max(10, sup.P.UpdateCheckMinutes))
            {
                // The timestamp and the busy flag are set before the task starts, so the next
                // cycle cannot launch a second update while this one runs.
                lastUpd = DateTime.Now; updBusy = true;
                _ = Task.Run(async () =>
                {
                    try
                    {
                        // This is the same as the CLI "update" without --force or --now: only a
                        // changed build, with warnings before a running server is stopped.
                        var (ok, msg) = await upd.Apply("auto", false, true);
                        SafeLog.Write($"[{sup.P.Id}] auto-update: " + msg);
                    }
                    catch (Exception e) { SafeLog.Write("update error: " + SafeLog.Redact(e.Message)); }
                    finally { updBusy = false; }
                });
            }
            // AsaApi check at most every max(15, CheckMinutes) minutes.
            if ((sup.P.AsaApi?.Enabled ?? false) && !asaBusy
                && (DateTime.Now - lastAsa).TotalMinutes >= Math.Max(15, sup.P.AsaApi!.CheckMinutes))
            {
                // asaBusy keeps the checks from overlapping. Unlike updBusy, it does not hold back
                // the scheduler or the events.
                lastAsa = DateTime.Now; asaBusy = true;
                _ = Task.Run(async () =>
                {
                    try
                    {
                        await new AsaApiUpdater(sup).Check(true);
                        SafeLog.Write($"[{sup.P.Id}] asaapi: " + AsaApiState.Load(sup.P.Id).LastResult);
                    }
                    catch (Exception e) { SafeLog.Write("asaapi error: " + SafeLog.Redact(e.Message)); }
                    finally { asaBusy = false; }
                });
            }
            // Player-ID history snapshot on its own cadence, independent of
            // world backups.
            if (host.IsPrimary && pbs.Due(DateTime.Now))
            {
                try { await Task.Run(() => pbs.Snapshot("interval")); }
                catch (Exception e) { SafeLog.Write("player backup error: " + SafeLog.Redact(e.Message)); }
            }
            try
            {
                // The scheduler only starts a due countdown and restart in the background;
                // WatchTick skips its cycle while that restart keeps the supervisor busy.
                sch.Tick();
                await sup.WatchTick();      // auto-relaunch / crash handling
            }
            catch (Exception e) { SafeLog.Write("watch error: " + SafeLog.Redact(e.Message)); }
            // One cycle takes at least 10 s plus the time of whatever was awaited. Poll and backup
            // cadences are therefore only as fine as this.
            await Task.Delay(10_000);
        }
    }

    /// <summary>Resolve the managed profile for a restore target: a server id
    /// directly, otherwise the ManagedId of the matching backup entry. Returns
    /// (false, null) when no profile is found or it fails the guard.</summary>
    public static (bool managedStart, ServerProfile? profile) ManagedFor(
        ManagerConfig c, WorldBackupService wb, string id)
    {
        // A direct server id wins. Only if none matches is the name treated as a backup entry and
        // mapped through its ManagedId.
        var p = c.Get(id);
        if (p == null)
        {
            var e = wb.Find(id);
            if (e != null && !string.IsNullOrEmpty(e.ManagedId))
                p = c.Get(e.ManagedId);
        }
        if (p == null) return (false, null);
        // Any exception from the guard, not only GuardException, makes the target unmanaged.
        try { Guard.Check(p); return (true, p); }
        catch { return (false, null); }
    }

    /// <summary>Why a restore target is not safely stopped, or null when it
    /// is: a running process, or any state other than Stopped (a Crashed
    /// state counts as stopped only with no RCON listener and no PID).</summary>
    public static async Task<string?> StoppedReason(ServerProfile p)
    {
        // This covers the null profile that ManagedFor returns.
        if (p == null) return "not a managed server";
        var sup = new Supervisor(p);
        // A live PID counts as running whatever the status says, so the PID check comes first.
        if (sup.FindPid() is { } pid) return $"process PID {pid} is running";
        var st = await sup.Status(queryPlayers: false);
        if (st.State == SrvState.Stopped) return null;
        // A crash state alone does not count as stopped. There must also be no RCON listener and
        // no PID.
        if (st.State == SrvState.Crashed && !st.RconListening && st.Pid == null) return null;
        return $"state {st.State}";
    }

    /// <summary>Name of the single-instance <c>--watch</c> mutex for a server.</summary>
    public static string WatchMutex(string id) => "Global\\DiyAsaServerManager_watch_" + id;

    /// <summary>Minutes to wait on <c>--start</c>/<c>--restart</c>
    /// (<c>--timeout &lt;min&gt;</c>, default <see cref="DefaultStartTimeoutMin"/>,
    /// capped at 240).</summary>
    public static int TimeoutMin(string[] a)
    {
        // The flag name ignores case. A missing, non-numeric or negative value falls back to the
        // default of 20. Zero is accepted, and the wait then ends after the first non-up poll,
        // except that a server seen stopped may poll until 30 s have passed.
        int i = Array.FindIndex(a, x => x.Equals("--timeout", StringComparison.OrdinalIgnoreCase));
        if (i < 0 || i + 1 >= a.Length || !int.TryParse(a[i + 1], out int m) || m < 0)
            return DefaultStartTimeoutMin;
        // Values are capped at 240 minutes; for example, "--timeout 500" waits 240.
        return Math.Min(m, 240);
    }

    /// <summary>Bounded wait after <c>--start</c>/<c>--restart</c>: polls the
    /// status until RCON answers on a running server, the server is seen
    /// stopped or crashed after at least 30 s, or the timeout passes.</summary>
    public static async Task<int> WaitUp(TextWriter o, Supervisor sup, string verb,
        string launched, int timeoutMin)
    {
        var t0 = WaitClock();
        StatusInfo? last = null;
        bool up = false, gone = false;
        while (true)
        {
            try { last = await WaitStatus(sup); }
            catch (Exception e) { last = new StatusInfo { Id = sup.P.Id, State = SrvState.Unknown, Message = SafeLog.Redact(e.Message) }; }
            var elapsed = WaitClock() - t0;
            var seconds = elapsed.TotalSeconds;
            if (last.State == SrvState.Running && last.RconOk) { up = true; break; }
            var st = last.State;
            // There is a 30 s grace period because a server just launched can still read as
            // stopped or crashed. Only after that is "gone" trusted.
            if ((st == SrvState.Stopped || st == SrvState.Crashed)
                && seconds >= 30)
            { gone = true; break; }
            // For example, with the default 20 minutes and a 10 s poll, this gives up after about
            // 1200 s, or roughly 120 probes.
            if (seconds >= timeoutMin * 60d) break;
            await Task.Delay(WaitPollMs);
        }
        var elapsedEnd = WaitClock() - t0;
        var em = Math.Round(elapsedEnd.TotalMinutes, 1);
        // The reason follows the observed state: "not running" only when the
        // server was seen stopped; otherwise it is still starting.
        bool timeout = !up && !gone;
        var msg = up
            ? $"{sup.P.Id} is up (RCON answers) after {em} min."
            : gone
                ? $"{sup.P.Id} is not running ({last.State}) - check the server log / crash folder."
                : $"{sup.P.Id} still starting after {timeoutMin} min ({last.State}{(last.Pid.HasValue ? ", PID " + last.Pid : "")}) - returning; the server keeps starting in the background.";
        o.WriteLine(JsonSerializer.Serialize(new
        {
            ok = !gone, id = sup.P.Id, verb, up, timeout,
            state = last.State.ToString(), pid = last.Pid, rcon = last.RconOk,
            players = last.Players, minutes = em, timeoutMin,
            launch = SafeLog.Redact(launched), message = SafeLog.Redact(msg)
        }));
        return gone ? 1 : 0;
    }

    private static void Out(TextWriter o, bool ok, string msg) =>
        o.WriteLine(JsonSerializer.Serialize(new { ok, message = SafeLog.Redact(msg) }));

    /// <summary>
    /// These are mutable statics, so the wait's default, poll interval, clock and probe can be
    /// replaced without changing WaitUp.
    /// </summary>
    public static int DefaultStartTimeoutMin = 20;
    /// <summary>Poll interval of the --start/--restart wait, ms.</summary>
    public static int WaitPollMs = 10_000;
    /// <summary>Clock the --start/--restart wait reads.</summary>
    public static Func<DateTime> WaitClock = () => DateTime.Now;

    /// <summary>Status probe the --start/--restart wait uses each cycle.</summary>
    public static Func<Supervisor, Task<StatusInfo>> WaitStatus = s => s.Status(queryPlayers: true);
}
