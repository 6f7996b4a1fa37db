/*
 * Unit tests for the core helpers, each on temporary data and, where a server is needed, a
 * FakeRcon listener answering on a local port. They cover INI editing and secret masking, the log
 * line that marks a server joinable, and restart scheduling with warning countdowns. They also
 * cover the player directory built from backups, logs and polls, scheduled messages and event
 * rotation, the dynamic-config HTTP server, AsaApi release checks and installs, and the watchdog's
 * stuck-startup verdict. Tests that swap static hooks such as Scheduler.Clock, Supervisor.Now, the
 * PortProbe overrides, AsaApiUpdater.ApiBase or AutomationHost.LockFactory put them back after
 * use.
 */
using System.IO.Compression;
using System.Text;
using System.Text.Json;
using BradaBex.Core;
using Xunit;

namespace BradaBex.Tests;

public class IniTests
{
    /// <summary>
    /// Two sections with CRLF endings, a comment and a blank line, so the tests can prove an edit
    /// leaves every other byte as it was.
    /// </summary>
    const string Gus = "[ServerSettings]\r\nRCONPort=27020\r\nServerAdminPassword=hunter22\r\n; note\r\n\r\n[/Script/ShooterGame.ShooterGameMode]\r\nbUseSingleplayerSettings=False\r\n";

    [Fact]
    public void Set_and_Get_match_case_insensitively_and_keep_the_rest()
    {
        // Section and key are given in lower case, yet the existing RCONPort line is changed in
        // place and the rest of the text is identical.
        var s = Ini.Set(Gus, "serversettings", "rconport", "27021");
        Assert.Equal(Gus.Replace("RCONPort=27020", "RCONPort=27021"), s);
        Assert.Equal("27021", Ini.Get(s, "ServerSettings", "RCONPort"));
        // a missing key lands at the end of its own section, a missing section at the end
        s = Ini.Set(s, "/script/shootergame.shootergamemode", "MaxNumberOfPlayersInTribe", "4");
        Assert.Contains("bUseSingleplayerSettings=False\r\nMaxNumberOfPlayersInTribe=4\r\n", s);
        s = Ini.Set(s, "SessionSettings", "SessionName", "Mine");
        Assert.EndsWith("[SessionSettings]\r\nSessionName=Mine\r\n", s);
        // Appending new sections and keys leaves the head of the file unchanged, comment included.
        Assert.StartsWith("[ServerSettings]\r\nRCONPort=27021\r\nServerAdminPassword=hunter22\r\n; note", s);
        Assert.Null(Ini.Get(s, "ServerSettings", "Nope"));
        // A null section finds nothing, even though the key exists under ServerSettings.
        Assert.Null(Ini.Get(s, null, "RCONPort"));
    }

    [Fact]
    public void Masked_secrets_round_trip_to_their_original_values()
    {
        // Unmask takes the edited masked text plus the original. Where Ini.Mask still stands it
        // puts back the original secret, and it keeps all other edits as made.
        var masked = Ini.MaskSecrets(Gus);
        Assert.DoesNotContain("hunter22", masked);
        var edited = masked.Replace("RCONPort=27020", "RCONPort=1");
        var back = Ini.Unmask(edited, Gus);
        Assert.Equal(Gus.Replace("RCONPort=27020", "RCONPort=1"), back);
        // a secret edited to a new value stays as typed
        Assert.Contains("ServerAdminPassword=new", Ini.Unmask(masked.Replace(Ini.Mask, "new"), Gus));
    }

    [Fact]
    public void RconPassword_prefers_launch_args_then_the_ini_and_registers_the_secret()
    {
        using var t = new TempData();
        var p = new ServerProfile { ServerRoot = t.Dir, LaunchArgs = "TheIsland_WP?listen" };
        // With no ServerAdminPassword in the launch args and no ini file yet, the result is the
        // empty string.
        Assert.Equal("", Ini.RconPassword(p));
        t.File("ShooterGame/Saved/Config/WindowsServer/GameUserSettings.ini", Gus);
        Assert.Equal("hunter22", Ini.RconPassword(p));
        // Reading the password registers it with SafeLog, so later redaction removes it from any
        // message.
        Assert.DoesNotContain("hunter22", SafeLog.Redact("pw hunter22"));
        // A ServerAdminPassword among the ?-separated map options wins over the ini, and the
        // space-separated flag after it is not part of the value.
        p.LaunchArgs = "TheIsland_WP?listen?ServerAdminPassword=fromargs -NoBattlEye";
        Assert.Equal("fromargs", Ini.RconPassword(p));
    }
}

