using System.Diagnostics;
using System.Text.Json;
using BradaBex.Core;
using Xunit;

namespace BradaBex.Tests;

public class CliBasicsTests
{
    /// <summary>
    /// An id absent from the config gives code 2 with a fixed message, while a missing id gives
    /// code 1. A --kick or --rcon call whose remaining arguments are incomplete or unusable also
    /// ends with code 1.
    /// </summary>
    [Fact]
    public async Task Help_unknown_server_and_missing_arguments()
    {
        using var s = new StandIn();
        var (code, _, text) = await s.Cli("--help");
        Assert.Equal(0, code);
        // Only the start of the usage text is pinned, so later lines of help can change without
        // breaking this check.
        Assert.StartsWith("DiyAsaServerManager [--data-dir <path>] --status <id>", text);
        var r = await s.Cli("--status", "nope");
        Assert.Equal((2, "Unknown server id (not in the config)."), (r.code, r.json.GetProperty("message").GetString()));
        r = await s.Cli("--status");
        Assert.Equal(1, r.code);
        Assert.StartsWith("missing server id", r.json.GetProperty("message").GetString());
        Assert.Equal(1, (await s.Cli("--kick", "isle", "x")).code);
        Assert.Equal(1, (await s.Cli("--rcon", "isle")).code);
    }

    [Fact]
    public async Task Data_dir_comes_from_the_flag_or_the_environment()
    {
        using var s = new StandIn();
        Environment.SetEnvironmentVariable(Product.DataDirEnvVar, s.Data.Dir);
        try
        {
            ManagerConfig.BaseDir = Path.GetTempPath();
            var sw = new StringWriter();
            Assert.Equal(0, await Cli.Run(Product.ApplyDataDir(new[] { "--schedule", "isle" }), sw));
            Assert.Equal(s.Data.Dir, ManagerConfig.BaseDir);
        }
        finally { Environment.SetEnvironmentVariable(Product.DataDirEnvVar, null); }
    }

    /// <summary>
    /// The file holds three ASCII bytes, and its digest must match exactly.
    /// </summary>
    [Fact]
    public async Task Sha256_of_a_file()
    {
        using var s = new StandIn();
        var f = s.Data.File("x.txt", "abc");
        // The digest comes back as plain text rather than JSON, so the trailing newline is trimmed
        // before comparing with the lowercase hex SHA-256.
        var (code, _, text) = await s.Cli("--sha256", f);
        Assert.Equal((0, "ba7816bf8f01cfea414140de5dae2223b00361a396177a9cb410ff61f20015ad"), (code, text.Trim()));
    }

    [Fact]
    public async Task Schedule_lists_the_next_restarts_and_flags_a_bad_cron()
    {
        using var s = new StandIn(@",""DailyRestartTimes"":""05:00,17:00"",""RestartCron"":""0 12 * * *""");
        var (code, j, _) = await s.Cli("--schedule", "isle");
        Assert.Equal(0, code);
        Assert.Equal(5, j.GetProperty("nextRestarts").GetArrayLength());
        // Characters 11 to 15 of each returned timestamp are its HH:mm part. Whatever hour the
        // test runs, the next three restarts must be one from each of the three clock times.
        var times = j.GetProperty("nextRestarts").EnumerateArray().Select(x => x.GetString()!.Substring(11, 5)).Take(3).ToHashSet();
        Assert.Equal(new HashSet<string> { "05:00", "12:00", "17:00" }, times);
        // Minute 99 is outside cron's 0 to 59 range. The profile goes back through SaveMerged so
        // the next CLI call reads the bad value and answers code 1 with a cronProblem text.
        var p = s.Profile; p.RestartCron = "99 * * * *"; ManagerConfig.SaveMerged(p);
        var bad = await s.Cli("--schedule", "isle");
        Assert.Equal(1, bad.code);
        Assert.NotNull(bad.json.GetProperty("cronProblem").GetString());
    }

