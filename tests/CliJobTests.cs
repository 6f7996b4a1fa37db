/*
 * Drives the manager's command-line jobs end to end against a StandIn server: each test builds a
 * fresh StandIn, calls s.Cli with arguments and checks the exit code and JSON it returns. Saved is
 * the setup most tests begin with; it starts the server, waits until one player is counted online,
 * then sends SaveWorld over RCON so save files exist. Tests then switch the server between running
 * and stopped, or rewrite config, state and build files on disk between calls, to check that jobs
 * refuse while it runs and act once it is stopped. Static hooks a test redirects, such as
 * AsaApiUpdater.ApiBase, and files it plants in the shared bin folder are put back in finally
 * blocks so later tests are not affected.
 */
using System.IO.Compression;
using System.Text.Json;
using BradaBex.Core;
using Xunit;

namespace BradaBex.Tests;

/// <summary>Backups, directory, messages, updates, AsaApi and plugins through the CLI.</summary>
public class CliJobTests
{
    static string SavedArks(StandIn s) => Path.Combine(s.Root, "ShooterGame/Saved/SavedArks/TheIsland_WP");

    /// <summary>Started, Alice online and saved into an .arkprofile.</summary>
    static async Task Saved(StandIn s)
    {
        await s.StartAndWait();
        // SaveWorld is sent only once Alice counts as online, so the save it triggers has her
        // profile to write.
        await StandIn.Until(async () => (await s.Cli("--players", "isle")).json.GetProperty("count").GetInt32() == 1);
        await s.Cli("--rcon", "isle", "SaveWorld");
    }

    [Fact]
    public async Task World_backup_list_prune_and_restore()
    {
        using var s = new StandIn();
        await Saved(s);
        var ark = Path.Combine(SavedArks(s), "TheIsland_WP.ark");
        var arkTime = new DateTime(2026, 1, 2, 3, 4, 6); // zip entry times hold even seconds
        // A known time lets the last assertion show that restore gives the file the zip entry's
        // time rather than the moment of extraction.
        File.SetLastWriteTime(ark, arkTime);
        var b = await s.Cli("--world-backup");
        Assert.Equal(0, b.code);
        var zip = b.json.GetProperty("backups")[0].GetString()!;
        var list = await s.Cli("--world-list", "isle");
        Assert.Equal(Path.GetFileName(zip), list.json[0].GetProperty("file").GetString());
        Assert.Equal(0, (await s.Cli("--world-prune")).code); // inside KeepAllDays: nothing goes
        Assert.True(File.Exists(zip));
        // The good contents are kept, then the .ark is spoiled, so only a real restore can make
        // the final comparison pass.
        var saved = File.ReadAllText(ark);
        File.WriteAllText(ark, "broken");
        var r = await s.Cli("--restore", "isle", Path.GetFileName(zip));
        // Without --yes the restore only reports what it would do, and exits with 1.
        Assert.Equal(1, r.code);
        Assert.StartsWith("Dry run", r.json.GetProperty("message").GetString());
        r = await s.Cli("--restore", "isle", Path.GetFileName(zip), "--yes");
        Assert.Equal(1, r.code); // running: refused
        Assert.Contains("must be stopped", r.json.GetProperty("message").GetString());
        await s.Cli("--kill", "isle", "--yes");
        WorldBackupService.StoppedCheck = null;
        // keeping only the newest zip: the safety zip taken by the restore does not prune the one restored
        await Task.Delay(1100); // zips are named by the second
        // The config is edited as text, so this only takes effect while the saved file holds
        // exactly "RetentionKeepLast": 0 in that spelling; the next CLI call reads the new value.
        File.WriteAllText(ManagerConfig.CfgPath, File.ReadAllText(ManagerConfig.CfgPath).Replace("\"RetentionKeepLast\": 0", "\"RetentionKeepLast\": 1"));
        r = await s.Cli("--restore", "isle", Path.GetFileName(zip), "--yes");
        Assert.Equal(0, r.code);
        Assert.Equal(saved, File.ReadAllText(ark));
        Assert.Equal(arkTime, File.GetLastWriteTime(ark)); // the entry kept the file's own time
    }