public class JoinableTests
{
    [Fact]
    public void Only_a_ready_line_written_after_the_launch_counts()
    {
        using var t = new TempData();
        var p = new ServerProfile { ServerRoot = t.Dir };
        // The test treats the bracketed log times as UTC: the launch is built as 10:00 UTC and
        // passed in local time. The ready line at 09:59 therefore predates it and does not count.
        var launch = new DateTime(2026, 12, 14, 10, 0, 0, DateTimeKind.Utc).ToLocalTime();
        var log = t.File("ShooterGame/Saved/Logs/ShooterGame.log",
            "[2026.12.14-09.59.00:000][  0]" + Joinable.ReadyText + "\n[2026.12.14-10.00.05:000][  1]Loading map\n");
        Assert.Equal(log, Joinable.LogPath(p));
        Assert.False(Joinable.HasAdvertisingSince(p, launch));
        // A ready line one minute after launch counts even with extra text after ReadyText.
        File.AppendAllText(log, "[2026.12.14-10.01.00:123][ 99]" + Joinable.ReadyText + " (10GB Mem)\n");
        Assert.True(Joinable.HasAdvertisingSince(p, launch));
        // a later launch does not reuse the earlier boot's line
        Joinable.Reset(log);
        // Five minutes after the launch, the only ready line, at 10:01, is earlier than the new
        // launch and no longer counts.
        Assert.False(Joinable.HasAdvertisingSince(p, launch.AddMinutes(5)));
    }
}

public class SchedulerTests
{
    [Fact]
    public void ParseWarn_orders_distinct_positive_minutes()
    {
        // Non-numbers, duplicates, zero and negatives are dropped, and the rest are sorted largest
        // first, so warnings run from the longest lead down.
        Assert.Equal(new[] { 15, 5, 1 }, Scheduler.ParseWarn("1, 15,x,5,5,-3,0"));
        Assert.Empty(Scheduler.ParseWarn(""));
    }

    [Fact]
    public void NextFor_takes_the_earliest_of_cron_and_daily_times()
    {
        // At 06:00 the next daily time is 17:30; at exactly 17:30 that slot is no longer ahead, so
        // the answer is 05:00 the next day. A noon cron beats 17:30, and with neither source set
        // there is no next restart.
        var p = new ServerProfile { DailyRestartTimes = "05:00, 17:30", RestartCron = "" };
        var mon = new DateTime(2026, 12, 14, 6, 0, 0);
        Assert.Equal(mon.Date.AddHours(17.5), Scheduler.NextFor(p, mon));
        Assert.Equal(mon.Date.AddDays(1).AddHours(5), Scheduler.NextFor(p, mon.Date.AddHours(17.5)));
        p.RestartCron = "0 12 * * *";
        Assert.Equal(mon.Date.AddHours(12), Scheduler.NextFor(p, mon));
        p.RestartCron = ""; p.DailyRestartTimes = "";
        Assert.Null(Scheduler.NextFor(p, mon));
    }

    /// <summary>
    /// Builds a Supervisor whose RCON reaches a FakeRcon with password pw: ListPlayers answers with
    /// the given player text and any other command with ok. The password travels in the launch
    /// args, and WarnCommand ServerChat prefixes each warning.
    /// </summary>
    static (Supervisor sup, FakeRcon rcon) Server(TempData t, string players)
    {
        var rcon = new FakeRcon("pw") { Reply = c => c == "ListPlayers" ? players : "ok" };
        var p = new ServerProfile { Id = "s1", Name = "Isle", ServerRoot = t.Dir, RconPort = rcon.Port,
            LaunchArgs = "TheIsland_WP?listen?ServerAdminPassword=pw", WarnCommand = "ServerChat" };
        return (new Supervisor(p), rcon);
    }

