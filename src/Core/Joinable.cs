using System.Collections.Concurrent;
using System.Globalization;
using System.Text.RegularExpressions;

namespace BradaBex.Core;

/// <summary>
/// "Joinable" = the game log says the server finished startup and advertises for join, written
/// after the launch asked about. The engine stamps its lines in UTC:
/// [2026.06.19-23.14.24:284][237]Server has completed startup and is now advertising for join.
/// </summary>
public static class Joinable
{
    public const string ReadyText = "Server has completed startup and is now advertising for join.";
    static readonly Regex Stamp = new(@"^\[(\d{4}\.\d{2}\.\d{2}-\d{2}\.\d{2}\.\d{2}:\d{3})\]");
    /// <summary>Newest ready line seen per log path (UTC); dropped by Reset on every start.</summary>
    static readonly ConcurrentDictionary<string, DateTime> lastHit = new(StringComparer.OrdinalIgnoreCase);

    /// <summary>The game's own log, as StartupDiag reads it.</summary>
    public static string LogPath(ServerProfile p) => Path.Combine(p.Root, "ShooterGame", "Saved", "Logs", "ShooterGame.log");

    /// <summary>Forgets what was seen in this log so a previous boot's ready line is not reused.
    /// Never touches the file.</summary>
    public static void Reset(string logPath) => lastHit.TryRemove(logPath, out _);

    const int TailBytes = 2 * 1024 * 1024;

    public static bool HasAdvertisingSince(ServerProfile p, DateTime? since)
    {
        try
        {
            var path = LogPath(p);
            var sinceUtc = since?.ToUniversalTime();
            if (lastHit.TryGetValue(path, out var hit) && (sinceUtc == null || hit >= sinceUtc)) return true;
            if (!File.Exists(path)) return false;
            // A log last written before the launch cannot hold this boot's line.
            if (sinceUtc != null && File.GetLastWriteTimeUtc(path) < sinceUtc.Value.AddSeconds(-1)) return false;
            using var fs = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite | FileShare.Delete);
            if (fs.Length > TailBytes) fs.Seek(-TailBytes, SeekOrigin.End);
            using var reader = new StreamReader(fs);
            // Newest first: the last ready line in the tail decides.
            foreach (var line in Enumerable.Reverse(reader.ReadToEnd().Split('\n')))
            {
                if (!line.Contains(ReadyText)) continue;
                var m = Stamp.Match(line.Trim());
                if (!m.Success || !DateTime.TryParseExact(m.Groups[1].Value, "yyyy.MM.dd-HH.mm.ss:fff",
                        CultureInfo.InvariantCulture, DateTimeStyles.AssumeUniversal | DateTimeStyles.AdjustToUniversal, out var at))
                    continue;
                if (sinceUtc != null && at < sinceUtc.Value) return false;
                lastHit[path] = at;
                return true;
            }
        }
        catch { }
        return false;
    }
}
