/*
 * Unit checks for three pure parsers: cron expressions with their next-fire computation, editing
 * of ?key=value options inside a launch-argument string, and pulling numbered player lines out of
 * an RCON reply. None of them touch files, processes or windows.
 */
using BradaBex.Core;
using Xunit;

namespace BradaBex.Tests;

public class CronTests
{
    [Fact]
    public void Parses_lists_ranges_steps_and_rejects_bad_fields()
    {
        // The expression means every 15 minutes from 0, hours 4 and 5, on Monday and Wednesday.
        // Next returns the first matching slot after its argument: 04:10 moves up to 04:15, while
        // 05:45 is itself a slot yet yields Wednesday 04:00, so a time sitting on a slot moves
        // past it.
        Assert.True(Cron.TryParse("*/15 4-5 * * 1,3", out var c, out _));
        // Monday 2026-12-14 04:10 -> 04:15 the same day
        Assert.Equal(new DateTime(2026, 12, 14, 4, 15, 0), c.Next(new DateTime(2026, 12, 14, 4, 10, 0)));
        // after 05:45 Monday the next slot is Wednesday 04:00
        Assert.Equal(new DateTime(2026, 12, 16, 4, 0, 0), c.Next(new DateTime(2026, 12, 14, 5, 45, 0)));
        // Four fields fail with an error that names the expected count, and 61 is rejected because
        // it falls outside the minute range.
        Assert.False(Cron.TryParse("0 5 * *", out _, out var err));
        Assert.Contains("5 fields", err);
        Assert.False(Cron.TryParse("61 * * * *", out _, out _));
    }

    [Fact]
    public void Weekday_seven_is_sunday()
    {
        Assert.True(Cron.TryParse("0 3 * * 7", out var c, out _));
        // Day-of-week 7 is accepted and lands on a Sunday. The ! relies on Next returning a
        // nullable that has a value here.
        Assert.Equal(DayOfWeek.Sunday, c.Next(new DateTime(2026, 12, 14, 0, 0, 0))!.Value.DayOfWeek);
    }
}

public class LaunchArgsTests
{
    [Fact]
    public void SetOption_replaces_whole_key_only_and_inserts_after_port()
    {
        var la = "TheIsland_WP?listen?Port=7777?QueryPort=27015 -NoBattlEye";
        // Only the segment whose key matches exactly changes, so QueryPort stays even though its
        // name ends in Port. Text after the first space is kept.
        var r = LaunchArgsUtil.SetOption(la, "Port", "7781");
        Assert.Equal("TheIsland_WP?listen?Port=7781?QueryPort=27015 -NoBattlEye", r);
        // A key that is missing is inserted right after Port rather than appended at the end.
        r = LaunchArgsUtil.SetOption(r, "RCONPort", "27021");
        Assert.Equal("TheIsland_WP?listen?Port=7781?RCONPort=27021?QueryPort=27015 -NoBattlEye", r);
        // An empty argument string stays empty instead of gaining the option.
        Assert.Equal("", LaunchArgsUtil.SetOption("", "Port", "1"));
        // With no Port present, the new option goes directly after the map name, ahead of listen.
        Assert.Equal("TheIsland_WP?RCONPort=27021?listen -NoBattlEye", LaunchArgsUtil.SetOption("TheIsland_WP?listen -NoBattlEye", "RCONPort", "27021"));
        // Inside a quoted argument, the quotes and a value containing a space survive the
        // replacement.
        Assert.Equal("\"TheIsland_WP?SessionName=My Isle?RCONPort=27021\" -servergamelog", LaunchArgsUtil.SetOption("\"TheIsland_WP?SessionName=My Isle?RCONPort=27020\" -servergamelog", "RCONPort", "27021"));
    }
}

public class RconParseTests
{
    [Fact]
    public void ParsePlayers_reads_numbered_lines_and_ignores_the_rest()
    {
        // Only lines that start with an index and a dot are read. The name keeps its spaces and
        // the id follows the comma, both \n and \r\n endings split lines, and the "No Players
        // Connected" line is skipped.
        var raw = "0. Alice, 0002abcdef0123456789abcdef012345\n1. Bob the Great, 0002ffffffffffffffffffffffffffff\r\nNo Players Connected\n";
        var l = Rcon.ParsePlayers(raw);
        Assert.Equal(2, l.Count);
        Assert.Equal("Bob the Great", l[1].Name);
        Assert.Equal("0002abcdef0123456789abcdef012345", l[0].Id);
        Assert.Empty(Rcon.ParsePlayers("No Players Connected"));
    }
}
