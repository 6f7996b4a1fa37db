using System.Text.Json.Serialization;

namespace BradaBex.Core;

/// <summary>The saved player directory: one record per player, keyed by lower-case EOS id.</summary>
public class PlayerDirectoryData
{
    public Dictionary<string, PlayerRecord> Players { get; set; } = new();
    /// <summary>name → EOS id cache</summary>
    public Dictionary<string, string> Sids { get; set; } = new();
    public DateTime? LastLogScan { get; set; }
    public DateTime? LastPoll { get; set; }
}

/// <summary>What the directory knows of one player, gathered from profiles, logs and RCON.</summary>
public class PlayerRecord
{
    public string EosId { get; set; } = "";
    public string PlatformName { get; set; } = "";
    public string CharacterName { get; set; } = "";
    public string TribeId { get; set; } = "";
    public string TribeName { get; set; } = "";
    public string LastServer { get; set; } = "";
    public List<string> PlayerDataIds { get; set; } = new();
    public List<string> PlatformNames { get; set; } = new();
    public List<string> CharacterNames { get; set; } = new();
    public List<string> Servers { get; set; } = new();
    public List<string> Sources { get; set; } = new();
    public int? Level { get; set; }
    public DateTime? FirstSeen { get; set; }
    public DateTime? LastSeen { get; set; }
    /// <summary>UI display: CharacterName > platform name > EOS id.</summary>
    [JsonIgnore] public string Display => CharacterName.Length > 0 ? CharacterName : PlatformName.Length > 0 ? PlatformName : EosId;
}