    [Fact]
    public async Task Player_backups_snapshot_and_list()
    {
        using var s = new StandIn();
        await Saved(s);
        var snap = await s.Cli("--pb-snapshot");
        Assert.Equal(0, snap.code);
        // One player was online and saved, so one profile is written.
        Assert.Equal(1, snap.json.GetProperty("wrote").GetInt32());
        var list = await s.Cli("--pb-list", "alice");
        Assert.Equal(StandIn.Eos, list.json[0].GetProperty("EosId").GetString());
        Assert.Equal("Alice", list.json[0].GetProperty("CharacterName").GetString());
        Assert.Equal(0, (await s.Cli("--pb-list", "nobody")).json.GetArrayLength());
        // an index that cannot be read is left as it is, not replaced by an empty one
        var index = Path.Combine(s.Data.Dir, "pb", "index.json");
        File.WriteAllText(index, "[{");
        Assert.Equal(1, (await s.Cli("--pb-snapshot")).code);
        Assert.Equal("[{", File.ReadAllText(index));
    }

    [Fact]
    public async Task Player_directory_scan_poll_list_and_id_lookup()
    {
        using var s = new StandIn();
        await Saved(s);
        await s.Cli("--pb-snapshot");
        var scan = await s.Cli("--players-scan");
        // Comparing tuples puts all three counts in one assertion, so a failure shows every value
        // at once.
        Assert.Equal((1, 1, 1), (scan.json.GetProperty("joinEvents").GetInt32(), scan.json.GetProperty("players").GetInt32(), scan.json.GetProperty("withId").GetInt32()));
        var poll = await s.Cli("--players-poll");
        Assert.Equal((1, 1), (poll.json.GetProperty("answered").GetInt32(), poll.json.GetProperty("online").GetInt32()));
        // Upper-case "ALI" finding Alice shows the lookup ignores case and matches part of a name.
        var list = await s.Cli("--players-list", "ALI");
        Assert.Equal(StandIn.Eos, list.json[0].GetProperty("EosId").GetString());
        var id = await s.Cli("--player-id", "isle", "Alice", "--no-rcon");
        Assert.Equal(0, id.code);
        Assert.Equal(StandIn.Eos, id.json.GetProperty("eos").GetString());
        Assert.False(string.IsNullOrEmpty(id.json.GetProperty("playerId").GetString()));
        // An unknown name makes the lookup exit with 1.
        Assert.Equal(1, (await s.Cli("--player-id", "isle", "Nobody", "--no-rcon")).code);
    }

    [Fact]
    public async Task Messages_list_and_tick()
    {
        // The fragment starts with a comma because it is appended to StandIn's own config;
        // one-minute interval and MinPlayers 1 let the entry fire with Alice alone online.
        using var s = new StandIn(extraConfig: @",""ScheduledMessages"":{""Enabled"":true,""ServerIds"":[""isle""],""Entries"":[{""Name"":""hello"",""Text"":""Hi all"",""IntervalMinutes"":1,""MinPlayers"":1}]}");
        await Saved(s);
        var m = await s.Cli("--messages");
        Assert.Equal("hello", m.json.GetProperty("entries")[0].GetProperty("name").GetString());
        // The first tick only records a baseline and sends nothing.
        Assert.Equal(0, (await s.Cli("--messages-tick")).json.GetProperty("sent").GetArrayLength()); // baseline
        // Backdating the last run by 2 minutes, past the 1-minute interval, makes the entry due on
        // the next tick.
        var st = ScheduledMessagesState.Load(); st.LastRun["hello"] = DateTime.Now.AddMinutes(-2); st.Save();
        var t = await s.Cli("--messages-tick");
        Assert.Equal("hello", t.json.GetProperty("sent")[0].GetString());
        Assert.Contains("RCON: ServerChat Hi all", File.ReadAllText(Path.Combine(s.Root, "ShooterGame/Saved/Logs/ShooterGame.log")));
    }