    [Fact]
    public async Task Countdown_warns_in_descending_order_and_asks_the_check()
    {
        using var t = new TempData();
        var (sup, rcon) = Server(t, "0. Alice, 0002abcdef0123456789abcdef012345");
        using var _ = rcon;
        var clock = DateTime.Now;
        var old = Scheduler.Clock;
        // every look at the clock moves it half a minute on
        Scheduler.Clock = () => clock = clock.AddSeconds(30);
        try
        {
            var asked = new List<int>();
            // With a target three minutes ahead and half a minute added per clock read, the check
            // is asked at 3, 1 and finally 0 minutes. -1 means nothing stopped the countdown. The
            // first RCON command is the player check, followed by one ServerChat per warning.
            var r = await Scheduler.Countdown(sup, "1,3", clock.AddMinutes(3), "restart", m => { asked.Add(m); return Task.FromResult(true); });
            Assert.Equal(-1, r);
            Assert.Equal(new[] { 3, 1, 0 }, asked);
            Assert.Equal(new[] { "ListPlayers", "ServerChat Isle: restart in 3 min", "ServerChat Isle: restart in 1 min" }, rcon.Commands);
            // a check that says no ends the countdown at that minute
            Assert.Equal(1, await Scheduler.Countdown(sup, "3,1", clock.AddMinutes(3), "stop", m => Task.FromResult(m != 1)));
        }
        finally { Scheduler.Clock = old; }
    }

    /// <summary>
    /// A one-minute warning keeps the stop countdown alive long enough to see it running, refuse a
    /// second stop for the same server, and abort it.
    /// </summary>
    [Fact]
    public async Task A_stop_countdown_can_be_cancelled_before_the_stop()
    {
        using var t = new TempData();
        var (sup, rcon) = Server(t, "0. Alice, 0002abcdef0123456789abcdef012345");
        using var _ = rcon;
        sup.P.StopWarnMinutes = "1";
        var stop = Scheduler.StopWithWarnings(sup, "test");
        // The delay lets the countdown reach its first warning before its state is checked.
        await Task.Delay(500);
        Assert.True(Scheduler.StopCountdownRunning("s1"));
        Assert.False((await Scheduler.StopWithWarnings(sup, "again")).ok);
        Scheduler.AbortStopCountdown("s1");
        var (ok, msg) = await stop;
        Assert.False(ok);
        Assert.StartsWith("Stop cancelled", msg);
        Assert.False(Scheduler.StopCountdownRunning("s1"));
        Assert.DoesNotContain("DoExit", rcon.Commands);
        Assert.Contains("ServerChat Isle: stop cancelled", rcon.Commands);
    }

    [Fact]
    public async Task Tick_starts_a_due_scheduled_restart_in_the_background_only_within_the_warning_lead()
    {
        using var t = new TempData();
        var (sup, rcon) = Server(t, "0. Alice, 0002abcdef0123456789abcdef012345");
        using var _ = rcon;
        // An empty RestartCron leaves the daily time as the only source, and WarnMinutes 5 sets
        // the lead before it.
        sup.P.ScheduleEnabled = true; sup.P.WarnMinutes = "5"; sup.P.RestartCron = "";
        Supervisor.RestartGapMs = 200;
        var now = DateTime.Today.AddHours(4).AddMinutes(50);
        var old = Scheduler.Clock;
        // The clock returns whatever now holds, so time moves only when the test assigns now.
        Scheduler.Clock = () => now;
        // No process of its own owns the fake's port: the restart finds the server already stopped.
        var (tcp, udp) = (PortProbe.TcpListenOverride, PortProbe.UdpOverride);
        PortProbe.TcpListenOverride = PortProbe.UdpOverride = _ => null;
        try
        {
            var sch = new Scheduler(sup);
            sup.P.DailyRestartTimes = "05:00";
            // At 04:54 the 05:00 restart is six minutes away, one more than the lead.
            now = DateTime.Today.AddHours(4).AddMinutes(54);
            sch.Tick();
            Assert.False(sch.InProgress); // 6 min ahead, warnings start at 5
            // At 04:55:10 the restart is inside the five-minute lead, so Tick starts it in the
            // background and Next names 05:00.
            now = now.AddMinutes(1).AddSeconds(10);
            sch.Tick();
            Assert.True(sch.InProgress);
            Assert.Equal(DateTime.Today.AddHours(5), sch.Next);
            await StandIn.Until(() => Task.FromResult(rcon.Commands.Contains("ServerChat Isle: restart in 5 min")));
            // Moving past 05:00 lets the countdown end, so the background restart can finish and
            // InProgress clears.
            now = DateTime.Today.AddHours(5).AddSeconds(1);
            await StandIn.Until(() => Task.FromResult(!sch.InProgress));
        }
        finally { Scheduler.Clock = old; (PortProbe.TcpListenOverride, PortProbe.UdpOverride) = (tcp, udp); }
    }

