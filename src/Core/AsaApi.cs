/*
 * Defines the settings and the per-server persisted state for the AsaApi loader, plus a record
 * describing one release asset. Each server's state is a JSON file under ManagerConfig.StateDir
 * named after the server id. Load never throws: a missing or unreadable file yields default state.
 * Save writes to a temporary file and then moves it over the real one.
 */
using System.IO.Compression;
using System.Net.Http;
using System.Text.Json;
using System.IO;
using System.Linq;
using System.Text.Json.Serialization;
using System;

namespace BradaBex.Core;

// AsaApi integration: settings and per-server state for the server-side
// AsaApi loader, installed from its GitHub releases.

public class AsaApiSettings
{
    public bool Enabled { get; set; }
    public bool AutoInstall { get; set; }
    /// <summary>"stable" | "pre" | "pinned"</summary>
    public string Channel { get; set; } = "stable";
    public string PinVersion { get; set; } = "";
    /// <summary>
    /// The default of 360 minutes between checks is six hours.
    /// </summary>
    public int CheckMinutes { get; set; } = 360;
    public int LoadVerifyMinutes { get; set; } = 10;
    public string Repo { get; set; } = "ArkServerApi/AsaApi";
}

public class AsaApiState
{
    public DateTime? LastCheck { get; set; }
    public string? Installed { get; set; }
    public string? Latest { get; set; }
    public string? PendingZip { get; set; }
    public string? PendingVersion { get; set; }
    public string? LastBackup { get; set; }
    public string? LastInstalledVersion { get; set; }
    public DateTime? LastInstallAt { get; set; }
    public string InstalledSource { get; set; } = "";
    public string LastResult { get; set; } = "";

    static string P(string id) => Path.Combine(ManagerConfig.StateDir, id + ".asaapi.json");

    public static AsaApiState Load(string id)
    {
        // Any read or parse failure, including a missing file, returns fresh defaults, so callers
        // cannot tell "never saved" from "corrupt".
        try { return JsonSerializer.Deserialize<AsaApiState>(File.ReadAllText(P(id))) ?? new AsaApiState(); }
        catch { return new AsaApiState(); }
    }
    public void Save(string id)
    {
        Directory.CreateDirectory(ManagerConfig.StateDir);
        // Writing to "<id>.asaapi.json.tmp" and then moving it with overwrite keeps a crash
        // mid-write from truncating the existing state file.
        var t = P(id) + ".tmp";
        File.WriteAllText(t, JsonSerializer.Serialize(this));
        File.Move(t, P(id), true);
    }
}

/// <summary>One AsaApi release and its download asset.</summary>
public record AsaApiRelease(string Tag, bool Prerelease, DateTime Published,
    string AssetName, string Url, long Size, string? Sha256);
