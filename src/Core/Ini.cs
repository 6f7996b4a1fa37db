using System.Text.RegularExpressions;

namespace BradaBex.Core;

/// <summary>
/// Text-level access to GameUserSettings.ini / Game.ini. Sections and keys match
/// case-insensitively (the catalog writes "/script/shootergame.shootergamemode", the game writes
/// "[/Script/ShooterGame.ShooterGameMode]"); the first occurrence wins; every other line, and the
/// file's line endings, are kept as they are.
/// </summary>
public static class Ini
{
    public const string Mask = "********";
    static readonly Regex SecretRx = new("(?i)password|passwd|pwd|token|secret|apikey|webhook");

    static string? Section(string line)
    {
        var t = line.Trim();
        return t.StartsWith("[") && t.EndsWith("]") ? t[1..^1].Trim() : null;
    }

    /// <summary>Splits "Key=Value" (null when the line is not a key line).</summary>
    static (string key, string value)? KeyValue(string line)
    {
        var t = line.TrimStart();
        if (t.StartsWith(";") || t.StartsWith("#") || t.StartsWith("[")) return null;
        int eq = t.IndexOf('=');
        return eq > 0 ? (t[..eq].Trim(), t[(eq + 1)..].TrimEnd('\r')) : null;
    }

    static bool Same(string? a, string? b) => string.Equals(a, b, StringComparison.OrdinalIgnoreCase);

    /// <summary>Value of key in section; section null = keys before any header. Null when absent.</summary>
    public static string? Get(string text, string? section, string key)
    {
        string? cur = null;
        foreach (var line in (text ?? "").Split('\n'))
        {
            var s = Section(line);
            if (s != null) { cur = s; continue; }
            if (!Same(cur, section)) continue;
            if (KeyValue(line) is { } kv && Same(kv.key, key)) return kv.value;
        }
        return null;
    }

    /// <summary>Sets key in section: the first occurrence is replaced, a missing key is appended
    /// at the end of its section, a missing section at the end of the text.</summary>
    public static string Set(string text, string section, string key, string value)
    {
        text ??= "";
        var nl = text.Contains("\r\n") ? "\r\n" : "\n";
        var lines = text.Split('\n').ToList();
        string? cur = null;
        int lastInSection = -1;
        for (int i = 0; i < lines.Count; i++)
        {
            var s = Section(lines[i]);
            if (s != null) { cur = s; if (Same(s, section)) lastInSection = i; continue; }
            if (!Same(cur, section)) continue;
            if (lines[i].Trim().Length > 0) lastInSection = i;
            if (KeyValue(lines[i]) is { } kv && Same(kv.key, key))
            {
                var indent = lines[i][..(lines[i].Length - lines[i].TrimStart().Length)];
                lines[i] = indent + kv.key + "=" + value + (lines[i].EndsWith("\r") ? "\r" : "");
                return string.Join("\n", lines);
            }
        }
        var entry = key + "=" + value + (nl == "\r\n" ? "\r" : "");
        if (lastInSection >= 0)
        {
            lines.Insert(lastInSection + 1, entry);
            return string.Join("\n", lines);
        }
        var head = text.Length == 0 || text.EndsWith("\n") ? "" : nl;
        return text + head + "[" + section + "]" + nl + key + "=" + value + nl;
    }

    /// <summary>Keys whose values are never shown or logged (SafeLog's vocabulary).</summary>
    public static bool IsSecretKey(string key) => SecretRx.IsMatch(key ?? "");

    /// <summary>Shows the value of every secret key as the mask.</summary>
    public static string MaskSecrets(string text)
    {
        var lines = (text ?? "").Split('\n');
        for (int i = 0; i < lines.Length; i++)
            if (KeyValue(lines[i]) is { } kv && IsSecretKey(kv.key) && kv.value.Length > 0)
                lines[i] = lines[i][..(lines[i].IndexOf('=') + 1)] + Mask + (lines[i].EndsWith("\r") ? "\r" : "");
        return string.Join("\n", lines);
    }

    /// <summary>Puts the original value back wherever an edited secret still equals the mask.</summary>
    public static string Unmask(string edited, string original)
    {
        string? cur = null;
        var lines = (edited ?? "").Split('\n');
        for (int i = 0; i < lines.Length; i++)
        {
            var s = Section(lines[i]);
            if (s != null) { cur = s; continue; }
            if (KeyValue(lines[i]) is { } kv && kv.value.Trim() == Mask && Get(original, cur, kv.key) is { } orig)
                lines[i] = lines[i][..(lines[i].IndexOf('=') + 1)] + orig + (lines[i].EndsWith("\r") ? "\r" : "");
        }
        return string.Join("\n", lines);
    }

    /// <summary>The server's RCON password: ?ServerAdminPassword= in the launch args, else
    /// [ServerSettings] ServerAdminPassword in GameUserSettings.ini; registered as a secret so no
    /// log shows it. "" when there is none.</summary>
    public static string RconPassword(ServerProfile p)
    {
        var m = Regex.Match(p.LaunchArgs ?? "", @"[?\s]ServerAdminPassword=([^?\s""]+)", RegexOptions.IgnoreCase);
        string? pw = m.Success ? m.Groups[1].Value : null;
        if (pw == null)
        {
            try { if (File.Exists(p.GusIni)) pw = Get(File.ReadAllText(p.GusIni), "ServerSettings", "ServerAdminPassword"); }
            catch { }
        }
        pw = (pw ?? "").Trim();
        SafeLog.AddSecret(pw);
        return pw;
    }

    /// <summary>Writes text to path through a temp file and a move, first copying the old file
    /// aside (keeping the newest `keep` copies). Returns the backup path, or null when there was no
    /// old file.</summary>
    public static string? SaveWithBackup(string path, string text, int keep)
    {
        string? bak = null;
        if (File.Exists(path))
        {
            bak = path + ".bak-" + DateTime.Now.ToString("yyyyMMdd-HHmmss");
            File.Copy(path, bak, true);
            var dir = Path.GetDirectoryName(path)!;
            foreach (var old in Directory.GetFiles(dir, Path.GetFileName(path) + ".bak-*")
                         .OrderByDescending(f => f, StringComparer.Ordinal).Skip(Math.Max(1, keep)))
                try { File.Delete(old); } catch { }
        }
        Directory.CreateDirectory(Path.GetDirectoryName(path)!);
        var tmp = path + ".tmp";
        File.WriteAllText(tmp, text);
        File.Move(tmp, path, true);
        return bak;
    }
}
