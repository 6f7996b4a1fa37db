/*
 * Builds a throwaway server installation and manager data folder, then drives the command-line
 * interface in-process. The constructor installs the host hooks and shortens poll and restart
 * delays. It then runs the installer executable from the test binaries folder into a temp folder,
 * seeds the admin password and a player list, and writes servermanager.json with free ports. Cli
 * runs commands against that folder and parses their last output line as JSON. Dispose kills
 * whatever was started before deleting the folder, so every StandIn belongs in a using.
 */
using System.Net;
using System.Net.Sockets;
using System.Text.Json;
using BradaBex.Core;

namespace BradaBex.Tests;

/// <summary>
/// A server tree laid out by the SteamCMD stand-in (as the README does), a data folder whose
/// servermanager.json points at it, and the host answers WinHost gives; the CLI runs as
/// Program.Main runs it.
/// </summary>
public sealed class StandIn : IDisposable
{
    public const string Eos = "0002abcdef0123456789abcdef012345";
    public TempData Data { get; } = new();
    public string Root { get; }
    public string Bin => AppDomain.CurrentDomain.BaseDirectory;
    /// <summary>
    /// Ports come from the OS at construction: binding to port 0 yields a free one, which is then
    /// released for the server to take.
    /// </summary>
    public int Game { get; } = FreeUdp();
    public int Query { get; } = FreeUdp();
    public int RconPort { get; } = FreeTcp();
    public string Id { get; } = "isle";

    static int FreeTcp() { var l = new TcpListener(IPAddress.Loopback, 0); l.Start(); var p = ((IPEndPoint)l.LocalEndpoint).Port; l.Stop(); return p; }
    static int FreeUdp() { using var u = new UdpClient(new IPEndPoint(IPAddress.Loopback, 0)); return ((IPEndPoint)u.Client.LocalEndPoint).Port; }