    [Fact]
    public async Task Update_check_update_and_update_stopped_follow_the_served_build()
    {
        using var s = new StandIn();
        var build = Path.Combine(s.Bin, "buildid.txt");
        try
        {
            File.WriteAllText(build, "1");
            var c = await s.Cli("--update-check", "isle");
            // Served build 1 matches the installed 1, so no update is offered.
            Assert.False(c.json.GetProperty("updateAvailable").GetBoolean());
            File.WriteAllText(build, "2");
            c = await s.Cli("--update-check", "isle");
            Assert.Equal(("1", "2", true), (c.json.GetProperty("installed").GetString(), c.json.GetProperty("latest").GetString(), c.json.GetProperty("updateAvailable").GetBoolean()));
            // stopped: --update-stopped applies it
            var u = await s.Cli("--update-stopped", "isle");
            Assert.Equal(0, u.code);
            // The installed build is read straight from an Updater rather than through the CLI, to
            // confirm the manifest on disk changed.
            Assert.Equal("2", new Updater(new Supervisor(s.Profile), ManagerConfig.Load()).Installed());
            // running: --update-stopped refuses; --update --now stops, updates and starts again
            await s.StartAndWait();
            File.WriteAllText(build, "3");
            u = await s.Cli("--update-stopped", "isle");
            Assert.Equal(1, u.code);
            Assert.StartsWith("Not updating", u.json.GetProperty("message").GetString());
            u = await s.Cli("--update", "isle", "--now");
            Assert.Equal(0, u.code);
            Assert.Contains("Updated to build 3", u.json.GetProperty("message").GetString());
            // The restart is awaited so the next --update runs against a server that is up again
            // with build 3 installed.
            await StandIn.Until(async () => (await s.Cli("--status", "isle")).json.GetProperty("state").GetString() == "Running");
            u = await s.Cli("--update", "isle", "--now");
            Assert.Contains("Up to date", u.json.GetProperty("message").GetString());
        }
        finally { File.Delete(build); }
    }

    [Fact]
    public async Task Plugins_install_list_and_roll_back()
    {
        using var s = new StandIn();
        // TempData.File only supplies the path here; the zip bytes overwrite the empty text.
        var v1 = s.Data.File("Shop1.zip", ""); File.WriteAllBytes(v1, Kit.Zip(("Shop/Shop.dll", "v1"), ("Shop/config.json", "{}")));
        var v2 = s.Data.File("Shop2.zip", ""); File.WriteAllBytes(v2, Kit.Zip(("Shop/Shop.dll", "v2")));
        var sha1 = PluginInstaller.Sha256File(v1);
        Assert.Equal(1, (await s.Cli("--plugin-install", "isle", v1, "Shop", new string('0', 64))).code); // hash mismatch
        Assert.Equal(0, (await s.Cli("--plugin-install", "isle", v1, "Shop", sha1)).code);
        await Task.Delay(1100); // backups are named by the second
        Assert.Equal(0, (await s.Cli("--plugin-install", "isle", v2, "Shop", PluginInstaller.Sha256File(v2))).code);
        var dll = Path.Combine(s.Profile.PluginsDir, "Shop", "Shop.dll");
        Assert.Equal("v2", File.ReadAllText(dll));
        var list = await s.Cli("--plugins", "isle");
        var shop = list.json.GetProperty("plugins")[0];
        // The first install had nothing to back up and the second backed up v1, so one backup
        // exists.
        Assert.Equal(("Shop", 1), (shop.GetProperty("name").GetString(), shop.GetProperty("backups").GetArrayLength()));
        await s.StartAndWait();
        Assert.Equal(1, (await s.Cli("--plugin-rollback", "isle", "Shop")).code); // running: refused
        await s.Cli("--stop", "isle");
        Assert.Equal(0, (await s.Cli("--plugin-rollback", "isle", "Shop")).code);
        Assert.Equal("v1", File.ReadAllText(dll));
        // a copy that fails part-way rolls back to exactly the old files
        var v3 = s.Data.File("Shop3.zip", ""); File.WriteAllBytes(v3, Kit.Zip(("Shop/Shop.dll", "v3"), ("Shop/New.dll", "new"), ("Shop/config.json/x", "clash")));
        Assert.Equal(1, (await s.Cli("--plugin-install", "isle", v3, "Shop", PluginInstaller.Sha256File(v3))).code);
        Assert.Equal("v1", File.ReadAllText(dll));
        // New.dll gone and Shop.dll back at v1 show the failed install was undone completely.
        Assert.False(File.Exists(Path.Combine(s.Profile.PluginsDir, "Shop", "New.dll")));
    }

