/*
 * Reads the tails of server log files to find the newest line that looks like an error, retry or
 * wait, and builds one explanation line for a launched server that shows no progress. Explain
 * finds the newest AsaApi log and the ShooterGame log, checks each was written since launch with
 * Fresh, and quotes the redacted line from LastHint when it was. Vanilla launches skip the AsaApi
 * check and the closing fallback advice.
 */
using System;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;

namespace BradaBex.Core
{
    /// <summary>Startup diagnostics: newest log hint + "why nothing started yet" explanation, app side only.</summary>
    public static class StartupDiag
    {
        private static readonly Regex Hint = new Regex("(?i)(cache|download|retry|retrying|offset|pdb|dump|failed|error|could not|unable|timeout|timed out|waiting)");
        /// <summary>Most recent "interesting" line within the last maxBytes of <paramref name="file"/>,
        /// where the freshest error lines live.
        /// Reads with FileShare.ReadWrite|Delete since the game keeps its log open while running.</summary>
        public static string? LastHint(string file, int maxBytes = 256 * 1024)
        {
            try {
                using var fs = new FileStream(file, FileMode.Open, FileAccess.Read, FileShare.ReadWrite | FileShare.Delete);
                // The seek can land mid-line, but that partial first line is the oldest one, so
                // the reverse search reaches it last.
                if (fs.Length > maxBytes) fs.Seek(-maxBytes, SeekOrigin.End);
                using var reader = new StreamReader(fs);
                // Lines are reversed so the newest match wins; Trim also strips the '\r' left by
                // CRLF endings.
                string? line = Enumerable.Reverse(reader.ReadToEnd().Split('\n')).Select(x => x.Trim())
                    .FirstOrDefault(x => x.Length > 0 && Hint.IsMatch(x));
                if (line == null) return null;
                line = SafeLog.Redact(line);
                return line.Length > 220 ? line[..220] + "…" : line;
            }
            catch { return null; }
        }

        /// <summary>Newest log-file evidence since launch.</summary>
        public static string Explain(ServerProfile p, DateTime? startedAt, bool vanilla)
        {
            string? Newest(string dir, string pat) {
                try { return Directory.Exists(dir) ? Directory.GetFiles(dir, pat).OrderByDescending(File.GetLastWriteTime).FirstOrDefault() : null; }
                catch { return null; }
            }
            // Five seconds of slack allows for clock skew: with a start at 12:00:00, a log written
            // at 11:59:57 still counts. With no start time, any existing file counts as fresh.
            bool Fresh(string? h) => h != null && (startedAt == null || File.GetLastWriteTime(h) >= startedAt.Value.AddSeconds(-5));
            string? api = Newest(Path.Combine(p.Win64Dir, "logs"), "*.log");
            string? game = Path.Combine(p.Root, "ShooterGame", "Saved", "Logs", "ShooterGame.log");
            // A missing file becomes null, so Fresh reports it as not written.
            if (!File.Exists(game)) game = null;
            var bits = new System.Collections.Generic.List<string>();
            if (!vanilla) {
                if (!Fresh(api)) bits.Add("No AsaApi log written since launch - typical when AsaApi is downloading/retrying its cache (offsets) for a new ARK build it does not support yet.");
                else { string? l = LastHint(api!); bits.Add("AsaApi log " + Path.GetFileName(api) + (l != null ? ": \"" + l + "\"" : " written, no error line.")); }
            }
            if (!Fresh(game)) bits.Add("ShooterGame.log not written since launch.");
            else { string? l = LastHint(game!); if (l != null) bits.Add("ShooterGame.log: \"" + l + "\""); }
            if (!vanilla) bits.Add("If ARK just updated and AsaApi has no release for the new build: Kill, set LaunchVanilla=true, Start (no plugins).");
            return string.Join(" ", bits);
        }
    }
}