    [Fact]
    public async Task Set_vanilla_priority_and_minimized_are_saved_in_the_profile()
    {
        using var s = new StandIn();
        // Setters take on/off and named priority levels; an unknown level such as Turbo is refused
        // with code 1.
        Assert.Equal(0, (await s.Cli("--set-vanilla", "isle", "on")).code);
        Assert.Equal(0, (await s.Cli("--set-priority", "isle", "BelowNormal")).code);
        Assert.Equal(1, (await s.Cli("--set-priority", "isle", "Turbo")).code);
        // The target "all" applies the setting to every configured server, which here is the
        // single profile read back below.
        Assert.Equal(0, (await s.Cli("--set-minimized", "all", "off")).code);
        var p = s.Profile;
        // StartMinimized is a nullable bool, so the expected value is cast to bool? for the tuple
        // comparison.
        Assert.Equal((true, "BelowNormal", (bool?)false), (p.LaunchVanilla, p.ProcessPriority, p.StartMinimized));
        Assert.Equal(0, (await s.Cli("--set-minimized", "isle", "on")).code);
        Assert.True(s.Profile.StartMinimized);
        Assert.Equal(1, (await s.Cli("--set-vanilla", "isle", "maybe")).code);
    }
}

/// <summary>Verbs against one running stand-in server.</summary>
public class RunningServerTests
{
    /// <summary>
    /// Status reads Stopped before launch. After StartAndWait the test still polls --players until
    /// the count is 1, because the count can lag behind the process coming up.
    /// </summary>
    [Fact]
    public async Task Start_waits_until_up_then_status_players_and_stop()
    {
        using var s = new StandIn();
        var st = await s.Cli("--status", "isle");
        Assert.Equal("Stopped", st.json.GetProperty("state").GetString());
        await s.StartAndWait();
        await StandIn.Until(async () => (await s.Cli("--players", "isle")).json.GetProperty("count").GetInt32() == 1);
        st = await s.Cli("--status", "isle");
        Assert.Equal(("Running", true, 1), (st.json.GetProperty("state").GetString(), st.json.GetProperty("joinable").GetBoolean(), st.json.GetProperty("players").GetInt32()));
        Assert.Equal("log", st.json.GetProperty("joinableSource").GetString());
        // a second start is refused while it runs
        Assert.Equal(1, (await s.Cli("--start", "isle", "--no-wait")).code);
        // A plain stop answers only once the process is gone, so the very next status already
        // reads Stopped.
        var stop = await s.Cli("--stop", "isle");
        Assert.Equal((0, "Stopped."), (stop.code, stop.json.GetProperty("message").GetString()));
        Assert.Equal("Stopped", (await s.Cli("--status", "isle")).json.GetProperty("state").GetString());
        // the stop saved the world first
        Assert.True(File.Exists(Path.Combine(s.Root, "ShooterGame/Saved/SavedArks/TheIsland_WP", StandIn.Eos + ".arkprofile")));
    }

    /// <summary>
    /// A command that trims and lower-cases to doexit is refused with code 1, and the server keeps
    /// running.
    /// </summary>
    [Fact]
    public async Task Rcon_sends_commands_and_refuses_a_raw_DoExit()
    {
        using var s = new StandIn();
        await s.StartAndWait();
        var r = await s.Cli("--rcon", "isle", "SaveWorld");
        Assert.Equal((0, "World Saved"), (r.code, r.json.GetProperty("message").GetString()));
        r = await s.Cli("--rcon", "isle", "  doexit");
        Assert.Equal(1, r.code);
        Assert.Equal("Running", (await s.Cli("--status", "isle")).json.GetProperty("state").GetString());
        // a wrong password is an RCON auth failure
        File.WriteAllText(Path.Combine(s.Root, "ShooterGame/Saved/Config/WindowsServer/GameUserSettings.ini"), "[ServerSettings]\nServerAdminPassword=wrong\n");
        // The CLI reads the RCON password from GameUserSettings.ini on each call, so the rewritten
        // file makes this call log in with the wrong one.
        r = await s.Cli("--rcon", "isle", "ListPlayers");
        Assert.Equal(1, r.code);
        Assert.Contains("auth failed", r.json.GetProperty("message").GetString());
    }

    [Fact]
    public async Task Broadcast_reaches_one_or_all_servers()
    {
        using var s = new StandIn();
        await s.StartAndWait();
        var r = await s.Cli("--broadcast", "all", "Hello", "world");
        Assert.Equal(0, r.code);
        Assert.Equal("ServerChat Hello world", r.json.GetProperty("command").GetString());
        Assert.Contains("RCON: ServerChat Hello world", File.ReadAllText(Path.Combine(s.Root, "ShooterGame/Saved/Logs/ShooterGame.log")));
        Assert.Equal(1, (await s.Cli("--broadcast", "nope", "x")).code);
        Assert.Equal(1, (await s.Cli("--broadcast", "isle", "   ")).code);
    }

