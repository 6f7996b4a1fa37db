using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.IO;
using System.Text.Json.Serialization;

namespace BradaBex.Core;

/// <summary>Single source of truth for identity, the data location and the Disclaimer.</summary>
public static class Product
{
    public const bool IsPublic = true;
    public const string Name = "DIY ASA Server Manager";
    public const string ShortName = "DiyAsaServerManager";

    // ---- Persistent state: %LocalAppData%\DiyAsaServerManager\ unless overridden (see ApplyDataDir) ----------------
    public const string DataFolder = "DiyAsaServerManager";
    public const string ConfigFileName = "servermanager.json";

    public const string TipUrl = "https://tips.example/tip";
    public const string DataDirEnvVar = "DIYASA_DATA_DIR";

    /// <summary>Default state root on a normal install: %LocalAppData%\DiyAsaServerManager.</summary>
    public static string DefaultDataDir =>
        Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), DataFolder);

    /// <summary>
    /// Data-location override, applied at startup. Order: --data-dir (CLI) &gt; DIYASA_DATA_DIR (env) &gt;
    /// portable.txt beside the exe &gt; the default above. The data dir is created if missing.
    /// Returns the args with the flag removed.
    /// </summary>
    public static string[] ApplyDataDir(string[] args)
    {
        args = args ?? Array.Empty<string>();
        string? dir = null;
        var rest = new List<string>();
        for (int i = 0; i < args.Length; i++)
        {
            string a = args[i];
            // "--data-dir" as the last argument has no value to take. It is then passed through in
            // the returned args.
            if (a.Equals("--data-dir", StringComparison.OrdinalIgnoreCase) && i + 1 < args.Length)
                dir = args[++i];
            else if (a.StartsWith("--data-dir=", StringComparison.OrdinalIgnoreCase))
                dir = a["--data-dir=".Length..];
            else rest.Add(a);
        }
        // A data dir given on the command line wins. The environment variable is read only when
        // none was given, or it was blank.
        if (string.IsNullOrWhiteSpace(dir))
            dir = Environment.GetEnvironmentVariable(DataDirEnvVar);
        if (string.IsNullOrWhiteSpace(dir))
        {
            // Portable mode puts the data beside the exe, whatever the current working directory
            // is.
            try { if (File.Exists(Path.Combine(AppContext.BaseDirectory, "portable.txt"))) dir = AppContext.BaseDirectory; }
            catch { }
        }
        if (!string.IsNullOrWhiteSpace(dir))
        {
            // Whitespace and quotes left around the path are stripped. If GetFullPath rejects the
            // path, it is kept as written.
            try { ManagerConfig.BaseDir = Path.GetFullPath(dir.Trim().Trim('"')); }
            catch { ManagerConfig.BaseDir = dir.Trim().Trim('"'); }
        }
        // This runs even when no override was given, so the default folder exists too. A failure
        // to create it is ignored here.
        try { Directory.CreateDirectory(ManagerConfig.BaseDir); } catch { }
        return rest.ToArray();
    }

    /// <summary>Disclaimer text shown to the user.</summary>
    public static readonly string Disclaimer =
        "DIY ASA Server Manager is unofficial fan-made software. It is not affiliated with, endorsed by, or sponsored by Studio Wildcard, Snail Games, or Valve Corporation. ARK: Survival Ascended and related marks are property of their respective owners.\n\n" +
        "This tool does not bundle ARK server files or SteamCMD. SteamCMD is downloaded at runtime from Valve when you choose to install or update a dedicated server. If you use AsaApi, it is downloaded from its official GitHub releases and is MIT-licensed (copyright ArkServerApi, Game Servers Hub, and Michidu).\n\n" +
        "The ARK: Survival Ascended Dedicated Server is for personal use. Revenue from operating that server is limited by Studio Wildcard's EULA to operational costs or tipping.\n\n" +
        "Tips (optional): " + TipUrl;
}

/// <summary>Per-profile config, disk-stored.</summary>
public class ServerProfile
{
    public string Id { get; set; } = "server1";
    public string Name { get; set; } = "ASA Server";
    /// <summary>Full path to the server executable the Manager launches.</summary>
    public string ExePath { get; set; } = "";
    public bool ManagedByBradaBex { get; set; } = false;
    public bool AllowLive { get; set; } = false;
    /// <summary>
    /// Either flag turns live actions on. The property is computed, so it is never written to the
    /// config file.
    /// </summary>
    [JsonIgnore] public bool LiveAllowed => ManagedByBradaBex || AllowLive;
    public int GamePort { get; set; } = 7777;
    public int QueryPort { get; set; } = 27015;
    /// <summary>Overwrite Port/QueryPort/RCONPort in the launch args with the values above. Fixes the
    /// "profile says 7781 but the server still listens on 7777" discrepancy caused by stale launch args.
    /// No-op when LaunchArgs is empty.</summary>
    public void ApplyPortsToLaunchArgs()
    {
        // The three options are set only when launch args already exist. Empty args stay empty and
        // do not gain port flags.
        if (string.IsNullOrWhiteSpace(LaunchArgs)) return;
        LaunchArgs = LaunchArgsUtil.SetOption(LaunchArgs, "Port", GamePort.ToString());
        LaunchArgs = LaunchArgsUtil.SetOption(LaunchArgs, "QueryPort", QueryPort.ToString());
        LaunchArgs = LaunchArgsUtil.SetOption(LaunchArgs, "RCONPort", RconPort.ToString());
    }
    public string RconHost { get; set; } = "127.0.0.1";
    public int RconPort { get; set; } = 27020;
    public string LaunchArgs { get; set; } = "";
    /// <summary>SteamCMD app-root (the dir holding ShooterGame/). Empty = derive from ExePath (three levels up).</summary>
    public string ServerRoot { get; set; } = "";

