/*
 * Checks how ManagerConfig reads and writes servermanager.json inside a per-test TempData folder.
 * Load fills in absent sections and writes them back. SaveMerged replaces one server entry while
 * keeping JSON fields it does not model, and an unparsable file is never rewritten. Guard's port
 * validation and Retention's choice of player-backup entries to delete are tested as pure
 * functions.
 */
using System.Text.Json.Nodes;
using BradaBex.Core;
using Xunit;

namespace BradaBex.Tests;

public class ConfigTests
{
    [Fact]
    public void Load_fills_missing_sections_and_writes_them_back()
    {
        using var t = new TempData();
        t.File("servermanager.json", "{\"Servers\":[{\"Id\":\"s1\",\"GamePort\":7781}]}");
        var c = ManagerConfig.Load();
        // Server ids match case-insensitively: the id s1 on disk is found as S1.
        Assert.Equal(7781, c.Get("S1")!.GamePort);
        Assert.NotNull(c.LiveActions);
        var disk = JsonNode.Parse(File.ReadAllText(ManagerConfig.CfgPath))!.AsObject();
        Assert.True(disk.ContainsKey("ScheduledMessages") && disk.ContainsKey("LiveActions") && disk.ContainsKey("Events"));
        Assert.False(c.LiveActions.AllowRawConsole);
        // a write-back that fails still returns what was loaded
        File.WriteAllText(ManagerConfig.CfgPath, "{\"Servers\":[{\"Id\":\"s2\"}]}");
        // Opening the file with FileShare.Read blocks every writer while the stream lives, so the
        // write-back inside Load fails.
        using (new FileStream(ManagerConfig.CfgPath, FileMode.Open, FileAccess.Read, FileShare.Read))
            Assert.NotNull(ManagerConfig.Load().Get("s2"));
    }

    [Fact]
    public void SaveMerged_replaces_one_profile_and_keeps_everything_else()
    {
        using var t = new TempData();
        t.File("servermanager.json", "{\"Servers\":[{\"Id\":\"a\",\"Name\":\"A\",\"Custom\":1},{\"Id\":\"b\",\"Name\":\"B\"}],\"BackupKeep\":3,\"Unknown\":\"kept\"}");
        // The profile id A matches the stored a. The stored entry's Custom field is not part of
        // ServerProfile, yet it survives the merge, and dynPort lands in DynamicConfig.Port.
        ManagerConfig.SaveMerged(new ServerProfile { Id = "A", Name = "renamed" }, dynPort: 9001);
        var root = JsonNode.Parse(File.ReadAllText(ManagerConfig.CfgPath))!.AsObject();
        var servers = root["Servers"]!.AsArray();
        Assert.Equal(2, servers.Count);
        Assert.Equal("renamed", (string?)servers[0]!["Name"]);
        Assert.Equal(1, (int)servers[0]!["Custom"]!);
        Assert.Equal("B", (string?)servers[1]!["Name"]);
        Assert.Equal("kept", (string?)root["Unknown"]);
        Assert.Equal(9001, (int)root["DynamicConfig"]!["Port"]!);
    }

    [Fact]
    public void A_corrupt_config_is_never_overwritten()
    {
        using var t = new TempData();
        var path = t.File("servermanager.json", "{ this is not json");
        // SaveMerged throws on the bad JSON instead of replacing it, and Load falls back to an
        // empty server list without touching the file.
        Assert.ThrowsAny<Exception>(() => ManagerConfig.SaveMerged(new ServerProfile()));
        Assert.Equal("{ this is not json", File.ReadAllText(path));
        Assert.Empty(ManagerConfig.Load().Servers);
        Assert.Equal("{ this is not json", File.ReadAllText(path));
    }

    [Fact]
    public void Guard_refuses_unknown_unset_out_of_range_and_shared_ports()
    {
        // Refused inputs are null, a zero RCON port, a game port above 65535, and two equal ports;
        // the last call has three distinct in-range ports and must not throw.
        Assert.Throws<GuardException>(() => Guard.Check(null!));
        Assert.Throws<GuardException>(() => Guard.Check(new ServerProfile { RconPort = 0 }));
        Assert.Throws<GuardException>(() => Guard.Check(new ServerProfile { GamePort = 70000 }));
        var ex = Assert.Throws<GuardException>(() => Guard.Check(new ServerProfile { GamePort = 7777, QueryPort = 7777, RconPort = 27020 }));
        Assert.Contains("different", ex.Message);
        Guard.Check(new ServerProfile { GamePort = 7777, QueryPort = 27015, RconPort = 27020 });
    }

    [Fact]
    public void Retention_keeps_newest_recent_and_one_per_day()
    {
        // Ages are counted back from a fixed noon, so entries 10 and 10.1 days old fall on the
        // same calendar day, at noon and at 09:36.
        var now = new DateTime(2026, 12, 14, 12, 0, 0);
        PbEntry E(double daysAgo) => new() { Server = "s", FileId = "f", Time = now.AddDays(-daysAgo) };
        var all = new[] { E(0.1), E(1), E(10), E(10.1), E(100) };
        var del = Retention.ToDelete(all, now, keepAllDays: 7, keepDailyDays: 60);
        // 10.1 days loses to the newer entry of its day; 100 days is past every window
        Assert.Equal(new[] { all[3], all[4] }, del);
        // with every window at 0, only the newest stays
        Assert.Equal(4, Retention.ToDelete(all, now, 0, 0).Count);
    }
}