    [Fact]
    public async Task Countdown_is_skipped_on_an_empty_server()
    {
        using var t = new TempData();
        var (sup, rcon) = Server(t, "No Players Connected");
        using var _ = rcon;
        // With nobody connected, only ListPlayers is sent, every warning is skipped and the result
        // is -1; the check may be null.
        var r = await Scheduler.Countdown(sup, "15,5,1", DateTime.Now.AddMinutes(15), "restart", null);
        Assert.Equal(-1, r);
        Assert.Equal(new[] { "ListPlayers" }, rcon.Commands);
    }
}

public class PlayerDirectoryTests
{
    /// <summary>
    /// Two fixed 32-character hex player ids.
    /// </summary>
    const string A = "0002abcdef0123456789abcdef012345", B = "0002ffffffffffffffffffffffffffff";

    [Fact]
    public void Profiles_and_logs_build_one_record_per_player()
    {
        using var t = new TempData();
        var c = new PlayerBackupConfig { StoreDir = Path.Combine(t.Dir, "pb"),
            Servers = { new PbServer { Id = "isle", Root = Path.Combine(t.Dir, "srv") } } };
        Directory.CreateDirectory(Path.Combine(t.Dir, "srv/ShooterGame/Saved/SavedArks/TheIsland_WP"));
        // The log holds one join line for id B and one tribe death line naming the character
        // Alicia at level 42.
        t.File("srv/ShooterGame/Saved/Logs/ShooterGame.log",
            $"[2026.12.14-10.00.00:000][  1]2026.12.14_10.00.00: Bob [UniqueNetId:{B} Platform:None] joined this ARK!\n" +
            "[2026.12.14-10.05.00:000][  2]Tribe Raptors, ID 1234: Day 5, 10:11:12: Tribemember Alicia - Lvl 42 was killed by a Raptor!\n");
        var dir = new PlayerDirectory(c);
        var idx = new[]
        {
            new PbEntry { Kind = "profile", Server = "isle", FileId = A, CharacterName = "Alicia", PlayerName = "alice_psn",
                PlayerDataId = "111", Level = 40, TribeId = "1234", SourceMTime = new DateTime(2026, 12, 1) },
            new PbEntry { Kind = "tribe", Server = "isle", FileId = "1234", TribeId = "1234", PlayerName = "Raptors" },
        };
        // The first merge adds one player from the profile entry; merging the same entries again
        // changes nothing and returns 0.
        Assert.Equal(1, dir.MergeProfiles(idx));
        Assert.Equal(0, dir.MergeProfiles(idx));
        var s = dir.ScanLogs();
        Assert.Equal((1, 1, 1, 0, 1), s);
        var d = dir.Load();
        Assert.Equal(2, d.Players.Count);
        var a = d.Players[A];
        // The profile says level 40, but the later log line's 42 is kept. The tribe name comes
        // from the tribe entry matched by TribeId, and both sources are listed in this order.
        Assert.Equal(("Alicia", "Raptors", 42, "111"), (a.Display, a.TribeName, a.Level, a.PlayerDataIds.Single()));
        Assert.Equal(new[] { "arkprofile", "log" }, a.Sources);
        var b = d.Players[B];
        Assert.Equal(("Bob", "isle"), (b.PlatformName, b.LastServer));
        Assert.NotNull(d.LastLogScan);
        // A blank query matches every player, and search ignores case and also matches part of an
        // id.
        Assert.Equal(d.Players.Count, PlayerDirectory.Search(d, " ").Count());
        Assert.Equal(A, PlayerDirectory.Search(d, "RAPTORS").Single().EosId);
        Assert.Equal(B, PlayerDirectory.Search(d, "ffff").Single().EosId);
    }

