/*
 * Parses server launch-argument and command-line strings with regular expressions to pull out the
 * map, player cap and session name, and turns raw map identifiers into display names. It also
 * builds short list and tab labels and rewrites one ?key=value option. Map and MapFromCommandLine
 * both pass their raw match through PrettyMap, and StripLabel falls back to ShortName when
 * PrettyMap yields "?". Nothing is stored besides the compiled patterns.
 */
using System.Text.RegularExpressions;

namespace BradaBex.Core;

public static class LaunchArgsUtil
{
    private static readonly Regex MapRx = new(@"^\s*([A-Za-z0-9_]+)", RegexOptions.Compiled);
    private static readonly Regex MaxRx = new(@"-WinLiveMaxPlayers=(\d+)", RegexOptions.Compiled | RegexOptions.IgnoreCase);
    /// <summary>
    /// Takes the first token after either executable name and allows an optional closing quote
    /// after .exe; the inline (?i) makes the match case-insensitive.
    /// </summary>
    private static readonly Regex CmdMapRx = new(@"(?i)(?:ArkAscendedServer|AsaApiLoader)\.exe\""?\s+([A-Za-z0-9_]+)", RegexOptions.Compiled);
    /// <summary>
    /// The value stops at the next ?, &amp; or whitespace, so a name with spaces must arrive
    /// encoded, and SessionName decodes it.
    /// </summary>
    private static readonly Regex SessionRx = new(@"[?&\s]SessionName=([^?&\s]+)", RegexOptions.Compiled | RegexOptions.IgnoreCase);

    public static string Map(string launchArgs)
    {
        if (string.IsNullOrWhiteSpace(launchArgs)) return "?";
        // A token ending in _WP after the start, whitespace or a quote wins over the first-token
        // rule, e.g. "Ragnarok_WP?Port=7777" gives "Ragnarok".
        var vanilla = Regex.Match(launchArgs, @"(?i)(?:^|[\s""'])([A-Za-z][A-Za-z0-9]*_WP)\b");
        if (vanilla.Success) return PrettyMap(vanilla.Groups[1].Value);
        // Leading quotes and spaces are trimmed first, e.g. "TheIsland?listen" yields "TheIsland"
        // and then "The Island".
        var m = MapRx.Match(launchArgs.TrimStart('"', '\'', ' '));
        if (!m.Success) return "?";
        return PrettyMap(m.Groups[1].Value);
    }

    public static string PrettyMap(string raw)
    {
        // "?" is the shared unknown marker, so it passes through unchanged.
        if (string.IsNullOrWhiteSpace(raw) || raw == "?") return "?";
        var m = raw.Trim();
        if (m.EndsWith("_WP", StringComparison.OrdinalIgnoreCase))
            m = m[..^3];
        // Known names match case-insensitively once _WP is removed; an unknown name of at most 24
        // characters without spaces keeps its case and gets a space at each lower-to-upper
        // boundary, e.g. "MyCustomMap" becomes "My Custom Map".
        return m.ToLowerInvariant() switch
        {
            "theisland" => "The Island",
            "thecenter" => "The Center",
            "ragnarok" => "Ragnarok",
            "extinction" => "Extinction",
            "genesis1" or "genesis2" or "genesis" or "gen1" or "gen2" => "Genesis",
            "astraeos" => "Astraeos",
            "valguero" => "Valguero",
            "aberration" => "Aberration",
            "scorchedearth" => "Scorched Earth",
            "lostcolony" => "Lost Colony",
            "bobsmissions" => "Club ARK",
            "fjordur" => "Fjordur",
            "crystalisles" => "Crystal Isles",
            "lostisland" => "Lost Island",
            _ => m.Contains(' ') || m.Length > 24 ? m : Regex.Replace(m, @"(?<=[a-z])(?=[A-Z])", " "),
        };
    }

    public static int? MaxPlayers(string launchArgs)
    {
        if (string.IsNullOrWhiteSpace(launchArgs)) return null;
        var m = MaxRx.Match(launchArgs);
        // Returns null when the flag is absent or its digits overflow int.
        return m.Success && int.TryParse(m.Groups[1].Value, out var n) ? n : null;
    }

    public static string? MapFromCommandLine(string commandLine)
    {
        if (string.IsNullOrWhiteSpace(commandLine)) return null;
        var m = CmdMapRx.Match(commandLine);
        if (m.Success) return PrettyMap(m.Groups[1].Value);
        // This fallback allows underscores inside the name and needs a word boundary before it,
        // unlike the pattern in Map.
        var vanilla = Regex.Match(commandLine, @"\b([A-Za-z][A-Za-z0-9_]*_WP)\b");
        if (vanilla.Success) return PrettyMap(vanilla.Groups[1].Value);
        return null;
    }

    public static string? SessionName(string launchArgsOrCl)
    {
        if (string.IsNullOrWhiteSpace(launchArgsOrCl)) return null;
        var m = SessionRx.Match(launchArgsOrCl);
        if (!m.Success) return null;
        // A plus is turned into a space before percent-decoding, and if decoding throws, the raw
        // captured value is returned.
        try { return Uri.UnescapeDataString(m.Groups[1].Value.Replace('+', ' ')); }
        catch { return m.Groups[1].Value; }
    }

    /// <summary>List / tab label: map the server runs, otherwise ShortName.</summary>
    public static string StripLabel(string name, string id, string? map = null)
    {
        // A null map becomes an empty string, which PrettyMap turns into "?", so the ShortName
        // fallback is taken.
        var mapLabel = PrettyMap(map ?? "");
        if (!string.IsNullOrEmpty(mapLabel) && mapLabel != "?") return mapLabel;
        return ShortName(name, id);
    }

    /// <summary>Short label for list / tab headers.</summary>
    public static string ShortName(string name, string id)
    {
        if (string.IsNullOrWhiteSpace(name)) return id ?? "?";
        var n = name.Trim();
        // Generic "Server <number>" names are replaced by the id when one exists.
        if (Regex.IsMatch(n, @"^Server\s+\d+(\s*\(ArkASM\))?$", RegexOptions.IgnoreCase))
            return id ?? n;
        var ark = Regex.Match(n, @"ARK-X\s+([A-Za-z][A-Za-z0-9]+)", RegexOptions.IgnoreCase);
        if (ark.Success) return ark.Groups[1].Value;
        // Short operator title, not the huge PlayerSession join string
        if (n.Length <= 18) return Regex.Replace(n, Regex.Escape(" (ArkASM)"), "", RegexOptions.IgnoreCase).Trim();
        // A longer name is cut at the first " - " or " (" found within 18 characters, or else it
        // is cut to 16 characters plus an ellipsis, e.g. "Main Hub - weekly wipe" gives "Main
        // Hub".
        var cut = n.IndexOf(" - ", StringComparison.Ordinal);
        if (cut is > 0 and <= 18) return n[..cut];
        cut = n.IndexOf(" (", StringComparison.Ordinal);
        if (cut is > 0 and <= 18) return n[..cut];
        return n[..16] + "…";
    }

    public static string SetOption(string? launchArgs, string key, string value)
    {
        if (string.IsNullOrWhiteSpace(key)) return launchArgs ?? "";
        var la = launchArgs ?? "";
        // The key must follow ?, &, whitespace or a dash, so "Port" does not match inside
        // "QueryPort"; only the first occurrence is replaced.
        // The value ends before a quote too, so a quoted map URL keeps its closing quote.
        var rx = new Regex(@"(?<=[?&\s-])" + Regex.Escape(key) + @"=[^?&\s""]*", RegexOptions.IgnoreCase);
        // The key is written with the caller's casing, and only the first match changes.
        if (rx.IsMatch(la)) return rx.Replace(la, _ => key + "=" + value, 1);
        if (la.Length == 0) return la;
        var port = Regex.Match(la, @"(?i)([?&]Port=[^?&\s]*)");
        // A new option goes right after an existing Port entry, e.g. "Map?Port=7777?listen" with
        // MaxPlayers=70 becomes "Map?Port=7777?MaxPlayers=70?listen".
        if (port.Success)
            return la.Insert(port.Index + port.Length, "?" + key + "=" + value);
        var q = la.IndexOf('?');
        // Otherwise the option goes after the first ?, ahead of the other options, or is appended
        // when there is no ?.
        if (q >= 0) return la[..q] + "?" + key + "=" + value + "?" + la[(q + 1)..];
        return la + "?" + key + "=" + value;
    }
}
