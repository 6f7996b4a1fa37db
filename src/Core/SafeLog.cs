/*
 * Every log line is redacted before it reaches the daily file under BaseDir/logs and the Line
 * subscribers. Redact first replaces registered secrets, then Discord webhook URLs, then values
 * that follow password-, token- or key-like labels. A lock serializes file appends, and failures
 * of the file write or of a subscriber are swallowed.
 */
using System.Collections.Concurrent;
using System.Text.RegularExpressions;

namespace BradaBex.Core;

public static class SafeLog
{
    // Registered secret values (RCON password, webhook URLs); every Write
    // masks them plus any password=/webhook=/key-shaped token.
    static readonly ConcurrentDictionary<string, byte> Secrets = new();
    public static event Action<string>? Line;
    static readonly object Lk = new();

    static readonly Regex KeyRx = new(@"(?i)((?:password|passwd|pwd|webhook|token|secret|apikey)[A-Za-z]*\s*[=:]\s*)([^\s?&""]+)");
    static readonly Regex HookRx = new(@"(?i)https://(?:ptb\.|canary\.)?discord(?:app)?\.com/api/webhooks/\S+");

    public static void AddSecret(string? s)
    {
        // Values shorter than three characters are ignored, so they are never masked wherever they
        // appear.
        if (!string.IsNullOrEmpty(s) && s!.Length >= 3) Secrets[s] = 0;
    }

    public static string Redact(string? s)
    {
        if (s == null) return "";
        foreach (var v in Secrets.Keys) s = s.Replace(v, "********");
        s = HookRx.Replace(s, "https://discord.com/api/webhooks/********");
        // For example, "password=abc123" becomes "password=********".
        return KeyRx.Replace(s, "$1********");
    }

    public static void Write(string msg)
    {
        var line = $"{DateTime.Now:yyyy-MM-dd HH:mm:ss} {Redact(msg)}";
        lock (Lk)
        {
            try
            {
                Directory.CreateDirectory(Path.Combine(ManagerConfig.BaseDir, "logs"));
                File.AppendAllText(Path.Combine(ManagerConfig.BaseDir, "logs", $"bradabex-{DateTime.Now:yyyyMMdd}.log"), line + Environment.NewLine);
            }
            catch { }
        }
        try { Line?.Invoke(line); } catch { }
    }
}