    [Fact]
    public async Task Poll_upserts_the_players_online_and_counts_answering_servers()
    {
        using var t = new TempData();
        using var rcon = new FakeRcon("pw") { Reply = _ => $"0. Bob, {B}\n" };
        t.File("srv/ShooterGame/Saved/Config/WindowsServer/GameUserSettings.ini", "[ServerSettings]\nServerAdminPassword=pw\n");
        Directory.CreateDirectory(Path.Combine(t.Dir, "srv/ShooterGame/Saved/SavedArks"));
        var c = new PlayerBackupConfig { StoreDir = Path.Combine(t.Dir, "pb"), PollPlayersSeconds = 120, Servers =
        {
            new PbServer { Id = "isle", Root = Path.Combine(t.Dir, "srv"), RconPort = rcon.Port },
            new PbServer { Id = "down", Root = t.Dir, RconPort = 1 },
        } };
        var dir = new PlayerDirectory(c);
        // PollDue is true before the first poll and false right after it, as the 120-second
        // interval has not passed.
        Assert.True(dir.PollDue(DateTime.Now));
        // One server answers with one player, while the one on RCON port 1 does not answer.
        Assert.Equal((1, 1), await dir.Poll());
        Assert.False(dir.PollDue(DateTime.Now));
        Assert.Equal("isle", dir.Load().Players[B].LastServer);
    }
}

public class AutomationTests
{
    /// <summary>
    /// Each Exec records its command as "id: command" under a lock on the list and returns the
    /// reply for that command.
    /// </summary>
    static RconTarget Target(string id, Func<string, string> reply, List<string> sent, bool live = false) => new()
    {
        Id = id, Name = id, Live = live,
        Exec = (c, _) => { lock (sent) sent.Add(id + ": " + c); return Task.FromResult(reply(c)); },
    };

    [Fact]
    public async Task A_message_fires_once_when_due_and_is_held_back_by_MinPlayers()
    {
        using var t = new TempData();
        var players = "No Players Connected";
        var sent = new List<string>();
        var cfg = new ManagerConfig();
        cfg.ScheduledMessages.Enabled = true;
        cfg.ScheduledMessages.ServerIds = new() { "a", "live" };
        cfg.ScheduledMessages.Entries = new() { new ScheduledEntry { Name = "hi", Text = "Hello\tall", IntervalMinutes = 60, MinPlayers = 1 },
            new ScheduledEntry { Name = "bad", Command = "DestroyWildDinos", IntervalMinutes = 1, MinPlayers = 0 } };
        var m = new ScheduledMessenger(cfg, () => new() { Target("a", c => c == "ListPlayers" ? players : "", sent),
            Target("live", _ => "0. X, 0002ffffffffffffffffffffffffffff", sent, live: true) });
        Assert.Empty(await m.Tick()); // first look only sets the baseline
        var st = ScheduledMessagesState.Load();
        // Backdating both entries by two hours makes them due, since their intervals are 60 and 1
        // minutes.
        st.LastRun["hi"] = st.LastRun["bad"] = DateTime.Now.AddHours(-2); st.Save();
        Assert.Empty(await m.Tick()); // nobody online; the command is not allowed
        // Only server a is asked for players; the live target gets no command at all.
        Assert.Equal(new[] { "a: ListPlayers" }, sent);
        players = "0. Bob, 0002ffffffffffffffffffffffffffff";
        // With a player online, the hi entry goes out as ServerChat with its tab turned into a
        // space. The next Tick sends nothing, because the entry has just run.
        Assert.Equal(new[] { "hi" }, await m.Tick());
        Assert.Equal("a: ServerChat Hello all", sent.Last());
        Assert.Empty(await m.Tick());
        Assert.DoesNotContain(sent, s => s.StartsWith("live") || s.Contains("DestroyWildDinos"));
    }