    public bool AutoRestart { get; set; } = false;
    public bool ScheduleEnabled { get; set; }
    public bool DiscordEnabled { get; set; }
    public bool UpdateEnabled { get; set; }
    /// <summary>Launch VanillaExe instead of ExePath.</summary>
    public bool LaunchVanilla { get; set; }
    public bool? StartMinimized { get; set; }

    /// <summary>VanillaExePath, or ArkAscendedServer.exe beside ExePath when that is empty.</summary>
    [JsonIgnore]
    public string VanillaExe => string.IsNullOrWhiteSpace(VanillaExePath)
        ? Path.Combine(Path.GetDirectoryName(ExePath) ?? ".", "ArkAscendedServer.exe")
        : VanillaExePath;
    /// <summary>
    /// This follows LaunchVanilla, so it is VanillaExe, which falls back to ArkAscendedServer.exe
    /// beside ExePath.
    /// </summary>
    [JsonIgnore] public string LaunchExe => LaunchVanilla ? VanillaExe : ExePath;
    [JsonIgnore]
    public string Root => string.IsNullOrWhiteSpace(ServerRoot)
        ? Path.GetFullPath(Path.Combine(Path.GetDirectoryName(ExePath) ?? ".", "..", "..", ".."))
        : ServerRoot;
    [JsonIgnore] public string Win64Dir => Path.Combine(Root, "ShooterGame", "Binaries", "Win64");
    [JsonIgnore] public string GusIni => Path.Combine(Root, "ShooterGame", "Saved", "Config", "WindowsServer", "GameUserSettings.ini");
    [JsonIgnore] public string GameIni => Path.Combine(Root, "ShooterGame", "Saved", "Config", "WindowsServer", "Game.ini");
    [JsonIgnore] public string PluginsDir => Path.Combine(Win64Dir, "ArkApi", "Plugins");
    [JsonIgnore]
    public IEnumerable<string> LogDirs => new[] { Path.Combine(Win64Dir, "logs"), Path.Combine(Root, "ShooterGame", "Saved", "Logs") };

    public int StartupGraceSec { get; set; } = 600;
    public int CrashLoopMax { get; set; } = 3;
    public int CrashLoopWindowMin { get; set; } = 60;
    public int RconFailMax { get; set; } = 6;
    public string RestartBackoffSec { get; set; } = "30,120,300";
    public int SaveWaitSec { get; set; } = 10;
    public int StopTimeoutSec { get; set; } = 180;
    public string DailyRestartTimes { get; set; } = "05:00";
    public string RestartCron { get; set; } = "";
    public string WarnMinutes { get; set; } = "15,5,1";
    /// <summary>Skip the warning countdown of a scheduled restart/update when no player is online. Off = always countdown.</summary>
    public bool SkipCountdownWhenEmpty { get; set; } = true;
    /// <summary>RCON command used to broadcast warnings. Default 'ServerChat'.</summary>
    public string WarnCommand { get; set; } = "ServerChat";
    [PasswordPropertyText(true)] public string DiscordWebhook { get; set; } = "";          // OPTIONAL
    public string DiscordWebhookFile { get; set; } = "";
    public int UpdateCheckMinutes { get; set; } = 60;                                       // OPTIONAL
    public string SteamCmdPath { get; set; } = "";                                          // OPTIONAL; empty = auto-fetch SteamCMD on demand
    public int SteamAppId { get; set; } = 2430930;                                          // ASA dedicated server
    public string SteamBranch { get; set; } = "public";
    public bool UpdateValidate { get; set; } = true;
    public string UpdateWarnMinutes { get; set; } = "15,5,1";
    public AsaApiSettings AsaApi { get; set; } = new();                                     // OPTIONAL
    /// <summary>Full path to the ORIGINAL ArkAscendedServer.exe.
    /// Empty = ArkAscendedServer.exe beside ExePath (see VanillaExe).</summary>
    public string VanillaExePath { get; set; } = "";
    public int StuckStartupMin { get; set; } = 20;
    public string StopWarnMinutes { get; set; } = "15,10,5,1";
    /// <summary>OS priority for the server process: Idle, BelowNormal, Normal, AboveNormal, or empty/off to leave it
    /// alone (see ProcPriority).</summary>
    public string ProcessPriority { get; set; } = "";
}