    public StandIn(string extraProfile = "", string extraConfig = "")
    {
        // These settings are process-wide statics, so every StandIn sets them the same way before
        // any Cli or Supervisor call reads them. The environment variable is inherited by
        // processes launched later.
        WinHost.Program.Install();
        Environment.SetEnvironmentVariable("STANDIN_READY_MS", "300");
        BradaBex.Core.Cli.WaitPollMs = 200;
        Supervisor.RestartGapMs = 200;
        Root = Path.Combine(Data.Dir, "srv");
        // Off the caller's thread: a window test's thread must not block on its own continuations.
        var (code, o) = Task.Run(() => Updater.RunProc(Path.Combine(Bin, "steamcmd.exe"), $"+force_install_dir \"{Root}\" +login anonymous +app_update 2430930 validate +quit", 1)).Result;
        // Without Success! in the output the tree is unusable, so construction fails and reports
        // the tool's output.
        if (!o.Contains("Success!")) throw new Exception("steamcmd stand-in: " + o);
        var gus = Path.Combine(Root, "ShooterGame/Saved/Config/WindowsServer/GameUserSettings.ini");
        // The installed GameUserSettings.ini must already contain the empty ServerAdminPassword=
        // key for Replace to fill it in.
        File.WriteAllText(gus, File.ReadAllText(gus).Replace("ServerAdminPassword=", "ServerAdminPassword=secret1"));
        Players("Alice," + Eos);
        // Paths go through Json so backslashes and quotes are escaped. Zero save wait and
        // one-minute warnings keep stop and update flows short. extraProfile lands inside the
        // server object and extraConfig at the top level, so each must start with a comma.
        Data.File("servermanager.json", $@"{{""Servers"":[{{""Id"":""{Id}"",""Name"":""The Isle"",
  ""ExePath"":{Json(Path.Combine(Root, "ShooterGame/Binaries/Win64/ArkAscendedServer.exe"))},
  ""LaunchArgs"":""TheIsland_WP?listen?SessionName=Test?Port={Game}?QueryPort={Query}?RCONPort={RconPort} -NoBattlEye"",
  ""GamePort"":{Game},""QueryPort"":{Query},""RconPort"":{RconPort},""SaveWaitSec"":0,""StopTimeoutSec"":10,
  ""SteamCmdPath"":{Json(Path.Combine(Bin, "steamcmd.exe"))},""WarnMinutes"":""1"",""StopWarnMinutes"":""1"",""UpdateWarnMinutes"":""1""{extraProfile}}}],
 ""PlayerBackups"":{{""StoreDir"":{Json(Path.Combine(Data.Dir, "pb"))},""Servers"":[{{""Id"":""{Id}"",""Name"":""The Isle"",""Root"":{Json(Root)},""ManagedId"":""{Id}"",""RconPort"":{RconPort}}}]}},
 ""WorldBackups"":{{""StoreDir"":{Json(Path.Combine(Data.Dir, "wb"))},""ServerIds"":[""{Id}""]}}{extraConfig}}}");
    }

    static string Json(string s) => JsonSerializer.Serialize(s);
    public void Players(params string[] lines) => File.WriteAllLines(Path.Combine(Root, "players.txt"), lines);
    public ServerProfile Profile => ManagerConfig.Load().Get(Id)!;

    /// <summary>The CLI as Program.Main calls it: --data-dir applied, then Cli.Run.</summary>
    public async Task<(int code, JsonElement json, string text)> Cli(params string[] args)
    {
        var sw = new StringWriter();
        var code = await BradaBex.Core.Cli.Run(Product.ApplyDataDir(new[] { "--data-dir", Data.Dir }.Concat(args).ToArray()), sw);
        var text = sw.ToString();
        JsonElement json = default;
        // Only the last output line is parsed. If it is not JSON, json stays default, and any
        // GetProperty on it throws InvalidOperationException.
        try { json = JsonDocument.Parse(text.Trim().Split('\n').Last()).RootElement; } catch { }
        return (code, json, text);
    }

    public async Task StartAndWait()
    {
        var (code, j, t) = await Cli("--start", Id, "--timeout", "1");
        // A failed start, or up=false, throws with the full CLI text so the failure shows why.
        if (code != 0 || !j.GetProperty("up").GetBoolean()) throw new Exception("start: " + t);
    }

    /// <summary>Waits until cond holds (players join ~1 s after startup).</summary>
    public static async Task Until(Func<Task<bool>> cond, int seconds = 15)
    {
        var end = DateTime.Now.AddSeconds(seconds);
        while (true)
        {
            // Both exceptions count as "not yet": GetProperty throws KeyNotFoundException for a
            // missing field and InvalidOperationException on a default element. The deadline is
            // checked after each try, so cond always runs at least once.
            try { if (await cond()) return; } catch (KeyNotFoundException) { } catch (InvalidOperationException) { }
            if (DateTime.Now > end) throw new TimeoutException();
            await Task.Delay(200);
        }
    }

    public void Dispose()
    {
        // BaseDir is pointed back at this data folder before the state and profile are read from
        // it.
        ManagerConfig.BaseDir = Data.Dir;
        // A server launched a moment ago may not listen yet: its recorded pid goes too.
        var launched = ServerState.Load(Id).Launches.Select(l => l.Pid).ToList();
        // Kill runs off the caller's thread, as in the constructor. Its failures are swallowed so
        // cleanup always reaches the pid loop and the folder removal.
        try { Task.Run(() => new Supervisor(Profile).Kill("test cleanup")).Wait(); } catch { }
        foreach (var pid in launched) try { System.Diagnostics.Process.GetProcessById(pid).Kill(); } catch { }
        // The static hooks are cleared so one test's callbacks do not fire in the next.
        Supervisor.BeforeStop = null; Supervisor.AfterSave = null; WorldBackupService.StoppedCheck = null;
        Data.Dispose();
    }
}