    [Fact]
    public async Task The_event_rotation_advances_retries_and_survives_a_reload()
    {
        using var t = new TempData();
        var sent = new List<string>();
        var players = "0. Bob, 0002ffffffffffffffffffffffffffff";
        var cfg = new ManagerConfig();
        cfg.Events.Enabled = true;
        cfg.Events.ServerIds = new() { "a" };
        cfg.Events.Events = new()
        {
            new EventDef { Name = "one", Commands = { "ServerChat one", "DestroyWildDinos" } },
            new EventDef { Name = "two", Commands = { "Broadcast two" } },
        };
        var ran = new List<string>();
        // Each New() builds a fresh scheduler, so the rotation position has to come from
        // EventState on disk.
        EventScheduler New() => new(cfg, () => new() { Target("a", c => c == "ListPlayers" ? players : "", sent) }, null)
            { AfterRun = (ev, servers) => { ran.Add(ev.Name + "@" + string.Join(",", servers)); return Task.CompletedTask; } };
        await New().Tick(true);
        Assert.Equal(new[] { "one@a" }, ran);
        Assert.Contains("a: ServerChat one", sent);
        // The first event sends only its ServerChat line; DestroyWildDinos is not sent.
        Assert.DoesNotContain("a: DestroyWildDinos", sent);
        await New().Tick(true);
        Assert.Equal(new[] { "one@a", "two@a" }, ran);
        // After both events, NextIndex wraps back to 0 and the history holds both runs.
        Assert.Equal(0, EventState.Load().NextIndex);
        Assert.Equal(2, EventState.Load().History.Count);
        // too few players: no run, a retry is set
        players = "No Players Connected";
        await New().Tick(true);
        Assert.Equal(2, ran.Count);
        Assert.NotNull(EventState.Load().RetryAt);
    }
}

public class DynamicConfigJobTests
{
    [Fact]
    public async Task An_event_switches_the_profile_the_HTTP_server_serves()
    {
        using var t = new TempData();
        // Listening on port 0 and stopping again yields a port that was free a moment ago for the
        // HTTP server.
        var port = new System.Net.Sockets.TcpListener(System.Net.IPAddress.Loopback, 0);
        port.Start(); var free = ((System.Net.IPEndPoint)port.LocalEndpoint).Port; port.Stop();
        var cfg = new ManagerConfig { Servers = { new ServerProfile { Id = "isle", ServerRoot = t.Dir } } };
        cfg.DynamicConfig.Enabled = true; cfg.DynamicConfig.Port = free; cfg.DynamicConfig.ServerIds = new() { "isle" };
        cfg.DynamicConfig.SendForceUpdate = false;
        cfg.Events.Enabled = true; cfg.Events.ServerIds = new() { "isle" }; cfg.Events.MinPlayers = 0;
        cfg.Events.Events = new() { new EventDef { Name = "rates", Commands = { "ServerChat double rates!" }, DynamicProfile = "weekend", DynamicProfileMinutes = 30 } };
        var sent = new List<string>();
        Func<List<RconTarget>> targets = () => new() { new RconTarget { Id = "isle", Exec = (c, _) => { sent.Add(c); return Task.FromResult(""); } } };
        var oldLock = AutomationHost.LockFactory;
        // A lock with a unique name is used for this host's Start; the factory is put back once
        // Start has run.
        AutomationHost.LockFactory = () => new GlobalAutomationLock("test-" + Guid.NewGuid().ToString("N"));
        using var host = new AutomationHost(cfg, new Supervisor(cfg.Servers[0]), targets);
        var evs = new EventScheduler(cfg, targets, null);
        host.Attach(evs);
        host.Start();
        AutomationHost.LockFactory = oldLock;
        using var http = new System.Net.Http.HttpClient();
        var url = $"http://127.0.0.1:{free}/isle/dynamicconfig.ini";
        // Before any event the served ini carries the base rate. After the event it serves the
        // weekend profile's doubled rate, and a server id not in the list gets 404.
        Assert.Contains("XPMultiplier=1.0", await http.GetStringAsync(url));
        await evs.Tick(true);
        Assert.Contains("ServerChat double rates!", sent);
        Assert.Contains("XPMultiplier=2.0", await http.GetStringAsync(url));
        Assert.Equal(System.Net.HttpStatusCode.NotFound, (await http.GetAsync($"http://127.0.0.1:{free}/other/dynamicconfig.ini")).StatusCode);
    }
}

