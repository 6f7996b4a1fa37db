using System.IO.Compression;
using System.Security.Cryptography;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace BradaBex.Core;

// ====================================================================
//  player backup - per-map snapshots of the servers' player (.arkprofile)
//  and tribe (.arktribe) files
// ====================================================================

/// <summary>a server whose player and tribe files are backed up.</summary>
public class PbServer
{
    public string Id { get; set; } = "";
    public string Name { get; set; } = "";
    public string Root { get; set; } = "";                    // server root folder, searched for the save folder
    public string SavedArksDir { get; set; } = "";            // empty = autodetect below Root
    public string ManagedId { get; set; } = "";              // supervisor id
    public int RconPort { get; set; }                          // 0 = not set
    public string RconHost { get; set; } = "127.0.0.1";
    public bool Enabled { get; set; } = true;
    public bool ReadOnly { get; set; } = true;

    // ---- folders skipped while autodetecting below Root ----
    static readonly HashSet<string> Skip = new(StringComparer.OrdinalIgnoreCase)
    { "Binaries", "Content", "Logs", "Plugins", "Engine", "Mods", "Crashes", "steamapps" };

    [JsonIgnore] string? cachedSa;
    /// <summary>finds the SavedArks folder: explicit path > cached result > depth-first search below Root for ShooterGame/Saved/SavedArks (up to 6 levels).</summary>
    public string? FindSavedArks()
    {
        // An explicit folder that does not exist gives null; it never falls back to searching.
        if (!string.IsNullOrWhiteSpace(SavedArksDir)) return Directory.Exists(SavedArksDir) ? SavedArksDir : null;
        // The cached path is checked again each time, so a moved folder triggers a new search.
        if (cachedSa != null && Directory.Exists(cachedSa)) return cachedSa;
        return cachedSa = Discover(Root, 0);
    }
    static string? Discover(string dir, int depth)
    {
        // Depth starts at 0 at Root, so folders up to 6 levels below Root are searched.
        if (string.IsNullOrWhiteSpace(dir) || depth > 6 || !Directory.Exists(dir)) return null;
        var cand = Path.Combine(dir, "ShooterGame", "Saved", "SavedArks");
        // The first hit in directory order wins; a second install deeper down is never found.
        if (Directory.Exists(cand)) return cand;
        try
        {
            foreach (var sub in Directory.GetDirectories(dir))
            {
                var name = Path.GetFileName(sub);
                // Game, engine and mod folders are skipped because they are large and do not hold
                // saves.
                if (Skip.Contains(name)) continue;
                var r = Discover(sub, depth + 1);
                if (r != null) return r;
            }
        }
        catch { }
        return null;
    }

    /// <summary>map folders that contain player/tribe files, starting with SavedArks itself, then its subfolders.</summary>
    public List<string> MapDirs()
    {
        bool Has(string d)
        {
            try { return Directory.EnumerateFiles(d, "*.arkprofile").Any() || Directory.EnumerateFiles(d, "*.arktribe").Any(); }
            catch { return false; }
        }
        var sa = FindSavedArks();
        var map = new List<string>();
        if (sa == null) return map;
        // SavedArks itself is listed only if it holds save files directly; subfolders are checked
        // one level deep only.
        if (Has(sa)) map.Add(sa);
        try { map.AddRange(Directory.GetDirectories(sa).Where(Has)); } catch { }
        return map;
    }
    /// <summary>the server's GameUserSettings.ini, derived from the SavedArks folder (null if none found).</summary>
    public string? GusIni()
    {
        var sa = FindSavedArks();
        // The ini lives beside SavedArks under Saved/Config/WindowsServer; GetFullPath resolves
        // the "..".
        return sa != null ? Path.GetFullPath(Path.Combine(sa, "..", "Config", "WindowsServer", "GameUserSettings.ini")) : null;
    }
}

public class PlayerBackupConfig
{
    public bool Enabled { get; set; } = true;
    public string StoreDir { get; set; } = Path.Combine(ManagerConfig.BaseDir, "PlayerBackups");
    public int IntervalMinutes { get; set; } = 30;
    public int KeepHourlyDays { get; set; }
    public int KeepAllDays { get; set; } = 7;
    public int KeepDailyDays { get; set; } = 60;
    public bool SnapshotBeforeStop { get; set; } = true;
    public int PollPlayersSeconds { get; set; } = 120;
    public bool UseArkasmLogs { get; set; }
    public List<PbServer> Servers { get; set; } = Defaults();

    public static List<PbServer> Defaults() => new();
}

/// <summary>one player or tribe file in the store = one snapshot.</summary>
public class PbEntry
{
    public string Kind { get; set; } = "profile";      // profile | tribe
    public string Server { get; set; } = "";           // slot id (config)
    /// <summary>
    /// An empty Map means the files sit directly in SavedArks, matching MapDirs listing the root
    /// first.
    /// </summary>
    public string Map { get; set; } = "";              // Map subfolder name ("" = SavedArks root)
    public string FileId { get; set; } = "";           // file name stem
    public string EosId { get; set; } = "";
    public string PlayerDataId { get; set; } = "";
    public string PlayerName { get; set; } = "";
    public string CharacterName { get; set; } = "";
    public string TribeId { get; set; } = "";
    public int? Level { get; set; }
    public DateTime Time { get; set; }                 // snapshot version time
    public DateTime SourceMTime { get; set; }          // mtime of the source ARK file
    public long Size { get; set; }
    public string ParseStatus { get; set; } = "";
    public string Sha256 { get; set; } = "";
    public string Tag { get; set; } = "";              // optional label
    public string RelPath { get; set; } = "";
    /// <summary>
    /// Time is left out of the key, so all snapshots of one file on one map share it, compared
    /// case-insensitively.
    /// </summary>
    [JsonIgnore] public string Key => $"{Server}|{Map}|{Kind}|{FileId}".ToLowerInvariant();
    /// <summary>UI display: CharacterName > player name > file id.</summary>
    [JsonIgnore] public string Display => string.IsNullOrEmpty(CharacterName) ? (string.IsNullOrEmpty(PlayerName) ? FileId : PlayerName) : CharacterName;
}