    [Fact]
    public async Task Dashboard_lists_the_running_server()
    {
        using var s = new StandIn();
        await s.StartAndWait();
        // Right after start the dashboard's Players field may not yet be a number, so the test
        // waits until it is before checking the row.
        await StandIn.Until(async () => (await s.Cli("--dashboard")).json[0].GetProperty("Players").ValueKind == JsonValueKind.Number);
        var row = (await s.Cli("--dashboard")).json[0];
        Assert.Equal(("isle", true, "Running"), (row.GetProperty("Id").GetString(), row.GetProperty("Managed").GetBoolean(), row.GetProperty("State").GetString()));
    }

    /// <summary>
    /// Without --yes, --kill only reports the PID it would kill and exits 1, leaving the process
    /// alive. With --yes the process dies and wantRunning is cleared in the saved state.
    /// </summary>
    [Fact]
    public async Task Kill_is_a_dry_run_until_yes()
    {
        using var s = new StandIn();
        await s.StartAndWait();
        var pid = (await s.Cli("--status", "isle")).json.GetProperty("pid").GetInt32();
        var dry = await s.Cli("--kill", "isle");
        Assert.Equal(1, dry.code);
        Assert.Contains($"would kill PID {pid}", dry.json.GetProperty("message").GetString());
        Assert.True(ProcTree.Alive(pid));
        var k = await s.Cli("--kill", "isle", "--yes");
        Assert.Equal(0, k.code);
        Assert.False(ProcTree.Alive(pid));
        Assert.False((await s.Cli("--status", "isle")).json.GetProperty("wantRunning").GetBoolean());
    }

    /// <summary>
    /// Minimize first checks that the server runs. Once it does, the window call is refused with
    /// code 1 on a platform other than Windows, where this test runs.
    /// </summary>
    [Fact]
    public async Task Minimize_answers_not_running_then_windows_only()
    {
        using var s = new StandIn();
        var r = await s.Cli("--minimize", "isle");
        Assert.Contains("not running", r.json.GetProperty("message").GetString());
        await s.StartAndWait();
        r = await s.Cli("--minimize", "isle");
        Assert.Equal((1, "window control is Windows-only"), (r.code, r.json.GetProperty("message").GetString()));
    }

    [Fact]
    public async Task Restart_stops_and_starts_a_new_process()
    {
        using var s = new StandIn();
        await s.StartAndWait();
        var pid = (await s.Cli("--status", "isle")).json.GetProperty("pid").GetInt32();
        // The reply carries up and the new pid, which must differ from the old one, and the old
        // process must already be gone. The later --no-wait form returns code 0 without waiting
        // for the server to come up.
        var r = await s.Cli("--restart", "isle", "--timeout", "1");
        Assert.Equal(0, r.code);
        Assert.True(r.json.GetProperty("up").GetBoolean());
        Assert.NotEqual(pid, r.json.GetProperty("pid").GetInt32());
        Assert.False(ProcTree.Alive(pid));
        r = await s.Cli("--restart", "isle", "--no-wait");
        Assert.Equal(0, r.code);
    }

    [Fact]
    public async Task Stop_and_restart_with_warnings_count_down_in_game()
    {
        using var s = new StandIn();
        await s.StartAndWait();
        await StandIn.Until(async () => (await s.Cli("--players", "isle")).json.GetProperty("count").GetInt32() == 1);
        var clock = DateTime.Now; var old = Scheduler.Clock;
        // Each read of the clock moves it 20 seconds on, so the warning waits pass after a few
        // reads instead of in real minutes.
        Scheduler.Clock = () => clock = clock.AddSeconds(20);
        try
        {
            var r = await s.Cli("--restart", "isle", "--warn", "--force", "--no-wait");
            Assert.Equal(0, r.code);
            var log = File.ReadAllText(Path.Combine(s.Root, "ShooterGame/Saved/Logs/ShooterGame.log"));
            // The warning text is WarnCommand, then the server's display name, then the action and
            // the minutes left.
            Assert.Contains("RCON: ServerChat The Isle: restart in 1 min", log);
            await StandIn.Until(async () => (await s.Cli("--players", "isle")).json.GetProperty("count").GetInt32() == 1);
            r = await s.Cli("--stop", "isle", "--warn", "--force");
            Assert.Equal((0, "Stopped."), (r.code, r.json.GetProperty("message").GetString()));
        }
        finally { Scheduler.Clock = old; }
    }
}