    [Fact]
    public async Task AsaApi_check_and_update_from_the_release_feed()
    {
        using var s = new StandIn(@",""AsaApi"":{""Enabled"":true,""Repo"":""ArkServerApi/AsaApi""}");
        using var h = new FakeHttp();
        var z = Kit.Zip(("AsaApiLoader.exe", "loader 1.19"), ("ArkApi/Core.dll", "core"));
        var zp = s.Data.File("z.zip", "");
        File.WriteAllBytes(zp, z);
        var sha = PluginInstaller.Sha256File(zp);
        // The feed's digest and size are taken from the same bytes FakeHttp serves at
        // /dl/1.19.zip, so the download passes verification.
        h.Routes["/repos/ArkServerApi/AsaApi/releases"] = System.Text.Encoding.UTF8.GetBytes(JsonSerializer.Serialize(new[] { new {
            tag_name = "1.19", prerelease = false, published_at = "2026-11-01T00:00:00Z",
            assets = new[] { new { name = "AsaApi_1.19.zip", size = z.Length, browser_download_url = h.Base + "/dl/1.19.zip", digest = "sha256:" + sha } } } }));
        h.Routes["/dl/1.19.zip"] = z;
        // ApiBase is static, so it is pointed at FakeHttp here and put back in finally for the
        // tests that follow.
        var old = AsaApiUpdater.ApiBase; AsaApiUpdater.ApiBase = h.Base;
        try
        {
            // With --no-download the latest tag is reported but nothing is fetched.
            var c = await s.Cli("--asaapi-check", "isle", "--no-download");
            Assert.Equal((0, "1.19", false), (c.code, c.json.GetProperty("latest").GetString(), c.json.GetProperty("downloaded").GetBoolean()));
            c = await s.Cli("--asaapi-check", "isle");
            Assert.True(c.json.GetProperty("downloaded").GetBoolean());
            // A downloaded release is held as pending until an update applies it.
            Assert.NotNull(c.json.GetProperty("pending").GetString());
            await s.StartAndWait();
            var u = await s.Cli("--asaapi-update", "isle");
            Assert.Equal(1, u.code); // running, and not --now
            await s.Cli("--stop", "isle");
            u = await s.Cli("--asaapi-update", "isle");
            Assert.Equal(0, u.code);
            Assert.Equal("loader 1.19", File.ReadAllText(Path.Combine(s.Profile.Win64Dir, "AsaApiLoader.exe")));
        }
        finally { AsaApiUpdater.ApiBase = old; }
    }

    [Fact]
    public async Task Watch_restarts_a_crashed_server_after_its_backoff()
    {
        // RestartBackoffSec of 1 is the delay the watch output is expected to report, and the
        // one-second grace keeps the test short.
        using var s = new StandIn(@",""AutoRestart"":true,""StartupGraceSec"":1,""RestartBackoffSec"":""1""");
        await s.StartAndWait();
        var pid = (await s.Cli("--status", "isle")).json.GetProperty("pid").GetInt32();
        // --watch runs until it is ended: as a user runs it, in its own process through WinHost.
        var psi = new System.Diagnostics.ProcessStartInfo("mono", $"\"{Path.Combine(s.Bin, "WinHost.exe")}\" --data-dir \"{s.Data.Dir}\" --watch isle")
            { UseShellExecute = false, RedirectStandardOutput = true };
        using var watch = System.Diagnostics.Process.Start(psi)!;
        var output = new System.Text.StringBuilder();
        // Output arrives on another thread while the test reads it, hence the lock on every use of
        // the builder.
        watch.OutputDataReceived += (_, e) => { lock (output) output.AppendLine(e.Data); };
        watch.BeginOutputReadLine();
        try
        {
            // after its first full cycle (the interval player snapshot is its last step before the watch tick)
            await StandIn.Until(() => { lock (output) return Task.FromResult(output.ToString().Contains("snapshot (interval)")); });
            // The server is killed directly, outside the manager, so the watch sees an exit it did
            // not cause.
            System.Diagnostics.Process.GetProcessById(pid).Kill();
            try
            {
                // Both a Running state and a new pid are required, since the old process alone
                // could still report Running; the wait is allowed 60 units instead of the default.
                await StandIn.Until(async () => (await s.Cli("--status", "isle")).json.GetProperty("state").GetString() == "Running"
                    && (await s.Cli("--status", "isle")).json.GetProperty("pid").GetInt32() != pid, 60);
            }
            catch (TimeoutException) { lock (output) throw new Exception("watch output:\n" + output); }
            lock (output) Assert.Contains("restart attempt 1/3 in 1s", output.ToString());
        }
        finally { watch.Kill(); }
        Assert.Equal(0, (await s.Cli("--stop", "isle")).code);
    }
}
