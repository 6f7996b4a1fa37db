namespace BradaBex.Core;

/// <summary>The "LiveActions" section of servermanager.json: which admin actions may reach live
/// (ArkASM) servers that this manager does not own, and the console commands they expand to.
/// Tokens: {eos} {pid} {pid2} {bp} {qty} {quality} {isbp} {msg}.</summary>
public class LiveActionsConfig
{
    public bool AllowBroadcast { get; set; }
    public bool AllowKickBan { get; set; }
    public bool AllowGiveItem { get; set; }
    public bool AllowTeleport { get; set; }
    public bool AllowRawConsole { get; set; }
    public bool AllowDynamicConfig { get; set; }
    public string BroadcastTemplate { get; set; } = "ServerChat {msg}";
    public string KickTemplate { get; set; } = "KickPlayer {eos}";
    public string BanTemplate { get; set; } = "BanPlayer {eos}";
    public string UnbanTemplate { get; set; } = "UnbanPlayer {eos}";
    public string GiveItemTemplate { get; set; } = "GiveItemToPlayer {pid} {bp} {qty} {quality} {isbp}";
    public string TeleportTemplate { get; set; } = "TeleportPlayerIDToPlayerID {pid} {pid2}";
}

/// <summary>One server an action or a message can be sent to. Live marks an ArkASM server that is
/// not managed here; Exec sends a console command (command, timeout ms) and returns the reply.</summary>
public class RconTarget
{
    public string Id { get; set; } = "";
    public string Name { get; set; } = "";
    public bool Live { get; set; }
    public Func<string, int, Task<string>> Exec { get; set; } = (_, _) => Task.FromResult("");
}