public class AsaApiTests
{
    /// <summary>
    /// Serializes releases with GitHub REST field names, each with one zip asset whose download URL
    /// points back at the fake server.
    /// </summary>
    static string Releases(FakeHttp h, params (string tag, bool pre, string published, byte[] zip, string? digest)[] rels) =>
        JsonSerializer.Serialize(rels.Select(r => new
        {
            tag_name = r.tag, prerelease = r.pre, published_at = r.published,
            assets = new[] { new { name = "AsaApi_" + r.tag + ".zip", size = r.zip.Length,
                browser_download_url = $"{h.Base}/dl/{r.tag}.zip", digest = r.digest } },
        }));

    /// <summary>
    /// Lowercase hex SHA-256, the form expected after the sha256: prefix of a digest.
    /// </summary>
    static string Sha(byte[] b) => BitConverter.ToString(System.Security.Cryptography.SHA256.Create().ComputeHash(b)).Replace("-", "").ToLowerInvariant();

    [Fact]
    public async Task Check_picks_by_channel_and_refuses_a_digest_mismatch()
    {
        using var t = new TempData();
        using var h = new FakeHttp();
        // 1.19 is stable with the correct digest, while 1.20-beta is a newer prerelease whose
        // digest does not match its zip.
        var z1 = Kit.Zip(("AsaApiLoader.exe", "v1")); var z2 = Kit.Zip(("AsaApiLoader.exe", "v2-pre"));
        h.Routes["/repos/ArkServerApi/AsaApi/releases"] = Encoding.UTF8.GetBytes(Releases(h,
            ("1.19", false, "2026-11-01T00:00:00Z", z1, "sha256:" + Sha(z1)),
            ("1.20-beta", true, "2026-12-01T00:00:00Z", z2, "sha256:" + new string('0', 64))));
        h.Routes["/dl/1.19.zip"] = z1; h.Routes["/dl/1.20-beta.zip"] = z2;
        var old = AsaApiUpdater.ApiBase; AsaApiUpdater.ApiBase = h.Base;
        try
        {
            var p = new ServerProfile { Id = "s1", ServerRoot = t.Dir, AsaApi = { Enabled = true } };
            var u = new AsaApiUpdater(new Supervisor(p));
            var c = await u.Check(true);
            // The default channel picks the stable release, verifies it and records it as the
            // pending version.
            Assert.Equal(("1.19", true, (string?)null), (c.rel!.Tag, c.hashOk, c.problem));
            Assert.Equal("1.19", AsaApiState.Load("s1").PendingVersion);
            // The pre channel picks the newer prerelease; its mismatch is reported and the pending
            // version stays at 1.19.
            p.AsaApi.Channel = "pre";
            c = await u.Check(true);
            Assert.Equal("1.20-beta", c.rel!.Tag);
            Assert.False(c.hashOk);
            Assert.StartsWith("hash mismatch", c.problem);
            Assert.Equal("1.19", AsaApiState.Load("s1").PendingVersion);
            // A pinned version with no matching release yields a problem text instead of a
            // release.
            p.AsaApi.Channel = "pinned"; p.AsaApi.PinVersion = "9.9";
            Assert.StartsWith("no pinned release", (await u.Check(false)).problem);
        }
        finally { AsaApiUpdater.ApiBase = old; }
    }

    [Fact]
    public async Task Restart_gap_install_leaves_plugins_alone_and_the_backup_restores()
    {
        using var t = new TempData();
        var win64 = Path.Combine(t.Dir, "ShooterGame/Binaries/Win64");
        t.File("ShooterGame/Binaries/Win64/AsaApiLoader.exe", "old loader");
        t.File("ShooterGame/Binaries/Win64/ArkApi/Plugins/Shop/Shop.dll", "my plugin");
        var zip = t.File("pending.zip", "");
        File.WriteAllBytes(zip, Kit.Zip(("AsaApiLoader.exe", "new loader"), ("ArkApi/Plugins/Shop/Shop.dll", "bundled"), ("ArkApi/Core.dll", "core")));
        var p = new ServerProfile { Id = "s1", ServerRoot = t.Dir, AsaApi = { Enabled = true, AutoInstall = true } };
        // The pending zip and version in the saved state are what OnRestartGap installs.
        new AsaApiState { PendingZip = zip, PendingVersion = "1.19" }.Save("s1");
        var sup = new Supervisor(p);
        // The install replaces the loader and adds the core file but leaves the existing plugin's
        // file as it was. It returns a backup, records 1.19 as installed and clears PendingZip.
        var bak = await AsaApiUpdater.OnRestartGap(sup, "test");
        Assert.NotNull(bak);
        Assert.Equal("new loader", File.ReadAllText(Path.Combine(win64, "AsaApiLoader.exe")));
        Assert.Equal("core", File.ReadAllText(Path.Combine(win64, "ArkApi/Core.dll")));
        Assert.Equal("my plugin", File.ReadAllText(Path.Combine(win64, "ArkApi/Plugins/Shop/Shop.dll")));
        Assert.Equal(("1.19", (string?)null), (new AsaApiUpdater(sup).Installed().version, AsaApiState.Load("s1").PendingZip));
        Assert.Null(await AsaApiUpdater.OnRestartGap(sup, "again")); // nothing pending any more
        // Restoring the backup brings back the old loader and keeps the plugin file.
        await new AsaApiUpdater(sup).RestoreBackup(bak!);
        Assert.Equal("old loader", File.ReadAllText(Path.Combine(win64, "AsaApiLoader.exe")));
        Assert.Equal("my plugin", File.ReadAllText(Path.Combine(win64, "ArkApi/Plugins/Shop/Shop.dll")));
    }
}

public class WatchdogTests
{
    [Fact]
    public async Task A_launch_alive_but_not_listening_past_StuckStartupMin_is_reported_stuck()
    {
        using var t = new TempData();
        // a server whose image name is longer than the kernel keeps, that never opens its ports
        var exe = Path.Combine(t.Dir, "ArkAscendedServer.exe");
        // A copy of sleep gives a live process under the server's executable name that never opens
        // the game, query or RCON ports.
        File.Copy("/bin/sleep", exe);
        using var pr = System.Diagnostics.Process.Start(exe, "30")!;
        // Mono returns from Process.Start before the child has exec'd; until then /proc names the parent.
        SpinWait.SpinUntil(() => ProcTree.IsServerExe(ProcTree.NameOf(pr.Id), null), 5000);
        var p = new ServerProfile { Id = "s1", ExePath = exe, GamePort = 7, QueryPort = 9, RconPort = 13 };
        // The saved state says the server should run, with this PID and its launch recorded.
        new ServerState { WantRunning = true, Pid = pr.Id, StartedAt = pr.StartTime, Launches = { new LaunchRec { Pid = pr.Id, At = pr.StartTime } } }.Save("s1");
        // Pushing Supervisor.Now past StuckStartupMin makes the launch overdue for its ports.
        Supervisor.Now = () => DateTime.Now.AddMinutes(p.StuckStartupMin + 1);
        try { Assert.Equal("stuck", await new Supervisor(p).WatchTick()); }
        finally { Supervisor.Now = () => DateTime.Now; pr.Kill(); }
    }
}
